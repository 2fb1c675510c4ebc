using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>
    /// User Account Control: is this process elevated, and relaunching it elevated.
    /// </summary>
    public class Uac
    {
        /// <summary>
        /// True when the process runs in the Administrators role (under Mono: as root).
        /// </summary>
        public bool IsProcessElevated()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Starts this executable again with the given arguments through the "runas" verb, which
        /// asks for elevation. False when it could not be started (e.g. the user declined).
        /// </summary>
        public bool RunAsAdmin(string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(AppInfo.Entry.Location);
            info.Arguments = string.Join(" ", args.Select(a => "\"" + a + "\""));
            info.Verb = "runas";
            info.UseShellExecute = true;
            try
            {
                Logger.Info("Relaunching {0} {1}", info.FileName, info.Arguments);
                return Process.Start(info) != null;
            }
            catch (Win32Exception e)
            {
                Logger.Error("Relaunch failed: {0}", e.Message);
                return false;
            }
        }
    }
}
