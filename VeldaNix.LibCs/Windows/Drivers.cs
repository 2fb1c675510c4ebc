using System;
using System.Collections.Generic;
using System.IO;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>
    /// The third-party driver packages installed on this computer: the oem*.inf files in the INF
    /// folder of the Windows folder (%windir%).
    /// </summary>
    public static class Drivers
    {
        public class DriverInfo
        {
            /// <summary>
            /// The service the driver adds (AddService=).
            /// </summary>
            public string Name;
            public string Version;
            public string Date;
            public string Provider;
            /// <summary>
            /// The name Windows gave the INF file, e.g. oem12.inf.
            /// </summary>
            public string InfAlias;
            public string InfFileName;
            public string CatalogFile;
        }

        /// <summary>
        /// An empty list when there is no Windows folder.
        /// </summary>
        public static List<DriverInfo> EnumDrivers()
        {
            List<DriverInfo> result = new List<DriverInfo>();
            string windir = Environment.GetEnvironmentVariable("windir");
            // A missing windir or INF folder gives an empty list rather than an exception.
            if (string.IsNullOrEmpty(windir) || !Directory.Exists(Path.Combine(windir, "INF")))
                return result;

            // Only the top level of the INF folder is searched.
            foreach (string fileName in Directory.GetFiles(Path.Combine(windir, "INF")))
            {
                string alias = Path.GetFileName(fileName);
                // Only oem*.inf, matched without regard to case. Other INF files in the folder are
                // not third-party packages.
                if (!alias.StartsWith("oem", StringComparison.OrdinalIgnoreCase) || !alias.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                    continue;
                // An unreadable INF is logged and skipped, and the others are still listed.
                try
                {
                    result.Add(ReadInf(fileName));
                }
                catch (Exception e)
                {
                    Logger.Warning("Failed to read {0}: {1}", fileName, e.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the [Version] section (Provider, DriverVer=date,version, CatalogFile) and the first
        /// AddService= line. %key% values are resolved from the [Strings] section.
        /// </summary>
        static DriverInfo ReadInf(string fileName)
        {
            Dictionary<string, string> version = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string service = null;
            string section = "";

            foreach (string raw in File.ReadAllLines(fileName))
            {
                // Everything after the first ';' is dropped, quoted or not.
                string line = raw.Split(';')[0].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                // Lines without '=' are skipped.
                int equals = line.IndexOf('=');
                if (equals < 0)
                    continue;
                string key = line.Substring(0, equals).Trim();
                // All leading and trailing quotes of the value are removed.
                string value = line.Substring(equals + 1).Trim().Trim('"');

                // A key repeated in the same section keeps its last value.
                if (section.Equals("Version", StringComparison.OrdinalIgnoreCase))
                    version[key] = value;
                else if (section.Equals("Strings", StringComparison.OrdinalIgnoreCase))
                    strings[key] = value;
                // AddService is taken from any section, and the first one wins. Its value
                // "name,flags,section" gives the name.
                if (key.Equals("AddService", StringComparison.OrdinalIgnoreCase) && (service == null))
                    service = value.Split(',')[0].Trim();
            }

            // A missing key gives "". A value is resolved only when the whole of it is %key% and
            // that key exists in [Strings]; otherwise it is returned as written.
            Func<string, string> get = delegate (string key)
            {
                string value, resolved;
                if (!version.TryGetValue(key, out value))
                    return "";
                if (value.StartsWith("%") && value.EndsWith("%") && strings.TryGetValue(value.Trim('%'), out resolved))
                    return resolved;
                return value;
            };

            string[] driverVer = get("DriverVer").Split(',');
            DriverInfo info = new DriverInfo();
            info.Name = service ?? "";
            info.Date = driverVer[0].Trim();
            info.Version = (driverVer.Length > 1) ? driverVer[1].Trim() : "";
            info.Provider = get("Provider");
            info.CatalogFile = get("CatalogFile");
            info.InfAlias = Path.GetFileName(fileName);
            info.InfFileName = fileName;
            return info;
        }
    }
}
