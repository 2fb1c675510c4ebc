using System;
using System.Text;

namespace VeldaNix.LibCs
{
    public enum Argument
    {
        No,
        Required,
        Optional
    }

    /// <summary>
    /// A long option: --name, or --name=value. getopt returns val, or stores it in flag and returns
    /// 0 when a flag is given.
    /// </summary>
    public class LongOpt
    {
        public readonly string Name;
        public readonly Argument HasArg;
        public readonly StringBuilder Flag;
        public readonly int Val;

        public LongOpt(string name, Argument hasArg, StringBuilder flag, int val)
        {
            Name = name;
            HasArg = hasArg;
            Flag = flag;
            Val = val;
        }
    }

    /// <summary>
    /// Command-line parsing in the manner of GNU getopt_long. Short options may be clustered (-cq);
    /// in optstring a letter followed by ':' takes an argument, attached or as the next word, and
    /// one followed by '::' takes an optional argument, attached only (-v3). Arguments that are not
    /// options are passed over; "--" ends the options.
    /// </summary>
    public class Getopt
    {
        readonly string progname;
        readonly string[] argv;
        readonly string optstring;
        readonly LongOpt[] longopts;

        /// <summary>
        /// Index of the next word of argv, and position within a cluster of short options (0 when
        /// none is under way).
        /// </summary>
        int optind;
        int nextchar;

        /// <summary>
        /// Print a message on stderr for an unknown option or a missing argument.
        /// </summary>
        public bool Opterr = true;

        /// <summary>
        /// The argument of the option just returned, or null.
        /// </summary>
        public string Optarg;

        public Getopt(string progname, string[] argv, string optstring, LongOpt[] longopts)
        {
            this.progname = progname;
            this.argv = argv;
            this.optstring = optstring;
            this.longopts = longopts ?? new LongOpt[0];
        }

        /// <summary>
        /// The next option's value (its letter for a short option), '?' for an unknown option or a
        /// missing argument, -1 when there are no more options.
        /// </summary>
        public int getopt()
        {
            Optarg = null;

            if (nextchar == 0)
            {
                while ((optind < argv.Length) && ((argv[optind].Length < 2) || (argv[optind][0] != '-')))
                    optind++;
                if (optind >= argv.Length)
                    return -1;
                if (argv[optind] == "--")
                {
                    optind = argv.Length;
                    return -1;
                }
                if (argv[optind].StartsWith("--"))
                    return LongOption(argv[optind++].Substring(2));
                nextchar = 1;
            }

            string word = argv[optind];
            char c = word[nextchar++];
            bool last = nextchar >= word.Length;
            int spec = (c == ':') ? -1 : optstring.IndexOf(c);

            if (spec < 0)
            {
                EndWord(last);
                return Error("invalid option -- '{1}'", c.ToString());
            }

            bool takesArg = (spec + 1 < optstring.Length) && (optstring[spec + 1] == ':');
            bool optional = takesArg && (spec + 2 < optstring.Length) && (optstring[spec + 2] == ':');
            if (takesArg && !last)
            {
                Optarg = word.Substring(nextchar);
                last = true;
            }
            else if (takesArg && !optional)
            {
                if (optind + 1 >= argv.Length)
                {
                    EndWord(true);
                    return Error("option requires an argument -- '{1}'", c.ToString());
                }
                Optarg = argv[++optind];
            }
            EndWord(last);
            return c;
        }

        void EndWord(bool last)
        {
            if (last)
            {
                nextchar = 0;
                optind++;
            }
        }

        int LongOption(string text)
        {
            int equals = text.IndexOf('=');
            string name = (equals < 0) ? text : text.Substring(0, equals);
            LongOpt option = Array.Find(longopts, o => o.Name == name);

            if (option == null)
                return Error("unrecognized option '--{1}'", name);

            if (equals >= 0)
            {
                if (option.HasArg == Argument.No)
                    return Error("option '--{1}' doesn't allow an argument", name);
                Optarg = text.Substring(equals + 1);
            }
            else if (option.HasArg == Argument.Required)
            {
                if (optind >= argv.Length)
                    return Error("option '--{1}' requires an argument", name);
                Optarg = argv[optind++];
            }

            if (option.Flag != null)
            {
                option.Flag.Length = 0;
                option.Flag.Append(option.Val);
                return 0;
            }
            return option.Val;
        }

        int Error(string format, string option)
        {
            if (Opterr)
                Console.Error.WriteLine("{0}: " + format, progname, option);
            return '?';
        }
    }
}
