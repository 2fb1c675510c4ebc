using System;
using System.Runtime.InteropServices;

using Microsoft.VisualBasic.Devices;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Facts of this computer.
    /// </summary>
    public static class SysInfo
    {
        public static string OperatingSystem
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return "Windows";
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return "Linux";
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return "macOS";
                // Any other platform falls back to its PlatformID name, e.g. "Unix".
                return Environment.OSVersion.Platform.ToString();
            }
        }

        public static string OSVersion
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }

        public static bool SystemIs64Bit
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static string ProcessorArchitecture
        {
            get { return RuntimeInformation.OSArchitecture.ToString(); }
        }

        public static int ProcessorCount
        {
            get { return Environment.ProcessorCount; }
        }

        /// <summary>
        /// The installed memory as a readable size, e.g. "15.9 GB".
        /// </summary>
        public static string PhysicalMemory
        {
            get
            {
                double size = new ComputerInfo().TotalPhysicalMemory;
                string[] units = { "bytes", "KB", "MB", "GB", "TB" };
                int unit = 0;
                // Division stops at TB, so very large sizes stay in TB (e.g. "2048 TB") and never
                // run past the array.
                while ((size >= 1024) && (unit < units.Length - 1))
                {
                    size /= 1024;
                    unit++;
                }
                // Example: 17,000,000,000 bytes / 1024³ ≈ 15.83, giving "15.8 GB". The format
                // drops a zero decimal, so exactly 16 GB prints "16 GB".
                return string.Format("{0:0.#} {1}", size, units[unit]);
            }
        }
    }
}
