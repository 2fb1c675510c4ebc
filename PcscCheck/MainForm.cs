/*
 * Runs a smart-card (PC/SC) diagnostic checklist on a worker thread and shows its findings as
 * colored lines in a read-only rich text box, then lets an elevated user change the start type of
 * three Windows services. The worker calls back through Tell for each finding and through Done
 * once at the end, and both marshal themselves onto the UI thread. The form stays disabled from
 * the start of a run until Done re-enables it. The Advanced panel's links change a service's
 * startup value in the registry and keep the value it had before, so a later Restore link can
 * write that value back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VeldaNix.LibCs;

namespace PcscCheck
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Top and height to return to when the Advanced panel is hidden; first set in the
        /// constructor and set again each time the panel is shown.
        /// </summary>
        private int DefaultTop;
        private int DefaultHeight;
        /// <summary>
        /// Worker thread of the latest diagnostics run, or null if none has been started; it is
        /// joined before a new run starts and when the form closes.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Command-line arguments, kept so the elevated relaunch can pass them on.
        /// </summary>
        private string[] args;
        private bool is_elevated;
        private bool run_diagnostics;
        private bool quiet_mode;

        /// <summary>
        /// Matches Done's signature so the worker thread can marshal Done onto the UI thread with
        /// Invoke.
        /// </summary>
        private delegate void DoneCB(PcscChecklist.ResultE Result, string FinalAdvice);

        public MainForm(string[] args, bool is_elevated, bool run_diagnostics, bool quiet_mode)
        {
            // The flags are stored before the controls are built because the handlers and the
            // visibility settings below read them.
            this.args = args;
            this.is_elevated = is_elevated;
            this.quiet_mode = quiet_mode;
            this.run_diagnostics = run_diagnostics;
            InitializeComponent();
            // Replaces the title set by the designer with the one built by the helper library.
            Text = VeldaNix.LibCs.Windows.AppUtils.ApplicationTitle(true);
            DefaultTop = Top;
            DefaultHeight = Height;
            // Only one of the two bottom buttons is shown (they share the same position): Admin
            // mode relaunches with elevation, and Advanced, which writes to the registry, is
            // offered only when already elevated.
            btnAdminMode.Visible = !is_elevated;
            btnAdvanced.Visible = is_elevated;
        }

        private void btnRunDiagnostics_Click(object sender, EventArgs e)
        {
            // The form is disabled until Done runs, so by the time this button can be clicked
            // again the previous worker has finished or is about to return; joining it just waits
            // for it before the field is reused.
            if (thread != null)
            {
                thread.Join();
                thread = null;
            }
            // Disabling the whole form blocks a second run and the service links while the
            // checklist runs; Done sets it back.
            Enabled = false;
            eDiagnostics.Text = "";
            thread = new Thread(new ThreadStart(Proc));
            thread.Start();
        }

        /// <summary>
        /// Runs on the worker thread: Tell is passed to the checklist as its callback for each
        /// finding, and Done is called with the overall result and final advice once Run returns.
        /// </summary>
        private void Proc()
        {
            string FinalAdvice;
            PcscChecklist checklist = new PcscChecklist();
            checklist.Teller = new PcscChecklist.TellerCB(Tell);
            checklist.IsElevated = is_elevated;
            PcscChecklist.ResultE Result = checklist.Run(out FinalAdvice);
            Done(Result, FinalAdvice);
        }

        /// <summary>
        /// Appends one line and formats just that line: its start is the text length before
        /// appending, so with 12 characters already present and line "abc", characters 12 to 14 are
        /// selected and given the font and colors. The selection is cleared before the newline is
        /// added.
        /// </summary>
        private void AppendLine(string line, FontStyle style, int size, Color backColor, Color frontColor)
        {
            int start = eDiagnostics.Text.Length;
            eDiagnostics.AppendText(line);
            eDiagnostics.Select(start, line.Length);
            eDiagnostics.SelectionFont = new Font("Consolas", size, style);
            eDiagnostics.SelectionBackColor = backColor;
            eDiagnostics.SelectionColor = frontColor;
            eDiagnostics.Select(0, 0);
            eDiagnostics.AppendText(Environment.NewLine);
            eDiagnostics.ScrollToCaret();
        }

        private void AppendSeparator()
        {
            // A single space in a 2-point font with the box's own background color, giving a thin
            // blank gap between entries.
            AppendLine(" ", FontStyle.Regular, 2, eDiagnostics.BackColor, Color.Black);
        }

        /// <summary>
        /// The overloads below fill in the defaults: size 10 and, unless given, black text on
        /// white.
        /// </summary>
        private void AppendLine(string line)
        {
            AppendLine(line, FontStyle.Regular, 10, Color.White, Color.Black);
        }

        private void AppendLine(string line, FontStyle style)
        {
            AppendLine(line, style, 10, Color.White, Color.Black);
        }

        private void AppendLine(string line, FontStyle style, Color frontColor)
        {
            AppendLine(line, style, 10, Color.White, frontColor);
        }

        private void AppendLine(string line, FontStyle style, Color backColor, Color frontColor)
        {
            AppendLine(line, style, 10, backColor, frontColor);
        }

        /// <summary>
        /// Invoke is synchronous, so the worker thread stays blocked until this body, including any
        /// message box, has finished on the UI thread.
        /// </summary>
        private void Done(PcscChecklist.ResultE Result, string FinalAdvice)
        {
            if (InvokeRequired)
            {
                Invoke(new DoneCB(Done), new object[] { Result, FinalAdvice });
                return;
            }

            AppendSeparator();
            // Writes a summary banner whose colors follow the overall result; a value outside
            // these four cases gets no banner.
            switch (Result)
            {
                case PcscChecklist.ResultE.Success:
                    AppendLine("All tests have been run successfully", FontStyle.Bold, Color.DarkGreen, Color.White);
                    break;
                case PcscChecklist.ResultE.Warning:
                    AppendLine("Some tests have returned a warning", FontStyle.Bold, Color.Orange, Color.White);
                    break;
                case PcscChecklist.ResultE.Error:
                    AppendLine("Some tests have returned an error", FontStyle.Bold, Color.Red, Color.Yellow);
                    break;
                case PcscChecklist.ResultE.Unconclusive:
                    AppendLine("Some tests have not been run", FontStyle.Bold, Color.DarkBlue, Color.White);
                    break;
            }

            // The advice box is skipped when there is no advice or in quiet mode; the banner above
            // is written either way.
            if (!string.IsNullOrEmpty(FinalAdvice) && !quiet_mode)
            {
                string caption = "Suggestion";
                MessageBoxIcon icon = MessageBoxIcon.Asterisk;
                // Only the caption and icon depend on the result: Success keeps the default
                // "Suggestion" caption, and Unconclusive changes the caption but keeps the
                // asterisk icon.
                switch (Result)
                {
                    case PcscChecklist.ResultE.Warning:
                        caption = "A warning has been found";
                        icon = MessageBoxIcon.Exclamation;
                        break;
                    case PcscChecklist.ResultE.Error:
                        caption = "An error has been found";
                        icon = MessageBoxIcon.Hand;
                        break;
                    case PcscChecklist.ResultE.Unconclusive:
                        caption = "Not all the tests could be performed";
                        break;
                    case PcscChecklist.ResultE.Success:
                        break;
                }
                MessageBox.Show(this, FinalAdvice, caption, MessageBoxButtons.OK, icon);
            }

            Enabled = true;
        }

        /// <summary>
        /// Called by the checklist from the worker thread; Invoke re-enters this method on the UI
        /// thread and the worker waits until the lines are written.
        /// </summary>
        private void Tell(PcscChecklist.GravityE Gravity, string Caption, string[] Advices)
        {
            if (InvokeRequired)
            {
                Invoke(new PcscChecklist.TellerCB(Tell), new object[] { Gravity, Caption, Advices });
                return;
            }

            // The caption is bold and colored by gravity; any gravity other than Error, Warning or
            // Info is written in regular black on white.
            switch (Gravity)
            {
                case PcscChecklist.GravityE.Error:
                    AppendLine(Caption, FontStyle.Bold, Color.Red, Color.Yellow);
                    break;
                case PcscChecklist.GravityE.Warning:
                    AppendLine(Caption, FontStyle.Bold, Color.Orange, Color.White);
                    break;
                case PcscChecklist.GravityE.Info:
                    AppendLine(Caption, FontStyle.Bold, Color.White, Color.Black);
                    break;
                default:
                    AppendLine(Caption, FontStyle.Regular, Color.White, Color.Black);
                    break;
            }

            // A null advice array is allowed and simply writes no advice lines.
            if (Advices != null)
            {
                foreach (string advice in Advices)
                {
                    AppendLine(advice, FontStyle.Italic, Color.White, Color.Black);
                }
            }

            AppendSeparator();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            VeldaNix.LibCs.Windows.Forms.AboutForm.DoShowDialog(this, VeldaNix.LibCs.Windows.Forms.FormStyle.ModernRed);
        }

        private void btnAdvanced_Click(object sender, EventArgs e)
        {
            // Hiding puts back the top and height saved when the panel was shown, so the window
            // returns to where it was before it grew.
            if (pAdvanced.Visible)
            {
                Logger.Trace("Hiding the Advanced panel");
                pAdvanced.Visible = false;
                Top = DefaultTop;
                Height = DefaultHeight;
                btnAdvanced.Text = "Advanced >>";
                return;
            }

            Logger.Trace("Showing the Advanced panel");
            // Growing the window by 200 and moving it up by 100 keeps its vertical center in
            // place.
            DefaultTop = Top;
            DefaultHeight = Height;
            Height += 200;
            Top -= 100;
            pAdvanced.Visible = true;
            btnAdvanced.Text = "Advanced <<";

            // For each service the action link is enabled only if the service is not already in
            // that link's target state, and the Restore link only if a saved earlier start type
            // exists and differs from the current one. Example: a saved Manual with a current
            // Automatic disables the Automatic link and enables Restore.
            ServiceStartMode startType, previousStartType;
            if (GetServiceStartType("SCardSvr", out startType))
            {
                Logger.Trace("Service {0}: StartType={1}", "SCardSvr", startType);
                lkSCardSvrAutomatic.Enabled = startType != ServiceStartMode.Automatic;
                lkSCardSvrRestore.Enabled = LoadPreviousServiceStartType("SCardSvr", out previousStartType) && startType != previousStartType;
            }
            else
            {
                Logger.Trace("Service {0} is unknown", "SCardSvr");
                lkSCardSvrAutomatic.Enabled = false;
                lkSCardSvrRestore.Enabled = false;
            }

            if (GetServiceStartType("ScDeviceEnum", out startType))
            {
                Logger.Trace("Service {0}: StartType={1}", "ScDeviceEnum", startType);
                lkScDeviceEnumDisable.Enabled = startType != ServiceStartMode.Disabled;
                lkScDeviceEnumRestore.Enabled = LoadPreviousServiceStartType("ScDeviceEnum", out previousStartType) && startType != previousStartType;
            }
            else
            {
                Logger.Trace("Service {0} is unknown", "ScDeviceEnum");
                lkScDeviceEnumDisable.Enabled = false;
                lkScDeviceEnumRestore.Enabled = false;
            }

            if (GetServiceStartType("CertPropSvc", out startType))
            {
                Logger.Trace("Service {0}: StartType={1}", "CertPropSvc", startType);
                lkCertPropSvcDisable.Enabled = startType != ServiceStartMode.Disabled;
                lkCertPropSvcRestore.Enabled = LoadPreviousServiceStartType("CertPropSvc", out previousStartType) && startType != previousStartType;
                // The early return skips the lines below, which run only when CertPropSvc could
                // not be queried.
                return;
            }

            Logger.Trace("Service {0} is unknown", "CertPropSvc");
            lkCertPropSvcDisable.Enabled = false;
            lkCertPropSvcRestore.Enabled = false;
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Runs the diagnostics on first display when requested, by reusing the button's
            // handler.
            if (run_diagnostics)
            {
                btnRunDiagnostics_Click(sender, e);
            }
        }

        private void btnAdminMode_Click(object sender, EventArgs e)
        {
            VeldaNix.LibCs.Windows.Uac uac = new VeldaNix.LibCs.Windows.Uac();
            // The original arguments are copied and "--quiet" is added for the relaunch; this form
            // closes only if the relaunch call reports success.
            List<string> newArgs = new List<string>(args);
            newArgs.Add("--quiet");
            if (uac.RunAsAdmin(newArgs.ToArray()))
            {
                Close();
            }
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Waits for a running diagnostics thread to finish before the form goes away.
            if (thread != null)
            {
                thread.Join();
                thread = null;
            }
        }

        private void btnCopyToClipboard_Click(object sender, EventArgs e)
        {
            // Selecting all is needed because Copy only copies the current selection; the
            // selection is then cleared again.
            eDiagnostics.SelectAll();
            eDiagnostics.Copy();
            eDiagnostics.Select(0, 0);
        }

        /// <summary>
        /// Any exception, such as the one thrown when no service of that name exists, is turned
        /// into false with Disabled as a placeholder value.
        /// </summary>
        private bool GetServiceStartType(string ServiceName, out ServiceStartMode ServiceStartType)
        {
            try
            {
                using (ServiceController controller = new ServiceController(ServiceName))
                {
                    ServiceStartType = controller.StartType;
                    return true;
                }
            }
            catch
            {
                ServiceStartType = ServiceStartMode.Disabled;
                return false;
            }
        }

        /// <summary>
        /// Writes the "Start" value under the service's registry key instead of going through the
        /// service controller; the numeric ServiceStartMode value is stored (Automatic is 2, Manual
        /// 3, Disabled 4). If the key cannot be opened for writing, the resulting exception is
        /// caught, logged and reported as false.
        /// </summary>
        private bool SetServiceStartType(string ServiceName, ServiceStartMode ServiceStartType)
        {
            Logger.Info("Setting start type of service '{0}' to {1} ({2})", ServiceName, ServiceStartType.ToString(), (int)ServiceStartType);
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", ServiceName), true);
                key.SetValue("Start", (int)ServiceStartType, RegistryValueKind.DWord);
                key.Close();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Exception while setting start type for service '{0}'", ServiceName));
                Logger.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The value is kept in the application's admin configuration under
        /// "&lt;service&gt;_OldStartType", for example "SCardSvr_OldStartType".
        /// </summary>
        private void SavePreviousServiceStartType(string ServiceName, ServiceStartMode ServiceStartType)
        {
            Logger.Info("Saving start type of service '{0}' as {1} ({2})", ServiceName, ServiceStartType.ToString(), (int)ServiceStartType);
            VeldaNix.LibCs.Windows.AppAdminConfig.WriteInteger(string.Format("{0}_OldStartType", ServiceName), (int)ServiceStartType);
        }

        /// <summary>
        /// A missing entry reads as the default -1, and any negative value means nothing was saved,
        /// so the method returns false with Disabled in the out value.
        /// </summary>
        private bool LoadPreviousServiceStartType(string ServiceName, out ServiceStartMode ServiceStartType)
        {
            ServiceStartType = ServiceStartMode.Disabled;
            int value = VeldaNix.LibCs.Windows.AppAdminConfig.ReadInteger(string.Format("{0}_OldStartType", ServiceName), -1);
            if (value < 0)
                return false;
            try
            {
                ServiceStartType = (ServiceStartMode)value;
            }
            catch
            {
                return false;
            }
            Logger.Info("Reloaded start type of service '{0}' as {1} ({2})", ServiceName, ServiceStartType.ToString(), (int)ServiceStartType);
            return true;
        }

        /// <summary>
        /// Shown when reading a service's state or writing its start type fails; the Start and Stop
        /// variants below are shown when the control request fails.
        /// </summary>
        private void ServiceSettingsError(string ServiceName)
        {
            Logger.Error("Configure service {0} failed -- Please restart the computer", ServiceName);
            MessageBox.Show(this, "This application has been unable to update the service's start type in the registry.\n\nThe reason may be that the (administrative) account you are using does not have the right to control and configure the system services.\nIf this is actually the case, please run PcscCheck again under the identity of a full administrator account.\n\nYou may also try to change the settings manually using Windows Service Manager (run SERVICES.MSC to do so).", "Failed to change the service's settings", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        private void ServiceStartError(string ServiceName)
        {
            Logger.Error("Start service {0} failed -- Please restart the computer", ServiceName);
            MessageBox.Show(this, "This application has been unable to start the service.\nPlease restart the computer to apply the new settings.", "Failed to start the service", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        private void ServiceStopError(string ServiceName)
        {
            Logger.Error("Stop service {0} failed -- Please restart the computer", ServiceName);
            MessageBox.Show(this, "This application has been unable to stop the service.\nPlease restart the computer to apply the new settings.", "Failed to stop the service", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Reads start type and run status together; on any exception both out values are set to
        /// Disabled and Stopped and false is returned.
        /// </summary>
        private bool GetServiceState(string serviceName, out ServiceStartMode serviceStartType, out ServiceControllerStatus serviceStatus)
        {
            Logger.Trace("Updating state of service '{0}'", serviceName);
            try
            {
                ServiceController controller = new ServiceController(serviceName);
                serviceStartType = controller.StartType;
                Logger.Trace("\tStartType={0}", serviceStartType.ToString());
                serviceStatus = controller.Status;
                Logger.Trace("\tStatus={0}", serviceStatus.ToString());
                controller.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("An exception has occured while updating the state of service '{0}'", serviceName);
                Logger.Error(ex.Message);
            }
            serviceStartType = ServiceStartMode.Disabled;
            serviceStatus = ServiceControllerStatus.Stopped;
            return false;
        }

        /// <summary>
        /// Start only sends the request and does not wait, so a caller that needs to know the
        /// outcome has to query the status again afterwards.
        /// </summary>
        private bool ServiceStart(string serviceName)
        {
            Logger.Trace("Starting service '{0}'", serviceName);
            try
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    Logger.Trace("\tStartType={0}", controller.StartType.ToString());
                    Logger.Trace("\tStatus={0}", controller.Status.ToString());
                    controller.Start();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An exception has occured while starting service '{0}'", serviceName);
                Logger.Error(ex.Message);
            }
            return false;
        }

        private bool ServiceStop(string serviceName)
        {
            Logger.Trace("Stopping service '{0}'", serviceName);
            try
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    Logger.Trace("\tStartType={0}", controller.StartType.ToString());
                    Logger.Trace("\tStatus={0}", controller.Status.ToString());
                    controller.Stop();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An exception has occured while stopping service '{0}'", serviceName);
                Logger.Error(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Sets SCardSvr to Automatic and makes sure it is running, re-reading its state after each
        /// change; any failure shows an error and leaves both links as they were.
        /// </summary>
        private void lkSCardSvrAutomatic_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServiceStartMode startType;
            ServiceControllerStatus status;

            if (!GetServiceState("SCardSvr", out startType, out status))
            {
                ServiceSettingsError("SCardSvr");
                return;
            }

            // The previous type is saved only when it actually changes, so clicking again after
            // success does not overwrite the saved original with Automatic.
            if (startType != ServiceStartMode.Automatic)
            {
                SavePreviousServiceStartType("SCardSvr", startType);
                if (!SetServiceStartType("SCardSvr", ServiceStartMode.Automatic))
                {
                    ServiceSettingsError("SCardSvr");
                    return;
                }
            }

            if (!GetServiceState("SCardSvr", out startType, out status))
            {
                ServiceSettingsError("SCardSvr");
                return;
            }

            if (status != ServiceControllerStatus.Running)
            {
                Logger.Info("Starting service '{0}'", "SCardSvr");
                if (!ServiceStart("SCardSvr"))
                {
                    ServiceStartError("SCardSvr");
                    return;
                }
                if (!GetServiceState("SCardSvr", out startType, out status))
                {
                    ServiceSettingsError("SCardSvr");
                    return;
                }
                // StartPending counts as success because the start request does not wait for the
                // service to finish starting.
                if ((status != ServiceControllerStatus.StartPending) && (status != ServiceControllerStatus.Running))
                {
                    ServiceStartError("SCardSvr");
                    return;
                }
            }

            lkSCardSvrRestore.Enabled = true;
            lkSCardSvrAutomatic.Enabled = false;
        }

        /// <summary>
        /// Writes the saved start type back without starting or stopping the service; with nothing
        /// saved the click does nothing.
        /// </summary>
        private void lkSCardSvrRestore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServiceStartMode startType;
            if (LoadPreviousServiceStartType("SCardSvr", out startType))
            {
                if (!SetServiceStartType("SCardSvr", startType))
                {
                    ServiceSettingsError("SCardSvr");
                    return;
                }
                lkSCardSvrAutomatic.Enabled = true;
                lkSCardSvrRestore.Enabled = false;
            }
        }

        /// <summary>
        /// Stops CertPropSvc if it is running and sets it to Disabled; a failed stop is remembered
        /// but does not prevent the registry change.
        /// </summary>
        private void lkCertPropSvcDisable_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServiceStartMode startType;
            ServiceControllerStatus status;

            if (!GetServiceState("CertPropSvc", out startType, out status))
            {
                ServiceSettingsError("CertPropSvc");
                return;
            }

            bool stopFailed = false;
            if (status == ServiceControllerStatus.Running && !ServiceStop("CertPropSvc"))
                stopFailed = true;

            if (startType != ServiceStartMode.Disabled)
            {
                SavePreviousServiceStartType("CertPropSvc", startType);
                if (!SetServiceStartType("CertPropSvc", ServiceStartMode.Disabled))
                {
                    ServiceSettingsError("CertPropSvc");
                    return;
                }
            }

            // A stop failure is reported only after the start type has been written, and the links
            // then stay unchanged.
            if (stopFailed)
            {
                ServiceStopError("CertPropSvc");
                return;
            }

            lkCertPropSvcRestore.Enabled = true;
            lkCertPropSvcDisable.Enabled = false;
        }

        /// <summary>
        /// Writes the saved start type back and then asks the service to start; if the start fails
        /// the registry already holds the restored value but the links are left as they were.
        /// </summary>
        private void lkCertPropSvcRestore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServiceStartMode startType;
            if (LoadPreviousServiceStartType("CertPropSvc", out startType))
            {
                if (!SetServiceStartType("CertPropSvc", startType))
                {
                    ServiceSettingsError("CertPropSvc");
                    return;
                }
                if (!ServiceStart("CertPropSvc"))
                {
                    ServiceStartError("CertPropSvc");
                    return;
                }
                lkCertPropSvcDisable.Enabled = true;
                lkCertPropSvcRestore.Enabled = false;
            }
        }

        /// <summary>
        /// Same sequence as for CertPropSvc: stop if running, save and write Disabled, report a
        /// stop failure last, and switch the links only when every step succeeded.
        /// </summary>
        private void lkScDeviceEnumDisable_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServiceStartMode startType;
            ServiceControllerStatus status;

            if (!GetServiceState("ScDeviceEnum", out startType, out status))
            {
                ServiceSettingsError("ScDeviceEnum");
                return;
            }

            bool stopFailed = false;
            if (status == ServiceControllerStatus.Running && !ServiceStop("ScDeviceEnum"))
                stopFailed = true;

            if (startType != ServiceStartMode.Disabled)
            {
                SavePreviousServiceStartType("ScDeviceEnum", startType);
                if (!SetServiceStartType("ScDeviceEnum", ServiceStartMode.Disabled))
                {
                    ServiceSettingsError("ScDeviceEnum");
                    return;
                }
            }

            if (stopFailed)
            {
                ServiceStopError("ScDeviceEnum");
                return;
            }

            lkScDeviceEnumRestore.Enabled = true;
            lkScDeviceEnumDisable.Enabled = false;
        }

        /// <summary>
        /// Same as the CertPropSvc restore: write the saved type, then request a start, with the
        /// links switched only if both succeed.
        /// </summary>
        private void lkScDeviceEnumRestore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServiceStartMode startType;
            if (LoadPreviousServiceStartType("ScDeviceEnum", out startType))
            {
                if (!SetServiceStartType("ScDeviceEnum", startType))
                {
                    ServiceSettingsError("ScDeviceEnum");
                    return;
                }
                if (!ServiceStart("ScDeviceEnum"))
                {
                    ServiceStartError("ScDeviceEnum");
                    return;
                }
                lkScDeviceEnumDisable.Enabled = true;
                lkScDeviceEnumRestore.Enabled = false;
            }
        }
    }
}
