using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// The stand-in computer of this test process: laid out by stubs/computer/layout.py from a
    /// description (stubs/computer/default.json, changed by each test), in a registry that Mono
    /// reads from MONO_REGISTRY_PATH, with the versions served by stubs/versions/serve.
    /// </summary>
    static class Computer
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "computer-" + Guid.NewGuid().ToString("N"));

        static Computer()
        {
            // Before the first use of the registry in this process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        }

        /// <summary>
        /// The default computer: a VeldaNix USB coupler with its driver, the smart-card services,
        /// the bridge and companion services, a VeldaNix reader holding a card.
        /// </summary>
        public static JObject Default()
        {
            JObject computer = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "computer", "default.json")));
            foreach (JProperty service in computer["services"])
                if (service.Value["ImagePath"] != null)
                    service.Value["ImagePath"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeldaNix.LibCs.dll");
            return computer;
        }

        public static void LayOut(JObject computer)
        {
            // Mono keeps the keys it has read: they are dropped through its registry API first.
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);

            Directory.CreateDirectory(Folder);
            string description = Path.Combine(Folder, "computer.json");
            File.WriteAllText(description, computer.ToString());

            ProcessStartInfo info = new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" \"{2}\"",
                Path.Combine(Root, "stubs", "computer", "layout.py"), description, Folder));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process layout = Process.Start(info))
            {
                foreach (Match export in Regex.Matches(layout.StandardOutput.ReadToEnd(), "^export (\\w+)='?([^'\\n]*)'?$", RegexOptions.Multiline))
                    Environment.SetEnvironmentVariable(export.Groups[1].Value, export.Groups[2].Value);
                layout.WaitForExit();
            }
        }

        /// <summary>
        /// What the versions server publishes: stubs/versions/versions.json changed by the test, or
        /// nothing (it then answers 404) when versions is null.
        /// </summary>
        public static void Publish(Action<JObject> change)
        {
            string file = Environment.GetEnvironmentVariable("PCSC_VERSIONS_FILE");
            if (string.IsNullOrEmpty(file))
                throw new InvalidOperationException("the versions server is not running: run the tests through stubs/versions/serve");
            if (change == null)
            {
                File.Delete(file);
                return;
            }
            JObject versions = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "versions", "versions.json")));
            change(versions);
            File.WriteAllText(file, versions.ToString());
        }
    }
}
