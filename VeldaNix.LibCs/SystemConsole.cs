using System;
using System.Runtime.InteropServices;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// The console of a program built as a Windows (GUI) executable: made visible on demand, and
    /// kept open at exit with --pause.
    /// </summary>
    public static class SystemConsole
    {
        const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        static bool pause;

        /// <summary>
        /// Takes --pause (or -p among short options): the process then waits for a key before it
        /// ends, whichever way it ends.
        /// </summary>
        public static void ReadArgs(string[] args)
        {
            foreach (string arg in args)
            {
                bool shortOptions = arg.StartsWith("-") && !arg.StartsWith("--");
                // In a cluster, what follows -v is its level, not options.
                if (arg == "--pause" || (shortOptions && arg.Split('v')[0].IndexOf('p') > 0))
                    pause = true;
            }
            if (pause)
                AppDomain.CurrentDomain.ProcessExit += delegate { WaitForKey(); };
        }

        static void WaitForKey()
        {
            Console.WriteLine("Press any key to exit...");
            if (Console.IsInputRedirected)
                Console.In.Read();
            else
                Console.ReadKey(true);
        }

        /// <summary>
        /// On Windows, attaches the parent's console, or opens a new one. Elsewhere the process
        /// already writes to its terminal.
        /// </summary>
        public static void Show()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
                AllocConsole();
        }
    }
}
