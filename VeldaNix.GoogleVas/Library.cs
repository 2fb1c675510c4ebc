/*
 * Exposes module information read from this library's own assembly.
 */
using VeldaNix.LibCs;

using System.Reflection;

namespace VeldaNix.GoogleVas
{
    public static class Library
    {
		public static readonly AppModuleInfo ModuleInfo = new AppModuleInfo(Assembly.GetExecutingAssembly());
	}
}
