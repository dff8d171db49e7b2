/*
 * Runs a command-line tool that resolves paths to its helper files, then either passes an argument
 * string through to an external dfu-util process or drives the native USB wrapper. Through that
 * wrapper it can list attached bridges, print their serial numbers, or run an echo test on one
 * bridge chosen by serial number. All of the work happens inside the CommandLineInterface
 * constructor, which Main creates once. The steps run in a fixed order: parse options, print the
 * banner, stop on help, check that the files exist, then create, initialise and scan the driver
 * before any device is opened. Hex and Program supply number parsing and the banner texts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Mono.Options;

namespace USBManager
{
	/// <summary>
	/// The whole run happens in the constructor, and every other member is private, so creating an
	/// instance executes the entire command.
	/// </summary>
	internal class CommandLineInterface
	{
        // USB Driver AUTH Key
		static int AUTH_KEY = 0x5F3E26DA;
		
		/// <summary>
		/// First byte of the echo request; the device must return it unchanged along with every
		/// other byte of the report.
		/// </summary>
		private const int PACKETTYPE_ECHOTEST = 0x05;

        public CommandLineInterface(string[] Args)
		{
			bool       ShowHelp;
			bool       List;
			bool       SerialNumberList;
			bool       NoBanner;
			string     LPCLink2Firmware;
			string     DFUUtil;
            string     DFUCommands;
			string     CommsCheck;
            int        ReportLength;

			// Parse command line
			ShowHelp = false;
			List = false;
			SerialNumberList = false;
			NoBanner = false;
			// The defaults are relative names that are resolved against the current directory
			// later, so both files must exist there unless overridden.
			LPCLink2Firmware = ".\\interfaces\\SWDLINK2.hex";
			DFUUtil = "dfu-util.exe";
			DFUCommands = null;
			CommsCheck = null;
            // Number of bytes sent and compared by the echo test; it must be at least 2, because
            // PerformCommsCheck writes bytes 0 and 1 unconditionally.
            ReportLength = 64;
            // A flag becomes true when present, and options ending in '=' take a value; each
            // occurrence runs its action again, so the last repeated value wins.
            var Options = new OptionSet()
			{
				{ "h|?|help",     v => ShowHelp = v != null },
				{ "l|list",       v => List = v != null },
				{ "nobanner",     v => NoBanner = v != null },
				{ "seriallist",   v => SerialNumberList = v != null },
				{ "lpclink2firmware=", (string v) => LPCLink2Firmware = v },
				{ "dfuutil=",          (string v) => DFUUtil = v },
				{ "dfucmds=",          (string v) => DFUCommands = v },
                { "reportlength=",     (string v) => ReportLength = int.Parse(v) },
                { "commscheck=",       (string v) => CommsCheck = v }
			};
            // A non-numeric reportlength value makes int.Parse throw; it is reported like any other error.
            try { Options.Parse(Args); }
            catch (Exception e) { Console.WriteLine("Error: " + e.Message); return; }

			// Show banner
			if (!NoBanner)
			{
				Console.WriteLine(Program.GetProductName());
				Console.WriteLine(Program.GetVersion());
				Console.WriteLine(Program.GetCopyright());
				Console.WriteLine("Use -h to get some help");
				Console.WriteLine("");
			}

			// If user asks for help, show it and exit
			if (ShowHelp)
			{
				// Help returns before any file check, so it still works when the helper files are
				// missing.
				Console.WriteLine("USB Management for Flash Magic");
				Console.WriteLine();
				Console.WriteLine("If you wish to copy this utility to a different location then it also needs:");
				Console.WriteLine("  dfu-util.exe, USBDriver.dll, NDesk.Options.dll, SWDLINK2.hex");
				Console.WriteLine("The DLLs must be in the same folder, the exe and hex files can be anywhere");
				Console.WriteLine();
				Console.WriteLine("General:");
				Console.WriteLine("  --help or -h or -?            : show this help");
				Console.WriteLine();
				Console.WriteLine("  --list (synonyms: l)          : list all SWD bridges");
				Console.WriteLine("  --seriallist                  : list only serial numbers of SWD bridges");
				Console.WriteLine("  --nobanner                    : omit banner on output");
				Console.WriteLine("  --lpclink2firmware=\"filename\" : hex file for LPC-Link2");
				Console.WriteLine("  --dfuutil=\"filename\"          : path and name of dfu-util.exe");
				Console.WriteLine("  --dfucmds=\"...\"               : commands to pass to dfu-util");
                Console.WriteLine("  --commscheck=\"serialnumber\"   : tests communications");
                Console.WriteLine("  --reportlength=length         : report length to use for communications test");
				return;
			}

			// Convert filenames to absolute path
			LPCLink2Firmware = GetAbsolutePath(LPCLink2Firmware);
			// These checks run for every non-help invocation, so a missing hex file also stops a
			// pure dfu-util passthrough.
			if (!File.Exists(LPCLink2Firmware)) { Console.WriteLine("File '" + LPCLink2Firmware + "' not found"); return; }
			DFUUtil = GetAbsolutePath(DFUUtil);
			if (!File.Exists(DFUUtil)) { Console.WriteLine("File '" + DFUUtil + "' not found"); return; }

			// Main processing
			try
			{
				// DFU-Util commanding passthrough
				if (DFUCommands != null)
				{
					// Passthrough returns before the driver is created, so it cannot be combined
					// with list, serial list or comms check in the same call.
					RunDFUUtil(DFUUtil, DFUCommands);
					return;
				}

                // Create driver
				USBDriver   Driver;
				Driver = new USBDriver();

                // Show version
                if (!NoBanner)
                {
                    ushort Major, Minor;
                    // Version is queried before Init, so it only reads the native library's
                    // version numbers and touches no device.
                    Driver.Version(out Major, out Minor);
                    Console.WriteLine(string.Format("Using USB Driver {0}.{1}", Major, Minor));
                    Console.WriteLine();
                }

                // Initialise driver
				Driver.Init(LPCLink2Firmware, DFUUtil, UnlockDriver);

                // Scan for devices
				USBDriver.DEVICE[] Devices = new USBDriver.DEVICE[100];
				// A capacity of 100 is passed with a 100-slot array; only the returned count of
				// leading entries is read below.
				int DevicesFound = Driver.ScanForDevices(Devices, 100);

                // List devices
				if (List)
				{
					if (!NoBanner) { Console.WriteLine("Found SWD bridges:"); Console.WriteLine(); }
					for (int i = 0; i < DevicesFound; i++)
					{
						Console.WriteLine(Devices[i].DevicePath);
						Console.WriteLine("  " + string.Format("{0}, {1}, Serial: {2}", Devices[i].Manufacturer, Devices[i].Product, Devices[i].SerialNumber));
                        Console.WriteLine("  " + string.Format("Bridge version {0}.{1}", Devices[i].BootloaderMajorVer, Devices[i].BootloaderMinorVer));
						// Product IDs are matched against the wrapper's constants, and several IDs
						// share one label; an unmatched ID is printed as a decimal number.
						if      (Devices[i].Pid == USBDriver.PID_LPC11U35) { Console.WriteLine("  SWD over LPC11U35"); }
						else if (Devices[i].Pid == USBDriver.PID_LPCLINK2) { Console.WriteLine("  SWD over Link2"); }
						else if (Devices[i].Pid == USBDriver.PID_OPENSDA) { Console.WriteLine("  SWD over OpenSDA"); }
                        else if (Devices[i].Pid == USBDriver.PID_FSC_DAPLINK) { Console.WriteLine("  CMSIS-DAP/DAP-Link"); }
                        else if (Devices[i].Pid == USBDriver.PID_NXP_DAPLINK) { Console.WriteLine("  CMSIS-DAP/DAP-Link"); }
                        else if (Devices[i].Pid == USBDriver.PID_NXP_DAPLINK2) { Console.WriteLine("  CMSIS-DAP/DAP-Link"); }
                        else if (Devices[i].Pid == USBDriver.PID_NXP_MCULINK) { Console.WriteLine("  CMSIS-DAP/MCU-Link"); }
						else { Console.WriteLine("  !!! Unknown bridge " + Devices[i].Pid + " !!!"); }
						if (!NoBanner) { Console.WriteLine(); }
					}
				}

                // Output serial numbers
				if (SerialNumberList)
				{
					// Serials are printed one per line without headings, so with --nobanner the
					// output is only the serial numbers.
					for (int i = 0; i < DevicesFound; i++)
					{
						Console.WriteLine(Devices[i].SerialNumber);
					}
				}

                // Check communications
                if (CommsCheck != null)
                {
                    // The first scanned bridge whose serial equals the argument exactly
                    // (case-sensitive) is chosen; Device keeps its default value until a match is
                    // found.
                    bool        Found = false;
                    USBDriver.DEVICE  Device = new USBDriver.DEVICE();
                    for (int i = 0; i < DevicesFound; i++)
                    {
                        if (Devices[i].SerialNumber == CommsCheck)
                        {
                            Found = true;
                            Device = Devices[i];
                            break;
                        }
                    }
                    if (Found)
                    {
                        // This runs after listing, so one invocation can list the bridges and then
                        // test one of them.
                        PerformCommsCheck(CommsCheck, Device, Driver, ReportLength);
                    }
                    else
                    {
                        Console.WriteLine("Unable to perform communication check. Bridge " + CommsCheck + " not found");
                    }
                }

                // Deinitialise driver
				Driver.DeInit();

            } catch (Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
			}
		}

        /// <summary>
        /// Handed to Init as the unlock callback. Because it is an XOR with a fixed mask, applying
        /// it twice returns the input: UnlockDriver(UnlockDriver(x)) == x.
        /// </summary>
        private static uint UnlockDriver(uint Value)
        {
            return Value ^ (uint)AUTH_KEY;
        }


        /// <summary>
        /// Output is echoed only after the process exits, and standard error is not redirected, so
        /// it reaches the console directly and may appear earlier.
        /// </summary>
        private void RunDFUUtil(string DFUUtil, string Commands)
		{
			Process       Proc;

			Proc = new Process();
			Proc.StartInfo.UseShellExecute = false;
			Proc.StartInfo.RedirectStandardOutput = true;
			Proc.StartInfo.FileName = DFUUtil;
			Proc.StartInfo.Arguments = Commands;
			Proc.Start();
			// Reading to the end before WaitForExit matters: waiting first could block forever
			// once the child fills the redirected pipe.
			string output = Proc.StandardOutput.ReadToEnd();
			Proc.WaitForExit();
			Proc.Dispose();
			Console.Write(output);
			Console.WriteLine();
		}

		/// <summary>
		/// Relative names resolve against the current working directory, not the executable's
		/// folder, so ".\\interfaces\\SWDLINK2.hex" depends on where the tool is started from.
		/// </summary>
		private string GetAbsolutePath(string FileName)
		{
			// Rooted paths are returned unchanged without further checks.
			if (Path.IsPathRooted(FileName))
			{
				return FileName;
			} else
			{
				var relative = new Uri(FileName, UriKind.Relative);
				var path = Environment.CurrentDirectory;
				// The trailing separator makes the working directory the base folder. Without it,
				// base C:\Tools combined with a.hex would drop the last segment and give C:\a.hex
				// instead of C:\Tools\a.hex.
				var fullPath = new Uri(new Uri(path + Path.DirectorySeparatorChar), relative);
				// LocalPath converts the combined file URI back into a native path string.
				return fullPath.LocalPath;
			}
		}
		
		/// <summary>
		/// Turns a string of hex digit pairs into bytes, ignoring spaces; for example, "1A 2B"
		/// becomes {0x1A, 0x2B}.
		/// </summary>
		private Byte[] ParseHexInput(string Input)
		{
            List<Byte>    HexBytes;
			HexBytes = new List<Byte>();
			Input = Regex.Replace(Input, " ", "");
			// A lone "0" is accepted as shorthand for one zero byte, even though its digit count
			// is odd.
			if (Input == "0")
			{
                HexBytes.Add(0x00);
                return HexBytes.ToArray();
			}
			// Any other odd count, such as "ABC", is rejected before any pair is parsed.
			if (Input.Length % 2 != 0)
			{
				throw new Exception("There must be an even number of hexadecimal digits (spaces are ignored) (" + Input + ")");
			}
            for (int x = 0; x < Input.Length; x += 2)
            {
                var s = string.Format("{0}{1}", Input[x], Input[x + 1]);
                try
                {
                    // HexNumber accepts digits in either case; a non-hex pair such as "G1" raises
                    // FormatException, which is rethrown below with a generic message.
                    HexBytes.Add(byte.Parse(s, NumberStyles.HexNumber));
                }
                catch (FormatException)
                {
                    throw new Exception("Invalid format. Enter hexadecimal values using: xxxxxxxx. For example: 1A2B3C4D.");
                }
            }

            return HexBytes.ToArray();
		}

        /// <summary>
        /// Echo test: it sends one report and expects the identical bytes back. The device is
        /// closed even when Send or Receive throws.
        /// </summary>
        private void PerformCommsCheck(string SerialNumber, USBDriver.DEVICE Device, USBDriver Driver, int ReportLength)
        {
            Console.WriteLine("Performing communications check on " + SerialNumber + " @ " + Device.DevicePath + " with a report length of " + ReportLength.ToString() + "...");

            // Open device
            USBDriver.USBHANDLE Handle = Driver.Open(Device.DevicePath);

            // Create data to echo
            Byte[] Request = new Byte[ReportLength];
            Byte[] Response = new Byte[ReportLength];
            Request[0] = PACKETTYPE_ECHOTEST;
            // Byte 1 carries the payload length, 62 for the default 64. The cast keeps only the
            // low 8 bits, so a report length of 300 stores 42.
            Request[1] = (Byte)(ReportLength - 2);
            for (int i = 2; i < ReportLength; i++)
            {
                // Payload byte i holds i; for a length of 64, bytes 2..63 hold 2..63, and beyond
                // 255 the values wrap back to 0.
                Request[i] = (Byte)i;
            }

            // Open sits before the try, so if it throws there is no handle, and the exception goes
            // straight to the constructor's catch.
            try
            {
                // Echo it
                Driver.Send(Handle, Request, ReportLength, 1000);

                // Fill response buffer with a marker
                for (int i = 0; i < ReportLength; i++)
                {
                    Response[i] = 0xcc;
                }

                // Receive the response
                Driver.Receive(Handle, Response, ReportLength, 1000);

                // Compare buffers
                bool match = true;
                // The loop stops at the first differing byte and reports only its index; a
                // mismatch prints FAILED without throwing, so the finally block and the closing
                // message still run.
                for (int i = 0; i < ReportLength; i++)
                {
                    if (Response[i] != Request[i])
                    {
                        Console.WriteLine("FAILED: Mismatch at byte " + i);
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    Console.WriteLine("Communications are OK");
                }
            }
            finally
            {
                // Close device
                Driver.Close(Handle);
            }

            // Finish
            Console.WriteLine("Communications check finished");
        }
    }
	
	public static class Hex
	{
		/// <summary>
		/// The base is chosen by form. A 0x prefix or an H suffix means hex, so "0x1F" and "1FH"
		/// both give 31. Empty or all-whitespace input gives 0.
		/// </summary>
		public static UInt64 Parse(string Input)
		{
			Input = Input.Trim();
			if (Input.Length == 0) { return 0x0; }
			if (Input.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				Input = Input.Substring(2);
				return Convert.ToUInt64(Input, 16);
			} else if (Input.EndsWith("H", StringComparison.OrdinalIgnoreCase))
			{
				Input = Input.Substring(0, Input.Length - 1);
				return Convert.ToUInt64(Input, 16);
			} else if (Input.ToLower().Contains("a") || Input.ToLower().Contains("b") || Input.ToLower().Contains("c") ||
			           Input.ToLower().Contains("d") || Input.ToLower().Contains("e") || Input.ToLower().Contains("f"))
			{
				// Without a marker, any letter a–f anywhere makes the input hex, so "10" is ten
				// but "1a" is 26.
				return Convert.ToUInt64(Input, 16);
			} else
			{
				// Digits only are read as decimal, so "255" gives 255; Convert throws on a minus
				// sign or any other character.
				return Convert.ToUInt64(Input, 10);
			}
		}

		/// <summary>
		/// Checks that the text, after an optional 0x prefix in either case, has only digits and
		/// A–F; there is no trim, so surrounding spaces make it false.
		/// </summary>
		public static bool IsHexValue(string Input)
		{
			if (Input.Length == 0) { return false; }
			Input = Input.ToUpper();
			if (Input.StartsWith("0X")) { Input = Input.Substring(2); }
			foreach (char ch in Input)
			{
				if (!char.IsDigit(ch) && ch != 'A' && ch != 'B' && ch != 'C' && ch != 'D' && ch != 'E' && ch != 'F')
				{
					return false;
				}
			}
			return true;
		}
	}

	class Program
	{
		public const string VERSIONSUFFIX = ""; // Leave empty if not needed
		/// <summary>
		/// Creating the interface performs the whole run; nothing is returned to Main.
		/// </summary>
		static void Main(string[] args)
		{
			new CommandLineInterface(args);
		}

		public static string GetVersion()
		{
			string       Version;
			// Builds major.minor.revision with the minor padded to two digits; for example,
			// assembly version 1.2 with revision 6130 gives "1.02.6130".
			Version = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString("D2");
			Version = Version + "." + Revision.REV;
			if (VERSIONSUFFIX.Length > 0) { Version = Version + " "; }
			return Version;
		}

		public static string GetCopyright()
		{
			object[]       Attrs;
			AssemblyCopyrightAttribute Attr;
			Attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
			if (Attrs.Length == 0) { return ""; }
			Attr = (AssemblyCopyrightAttribute)Attrs[0];
			return Attr.Copyright;
		}

		public static string GetProductName()
		{
			object[]       Attrs;
			AssemblyProductAttribute Attr;
			Attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
			// Gives "<unknown>" when no product attribute exists; otherwise it uses the first
			// attribute's text.
			if (Attrs.Length == 0) { return "<unknown>"; }
			Attr = (AssemblyProductAttribute)Attrs[0];
			return Attr.Product;
		}
		
	}
}
