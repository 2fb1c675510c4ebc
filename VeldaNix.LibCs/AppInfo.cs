using System;
using System.IO;
using System.Reflection;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Facts of the running program, read from its entry assembly.
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// The program's assembly; this library's when there is no entry assembly (a host that
        /// loads the program).
        /// </summary>
        internal static Assembly Entry
        {
            get { return Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly; }
        }

        /// <summary>
        /// The company and the product named by the program's assembly attributes.
        /// </summary>
        internal static string Company
        {
            get { return Entry.GetCustomAttribute<AssemblyCompanyAttribute>().Company; }
        }

        internal static string Product
        {
            get { return Entry.GetCustomAttribute<AssemblyProductAttribute>().Product; }
        }

        /// <summary>
        /// Major.minor.build, e.g. "1.2.0".
        /// </summary>
        public static string Version
        {
            get { return Entry.GetName().Version.ToString(3); }
        }

        /// <summary>
        /// All four parts, e.g. "1.2.0.0".
        /// </summary>
        public static string FullVersion
        {
            get { return Entry.GetName().Version.ToString(); }
        }

        /// <summary>
        /// The file name of the executable, e.g. "PcscCheck64.exe".
        /// </summary>
        public static string ExecutableName
        {
            get { return Path.GetFileName(Entry.Location); }
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers (a missing part counts as 0; "1, 2" is
        /// read as "1.2"). Positive when b is newer than a, negative when a is newer, 0 when equal.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] partsA = a.Split('.', ',');
            string[] partsB = b.Split('.', ',');
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                long numberA = (i < partsA.Length) ? Number(partsA[i]) : 0;
                long numberB = (i < partsB.Length) ? Number(partsB[i]) : 0;
                if (numberA != numberB)
                    return (numberB > numberA) ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// The leading digits of a part, e.g. 3 for "3-beta".
        /// </summary>
        static long Number(string part)
        {
            part = part.Trim();
            int length = 0;
            while ((length < part.Length) && char.IsDigit(part[length]))
                length++;
            return (length == 0) ? 0 : long.Parse(part.Substring(0, length));
        }
    }
}
