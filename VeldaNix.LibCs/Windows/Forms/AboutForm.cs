using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows.Forms
{
    /// <summary>
    /// Looks of the VeldaNix forms.
    /// </summary>
    public enum FormStyle
    {
        /// <summary>
        /// A red band across the top.
        /// </summary>
        ModernRed
    }

    /// <summary>
    /// The modal About box: the program's title, version and company.
    /// </summary>
    public class AboutForm : Form
    {
        /// <summary>
        /// Private: the form is only shown through DoShowDialog, which also disposes it.
        /// </summary>
        AboutForm(FormStyle style)
        {
            Assembly entry = AppInfo.Entry;
            AssemblyCopyrightAttribute copyright = entry.GetCustomAttribute<AssemblyCopyrightAttribute>();

            Text = "About " + AppUtils.ApplicationTitle(false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 190);
            BackColor = Color.White;

            Label band = new Label();
            band.Dock = DockStyle.Top;
            band.Height = 64;
            // Any style other than ModernRed gets the system control colour.
            band.BackColor = (style == FormStyle.ModernRed) ? Color.FromArgb(200, 16, 46) : SystemColors.Control;
            band.ForeColor = Color.White;
            // Uses the form's font family at 16 pt bold.
            band.Font = new Font(Font.FontFamily, 16F, FontStyle.Bold);
            band.TextAlign = ContentAlignment.MiddleLeft;
            band.Padding = new Padding(12, 0, 0, 0);
            band.Text = AppUtils.ApplicationTitle(false);

            Label details = new Label();
            // y = 76 places the text 12 px below the 64 px band.
            details.Location = new Point(12, 76);
            details.Size = new Size(376, 64);
            details.Text = string.Format("Version {0}\n{1}{2}", AppInfo.FullVersion, AppInfo.Company,
                (copyright != null) ? "\n" + copyright.Copyright : "");

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            // With the default 75×23 button size, this leaves a 12 px right margin (313 + 75 = 388
            // of 400) and fits inside the 190 px height.
            ok.Location = new Point(313, 152);
            AcceptButton = ok;
            // Both Enter and Esc close the form with OK.
            CancelButton = ok;

            Controls.Add(details);
            Controls.Add(band);
            Controls.Add(ok);
        }

        public static DialogResult DoShowDialog(IWin32Window owner, FormStyle style)
        {
            // ShowDialog does not dispose a modal form when it closes, hence the using.
            using (AboutForm form = new AboutForm(style))
                return form.ShowDialog(owner);
        }
    }
}
