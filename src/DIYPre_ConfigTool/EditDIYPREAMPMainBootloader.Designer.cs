namespace DIYPre_ConfigTool
{
    partial class EditDIYPREAMPMainBootloader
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
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditDIYPREAMPMainBootloader));
            this.gbUpdate = new System.Windows.Forms.GroupBox();
            this.bCancelUpdate = new System.Windows.Forms.Button();
            this.pbUpdate = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.gbSettings = new System.Windows.Forms.GroupBox();
            this.bStartMostRecentUpdate = new System.Windows.Forms.Button();
            this.cbAutoRebootAfterUpdate = new System.Windows.Forms.CheckBox();
            this.bBackToApplication = new System.Windows.Forms.Button();
            this.lblFilename = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.bSelectFile = new System.Windows.Forms.Button();
            this.StartUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.gbUpdate.SuspendLayout();
            this.gbSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbUpdate
            // 
            this.gbUpdate.Controls.Add(this.bCancelUpdate);
            this.gbUpdate.Controls.Add(this.pbUpdate);
            this.gbUpdate.Controls.Add(this.label2);
            this.gbUpdate.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbUpdate.Location = new System.Drawing.Point(15, 112);
            this.gbUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbUpdate.Name = "gbUpdate";
            this.gbUpdate.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbUpdate.Size = new System.Drawing.Size(964, 94);
            this.gbUpdate.TabIndex = 5;
            this.gbUpdate.TabStop = false;
            this.gbUpdate.Text = "Update";
            // 
            // bCancelUpdate
            // 
            this.bCancelUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bCancelUpdate.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bCancelUpdate.Location = new System.Drawing.Point(17, 53);
            this.bCancelUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.bCancelUpdate.Name = "bCancelUpdate";
            this.bCancelUpdate.Size = new System.Drawing.Size(931, 28);
            this.bCancelUpdate.TabIndex = 8;
            this.bCancelUpdate.Text = "Cancel";
            this.bCancelUpdate.UseVisualStyleBackColor = false;
            this.bCancelUpdate.Click += new System.EventHandler(this.bCancelUpdate_Click);
            // 
            // pbUpdate
            // 
            this.pbUpdate.Location = new System.Drawing.Point(92, 25);
            this.pbUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pbUpdate.Name = "pbUpdate";
            this.pbUpdate.Size = new System.Drawing.Size(856, 18);
            this.pbUpdate.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 26);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(65, 16);
            this.label2.TabIndex = 6;
            this.label2.Text = "Progress:";
            // 
            // gbSettings
            // 
            this.gbSettings.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.gbSettings.Controls.Add(this.bStartMostRecentUpdate);
            this.gbSettings.Controls.Add(this.cbAutoRebootAfterUpdate);
            this.gbSettings.Controls.Add(this.bBackToApplication);
            this.gbSettings.Controls.Add(this.lblFilename);
            this.gbSettings.Controls.Add(this.label1);
            this.gbSettings.Controls.Add(this.bSelectFile);
            this.gbSettings.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbSettings.Location = new System.Drawing.Point(15, 15);
            this.gbSettings.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbSettings.Name = "gbSettings";
            this.gbSettings.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbSettings.Size = new System.Drawing.Size(964, 87);
            this.gbSettings.TabIndex = 6;
            this.gbSettings.TabStop = false;
            this.gbSettings.Text = "Update settings";
            // 
            // bStartMostRecentUpdate
            // 
            this.bStartMostRecentUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bStartMostRecentUpdate.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bStartMostRecentUpdate.Location = new System.Drawing.Point(251, 25);
            this.bStartMostRecentUpdate.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.bStartMostRecentUpdate.Name = "bStartMostRecentUpdate";
            this.bStartMostRecentUpdate.Size = new System.Drawing.Size(467, 28);
            this.bStartMostRecentUpdate.TabIndex = 16;
            this.bStartMostRecentUpdate.Text = "Update device with most recent data";
            this.bStartMostRecentUpdate.UseVisualStyleBackColor = false;
            this.bStartMostRecentUpdate.Click += new System.EventHandler(this.bStartMostRecentUpdate_Click);
            // 
            // cbAutoRebootAfterUpdate
            // 
            this.cbAutoRebootAfterUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbAutoRebootAfterUpdate.AutoSize = true;
            this.cbAutoRebootAfterUpdate.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.cbAutoRebootAfterUpdate.Checked = true;
            this.cbAutoRebootAfterUpdate.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbAutoRebootAfterUpdate.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.cbAutoRebootAfterUpdate.Location = new System.Drawing.Point(768, 60);
            this.cbAutoRebootAfterUpdate.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.cbAutoRebootAfterUpdate.Name = "cbAutoRebootAfterUpdate";
            this.cbAutoRebootAfterUpdate.Size = new System.Drawing.Size(180, 20);
            this.cbAutoRebootAfterUpdate.TabIndex = 10;
            this.cbAutoRebootAfterUpdate.Text = "Auto reboot after success";
            this.cbAutoRebootAfterUpdate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cbAutoRebootAfterUpdate.UseVisualStyleBackColor = true;
            // 
            // bBackToApplication
            // 
            this.bBackToApplication.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bBackToApplication.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bBackToApplication.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bBackToApplication.Location = new System.Drawing.Point(780, 25);
            this.bBackToApplication.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.bBackToApplication.Name = "bBackToApplication";
            this.bBackToApplication.Size = new System.Drawing.Size(168, 27);
            this.bBackToApplication.TabIndex = 9;
            this.bBackToApplication.Text = "Back to application";
            this.bBackToApplication.UseVisualStyleBackColor = false;
            this.bBackToApplication.Click += new System.EventHandler(this.bBackToApplication_Click);
            // 
            // lblFilename
            // 
            this.lblFilename.AutoSize = true;
            this.lblFilename.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.lblFilename.Location = new System.Drawing.Point(88, 60);
            this.lblFilename.Name = "lblFilename";
            this.lblFilename.Size = new System.Drawing.Size(16, 16);
            this.lblFilename.TabIndex = 8;
            this.lblFilename.Text = "...";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label1.Location = new System.Drawing.Point(13, 60);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(66, 16);
            this.label1.TabIndex = 7;
            this.label1.Text = "Filename:";
            // 
            // bSelectFile
            // 
            this.bSelectFile.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSelectFile.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSelectFile.Location = new System.Drawing.Point(16, 25);
            this.bSelectFile.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.bSelectFile.Name = "bSelectFile";
            this.bSelectFile.Size = new System.Drawing.Size(168, 27);
            this.bSelectFile.TabIndex = 5;
            this.bSelectFile.Text = "Select file and update";
            this.bSelectFile.UseVisualStyleBackColor = false;
            this.bSelectFile.Click += new System.EventHandler(this.bSelectFile_Click);
            // 
            // StartUpdateTimer
            // 
            this.StartUpdateTimer.Tick += new System.EventHandler(this.StartUpdateTimer_Tick);
            // 
            // EditDIYPREAMPMainBootloader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.ClientSize = new System.Drawing.Size(992, 215);
            this.Controls.Add(this.gbSettings);
            this.Controls.Add(this.gbUpdate);
            this.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditDIYPREAMPMainBootloader";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DIY-PRE Bootloader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EditDIYPREAMPMainBootloader_FormClosing);
            this.Load += new System.EventHandler(this.EditDIYPREAMPMainBootloader_Load);
            this.gbUpdate.ResumeLayout(false);
            this.gbUpdate.PerformLayout();
            this.gbSettings.ResumeLayout(false);
            this.gbSettings.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox gbUpdate;
        private System.Windows.Forms.Button bCancelUpdate;
        private System.Windows.Forms.ProgressBar pbUpdate;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox gbSettings;
        private System.Windows.Forms.Button bSelectFile;
        private System.Windows.Forms.Button bBackToApplication;
        private System.Windows.Forms.Label lblFilename;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer StartUpdateTimer;
        private System.Windows.Forms.CheckBox cbAutoRebootAfterUpdate;
        private System.Windows.Forms.Button bStartMostRecentUpdate;
    }
}
