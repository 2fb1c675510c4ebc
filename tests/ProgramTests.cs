/*
 * Starts the built executable under Mono as a child process, and checks its exit code and standard
 * output for each command-line option. Start is shared with the checklist tests. Given a registry
 * folder, it points the child at that folder and removes the variables that would show it the
 * computer laid out in this process; given null, the child inherits that layout. Run wraps Start
 * for the usual case of reading all output and waiting for the exit. Each test instance has its
 * own registry folder path, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Xunit;

namespace Tests
{
    /// <summary>
    /// PcscCheck64.exe started under Mono, as a user starts it, on an empty stand-in computer (a
    /// registry of its own, no Windows folder, no readers). In the Computer collection: the
    /// versions server and the environment are the other tests' too.
    /// </summary>
    [Collection("Computer")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A distinct folder per test instance, so runs never share registry state. Nothing here
        /// creates it; the child or a test does.
        /// </summary>
        readonly string registry = Path.Combine(Path.GetTempPath(), "reg-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(registry))
                Directory.Delete(registry, true);
        }

        /// <summary>
        /// Exit code and full standard output of one finished run.
        /// </summary>
        internal class Result
        {
            public int ExitCode;
            public string Output;
        }

        internal static Process Start(string exe, string args, string registry, bool display = false)
        {
            // Taken relative to the test output folder. An absolute exe path passes through
            // Path.Combine unchanged, which lets the missing-assembly test run a copy elsewhere.
            exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            // The path is quoted so that a base directory containing spaces stays one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Standard input is redirected so that a test can answer the pause prompt. Standard
            // error is redirected but never read.
            info.RedirectStandardInput = true;
            // Without a registry of its own, the process runs on the computer laid out in this one.
            if (registry != null)
            {
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
                // Removing these two variables along with the new registry path leaves the child
                // with no Windows folder and no readers.
                info.EnvironmentVariables.Remove("windir");
                info.EnvironmentVariables.Remove("WINSCARD_READERS");
            }
            // Without DISPLAY the child has no X display; only the window test keeps it.
            if (!display)
                info.EnvironmentVariables.Remove("DISPLAY");
            return Process.Start(info);
        }

        Result Run(string args, string exe = "PcscCheck64.exe")
        {
            using (Process process = Start(exe, args, registry))
            {
                string output = process.StandardOutput.ReadToEnd();
                // Output is read to the end before the wait, so a full pipe cannot stall the
                // child; the 60-second wait then only confirms the exit.
                Assert.True(process.WaitForExit(60000));
                return new Result { ExitCode = process.ExitCode, Output = output };
            }
        }

        [Fact]
        public void Help_AndUnknownOption()
        {
            foreach (string option in new[] { "--help", "-h" })
            {
                Result help = Run(option);
                // Help exits with code 1, just as a syntax error does.
                Assert.Equal(1, help.ExitCode);
                Assert.StartsWith("Usage: PcscCheck64 [options]", help.Output);
                Assert.Contains("--pause              Keep the console open after exiting", help.Output);
            }

            Result wrong = Run("--console --bogus");
            Assert.Equal(1, wrong.ExitCode);
            Assert.Equal("Syntax error. Try PcscCheck64 --help for help.", wrong.Output.Trim());
        }

        [Fact]
        public void Console_OnAnEmptyComputer()
        {
            Result result = Run("--console");

            Assert.Equal(0, result.ExitCode);
            Assert.StartsWith(" _____             _____ _           _", result.Output);
            Assert.Contains("        Current version of PcscCheck64.exe is ", result.Output);
            Assert.Contains("ERROR   The Smart Card Service is not installed", result.Output);
            Assert.Contains("INFO    Skipping further PC/SC tests since the Smart Card service is not running", result.Output);
            // EndsWith is checked inside Assert.True so that a failure message shows the whole
            // output.
            Assert.True(result.Output.EndsWith("ERROR    Some tests have failed" + Environment.NewLine), result.Output);
            Assert.DoesNotContain("[Info]", result.Output);
        }

        [Fact]
        public void QuietAndNoDiagnostics()
        {
            foreach (string options in new[] { "--console --quiet", "-cq" })
            {
                Result quiet = Run(options);
                Assert.Equal(0, quiet.ExitCode);
                Assert.Equal("ERROR    Some tests have failed", quiet.Output.Trim());
            }

            Result banner = Run("--console --no-diagnostics");
            Assert.Equal(0, banner.ExitCode);
            Assert.EndsWith("|__|  |___|___|___|_____|_|_|___|___|_,_|", banner.Output.Trim());
        }

        [Fact]
        public void Verbose_LogsDownToTheLevel()
        {
            // --verbose alone logs down to Trace. -v2 keeps only Error and above, and -v4 keeps
            // Info and above, so higher numbers mean more detail.
            string trace = Run("-cq --verbose").Output;
            Assert.Contains("[Trace] Querying https://files.vendor.example/versions/ ...", trace);
            Assert.Contains("[Info] Service SCardSvr is not installed", trace);
            // The greeting is logged before --verbose is read.
            Assert.DoesNotContain("[Info] PcscCheck64 version", trace);

            foreach (string options in new[] { "-cq --verbose=2", "-cq -v2" })
            {
                string errors = Run(options).Output;
                Assert.Contains("[Error] The Smart Card Service is not installed", errors);
                Assert.DoesNotContain("[Info]", errors);
            }

            string info = Run("-cq -v4").Output;
            Assert.Contains("[Info] Service SCardSvr is not installed", info);
            Assert.DoesNotContain("[Trace]", info);
        }

        [Fact]
        public void Pause_WaitsForAKey()
        {
            using (Process process = Start("PcscCheck64.exe", "--console --no-diagnostics --pause", registry))
            {
                string line;
                // Reads lines until the prompt or the end of output. At the end of output, line is
                // null and the next check fails.
                while ((line = process.StandardOutput.ReadLine()) != null && line != "Press any key to exit...")
                    ;
                Assert.Equal("Press any key to exit...", line);
                // One second without exiting shows that the child is waiting for a key.
                Assert.False(process.WaitForExit(1000));

                process.StandardInput.Write("x");
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(10000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void MissingAssembly_StopsTheStart()
        {
            // The copy sits inside the registry folder, so Dispose removes it too.
            string copy = Path.Combine(registry, "bin");
            Directory.CreateDirectory(copy);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (Path.GetFileName(file) != "Newtonsoft.Json.dll")
                    File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));

            // Every file except Newtonsoft.Json.dll is copied. The copy then cannot load that
            // assembly, exits with 1 and runs no tests.
            Result result = Run("--console --verbose", Path.Combine(copy, "PcscCheck64.exe"));

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("[Fatal] Assembly Newtonsoft.Json failed to load", result.Output);
            Assert.DoesNotContain("Some tests", result.Output);
        }

        [Fact]
        public void NoOption_OpensTheMainWindow()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "the GUI test needs an X display (Xvfb)");

            // Lines are read up to the checklist result, which is logged at Error level and so
            // shows at verbosity 4. This means the check-up has run before the window is looked
            // for.
            using (Process process = Start("PcscCheck64.exe", "--verbose=4", registry, true))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("[Error] Checklist result is"))
                    ;
                try
                {
                    Assert.NotNull(line);
                    // Searches the X display for a window whose name starts with the application
                    // title. Non-empty output means such a window exists.
                    Process xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --name \"^VeldaNix PC/SC Check \"") { UseShellExecute = false, RedirectStandardOutput = true });
                    Assert.NotEmpty(xdotool.StandardOutput.ReadToEnd().Trim());
                }
                finally
                {
                    // Killed in finally, so a failing assertion does not leave the window process
                    // running.
                    process.Kill();
                }
            }
        }
    }
}
