using System.Reflection;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Name and version of a module (library) of the application.
    /// </summary>
    public class AppModuleInfo
    {
        public string Name { get; private set; }
        public string Version { get; private set; }

        public AppModuleInfo(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            Name = name.Name;
            Version = name.Version.ToString();
        }
    }
}
