using System;
using System.Collections.Generic;
using System.IO;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// An INI-style text file: section lines such as "[raw]" followed by name=value lines. The file
    /// is loaded when it exists, changed in memory, and written by Save.
    /// </summary>
    public class CfgFile
    {
        readonly string fileName;
        readonly bool readOnly;
        readonly bool autoSave;
        readonly List<string> lines = new List<string>();

        /// <summary>
        /// Index of the current section's line; -1 before the first section.
        /// </summary>
        int section = -1;

        /// <param name="readOnly">Save refuses to write the file</param>
        /// <param name="autoSave">Every WriteString saves the file at once</param>
        public CfgFile(string fileName, bool readOnly, bool autoSave)
        {
            this.fileName = fileName;
            this.readOnly = readOnly;
            this.autoSave = autoSave;
            if (File.Exists(fileName))
                lines.AddRange(File.ReadAllLines(fileName));
        }

        /// <summary>
        /// Makes the section current, adding its line at the end of the file when it is new.
        /// </summary>
        public void WriteName(string sectionName)
        {
            section = lines.FindIndex(line => line.Trim() == sectionName);
            if (section < 0)
            {
                lines.Add(sectionName);
                section = lines.Count - 1;
            }
        }

        /// <summary>
        /// Sets name=value in the current section, replacing the line of the same name.
        /// </summary>
        public void WriteString(string name, string value)
        {
            int end = lines.FindIndex(section + 1, line => line.TrimStart().StartsWith("["));
            if (end < 0)
                end = lines.Count;
            int index = lines.FindIndex(section + 1, end - section - 1, line => line.Split('=')[0].Trim() == name);
            if (index >= 0)
                lines[index] = name + "=" + value;
            else
                lines.Insert(end, name + "=" + value);
            if (autoSave)
                Save();
        }

        /// <summary>
        /// False when the file is read-only or cannot be written.
        /// </summary>
        public bool Save()
        {
            if (readOnly)
                return false;
            try
            {
                File.WriteAllLines(fileName, lines);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Failed to write {0}: {1}", fileName, e.Message);
                return false;
            }
        }
    }
}
