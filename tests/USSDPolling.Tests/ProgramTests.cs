/*
 * Runs the built USSDPolling.exe under mono as a child process and checks its standard output for
 * each case: no arguments, the /r switch, a single argument, a port that does not exist, and a
 * polling run against a Python modem stub with a shared library preloaded. Each test asserts on
 * the text's start, end or a contained line.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace USSDPolling.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Goes five levels up from the test output folder, e.g.
        /// tests/USSDPolling.Tests/bin/Debug/&lt;tfm&gt;/ to the repository root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// The Debug net48 build must already exist here, or every test fails to start it.
        /// </summary>
        static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/USSDPolling.exe");

        // Runs the built exe under mono as a user would, with standard input closed.
        internal static string Run(string? preload, params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardInput = true };
            start.ArgumentList.Add(Exe);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // Makes mono read and write UTF-8, which the Cyrillic assertions need.
            start.Environment["LANG"] = "C.UTF-8";
            if (preload != null) start.Environment["LD_PRELOAD"] = preload;
            using var process = Process.Start(start)!;
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe from blocking both
            // processes.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Normalizes line endings so the assertions can use \n alone.
            return output.Replace("\r\n", "\n");
        }

        [Fact]
        public void NoArgumentsShowsEnglishInstruction()
        {
            string output = Run(null);
            Assert.StartsWith("Application for polling 3G modem by means of USSD commands", output);
            Assert.Contains("\nSyntax:\tUSSDPolling [/r] COMx UC1 [UC2]...[UCn]\n", output);
            Assert.EndsWith("\nPress Enter to exit...\n", output);
        }

        [Fact]
        public void SlashRShowsRussianInstruction()
        {
            string output = Run(null, "/r");
            Assert.StartsWith("Программа опроса 3G модема при помощи USSD команд", output);
            Assert.EndsWith("\nPress Enter to exit...\n", output);
        }

        [Fact]
        public void SingleArgumentAsksForTwoAndShowsInstruction()
        {
            string output = Run(null, "COM1");
            Assert.StartsWith("You need to specify at least two parameters: port number and USSD command.\n\nApplication for polling 3G modem", output);
            Assert.EndsWith("\nPress Enter to exit...\n", output);
        }

        [Fact]
        public void MissingPortListsSystemPorts()
        {
            string output = Run(null, "COM99", "*100#");
            Assert.StartsWith("Port 'COM99' not present in the system\n\nIn the system present following ports:\n", output);
            // Only /dev entries starting with ttyS, ttyUSB or ttyACM are checked, and extra lines
            // in the output are not rejected.
            foreach (string port in Directory.GetFiles("/dev", "tty*"))
                if (port.StartsWith("/dev/ttyS") || port.StartsWith("/dev/ttyUSB") || port.StartsWith("/dev/ttyACM"))
                    Assert.Contains("\t" + port + "\n", output);
            Assert.EndsWith("\nPress Enter to exit...\n", output);
        }

        [Fact]
        public void PollingPrintsEachCodeWithDecodedReply()
        {
            const string port = "/dev/ttyUSB9";
            var modem = Process.Start("python3", new[] { Path.Combine(Root, "stubs/modem.py"), port, "*100#=Balance 125.50", "*102#=Остаток 1024 МБ", "*105#:Balance 7.5", "*106#:Paid 7.5 rub" })!;
            try
            {
                // Polls every 100 ms, up to 300 tries (about 30 seconds), until the stub has made
                // the port path a symbolic link.
                for (int wait = 0; new FileInfo(port).LinkTarget == null && wait < 300; wait++) System.Threading.Thread.Sleep(100);
                // The exe gets the name in lower case, /dev/ttyusb9, and the expected output
                // follows this argument order, not the stub's.
                string output = Run(Path.Combine(Root, "stubs/modemlines.so"), port.ToLower(), "*100#", "*105#", "*106#", "*102#", "*999#");
                // A reply in plain text, whatever its length, is shown as it came and polling goes on.
                Assert.EndsWith("\nCommand: *100#\nBalance 125.50\n\nCommand: *105#\nBalance 7.5\n\nCommand: *106#\nPaid 7.5 rub\n\nCommand: *102#\nОстаток 1024 МБ\n\nCommand: *999#\n\n\nPress Enter to exit...\n", output);
            }
            finally
            {
                // Runs in finally so the stub is stopped even when an assertion fails.
                Process.Start("kill", modem.Id.ToString())!.WaitForExit();
                modem.WaitForExit();
            }
        }
    }
}
