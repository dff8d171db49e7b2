/*
 * Tests start the built USBManager program as a child dotnet process and compare what it prints.
 * Bridges writes three bridge lines to a temporary file once, and Run passes that path to the
 * child in USBDRIVER_DEVICES. The ProgramTests static constructor puts a small firmware file next
 * to the test binaries. RunWithFiles appends that file and /bin/echo as dfu-util, so the program's
 * file checks pass. HexTests call Hex directly in the test process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace USBManager.Tests
{
    /// <summary>The tests' own bridges, one line each, as the stand-in driver reads them.</summary>
    static class Bridges
    {
        /// <summary>
        /// A static readonly field is set the first time Bridges is used, so both test classes
        /// share one file written once.
        /// </summary>
        public static readonly string File = Write();

        static string Write()
        {
            string Name = Path.GetTempFileName();
            // Each line has seven tab-separated fields: vendor and product IDs in hex, version,
            // device path, maker, product and serial number. The list test below shows the last
            // five fields as printed.
            System.IO.File.WriteAllText(Name,
                "1FC9\tF059\t1.3\t/dev/test/link2\tMaker A\tLink Two\tSERIAL-L2\n" +
                "0D28\t0204\t2.1\t/dev/test/dap\tMaker B\tDap Probe\tSERIAL-DAP\n" +
                "ABCD\t1234\t0.9\t/dev/test/other\tMaker C\tOdd Probe\tSERIAL-ODD\n");
            return Name;
        }
    }

    public class ProgramTests
    {
        static readonly string Firmware = Path.Combine(AppContext.BaseDirectory, "SWDLINK2.hex");

        static ProgramTests()
        {
            // The content is a single Intel HEX end-of-file record, enough for the file to exist.
            File.WriteAllText(Firmware, ":00000001FF\n");
        }

        /// <summary>Runs the built program as a user does and gives what it printed.</summary>
        static string Run(string WorkingDirectory, params string[] Args)
        {
            // Only standard output is redirected, so text written to standard error never reaches
            // the assertions.
            var Info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = WorkingDirectory };
            Info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "USBManager.dll"));
            foreach (string Arg in Args) { Info.ArgumentList.Add(Arg); }
            // The variable is set only in the child's environment, not in the test process.
            Info.Environment["USBDRIVER_DEVICES"] = Bridges.File;
            using Process Proc = Process.Start(Info);
            // Output is read to its end before WaitForExit so the child cannot block on a full
            // pipe.
            string Output = Proc.StandardOutput.ReadToEnd();
            Proc.WaitForExit();
            return Output;
        }

        static string RunWithFiles(params string[] Args)
        {
            // The caller's arguments come first and keep their order. The two file options fill
            // the last two slots.
            string[] All = new string[Args.Length + 2];
            Args.CopyTo(All, 0);
            All[Args.Length] = "--lpclink2firmware=" + Firmware;
            // echo prints its arguments back, so DfuCommandsArePassedToDfuUtil can see exactly
            // what the program passed to dfu-util.
            All[Args.Length + 1] = "--dfuutil=/bin/echo";
            return Run(AppContext.BaseDirectory, All);
        }

        [Fact]
        public void HelpShowsBannerAndOptionsEvenWithoutFiles()
        {
            // The firmware path does not exist, yet no "not found" appears, so help is handled
            // before the file checks.
            string Output = Run(AppContext.BaseDirectory, "-h", "--lpclink2firmware=/nonexistent.hex");
            Assert.StartsWith("USBManager" + Environment.NewLine + "1.02.6130" + Environment.NewLine, Output);
            Assert.Contains("--commscheck=\"serialnumber\"", Output);
            Assert.DoesNotContain("not found", Output);

            Output = Run(AppContext.BaseDirectory, "-?", "--nobanner");
            Assert.DoesNotContain("1.02.6130", Output);
            Assert.Contains("--reportlength=length", Output);
        }

        [Fact]
        public void MissingFirmwareOrDfuUtilStopsWithAbsolutePath()
        {
            string Directory = Path.GetTempPath();
            // The relative name is resolved against the child's working directory, the temporary
            // folder. The program stops before it reports the driver.
            string Output = Run(Directory, "--list", "--lpclink2firmware=missing.hex", "--dfuutil=/bin/echo");
            Assert.Contains("File '" + Path.Combine(Directory, "missing.hex") + "' not found", Output);
            Assert.DoesNotContain("Using USB Driver", Output);

            Output = Run(Directory, "--list", "--lpclink2firmware=" + Firmware, "--dfuutil=no-dfu-util");
            Assert.Contains("File '" + Path.Combine(Directory, "no-dfu-util") + "' not found", Output);
        }

        [Fact]
        public void DfuCommandsArePassedToDfuUtil()
        {
            string Output = RunWithFiles("--nobanner", "--dfucmds=-l -d 1fc9:000c");
            // The first line is echo printing the passed commands. The extra blank line also comes
            // from the program's output.
            Assert.Equal("-l -d 1fc9:000c" + Environment.NewLine + Environment.NewLine, Output);
        }

        [Fact]
        public void BannerNamesDriverVersion()
        {
            Assert.Contains("Use -h to get some help" + Environment.NewLine + Environment.NewLine + "Using USB Driver 1.0", RunWithFiles());
        }

        [Fact]
        public void ListShowsEachBridgeWithItsType()
        {
            string Output = RunWithFiles("--list", "--nobanner");
            // The third bridge's product ID field, 1234, is hex, so it prints as 4660 in decimal
            // (0x1234 = 4660).
            Assert.Equal(string.Join(Environment.NewLine,
                "/dev/test/link2", "  Maker A, Link Two, Serial: SERIAL-L2", "  Bridge version 1.3", "  SWD over Link2",
                "/dev/test/dap", "  Maker B, Dap Probe, Serial: SERIAL-DAP", "  Bridge version 2.1", "  CMSIS-DAP/DAP-Link",
                "/dev/test/other", "  Maker C, Odd Probe, Serial: SERIAL-ODD", "  Bridge version 0.9", "  !!! Unknown bridge 4660 !!!", ""), Output);
        }

        [Fact]
        public void SerialListShowsSerialNumbersOnly()
        {
            Assert.Equal("SERIAL-L2\nSERIAL-DAP\nSERIAL-ODD\n".Replace("\n", Environment.NewLine), RunWithFiles("--seriallist", "--nobanner"));
        }

        [Fact]
        public void CommsCheckEchoesThroughTheNamedBridge()
        {
            string Output = RunWithFiles("--nobanner", "--commscheck=SERIAL-DAP");
            // With no --reportlength, the check uses 64.
            Assert.Contains("on SERIAL-DAP @ /dev/test/dap with a report length of 64...", Output);
            Assert.Contains("Communications are OK" + Environment.NewLine + "Communications check finished", Output);

            Output = RunWithFiles("--nobanner", "--commscheck=SERIAL-L2", "--reportlength=8");
            Assert.Contains("with a report length of 8...", Output);
            Assert.Contains("Communications are OK", Output);

            // Serial matching is case-sensitive: "serial-dap" does not find SERIAL-DAP, and that
            // one message is the whole output.
            Output = RunWithFiles("--nobanner", "--commscheck=serial-dap");
            Assert.Equal("Unable to perform communication check. Bridge serial-dap not found" + Environment.NewLine, Output);
        }
    }

    public class HexTests
    {
        [Fact]
        public void ParseReadsHexByPrefixSuffixOrLettersElseDecimal()
        {
            // Surrounding spaces are trimmed. A 0x prefix or an h suffix marks hex. Letters alone,
            // as in "ff", also mean hex. Digits alone are read as decimal. Blank input gives 0,
            // and a non-hex letter such as g throws FormatException.
            Assert.Equal(0x1Aul, Hex.Parse(" 0x1a "));
            Assert.Equal(0x10ul, Hex.Parse("10h"));
            Assert.Equal(0xFFul, Hex.Parse("ff"));
            Assert.Equal(10ul, Hex.Parse("10"));
            Assert.Equal(0ul, Hex.Parse("  "));
            Assert.Throws<FormatException>(() => Hex.Parse("1g"));
        }

        [Fact]
        public void IsHexValueAcceptsDigitsAndLettersAToF()
        {
            Assert.True(Hex.IsHexValue("0x1aF9"));
            // A bare "0x" counts as a hex value, while the empty string does not.
            Assert.True(Hex.IsHexValue("0x"));
            Assert.False(Hex.IsHexValue(""));
            Assert.False(Hex.IsHexValue("12G"));
        }
    }
}
