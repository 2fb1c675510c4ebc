namespace PcscCheck
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.pTop = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.pLogo = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.pMain = new System.Windows.Forms.Panel();
            this.pMainMain = new System.Windows.Forms.Panel();
            this.eDiagnostics = new System.Windows.Forms.RichTextBox();
            this.pRight = new System.Windows.Forms.Panel();
            this.pLeftBottom = new System.Windows.Forms.Panel();
            this.btnAdvanced = new System.Windows.Forms.Button();
            this.btnAdminMode = new System.Windows.Forms.Button();
            this.btnRunDiagnostics = new System.Windows.Forms.Button();
            this.btnCopyToClipboard = new System.Windows.Forms.Button();
            this.pAdvanced = new System.Windows.Forms.Panel();
            this.lkScDeviceEnumRestore = new System.Windows.Forms.LinkLabel();
            this.lkScDeviceEnumDisable = new System.Windows.Forms.LinkLabel();
            this.lkCertPropSvcRestore = new System.Windows.Forms.LinkLabel();
            this.lkCertPropSvcDisable = new System.Windows.Forms.LinkLabel();
            this.lkSCardSvrRestore = new System.Windows.Forms.LinkLabel();
            this.lkSCardSvrAutomatic = new System.Windows.Forms.LinkLabel();
            this.pTop.SuspendLayout();
            this.pLogo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.menuStrip.SuspendLayout();
            this.pMain.SuspendLayout();
            this.pMainMain.SuspendLayout();
            this.pRight.SuspendLayout();
            this.pLeftBottom.SuspendLayout();
            this.pAdvanced.SuspendLayout();
            this.SuspendLayout();
            // 
            // pTop
            // 
            this.pTop.BackColor = System.Drawing.Color.DimGray;
            this.pTop.Controls.Add(this.label1);
            this.pTop.Controls.Add(this.pLogo);
            this.pTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pTop.Location = new System.Drawing.Point(0, 24);
            this.pTop.Name = "pTop";
            this.pTop.Size = new System.Drawing.Size(784, 89);
            this.pTop.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Segoe UI Semibold", 36F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(1, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(307, 65);
            this.label1.TabIndex = 12;
            this.label1.Text = "PC/SC Check";
            // 
            // pLogo
            // 
            this.pLogo.Controls.Add(this.pictureBox1);
            this.pLogo.Dock = System.Windows.Forms.DockStyle.Right;
            this.pLogo.Location = new System.Drawing.Point(476, 0);
            this.pLogo.Name = "pLogo";
            this.pLogo.Size = new System.Drawing.Size(308, 89);
            this.pLogo.TabIndex = 11;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(14, 18);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(280, 55);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Padding = new System.Windows.Forms.Padding(7, 2, 0, 2);
            this.menuStrip.Size = new System.Drawing.Size(784, 24);
            this.menuStrip.TabIndex = 1;
            this.menuStrip.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.closeToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            this.closeToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            this.closeToolStripMenuItem.Text = "&Close";
            this.closeToolStripMenuItem.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(52, 20);
            this.aboutToolStripMenuItem.Text = "&About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Location = new System.Drawing.Point(0, 439);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Padding = new System.Windows.Forms.Padding(1, 0, 16, 0);
            this.statusStrip1.Size = new System.Drawing.Size(784, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // pMain
            // 
            this.pMain.Controls.Add(this.pMainMain);
            this.pMain.Controls.Add(this.pRight);
            this.pMain.Controls.Add(this.pAdvanced);
            this.pMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pMain.Location = new System.Drawing.Point(0, 113);
            this.pMain.Name = "pMain";
            this.pMain.Size = new System.Drawing.Size(784, 326);
            this.pMain.TabIndex = 3;
            // 
            // pMainMain
            // 
            this.pMainMain.Controls.Add(this.eDiagnostics);
            this.pMainMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pMainMain.Location = new System.Drawing.Point(0, 0);
            this.pMainMain.Name = "pMainMain";
            this.pMainMain.Padding = new System.Windows.Forms.Padding(12);
            this.pMainMain.Size = new System.Drawing.Size(557, 226);
            this.pMainMain.TabIndex = 17;
            // 
            // eDiagnostics
            // 
            this.eDiagnostics.BackColor = System.Drawing.Color.WhiteSmoke;
            this.eDiagnostics.Dock = System.Windows.Forms.DockStyle.Fill;
            this.eDiagnostics.Location = new System.Drawing.Point(12, 12);
            this.eDiagnostics.Name = "eDiagnostics";
            this.eDiagnostics.ReadOnly = true;
            this.eDiagnostics.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.ForcedVertical;
            this.eDiagnostics.Size = new System.Drawing.Size(533, 202);
            this.eDiagnostics.TabIndex = 2;
            this.eDiagnostics.Text = "";
            // 
            // pRight
            // 
            this.pRight.Controls.Add(this.pLeftBottom);
            this.pRight.Controls.Add(this.btnRunDiagnostics);
            this.pRight.Controls.Add(this.btnCopyToClipboard);
            this.pRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.pRight.Location = new System.Drawing.Point(557, 0);
            this.pRight.Name = "pRight";
            this.pRight.Size = new System.Drawing.Size(227, 226);
            this.pRight.TabIndex = 16;
            // 
            // pLeftBottom
            // 
            this.pLeftBottom.Controls.Add(this.btnAdvanced);
            this.pLeftBottom.Controls.Add(this.btnAdminMode);
            this.pLeftBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pLeftBottom.Location = new System.Drawing.Point(0, 175);
            this.pLeftBottom.Name = "pLeftBottom";
            this.pLeftBottom.Size = new System.Drawing.Size(227, 51);
            this.pLeftBottom.TabIndex = 2;
            // 
            // btnAdvanced
            // 
            this.btnAdvanced.Location = new System.Drawing.Point(12, 12);
            this.btnAdvanced.Name = "btnAdvanced";
            this.btnAdvanced.Size = new System.Drawing.Size(200, 27);
            this.btnAdvanced.TabIndex = 4;
            this.btnAdvanced.Text = "Advanced >>";
            this.btnAdvanced.UseVisualStyleBackColor = true;
            this.btnAdvanced.Click += new System.EventHandler(this.btnAdvanced_Click);
            // 
            // btnAdminMode
            // 
            this.btnAdminMode.Location = new System.Drawing.Point(12, 12);
            this.btnAdminMode.Name = "btnAdminMode";
            this.btnAdminMode.Size = new System.Drawing.Size(200, 27);
            this.btnAdminMode.TabIndex = 3;
            this.btnAdminMode.Text = "Admin mode";
            this.btnAdminMode.UseVisualStyleBackColor = true;
            this.btnAdminMode.Click += new System.EventHandler(this.btnAdminMode_Click);
            // 
            // btnRunDiagnostics
            // 
            this.btnRunDiagnostics.Location = new System.Drawing.Point(12, 12);
            this.btnRunDiagnostics.Name = "btnRunDiagnostics";
            this.btnRunDiagnostics.Size = new System.Drawing.Size(200, 27);
            this.btnRunDiagnostics.TabIndex = 0;
            this.btnRunDiagnostics.Text = "Run diagnostics again";
            this.btnRunDiagnostics.UseVisualStyleBackColor = true;
            this.btnRunDiagnostics.Click += new System.EventHandler(this.btnRunDiagnostics_Click);
            // 
            // btnCopyToClipboard
            // 
            this.btnCopyToClipboard.Location = new System.Drawing.Point(12, 46);
            this.btnCopyToClipboard.Name = "btnCopyToClipboard";
            this.btnCopyToClipboard.Size = new System.Drawing.Size(200, 27);
            this.btnCopyToClipboard.TabIndex = 1;
            this.btnCopyToClipboard.Text = "Copy to clipboard";
            this.btnCopyToClipboard.UseVisualStyleBackColor = true;
            this.btnCopyToClipboard.Click += new System.EventHandler(this.btnCopyToClipboard_Click);
            // 
            // pAdvanced
            // 
            this.pAdvanced.Controls.Add(this.lkScDeviceEnumRestore);
            this.pAdvanced.Controls.Add(this.lkScDeviceEnumDisable);
            this.pAdvanced.Controls.Add(this.lkCertPropSvcRestore);
            this.pAdvanced.Controls.Add(this.lkCertPropSvcDisable);
            this.pAdvanced.Controls.Add(this.lkSCardSvrRestore);
            this.pAdvanced.Controls.Add(this.lkSCardSvrAutomatic);
            this.pAdvanced.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pAdvanced.Location = new System.Drawing.Point(0, 226);
            this.pAdvanced.Name = "pAdvanced";
            this.pAdvanced.Size = new System.Drawing.Size(784, 100);
            this.pAdvanced.TabIndex = 15;
            this.pAdvanced.Visible = false;
            // 
            // lkScDeviceEnumRestore
            // 
            this.lkScDeviceEnumRestore.AutoSize = true;
            this.lkScDeviceEnumRestore.Location = new System.Drawing.Point(398, 67);
            this.lkScDeviceEnumRestore.Name = "lkScDeviceEnumRestore";
            this.lkScDeviceEnumRestore.Size = new System.Drawing.Size(380, 15);
            this.lkScDeviceEnumRestore.TabIndex = 29;
            this.lkScDeviceEnumRestore.TabStop = true;
            this.lkScDeviceEnumRestore.Text = "Restore Smart Card Device Enumeration Service\'s default configuration";
            this.lkScDeviceEnumRestore.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkScDeviceEnumRestore_LinkClicked);
            // 
            // lkScDeviceEnumDisable
            // 
            this.lkScDeviceEnumDisable.AutoSize = true;
            this.lkScDeviceEnumDisable.Location = new System.Drawing.Point(12, 67);
            this.lkScDeviceEnumDisable.Name = "lkScDeviceEnumDisable";
            this.lkScDeviceEnumDisable.Size = new System.Drawing.Size(364, 15);
            this.lkScDeviceEnumDisable.TabIndex = 28;
            this.lkScDeviceEnumDisable.TabStop = true;
            this.lkScDeviceEnumDisable.Text = "Smart Card Device Enumeration Service: set startup type to Disabled";
            this.lkScDeviceEnumDisable.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkScDeviceEnumDisable_LinkClicked);
            // 
            // lkCertPropSvcRestore
            // 
            this.lkCertPropSvcRestore.AutoSize = true;
            this.lkCertPropSvcRestore.Location = new System.Drawing.Point(398, 41);
            this.lkCertPropSvcRestore.Name = "lkCertPropSvcRestore";
            this.lkCertPropSvcRestore.Size = new System.Drawing.Size(334, 15);
            this.lkCertPropSvcRestore.TabIndex = 27;
            this.lkCertPropSvcRestore.TabStop = true;
            this.lkCertPropSvcRestore.Text = "Restore Certificate Propagation Service\'s default configuration";
            this.lkCertPropSvcRestore.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkCertPropSvcRestore_LinkClicked);
            // 
            // lkCertPropSvcDisable
            // 
            this.lkCertPropSvcDisable.AutoSize = true;
            this.lkCertPropSvcDisable.Location = new System.Drawing.Point(12, 41);
            this.lkCertPropSvcDisable.Name = "lkCertPropSvcDisable";
            this.lkCertPropSvcDisable.Size = new System.Drawing.Size(318, 15);
            this.lkCertPropSvcDisable.TabIndex = 26;
            this.lkCertPropSvcDisable.TabStop = true;
            this.lkCertPropSvcDisable.Text = "Certificate Propagation Service: set startup type to Disabled";
            this.lkCertPropSvcDisable.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkCertPropSvcDisable_LinkClicked);
            // 
            // lkSCardSvrRestore
            // 
            this.lkSCardSvrRestore.AutoSize = true;
            this.lkSCardSvrRestore.Location = new System.Drawing.Point(398, 17);
            this.lkSCardSvrRestore.Name = "lkSCardSvrRestore";
            this.lkSCardSvrRestore.Size = new System.Drawing.Size(271, 15);
            this.lkSCardSvrRestore.TabIndex = 25;
            this.lkSCardSvrRestore.TabStop = true;
            this.lkSCardSvrRestore.Text = "Restore Smart Card Service\'s default configuration";
            this.lkSCardSvrRestore.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkSCardSvrRestore_LinkClicked);
            // 
            // lkSCardSvrAutomatic
            // 
            this.lkSCardSvrAutomatic.AutoSize = true;
            this.lkSCardSvrAutomatic.Location = new System.Drawing.Point(11, 17);
            this.lkSCardSvrAutomatic.Name = "lkSCardSvrAutomatic";
            this.lkSCardSvrAutomatic.Size = new System.Drawing.Size(266, 15);
            this.lkSCardSvrAutomatic.TabIndex = 17;
            this.lkSCardSvrAutomatic.TabStop = true;
            this.lkSCardSvrAutomatic.Text = "Smart Card Service: set startup type to Automatic";
            this.lkSCardSvrAutomatic.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkSCardSvrAutomatic_LinkClicked);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(784, 461);
            this.Controls.Add(this.pMain);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.pTop);
            this.Controls.Add(this.menuStrip);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VeldaNix PC/SC Check";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.pTop.ResumeLayout(false);
            this.pTop.PerformLayout();
            this.pLogo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.pMain.ResumeLayout(false);
            this.pMainMain.ResumeLayout(false);
            this.pRight.ResumeLayout(false);
            this.pLeftBottom.ResumeLayout(false);
            this.pAdvanced.ResumeLayout(false);
            this.pAdvanced.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Panel pTop;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.Panel pMain;
        private System.Windows.Forms.Button btnAdvanced;
        private System.Windows.Forms.Button btnAdminMode;
        private System.Windows.Forms.RichTextBox eDiagnostics;
        private System.Windows.Forms.Button btnCopyToClipboard;
        private System.Windows.Forms.Button btnRunDiagnostics;
        private System.Windows.Forms.Panel pLogo;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Panel pMainMain;
        private System.Windows.Forms.Panel pRight;
        private System.Windows.Forms.Panel pLeftBottom;
        private System.Windows.Forms.Panel pAdvanced;
        private System.Windows.Forms.LinkLabel lkSCardSvrAutomatic;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.LinkLabel lkCertPropSvcDisable;
        private System.Windows.Forms.LinkLabel lkSCardSvrRestore;
        private System.Windows.Forms.LinkLabel lkCertPropSvcRestore;
        private System.Windows.Forms.LinkLabel lkScDeviceEnumRestore;
        private System.Windows.Forms.LinkLabel lkScDeviceEnumDisable;
    }
}
