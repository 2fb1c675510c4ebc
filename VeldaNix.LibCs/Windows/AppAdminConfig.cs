using Microsoft.Win32;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>
    /// Machine-wide settings of the program, kept in HKLM\SOFTWARE\company\product.
    /// </summary>
    public static class AppAdminConfig
    {
        static string KeyName
        {
            get { return string.Format("SOFTWARE\\{0}\\{1}", AppInfo.Company, AppInfo.Product); }
        }

        public static int ReadInteger(string name, int defaultValue)
        {
            // A missing key, a missing value or a value that is not a DWORD gives defaultValue.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
            {
                object value = (key != null) ? key.GetValue(name) : null;
                return (value is int) ? (int)value : defaultValue;
            }
        }

        public static void WriteInteger(string name, int value)
        {
            // CreateSubKey makes the key when it is absent. Writing under HKLM needs write access
            // there.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
                key.SetValue(name, value, RegistryValueKind.DWord);
        }
    }
}
