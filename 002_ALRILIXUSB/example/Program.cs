using System;
using ALRILIX.USB;

namespace ALRILIX.USB.Example
{
    /// <summary>
    /// Lists the bridges through ALRILIX.USB.Driver and looks up device paths.
    /// Usage: Example [serialnumber]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Driver Driver = new Driver();
            byte Major, Minor;
            Driver.Version(out Major, out Minor);
            Console.WriteLine("USB Driver {0}.{1}", Major, Minor);

            // This library opens no device, so the driver never asks for the unlock.
            Driver.Init("SWDLINK2.hex", "dfu-util", Value => 0);
            try
            {
                Device[] Devices = new Device[100];
                int NumDevices = Devices.Length;
                Driver.ScanForDevices(Devices, ref NumDevices);
                for (int i = 0; i < NumDevices; i++)
                {
                    Console.WriteLine(Devices[i]);
                }
                Console.WriteLine("LINK2: " + Driver.GetDevicePathforPId(Constants.PID_LINK2));
                if (args.Length > 0)
                {
                    Console.WriteLine(args[0] + ": " + Driver.GetDevicePathforSerialNumber(args[0]));
                }
            } catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            Driver.DeInit();
        }
    }
}
