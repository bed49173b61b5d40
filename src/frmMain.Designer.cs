namespace Emulator_Script_Compiler
{
    partial class frmMain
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
            this.components = new System.ComponentModel.Container();
            this.mnuMain = new System.Windows.Forms.MenuStrip();
            this.mnuView = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuViewCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.lblScriptFile = new System.Windows.Forms.Label();
            this.txtScriptFile = new System.Windows.Forms.TextBox();
            this.lblOutputFile = new System.Windows.Forms.Label();
            this.txtOutputFile = new System.Windows.Forms.TextBox();
            this.btnConvert = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lstStatus = new System.Windows.Forms.ListBox();
            this.mnuStatusContext = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuStatusContextCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuMain.SuspendLayout();
            this.mnuStatusContext.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnuMain
            // 
            this.mnuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuView});
            this.mnuMain.Location = new System.Drawing.Point(0, 0);
            this.mnuMain.Name = "mnuMain";
            this.mnuMain.Size = new System.Drawing.Size(514, 24);
            this.mnuMain.TabIndex = 0;
            // 
            // mnuView
            // 
            this.mnuView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuViewCopy});
            this.mnuView.Name = "mnuView";
            this.mnuView.Size = new System.Drawing.Size(44, 20);
            this.mnuView.Text = "&View";
            // 
            // mnuViewCopy
            // 
            this.mnuViewCopy.Enabled = false;
            this.mnuViewCopy.Name = "mnuViewCopy";
            this.mnuViewCopy.Size = new System.Drawing.Size(102, 22);
            this.mnuViewCopy.Text = "&Copy";
            this.mnuViewCopy.Click += new System.EventHandler(this.mnuCopy_Click);
            // 
            // lblScriptFile
            // 
            this.lblScriptFile.AutoSize = true;
            this.lblScriptFile.Location = new System.Drawing.Point(12, 36);
            this.lblScriptFile.Name = "lblScriptFile";
            this.lblScriptFile.Size = new System.Drawing.Size(57, 13);
            this.lblScriptFile.Text = "Script file:";
            // 
            // txtScriptFile
            // 
            this.txtScriptFile.Location = new System.Drawing.Point(84, 33);
            this.txtScriptFile.Name = "txtScriptFile";
            this.txtScriptFile.Size = new System.Drawing.Size(418, 20);
            this.txtScriptFile.TabIndex = 1;
            // 
            // lblOutputFile
            // 
            this.lblOutputFile.AutoSize = true;
            this.lblOutputFile.Location = new System.Drawing.Point(12, 62);
            this.lblOutputFile.Name = "lblOutputFile";
            this.lblOutputFile.Size = new System.Drawing.Size(61, 13);
            this.lblOutputFile.Text = "Output file:";
            // 
            // txtOutputFile
            // 
            this.txtOutputFile.Location = new System.Drawing.Point(84, 59);
            this.txtOutputFile.Name = "txtOutputFile";
            this.txtOutputFile.Size = new System.Drawing.Size(418, 20);
            this.txtOutputFile.TabIndex = 2;
            // 
            // btnConvert
            // 
            this.btnConvert.Location = new System.Drawing.Point(84, 85);
            this.btnConvert.Name = "btnConvert";
            this.btnConvert.Size = new System.Drawing.Size(75, 23);
            this.btnConvert.TabIndex = 3;
            this.btnConvert.Text = "Convert";
            this.btnConvert.UseVisualStyleBackColor = true;
            this.btnConvert.Click += new System.EventHandler(this.btnConvert_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblStatus.Location = new System.Drawing.Point(479, 85);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(23, 23);
            // 
            // lstStatus
            // 
            this.lstStatus.ContextMenuStrip = this.mnuStatusContext;
            this.lstStatus.FormattingEnabled = true;
            this.lstStatus.Location = new System.Drawing.Point(12, 116);
            this.lstStatus.Name = "lstStatus";
            this.lstStatus.Size = new System.Drawing.Size(490, 212);
            this.lstStatus.TabIndex = 4;
            // 
            // mnuStatusContext
            // 
            this.mnuStatusContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuStatusContextCopy});
            this.mnuStatusContext.Name = "mnuStatusContext";
            this.mnuStatusContext.Size = new System.Drawing.Size(103, 26);
            // 
            // mnuStatusContextCopy
            // 
            this.mnuStatusContextCopy.Enabled = false;
            this.mnuStatusContextCopy.Name = "mnuStatusContextCopy";
            this.mnuStatusContextCopy.Size = new System.Drawing.Size(102, 22);
            this.mnuStatusContextCopy.Text = "&Copy";
            this.mnuStatusContextCopy.Click += new System.EventHandler(this.mnuCopy_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(514, 340);
            this.Controls.Add(this.lstStatus);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnConvert);
            this.Controls.Add(this.txtOutputFile);
            this.Controls.Add(this.lblOutputFile);
            this.Controls.Add(this.txtScriptFile);
            this.Controls.Add(this.lblScriptFile);
            this.Controls.Add(this.mnuMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MainMenuStrip = this.mnuMain;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.Text = "Emulator Script Compiler";
            this.mnuMain.ResumeLayout(false);
            this.mnuMain.PerformLayout();
            this.mnuStatusContext.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip mnuMain;
        private System.Windows.Forms.ToolStripMenuItem mnuView;
        internal System.Windows.Forms.ToolStripMenuItem mnuViewCopy;
        private System.Windows.Forms.Label lblScriptFile;
        internal System.Windows.Forms.TextBox txtScriptFile;
        private System.Windows.Forms.Label lblOutputFile;
        internal System.Windows.Forms.TextBox txtOutputFile;
        internal System.Windows.Forms.Button btnConvert;
        internal System.Windows.Forms.Label lblStatus;
        internal System.Windows.Forms.ListBox lstStatus;
        private System.Windows.Forms.ContextMenuStrip mnuStatusContext;
        internal System.Windows.Forms.ToolStripMenuItem mnuStatusContextCopy;
    }
}
