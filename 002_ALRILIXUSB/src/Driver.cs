/*
 * Wraps a native USB driver library through P/Invoke, exposing its version, initialisation, device
 * scanning and device-path lookup. Each public Driver method forwards to one native entry point.
 * The scan and path lookups turn any result other than ReturnCodes.OK into an Exception whose
 * message includes the text from the native GetLastError. Device mirrors the native record with
 * fixed-size inline string buffers sized from Constants, so an array of Device can be filled by
 * the native scan.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ALRILIX.USB
{
    /// <summary>
    /// Success is 1 and the listed failures are negative. The wrappers compare only against OK, so
    /// any other value, listed or not, counts as failure.
    /// </summary>
    public enum ReturnCodes
    {
        OK = 1,
        Error = -1,
        Unsupported = -2,
        Timeout = -3,
        TooMuchData = -4
    }

    //C# definition of Device structure
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Device
    {
        public UInt16 VId;
        public UInt16 PId;
        public byte BootloaderMajorVer;
        public byte BootloaderMinorVer;
        /// <summary>
        /// ByValTStr with SizeConst marshals the string as an inline array of that many characters,
        /// UTF-16 here because of CharSet.Unicode, not as a pointer. The struct's size and field
        /// offsets therefore depend on these constants and the field order, and must match the
        /// native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        public string DevicePath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_MANUFACTURER_LENGTH)]
        public string Manufacturer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PRODUCT_LENGTH)]
        public string Product;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_SERIAL_LENGTH)]
        public string SerialNumber;

        /// <summary>
        /// For serial "A1" and product "Link" this yields "A1 (Link)", for example in a device
        /// picker.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} ({1})", this.SerialNumber, this.Product);
        }
    }

    // Definition of the callback into C++-World
    public delegate uint UNLOCKCALLBACK(uint Value);

    public class Driver
    {
        //Declarations of all functions imported from the USBDriver.dll
        #region DLL Function Definition
        [DllImport("USBDriver.dll", EntryPoint = "USBDriver_Version", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern void _USBDriver_Version(ref byte Major, ref byte Minor);

        [DllImport("USBDriver.dll", EntryPoint = "USBDriver_GetLastError", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern string _USBDriver_GetLastError();

        [DllImport("USBDriver.dll", EntryPoint = "USBDriver_Init", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern void _USBDriver_Init(string LPCLink2Firmware, string DFUUtil, UNLOCKCALLBACK UnlockCallback);

        [DllImport("USBDriver.dll", EntryPoint = "USBDriver_DeInit", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern void _USBDriver_DeInit();

        [DllImport("USBDriver.dll", EntryPoint = "USBDriver_ScanForDevices", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern ReturnCodes _USBDriver_ScanForDevices([In, Out]Device[] Devices, ref int NumDevices);

        [DllImport("USBDriver.dll", EntryPoint = "USBDriver_GetDevicePathforPID", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern ReturnCodes _USBDriver_GetDevicePathforPID(UInt16 PId, StringBuilder DevicePath, int MaxDevicePathLen);

        [DllImport("USBDriver.dll", EntryPoint = "USBDriver_GetDevicePathforSerialNumber", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern ReturnCodes _USBDriver_GetDevicePathforSerialNumber(string SerialNumber, StringBuilder DevicePath, int MaxDevicePathLen);
        #endregion

        /// <summary>
        /// Holding the delegate in a field keeps it reachable for as long as this Driver instance
        /// lives, so the garbage collector does not reclaim it while native code may still call it.
        /// </summary>
        UNLOCKCALLBACK UnlockCallbackHandler;

        public void Version(out byte Major, out byte Minor)
        {
            // A ref argument must be definitely assigned, so the out parameters are zeroed before
            // being passed by reference.
            Major = 0;
            Minor = 0;

            _USBDriver_Version(ref Major, ref Minor);
        }

        public string GetLastError()
        {
            return _USBDriver_GetLastError();
        }

        public void Init(string LPCLink2Firmware, string DFUUtil, UNLOCKCALLBACK UnlockCallbackFunc)
        {
            UnlockCallbackHandler = UnlockCallbackFunc;
            _USBDriver_Init(LPCLink2Firmware, DFUUtil, UnlockCallbackHandler);
        }

        public void DeInit()
        {
            _USBDriver_DeInit();
        }

        /// <summary>
        /// The caller allocates Devices. NumDevices goes in and comes back by reference, and a
        /// failed scan throws rather than returning a code.
        /// </summary>
        public void ScanForDevices(Device[] Devices, ref int NumDevices)
        {
            if (_USBDriver_ScanForDevices(Devices, ref NumDevices) != ReturnCodes.OK)
                throw new Exception("Failed to scan for devices: " + GetLastError());
        }

        public string GetDevicePathforPId(UInt16 PId)
        {
            // The buffer capacity and the length passed to native code are both MAX_PATH, so the
            // native side is told how many characters it may write.
            StringBuilder DevicePath = new StringBuilder(Constants.MAX_PATH);
            if (_USBDriver_GetDevicePathforPID(PId, DevicePath, Constants.MAX_PATH) != ReturnCodes.OK)
                throw new Exception(String.Format("Failed to get device path for PID {0}: {1}", PId, GetLastError()));
            return DevicePath.ToString();
        }

        public string GetDevicePathforSerialNumber(string SerialNumber)
        {
            StringBuilder DevicePath = new StringBuilder(Constants.MAX_PATH);
            // Uses the same MAX_PATH buffer pattern as the PID lookup, keyed by serial number
            // instead.
            if (_USBDriver_GetDevicePathforSerialNumber(SerialNumber, DevicePath, Constants.MAX_PATH) != ReturnCodes.OK)
                throw new Exception(String.Format("Failed to get device path for serial number {0}: {1}", SerialNumber, GetLastError()));
            return DevicePath.ToString();
        }
    }

    /// <summary>
    /// The lengths are character counts that size the Device buffers. The PID values are declared
    /// as int but fit in the UInt16 that GetDevicePathforPId expects, for example 0xF059 is 61529,
    /// so they need an explicit cast.
    /// </summary>
    public struct Constants
    {
        public const int MAX_ERROR_LENGTH          = 256;
        public const int MAX_PATH                  = 1024;
        public const int MAX_MANUFACTURER_LENGTH   = 128;
        public const int MAX_PRODUCT_LENGTH        = 128;
        public const int MAX_SERIAL_LENGTH         = 128;

        public const int PACKET_SIZE               =  64;

        public const int PID_LPC11U35              =  0xF058;
        public const int PID_LINK2                 =  0xF059;
    }
}
