using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Settings kept in a flat JSON object. A setting "name" is read from the key prefix+name; its
    /// value may be a string, a number or a boolean.
    /// </summary>
    public class JsonCfgFile : IConfigReader
    {
        readonly Dictionary<string, JSONObject> values;
        readonly string prefix;

        JsonCfgFile(Dictionary<string, JSONObject> values, string prefix)
        {
            this.values = values;
            this.prefix = prefix ?? "";
        }

        /// <summary>
        /// Returns null when the file cannot be read or does not hold a JSON object.
        /// </summary>
        public static IConfigReader OpenReadOnly(string fileName, string prefix)
        {
            try
            {
                JSONObject json = JSONObject.Parse(File.ReadAllText(fileName));
                if (!json.IsObject)
                    return null;
                return new JsonCfgFile(json.ObjectValue, prefix);
            }
            catch (Exception e)
            {
                Logger.Warning("Failed to read {0}: {1}", fileName, e.Message);
                return null;
            }
        }

        string Read(string name)
        {
            JSONObject value;
            if (!values.TryGetValue(prefix + name, out value))
                return null;
            try
            {
                return (string)value;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public string ReadString(string name, string defaultValue)
        {
            return Read(name) ?? defaultValue;
        }

        /// <summary>
        /// true/false in any case, or a number (non-zero is true).
        /// </summary>
        public bool ReadBoolean(string name, bool defaultValue)
        {
            string value = Read(name);
            bool result;
            long number;
            if (bool.TryParse(value, out result))
                return result;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number != 0;
            return defaultValue;
        }

        /// <summary>
        /// A decimal number, or hex after "0x".
        /// </summary>
        public uint ReadUnsigned(string name, uint defaultValue)
        {
            string value = Read(name);
            try
            {
                return (value == null) ? defaultValue : BinConvert.ParseDW(value);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                return defaultValue;
            }
        }

        public int ReadInteger(string name, int defaultValue)
        {
            int result;
            if (int.TryParse(Read(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return result;
            return defaultValue;
        }
    }
}
