using System;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Application-wide log. A line reaches the console only when its level is within
    /// ConsoleLevel, which is None by default: callers that print their own output (PcscChecklist's
    /// Teller) would otherwise see every line twice.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Ordered from the quietest to the most verbose, so that a level is shown when it is lower
        /// than or equal to ConsoleLevel.
        /// </summary>
        public enum Level
        {
            None = 0,
            Fatal = 1,
            Error = 2,
            Warning = 3,
            Info = 4,
            Debug = 5,
            Trace = 6
        }

        public static Level ConsoleLevel = Level.None;

        /// <summary>
        /// Maps a verbosity number to a level, e.g. 2 gives Error and 6 or more gives Trace. A
        /// negative number gives None.
        /// </summary>
        public static Level IntToLevel(int value)
        {
            if (value <= (int)Level.None)
                return Level.None;
            if (value >= (int)Level.Trace)
                return Level.Trace;
            return (Level)value;
        }

        /// <summary>
        /// Records the command line in the log. The console level is not taken from here: the
        /// program sets it when it parses --verbose.
        /// </summary>
        public static void ReadArgs(string[] args)
        {
            Trace("Command line: {0}", string.Join(" ", args));
        }

        public static void Trace(string format, params object[] args)
        {
            Write(Level.Trace, format, args);
        }

        public static void Debug(string format, params object[] args)
        {
            Write(Level.Debug, format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write(Level.Info, format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Write(Level.Warning, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write(Level.Error, format, args);
        }

        public static void Fatal(string format, params object[] args)
        {
            Write(Level.Fatal, format, args);
        }

        static void Write(Level level, string format, object[] args)
        {
            if (level > ConsoleLevel)
                return;

            // Messages given without arguments are written as they are, since they may hold braces.
            string message = ((args == null) || (args.Length == 0)) ? format : string.Format(format, args);
            Console.WriteLine("[{0}] {1}", level, message);
        }
    }
}
