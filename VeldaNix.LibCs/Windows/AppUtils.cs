using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows
{
    public static class AppUtils
    {
        /// <summary>
        /// The integrity check before start: every assembly the program references, and the ones
        /// those reference, must load. On failure the reason is logged (and shown in a message box
        /// when showMessage is set) and false is returned.
        /// </summary>
        public static bool VerifyAssemblies(bool showMessage)
        {
            HashSet<string> seen = new HashSet<string>();
            Queue<Assembly> pending = new Queue<Assembly>();
            pending.Enqueue(AppInfo.Entry);

            while (pending.Count > 0)
            {
                foreach (AssemblyName reference in pending.Dequeue().GetReferencedAssemblies())
                {
                    if (!seen.Add(reference.FullName))
                        continue;
                    try
                    {
                        pending.Enqueue(Assembly.Load(reference));
                    }
                    catch (Exception e)
                    {
                        Logger.Fatal("Assembly {0} failed to load: {1}", reference.Name, e.Message);
                        if (showMessage)
                            ShowError(string.Format("The assembly {0} is missing or damaged.\n\nPlease install the program again.", reference.Name));
                        return false;
                    }
                }
            }
            return true;
        }

        static void ShowError(string message)
        {
            try
            {
                MessageBox.Show(message, ApplicationTitle(false), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e)
            {
                // No desktop to show it on: the log has the reason.
                Logger.Error(e.Message);
            }
        }

        /// <summary>
        /// The main window's title: company and product, e.g. "VeldaNix PC/SC Check", and the version
        /// when withVersion is set.
        /// </summary>
        public static string ApplicationTitle(bool withVersion)
        {
            string title = string.Format("{0} {1}", AppInfo.Company, AppInfo.Product);
            if (withVersion)
                title += " " + AppInfo.Version;
            return title;
        }
    }
}
