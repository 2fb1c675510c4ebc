/*
 * Drives the main window end to end: each test lays out a computer description and publishes a
 * versions answer, then starts the form on its own STA thread and blocks until the form's Shown
 * event fires. Every later read or action is sent to that thread through Invoke. Clicks that may
 * open a modal box go through BeginInvoke instead, so the test thread stays free to find that box
 * in Application.OpenForms and close it. Private controls are reached by their field names through
 * reflection, so renaming a designer field breaks these tests. Dispose closes the form, which ends
 * Application.Run and lets the UI thread finish.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PcscCheck;
using VeldaNix.LibCs.Windows;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MainForm as Program creates it, on its own UI thread under the X display (Xvfb), on a
    /// stand-in computer. Clicks are posted to the UI thread, so that the modal boxes they open can
    /// be found and closed from here.
    /// </summary>
    [Collection("Computer")]
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Assigned on the UI thread inside Open and read from the test thread. It stays null until
        /// that thread has built the form, which is why Open waits for Shown before returning.
        /// </summary>
        MainForm form;

        /// <summary>
        /// The three flags go straight to the MainForm constructor with an empty argument array;
        /// the defaults give an elevated window that starts the check-up itself. The computer is
        /// set up on the test thread before the UI thread starts, so the form sees the layout from
        /// the start.
        /// </summary>
        void Open(JObject computer, bool elevated = true, bool run = true, bool quiet = false)
        {
            Computer.LayOut(computer);
            // A do-nothing callback still publishes a versions answer. Passing null instead, as
            // the checklist tests do for their no-server case, publishes none.
            Computer.Publish(v => { });
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                form = new MainForm(new string[0], elevated, run, quiet);
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            // Forms, the clipboard and RichTextBox need a single-threaded apartment. The apartment
            // state must be set before Start, because it cannot change once the thread runs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waits up to 30 seconds (30000 ms). If Shown never fires, the test fails here instead
            // of going on with a null form.
            Assert.True(shown.WaitOne(30000), "the main window did not open");
        }

        public void Dispose()
        {
            // Close has to run on the UI thread, so it is invoked. A test that has already closed
            // the form leaves it disposed, and the check then skips an Invoke on a disposed
            // control.
            if (form != null && !form.IsDisposed)
                form.Invoke(new Action(() => form.Close()));
        }

        /// <summary>
        /// Runs f synchronously on the UI thread and returns its result; Invoke returns object,
        /// hence the cast. Even single property reads go through it, because controls may only be
        /// touched from their own thread.
        /// </summary>
        T Ui<T>(Func<T> f)
        {
            return (T)form.Invoke(f);
        }

        /// <summary>
        /// Reads a private instance field of MainForm by name. GetField gives null for an unknown
        /// name, so a misspelt field name ends in a NullReferenceException rather than an assertion
        /// message.
        /// </summary>
        T Get<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Posted with BeginInvoke so the call returns at once. A click that opens a modal box
        /// would otherwise block this thread until the box closed, and CloseModal could never run
        /// to close it.
        /// </summary>
        void Click(string name)
        {
            form.BeginInvoke(new Action(() =>
            {
                object control = Get<object>(name);
                // LinkLabel has no PerformClick, so its protected OnLinkClicked is called by
                // reflection with the first link, which raises LinkClicked as a user's click
                // would. Menu items and buttons use their own PerformClick, and any other control
                // type fails the Button cast.
                if (control is LinkLabel)
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(control, new object[] { new LinkLabelLinkClickedEventArgs(((LinkLabel)control).Links[0]) });
                else if (control is ToolStripItem)
                    ((ToolStripItem)control).PerformClick();
                else
                    ((Button)control).PerformClick();
            }));
        }

        /// <summary>
        /// Waits until the check-up has ended (the window is enabled again) and returns the report.
        /// </summary>
        string Report()
        {
            // Polls every 100 ms for up to 300 rounds, about 30 seconds. The form is disabled
            // while the check-up runs, so Enabled turning true marks its end.
            for (int i = 0; i < 300 && !Ui(() => form.Enabled); i++)
                Thread.Sleep(100);
            Assert.True(Ui(() => form.Enabled), "the check-up did not end");
            return Ui(() => Get<RichTextBox>("eDiagnostics").Text);
        }

        /// <summary>
        /// The modal box of that title, closed once its text is read.
        /// </summary>
        string CloseModal(string title)
        {
            for (int i = 0; i < 300; i++)
            {
                string text = Ui(() =>
                {
                    // Excludes the main form and matches only a visible form whose title is
                    // exactly the given one. When several match, the first in OpenForms is taken.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Text == title && f.Visible);
                    if (box == null)
                        return null;
                    // A box's own Text is its title, so the message is gathered from its child
                    // controls, joined with newlines so that callers can search the whole body.
                    string all = string.Join("\n", box.Controls.Cast<Control>().Select(c => c.Text));
                    box.Close();
                    return all;
                });
                if (text != null)
                    return text;
                Thread.Sleep(100);
            }
            // About 30 seconds of polling without a match fail the test, naming the title that was
            // awaited.
            throw new Xunit.Sdk.XunitException("no box titled " + title);
        }

        /// <summary>
        /// Returns the raw registry value, so DWORD values come back boxed as int and compare equal
        /// to the int literals in Assert.Equal.
        /// </summary>
        static object Value(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k.GetValue(name);
        }

        [Fact]
        public void Opens_RunsTheCheckupAndSuggests()
        {
            JObject computer = Computer.Default();
            // One reader with an empty value: the checklist tests show that the transmit test then
            // cannot run, so the check-up ends with some tests not run.
            computer["readers"] = new JObject { ["VeldaNix SpringCore Contact 0"] = "" };
            Open(computer);

            // The box is awaited and closed before the report is read. The report footer then says
            // that some tests were not run.
            CloseModal("Not all the tests could be performed");
            string report = Report();
            Assert.StartsWith("Running the PcscCheck tests with admin priviledges (elevated mode)", report);
            Assert.Contains("Unable to run SCardTransmit test", report);
            Assert.EndsWith("Some tests have not been run\n", report);
            // ApplicationTitle(true) is the title expected for the elevated window that Open
            // started by default.
            Assert.Equal(AppUtils.ApplicationTitle(true), Ui(() => form.Text));
            Assert.NotNull(Ui(() => Get<PictureBox>("pictureBox1").Image));
            Assert.NotNull(Ui(() => form.Icon));
        }

        [Fact]
        public void RunAgain_CopyAboutAndClose()
        {
            Open(Computer.Default());
            string report = Report();
            Assert.EndsWith("All tests have been run successfully\n", report);

            // The click and both reads happen in one UI-thread call. The disabled state and the
            // emptied report are therefore seen before the new check-up can end and re-enable the
            // form.
            var (enabled, cleared) = Ui(() => { Get<Button>("btnRunDiagnostics").PerformClick(); return (form.Enabled, Get<RichTextBox>("eDiagnostics").Text); });
            Assert.False(enabled);
            Assert.Equal("", cleared);
            // Running again on the same computer must give exactly the same report.
            Assert.Equal(report, Report());

            // Mono's RichTextBox puts the report on the clipboard as Rich Text only, and leaves its
            // words out of it (a limit of Mono's, not of the form): the RTF is what can be checked.
            string rtf = Ui(() =>
            {
                Clipboard.Clear();
                Get<Button>("btnCopyToClipboard").PerformClick();
                return Clipboard.GetData(DataFormats.Rtf) as string;
            });
            Assert.StartsWith("{\\rtf1", rtf);
            // Copying must leave nothing selected in the report box.
            Assert.Equal(0, Ui(() => Get<RichTextBox>("eDiagnostics").SelectionLength));

            Click("aboutToolStripMenuItem");
            string about = CloseModal("About " + AppUtils.ApplicationTitle(false));
            Assert.Contains("Version " + VeldaNix.LibCs.AppInfo.FullVersion, about);

            Click("closeToolStripMenuItem");
            // Close is only posted, so disposal is polled for up to 10 seconds (100 rounds of 100
            // ms).
            for (int i = 0; i < 100 && !form.IsDisposed; i++)
                Thread.Sleep(100);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void NotElevated_OffersAdminMode()
        {
            // run false keeps the check-up from starting, so the buttons can be checked at once
            // without waiting for a report.
            Open(Computer.Default(), elevated: false, run: false);
            Assert.True(Ui(() => Get<Button>("btnAdminMode").Visible));
            Assert.False(Ui(() => Get<Button>("btnAdvanced").Visible));
        }

        [Fact]
        public void Advanced_ChangesAndRestoresTheServices()
        {
            const string Services = "SYSTEM\\CurrentControlSet\\Services\\";
            JObject computer = Computer.Default();
            // Start 3 is manual start and the service is stopped. The automatic link should then
            // be enabled and the restore link not.
            computer["services"]["SCardSvr"]["Start"] = 3;
            computer["services"]["SCardSvr"]["Status"] = "Stopped";
            Open(computer, run: false);
            Assert.False(Ui(() => Get<Button>("btnAdminMode").Visible));

            // Called synchronously, because showing the panel opens no modal box.
            Ui(() => { Get<Button>("btnAdvanced").PerformClick(); return 0; });
            Assert.True(Ui(() => Get<Panel>("pAdvanced").Visible));
            Assert.True(Ui(() => Get<LinkLabel>("lkSCardSvrAutomatic").Enabled));
            Assert.False(Ui(() => Get<LinkLabel>("lkSCardSvrRestore").Enabled));
            Assert.True(Ui(() => Get<LinkLabel>("lkScDeviceEnumDisable").Enabled));

            // Click only posts the handler, but the next Ui call queues behind it on the same
            // thread, so the assertions see the handler's outcome.
            Click("lkSCardSvrAutomatic");
            Assert.True(Ui(() => Get<LinkLabel>("lkSCardSvrRestore").Enabled));
            // Start 2 is automatic and Status 4 is running. The earlier start type, 3, is kept
            // under SCardSvr_OldStartType so that Restore can put it back.
            Assert.Equal(2, Value(Services + "SCardSvr", "Start"));
            Assert.Equal(4, Value(Services + "SCardSvr", "Status"));
            Assert.Equal(3, AppAdminConfig.ReadInteger("SCardSvr_OldStartType", -1));
            Click("lkSCardSvrRestore");
            Assert.False(Ui(() => Get<LinkLabel>("lkSCardSvrRestore").Enabled));
            Assert.Equal(3, Value(Services + "SCardSvr", "Start"));

            // Both services follow one naming scheme: lk<name>Disable and lk<name>Restore fields,
            // and a <name>_OldStartType config key. Disabling sets Start 4 (disabled) and Status 1
            // (stopped); restoring brings back Start 3, and Status reads 4 (running).
            foreach (string service in new[] { "CertPropSvc", "ScDeviceEnum" })
            {
                Click("lk" + service + "Disable");
                Assert.True(Ui(() => Get<LinkLabel>("lk" + service + "Restore").Enabled));
                Assert.Equal(4, Value(Services + service, "Start"));
                Assert.Equal(1, Value(Services + service, "Status"));
                Assert.Equal(3, AppAdminConfig.ReadInteger(service + "_OldStartType", -1));
                Click("lk" + service + "Restore");
                Assert.False(Ui(() => Get<LinkLabel>("lk" + service + "Restore").Enabled));
                Assert.Equal(3, Value(Services + service, "Start"));
                Assert.Equal(4, Value(Services + service, "Status"));
            }

            // Removed while the panel is open.
            Registry.LocalMachine.DeleteSubKeyTree(Services + "CertPropSvc");
            // With the service key deleted, the disable link has to report the failure in a box,
            // and the window has to stay open.
            Click("lkCertPropSvcDisable");
            CloseModal("Failed to change the service's settings");
            Assert.False(form.IsDisposed);
        }
    }
}
