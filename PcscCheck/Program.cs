/*
 * Entry point of a checker that runs either on the console or as a WinForms window. _Main first
 * hands the raw arguments to the console and logger, logs system details, and calls ParseArgs to
 * set the private flags. It then checks the assemblies and that the operating system is 64-bit,
 * and may hand off to Uac for elevation. In console mode it builds a PcscChecklist, passes Tell as
 * its progress callback and gives the outcome to Done. Otherwise it passes the flags to MainForm.
 * Early failures return 1, the elevation branch returns -1, and a completed run ends the process
 * with code 0.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;

namespace PcscCheck
{
    public class Program : CLIProgram
    {
        /// <summary>
        /// Used in log lines, the usage text, the syntax-error hint and as the program name given
        /// to Getopt.
        /// </summary>
        public const string ProgName = "PcscCheck64";
        public const bool Is32BitBinary = false;
        public const bool Is64BitBinary = true;

        /// <summary>
        /// Cleared by --no-diagnostics. In console mode false means no checklist is built at all.
        /// The value is also passed to MainForm.
        /// </summary>
        private bool run_diagnostics = true;

        /// <summary>
        /// Set by --quiet. It suppresses the banner and every line Tell would print, but Done still
        /// prints the final summary.
        /// </summary>
        private bool quiet_mode = false;

        /// <summary>
        /// Set by --console, which also shows the system console. It selects the checklist path
        /// instead of the form.
        /// </summary>
        private bool cli_not_gui_mode = false;
        /// <summary>
        /// Set by --elevate, and only consulted when the process is not already elevated.
        /// </summary>
        private bool elevation_required = false;

        /// <summary>
        /// Filled from Uac in _Main before either mode starts, then handed to the checklist and to
        /// MainForm.
        /// </summary>
        private bool is_elevated = false;

        /// <summary>
        /// Each value is the letter of the short option in getopt's option string, so that short
        /// and long options give the same code.
        /// </summary>
        enum KnownOptions
        {
            NO_DIAGNOSTICS = 'n',
            ELEVATE = 'e',
            QUIET = 'q',
            VERBOSE = 'v',
            CONSOLE = 'c',
            PAUSE = 'p',
            HELP = 'h'
        }

        [STAThread]
        static int Main(string[] args)
        {
            // An instance is needed because ParseArgs writes the options into instance fields that
            // the rest of _Main reads.
            Program o = new Program();
            int ret = o._Main(args);

            // Only reached when _Main returns early with 1 or -1. A completed run calls
            // Environment.Exit(0), which ends the process before this line runs.
            Logger.Info("{0} exiting, code {1}", ProgName, ret);
            return ret;
        }

        private int _Main(string[] args)
        {
            /*
             * Process command line
             */
            SystemConsole.ReadArgs(args);
            // Both readers see the raw arguments before getopt parsing, so their settings already
            // apply to everything logged afterwards, including rejected arguments.
            Logger.ReadArgs(args);

            /*
             * If an unexpected error occur, make sure it will be logged
             */
            AppDomain.CurrentDomain.UnhandledException += delegate(System.Object sender, UnhandledExceptionEventArgs eventArgs) {
                // The handler only logs. The runtime still terminates the process after an
                // unhandled exception.
                Logger.Fatal("Fatal exception in Application");
                Logger.Fatal(eventArgs.ExceptionObject.ToString());
            };

            /* 
             * Greetings message
             */
            Logger.Info("{0} version {1}", ProgName, AppInfo.Version);
            // These details are logged before option parsing, so they appear even when the
            // arguments are rejected.
            Logger.Info("Running on {0} {1} ({2})", SysInfo.OperatingSystem, SysInfo.OSVersion, SysInfo.SystemIs64Bit ? "64bit" : "32bit");
            Logger.Info("Computer is a {0} with {1} core(s) and {2} of memory", SysInfo.ProcessorArchitecture, SysInfo.ProcessorCount, SysInfo.PhysicalMemory);

            /* 
             * Parse command line arguments, early exit if something is wrong
             */
            if (!ParseArgs(args))
                return 1;

            /*
             * Integrity check of assemblies
             */
            if (!AppUtils.VerifyAssemblies(true))
                return 1;

            /*
             * Check that the software is running on a compatible Windows flavor
             */
            if (!Environment.Is64BitOperatingSystem)
            {
                // This tests the operating system, not the process. The error is shown in a
                // message box as well as the log, whatever mode was requested.
                Logger.Fatal("{0} does not support 32bit systems", ProgName);
                MessageBox.Show(
                    "You are running the 64bit version of PcscCheck, but your operating system is 32bit.\n\nPlease use PcscCheck32.exe instead.",
                    "PcscCheck64 not supported on Windows 32bit",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                    );
                return 1;
            }

            /*
             * Check if computer is already elevated (administrator)
             */
            Uac uac = new Uac();
            is_elevated = uac.IsProcessElevated();
            if (is_elevated)
            {
                Logger.Info("Running elevated (launch by admin)");
            }
            else
            {
                // An already elevated process ignores --elevate entirely.
                if (elevation_required)
                {
                    Logger.Info("Elevation required...");
                    // The same arguments, including --elevate, go to RunAsAdmin. Both outcomes
                    // return -1, so this unelevated instance stops here and only the log line
                    // tells success from failure.
                    if (uac.RunAsAdmin(args))
                    {
                        Logger.Info("Elevation done, running the software");
                        return -1;
                    }
                    else
                    {
                        Logger.Fatal("Elevation failed!");
                        return -1;
                    }
                }
            }

            /*
             * Show the Banner, if not in "quiet" mode
             */
            if (!quiet_mode)
                Banner();

            /*
             * Run in CLI mode: we make the system console visible right now, start the test run, and exit
             */
            if (cli_not_gui_mode)
            {
                // With --console and --no-diagnostics together, nothing runs and the process exits
                // with 0 right after the banner.
                if (run_diagnostics)
                {
                    String advice;
                    PcscChecklist checklist;
                    checklist = new PcscChecklist();
                    // Teller and IsElevated are set before Run. Run reports each step through Tell
                    // and returns the overall result plus advice, which Done prints.
                    checklist.Teller = Tell;
                    checklist.IsElevated = is_elevated;
                    var ret = checklist.Run(out advice);
                    Done(ret, advice);
                }
            }

                /*
                 * Else, run in GUI mode: show the main form, and exit once it is closed
                 */
            else
            {
                Logger.Info("Starting GUI");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Application.Run blocks until the form closes. The form receives the raw
                // arguments and the parsed flags rather than this object.
                Application.Run(new MainForm(args, is_elevated, run_diagnostics, quiet_mode));
                Logger.Info("GUI has exited");
            }

            Logger.Trace("Done");
            // Environment.Exit ends the process with code 0, so on this path neither the return
            // below nor Main's exit log line is reached.
            Environment.Exit(0);
            return 0;
        }

        private void Banner()
        {
            ConsoleColor(ConsoleColorScheme.Banner);
            Console.WriteLine(" _____             _____ _           _   ");
            Console.WriteLine("|  _  |___ ___ ___|     | |_ ___ ___| |_ ");
            Console.WriteLine("|   __|  _|_ -|  _|   --|   | -_|  _| '_|");
            Console.WriteLine("|__|  |___|___|___|_____|_|_|___|___|_,_|");
            ConsoleColor(ConsoleColorScheme.Normal);
            Console.WriteLine();
        }

        private void Done(PcscChecklist.ResultE Result, String FinalAdvice)
        {
            Console.WriteLine();

            // Each label plus its padding takes nine characters, so the messages start in the same
            // column. Unconclusive reuses the warning colour and the WARNING label, and differs
            // only in its text. A ResultE value outside these four cases prints only the
            // surrounding blank lines.
            switch (Result)
            {
                case PcscChecklist.ResultE.Success:
                    ConsoleColor(ConsoleColorScheme.Success);
                    Console.Write("SUCCCESS {0}", "All tests have been run successfully");
                    ConsoleColor();
                    break;

                case PcscChecklist.ResultE.Warning:
                    ConsoleColor(ConsoleColorScheme.Warning);
                    Console.Write("WARNING  {0}", "Some tests have returned a warning");
                    ConsoleColor();
                    break;

                case PcscChecklist.ResultE.Error:
                    ConsoleColor(ConsoleColorScheme.Error);
                    Console.Write("ERROR    {0}", "Some tests have failed");
                    ConsoleColor();
                    break;

                case PcscChecklist.ResultE.Unconclusive:
                    ConsoleColor(ConsoleColorScheme.Warning);
                    Console.Write("WARNING  {0}", "Some tests have not been run");
                    ConsoleColor();
                    break;
            }

            Console.WriteLine();

            // Advice is printed only when it is neither null nor empty, in the Info colour scheme.
            if (!String.IsNullOrEmpty(FinalAdvice))
            {
                ConsoleColor(ConsoleColorScheme.Info);
                Console.Write(FinalAdvice);
                ConsoleColor();
                Console.WriteLine();
            }
        }

        private void Tell(PcscChecklist.GravityE Gravity, String Caption, String[] Advices)
        {
            if (!quiet_mode)
            {
                // Each label plus its padding takes eight characters. That matches the eight-space
                // prefix used for captions with any other gravity and for each advice line, so all
                // text lines up in one column.
                switch (Gravity)
                {
                    case PcscChecklist.GravityE.Error:
                        ConsoleColor(ConsoleColorScheme.Error);
                        Console.WriteLine("ERROR   {0}", Caption);
                        break;

                    case PcscChecklist.GravityE.Warning:
                        ConsoleColor(ConsoleColorScheme.Warning);
                        Console.WriteLine("WARNING {0}", Caption);
                        break;

                    case PcscChecklist.GravityE.Info:
                        ConsoleColor(ConsoleColorScheme.Info);
                        Console.WriteLine("INFO    {0}", Caption);
                        break;

                    default:
                        ConsoleColor(ConsoleColorScheme.Normal);
                        Console.WriteLine("        {0}", Caption);
                        break;
                }
                ConsoleColor();

                // A null Advices array means only the caption line is printed.
                if (Advices != null)
                {
                    foreach (var advice in Advices)
                    {
                        Console.WriteLine("        {0}", advice);
                    }
                }
            }
        }

        private void Usage()
        {
            Console.WriteLine("Usage: {0} [options]", ProgName);
            Console.WriteLine("\toptions:");
            Console.WriteLine("\t\t--no-diagnostics     Don't run the diagnostics");
            Console.WriteLine("\t\t--elevate            User->Admin elevation");
            Console.WriteLine("\t\t--quiet              Quiet mode");
            Console.WriteLine("\t\t--verbose [level]    Enable trace/debug output");
            Console.WriteLine("\t\t--console            Use the console (not the GUI)");
            Console.WriteLine("\t\t--pause              Keep the console open after exiting");
        }

        private bool ParseArgs(string[] args)
        {
            var optList = new List<LongOpt>();
            optList.Add(new LongOpt("no-diagnostics", Argument.No, null, (int)KnownOptions.NO_DIAGNOSTICS));
            optList.Add(new LongOpt("elevate", Argument.No, null, (int)KnownOptions.ELEVATE));
            optList.Add(new LongOpt("verbose", Argument.Optional, null, (int)KnownOptions.VERBOSE));
            optList.Add(new LongOpt("console", Argument.No, null, (int)KnownOptions.CONSOLE));
            optList.Add(new LongOpt("quiet", Argument.No, null, (int)KnownOptions.QUIET));
            optList.Add(new LongOpt("pause", Argument.No, null, (int)KnownOptions.PAUSE));
            optList.Add(new LongOpt("help", Argument.No, null, (int)KnownOptions.HELP));

            // Each letter in the option string matches a KnownOptions value. "v::" gives -v an
            // optional argument, matching Argument.Optional on --verbose. With Opterr set, getopt
            // reports bad options itself before the default case prints the hint.
            Getopt g = new Getopt(ProgName, args, "neqv::cph", optList.ToArray());
            g.Opterr = true;

            int c;
            string optArg;
            while ((c = g.getopt()) != -1)
            {
                optArg = g.Optarg;
                // A leading '=' is stripped, so an argument value of "=3" becomes "3" before it is
                // parsed as a number.
                if ((optArg != null) && (optArg.StartsWith("=")))
                    optArg = optArg.Substring(1);

                switch ((KnownOptions)c)
                {
                    case KnownOptions.NO_DIAGNOSTICS:
                        run_diagnostics = false;
                        break;

                    case KnownOptions.QUIET:
                        quiet_mode = true;
                        break;

                    case KnownOptions.ELEVATE:
                        elevation_required = true;
                        break;

                    case KnownOptions.CONSOLE:
                        // The console is shown at once, so the banner and any later output are
                        // visible in console mode.
                        SystemConsole.Show();
                        cli_not_gui_mode = true;
                        break;

                    case KnownOptions.VERBOSE:
                        SystemConsole.Show();
                        // Trace is the default level. A value that parses as an integer replaces
                        // it: "--verbose=2" gives "2", then IntToLevel(2). A non-numeric value
                        // keeps Trace.
                        Logger.ConsoleLevel = Logger.Level.Trace;
                        int l;
                        if ((optArg != null) && int.TryParse(optArg, out l))
                            Logger.ConsoleLevel = Logger.IntToLevel(l);
                        break;

                    case KnownOptions.PAUSE:
                        // SystemConsole.ReadArgs has already taken it.
                        break;

                    case KnownOptions.HELP:
                        Usage();
                        // Help and syntax errors both return false, which makes _Main exit with 1
                        // before any other check runs.
                        return false;

                    default:
                        // This catches any code that is not a KnownOptions value, such as what
                        // getopt returns for an unrecognised option.
                        Console.WriteLine("Syntax error. Try {0} --help for help.", ProgName);
                        return false;
                }
            }

            return true;
        }
    }
}
