/*
 * Declares the native driver's entry points through P/Invoke and wraps each one in an instance
 * method that moves data between managed arrays and strings and native buffers and handles. The
 * command-line code calls them in the order Version, Init and ScanForDevices, then Open, Send,
 * Receive and Close for one device, with DeInit last. The only state the class holds is the
 * callback delegate that Init stores. DEVICE must match, field for field, the records the native
 * scan writes.
 */
using System.Runtime.InteropServices;
using System;

namespace USBManager
{
    /// <summary>
    /// Managed wrapper over the native USBDriver.dll. Each call that can fail treats any result other
    /// than OK as failure and turns the native last-error text into an exception.
    /// </summary>
    public class USBDriver
    {
        // Constants used
        public const int MAX_PATH = 1024;
        /// <summary>
        /// Together with MAX_PATH, these are counts of UTF-16 characters used as SizeConst for the
        /// DEVICE strings; changing any of them changes the struct layout the native side has to
        /// match.
        /// </summary>
        public const int MAX_MANUFACTURER_LENGTH = 128;
        public const int MAX_PRODUCT_LENGTH = 128;
        public const int MAX_SERIAL_LENGTH = 128;
        /// <summary>
        /// Native success code; each wrapper that checks a result compares against this value
        /// alone.
        /// </summary>
        const int OK = 1;
        const int ERROR = -1;

        // A device in the Scan
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVICE
        {
            /// <summary>
            /// Fields are sequential and strings are inline fixed arrays of SizeConst characters,
            /// so order and sizes must mirror the native record; a longer string is cut to
            /// SizeConst - 1 characters plus a terminator.
            /// </summary>
            public UInt16 VId;
            public UInt16 Pid;

            public Byte BootloaderMajorVer;
            public Byte BootloaderMinorVer;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string DevicePath;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_MANUFACTURER_LENGTH)]
            public string Manufacturer;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PRODUCT_LENGTH)]
            public string Product;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SERIAL_LENGTH)]
            public string SerialNumber;
        }

        // USB Driver AUTH Key
        const UInt32 AUTH_KEY = 0x5F3E26DA;

        // Called when device unlock requested
        public delegate UInt32 UNLOCKCALLBACK(UInt32 Value);

        // Known Device PIDs
        public const int PID_LPC11U35  = 0x0F058;
        /// <summary>
        /// These constants are compared with DEVICE.Pid, a 16-bit field; every value here fits in
        /// 16 bits.
        /// </summary>
        public const int PID_LPCLINK2  = 0x0F059;
        public const int PID_OPENSDA   = 0x0F060;
        public const int PID_FSC_DAPLINK   = 0x0204;
        public const int PID_NXP_DAPLINK   = 0x0090;
        public const int PID_NXP_DAPLINK2  = 0x0132;
        public const int PID_NXP_MCULINK   = 0x0143;

        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_Version", ExactSpelling = false)]
        static extern void _USBDriver_Version(out UInt16 major, out UInt16 minor);
        public void Version(out UInt16 Major, out UInt16 Minor)
        {
            // The native function returns nothing, so there is no result to check; only the two
            // out values come back.
            _USBDriver_Version(out Major, out Minor);
        }

        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_Init", ExactSpelling = false)]
        static extern void _USBDriver_Init(String lpclink2firmware, String dfuutil, UNLOCKCALLBACK UnlockCallback);
        /// <summary>
        /// Keeps the delegate referenced so the garbage collector does not reclaim it while native
        /// code may still call it; this USBDriver instance must stay alive until DeInit.
        /// </summary>
        UNLOCKCALLBACK UnlockCallbackHandler;
        public void Init(string LPCLink2Firmware, string DFUUtil, UNLOCKCALLBACK UnlockCallbackFunc)
        {
            UnlockCallbackHandler = UnlockCallbackFunc;
            _USBDriver_Init(LPCLink2Firmware, DFUUtil, UnlockCallbackHandler);
        }
        
        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_DeInit", ExactSpelling = false)]
        static extern void _USBDriver_DeInit();
        public void DeInit()
        {
            _USBDriver_DeInit();
        }

        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_ScanForDevices", ExactSpelling = false)]
        static extern int _USBDriver_ScanForDevices([In, Out] DEVICE[] devices, [In, Out] ref int numdevices);
        /// <summary>
        /// MaxDevices goes in as the array capacity and comes back as the number of entries filled,
        /// which is returned. Devices must hold at least MaxDevices elements, and [In, Out] copies
        /// the native writes back into it.
        /// </summary>
        public int ScanForDevices(DEVICE[] Devices, int MaxDevices)
        {
            int ReturnValue = _USBDriver_ScanForDevices(Devices, ref MaxDevices);
            if (ReturnValue != OK)
            {
                string Error = _USBDriver_GetLastError();
                throw new System.Exception("Scan failed: " + Error);
            }
            return MaxDevices;
        }

        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_GetLastError", ExactSpelling = false)]
        static extern string _USBDriver_GetLastError();

        // Handle to an open device
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USBHANDLE
        {
            /// <summary>
            /// Opaque native pointer from Open; this code only passes it back to the driver and
            /// never dereferences it.
            /// </summary>
            public IntPtr Handle;
        }

        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_Open", ExactSpelling = false)]
        static extern int _USBDriver_Open(string devicepath, out IntPtr handle);
        /// <summary>
        /// Wraps the native pointer in a USBHANDLE; pass that same value to Send, Receive and
        /// Close.
        /// </summary>
        public USBHANDLE Open(string DevicePath)
        {
            IntPtr Handle;
            int ReturnValue = _USBDriver_Open(DevicePath, out Handle);
            if (ReturnValue != OK)
            {
                string Error = _USBDriver_GetLastError();
                throw new System.Exception("Open failed: " + Error);
            }
            USBHANDLE UsbHandle = new USBHANDLE();
            UsbHandle.Handle = Handle;
            return UsbHandle;
        }

        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_Close", ExactSpelling = false)]
        static extern int _USBDriver_Close(IntPtr handle);
        public void Close(USBHANDLE Handle)
        {
            int ReturnValue = _USBDriver_Close(Handle.Handle);
            if (ReturnValue != OK)
            {
                string Error = _USBDriver_GetLastError();
                throw new System.Exception("Close failed: " + Error);
            }
        }

        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_Send", ExactSpelling = false)]
        static extern int _USBDriver_Send(IntPtr handle, IntPtr buf, int len, int timeout);
        public void Send(USBHANDLE Handle, Byte[] Buffer, int Length, int Timeout)
        {
            // Copies the first Length bytes of Buffer into unmanaged memory for the call, so
            // Length must not exceed Buffer.Length. The memory is freed before the result is
            // checked, so a failed send still releases it.
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(Length);
            Marshal.Copy(Buffer, 0, unmanagedPointer, Length);
            int ReturnValue = _USBDriver_Send(Handle.Handle, unmanagedPointer, Length, Timeout);
            Marshal.FreeHGlobal(unmanagedPointer);
            if (ReturnValue != OK)
            {
                string Error = _USBDriver_GetLastError();
                throw new System.Exception("Send failed: " + Error);
            }
        }

        [DllImport("USBDriver.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, EntryPoint="USBDriver_Recv", ExactSpelling = false)]
        static extern int _USBDriver_Recv(IntPtr handle, IntPtr buf, int len, int timeout);
        public void Receive(USBHANDLE Handle, Byte[] Buffer, int Length, int Timeout)
        {
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(Length);
            // The native side writes into a fresh unmanaged block of Length bytes, which is copied
            // into Buffer before the result is checked; Buffer must be at least Length long.
            int ReturnValue = _USBDriver_Recv(Handle.Handle, unmanagedPointer, Length, Timeout);
            Marshal.Copy(unmanagedPointer, Buffer, 0, Length);
            Marshal.FreeHGlobal(unmanagedPointer);
            if (ReturnValue != OK)
            {
                string Error = _USBDriver_GetLastError();
                throw new System.Exception("Receive failed: " + Error);
            }
        }

    }
}
