/*
 * Tests run ALRILIX.USB.Driver inside the test process against the three bridges that Bridges
 * writes to a temporary file. The static constructor publishes that file's path before any test
 * runs. xUnit builds a new class instance for each test, so each test gets its own Driver. The
 * tests check that scanning fails until Init is called, that lookups by PID and by serial number
 * return a path or fail with a "No such device" message, and that the version matches the one
 * USBManager.USBDriver reports.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;
using ALRILIX.USB;

namespace USBManager.Tests
{
    /// <summary>ALRILIX.USB.Driver in-process, on the stand-in driver and the tests' own bridges.</summary>
    public class DriverTests
    {
        // The native driver reads the C environment, which Environment.SetEnvironmentVariable
        // does not reach on Linux.
        [DllImport("libc")]
        static extern int setenv(string Name, string Value, int Overwrite);

        static DriverTests()
        {
            // The last argument, 1, replaces any value already set, so the tests' bridge file
            // always wins.
            setenv("USBDRIVER_DEVICES", Bridges.File, 1);
        }

        readonly Driver Driver = new Driver();

        [Fact]
        public void ScanFillsDevicesAfterInitOnly()
        {
            Device[] Devices = new Device[10];
            int NumDevices = 10;
            // DeInit comes first so that the scan below runs on a driver that is not initialised
            // and must throw.
            Driver.DeInit();
            Exception Error = Assert.Throws<Exception>(() => Driver.ScanForDevices(Devices, ref NumDevices));
            Assert.Equal("Failed to scan for devices: Driver not initialised", Error.Message);
            // The console program's USBDriver reports the same state with its own message prefix.
            Error = Assert.Throws<Exception>(() => new USBManager.USBDriver().ScanForDevices(new USBManager.USBDriver.DEVICE[10], 10));
            Assert.Equal("Scan failed: Driver not initialised", Error.Message);

            Driver.Init("SWDLINK2.hex", "dfu-util", Value => 0);
            Driver.ScanForDevices(Devices, ref NumDevices);
            // NumDevices goes in as the capacity, 10, and comes back as the count found, 3, one
            // for each line of Bridges.File. Devices[1] is the second line, whose PID field 0204
            // gives PId 0x0204.
            Assert.Equal(3, NumDevices);
            Assert.Equal("SERIAL-DAP (Dap Probe)", Devices[1].ToString());
            Assert.Equal(0x0204, Devices[1].PId);
            Assert.Equal("/dev/test/other", Devices[2].DevicePath);
            Driver.DeInit();
        }

        [Fact]
        public void DevicePathForPId()
        {
            // No Init is called in this test, yet the lookup still resolves.
            Assert.Equal("/dev/test/link2", Driver.GetDevicePathforPId(Constants.PID_LINK2));
            Exception Error = Assert.Throws<Exception>(() => Driver.GetDevicePathforPId(Constants.PID_LPC11U35));
            Assert.Equal("Failed to get device path for PID 61528: No such device", Error.Message);
        }

        [Fact]
        public void DevicePathForSerialNumber()
        {
            Assert.Equal("/dev/test/dap", Driver.GetDevicePathforSerialNumber("SERIAL-DAP"));
            // Serial numbers must match whole: "SERIAL" is a prefix of all three and still finds
            // none.
            Exception Error = Assert.Throws<Exception>(() => Driver.GetDevicePathforSerialNumber("SERIAL"));
            Assert.Equal("Failed to get device path for serial number SERIAL: No such device", Error.Message);
        }

        [Fact]
        public void VersionMatchesTheConsoleProgramsDriver()
        {
            byte Major, Minor;
            ushort ProgramMajor, ProgramMinor;
            Driver.Version(out Major, out Minor);
            new USBManager.USBDriver().Version(out ProgramMajor, out ProgramMinor);
            Assert.Equal((1, 0), (Major, Minor));
            // USBDriver.Version gives ushort values, so the byte results are widened before the
            // tuples are compared.
            Assert.Equal((ProgramMajor, ProgramMinor), ((ushort)Major, (ushort)Minor));
        }
    }
}
