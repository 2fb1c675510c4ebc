using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.Win32;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>
    /// The USB devices Windows has met, as listed under HKLM\SYSTEM\CurrentControlSet\Enum\USB:
    /// a key VID_xxxx&amp;PID_yyyy per product, a subkey per device (its serial number).
    /// </summary>
    public static class USB
    {
        public class DeviceInfo
        {
            public ushort wVendorId;
            public string VendorId;
            public string ProductId;
            public string SerialNumber;
            public string Service;
            public string FriendlyName;
            /// <summary>
            /// "PC/SC" for a smart card reader, else the device's class.
            /// </summary>
            public string Mode;
        }

        public static List<DeviceInfo> EnumDevices()
        {
            List<DeviceInfo> result = new List<DeviceInfo>();
            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB"))
            {
                if (usb == null)
                    return result;

                foreach (string product in usb.GetSubKeyNames())
                {
                    // Upper-cased so the prefix checks ignore case. Extra parts such as "&MI_00"
                    // are ignored.
                    string[] ids = product.ToUpperInvariant().Split('&');
                    if ((ids.Length < 2) || !ids[0].StartsWith("VID_") || !ids[1].StartsWith("PID_"))
                        continue;
                    ushort vendor;
                    // Products whose vendor part is not a hex number fitting 16 bits are skipped.
                    // The product id is kept as text and not parsed.
                    if (!ushort.TryParse(ids[0].Substring(4), NumberStyles.HexNumber, null, out vendor))
                        continue;

                    using (RegistryKey productKey = usb.OpenSubKey(product))
                    {
                        // Each subkey is one device. Its name becomes SerialNumber as it stands.
                        foreach (string serial in productKey.GetSubKeyNames())
                        {
                            using (RegistryKey device = productKey.OpenSubKey(serial))
                            {
                                DeviceInfo info = new DeviceInfo();
                                info.wVendorId = vendor;
                                info.VendorId = ids[0].Substring(4);
                                info.ProductId = ids[1].Substring(4);
                                info.SerialNumber = serial;
                                // A missing value, or one that is not a string, gives null.
                                info.Service = device.GetValue("Service") as string;
                                // FriendlyName wins; DeviceDesc is the fallback.
                                info.FriendlyName = (device.GetValue("FriendlyName") ?? device.GetValue("DeviceDesc")) as string;
                                // A missing Class gives an empty Mode.
                                string deviceClass = device.GetValue("Class") as string ?? "";
                                info.Mode = deviceClass.Equals("SmartCardReader", StringComparison.OrdinalIgnoreCase) ? "PC/SC" : deviceClass;
                                result.Add(info);
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
