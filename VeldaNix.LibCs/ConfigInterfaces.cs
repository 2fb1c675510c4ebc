namespace VeldaNix.LibCs
{
    /// <summary>
    /// Reads named settings; a missing or unreadable setting gives the default.
    /// </summary>
    public interface IConfigReader
    {
        string ReadString(string name, string defaultValue);
        bool ReadBoolean(string name, bool defaultValue);
        uint ReadUnsigned(string name, uint defaultValue);
        int ReadInteger(string name, int defaultValue);
    }

    /// <summary>
    /// Writes named settings.
    /// </summary>
    public interface IConfigWriter
    {
        void WriteString(string name, string value);
        void WriteBoolean(string name, bool value);
        void WriteUnsigned(string name, uint value);
        void WriteInteger(string name, int value);
    }
}
