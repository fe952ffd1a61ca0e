namespace DIYPre_ConfigTool
{
    partial class EditDIYPREAMPForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditDIYPREAMPForm));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.fileSystemWatcher1 = new System.IO.FileSystemWatcher();
            this.bSelectUpdatefileAndUpdate = new System.Windows.Forms.Button();
            this.gbUpdate = new System.Windows.Forms.GroupBox();
            this.bStartMostRecentUpdate = new System.Windows.Forms.Button();
            this.bCancelUpdate = new System.Windows.Forms.Button();
            this.pbUpdate = new System.Windows.Forms.ProgressBar();
            this.label3 = new System.Windows.Forms.Label();
            this.StartUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.gbUpdateLog = new System.Windows.Forms.GroupBox();
            this.lbDeviceInfo = new System.Windows.Forms.ListBox();
            this.gbSerialNumber = new System.Windows.Forms.GroupBox();
            this.bSetSerialNumber = new System.Windows.Forms.Button();
            this.edSerialNumber = new System.Windows.Forms.TextBox();
            this.gbCalibration = new System.Windows.Forms.GroupBox();
            this.tbRightShiftValue = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.bSetShiftValue = new System.Windows.Forms.Button();
            this.bGetShiftValues = new System.Windows.Forms.Button();
            this.tbLeftShiftValue = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.lblSwitchResult = new System.Windows.Forms.Label();
            this.bSetLeftCalibration = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.bTestGainSwitch = new System.Windows.Forms.Button();
            this.edCalRightFactor = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.edTestVolume = new System.Windows.Forms.TextBox();
            this.edCalRightOffset = new System.Windows.Forms.TextBox();
            this.bSetRightCalibration = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.edCalLeftFactor = new System.Windows.Forms.TextBox();
            this.lblCalOffset = new System.Windows.Forms.Label();
            this.edCalLeftOffset = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).BeginInit();
            this.gbUpdate.SuspendLayout();
            this.gbUpdateLog.SuspendLayout();
            this.gbSerialNumber.SuspendLayout();
            this.gbCalibration.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // fileSystemWatcher1
            // 
            this.fileSystemWatcher1.EnableRaisingEvents = true;
            this.fileSystemWatcher1.SynchronizingObject = this;
            // 
            // bSelectUpdatefileAndUpdate
            // 
            this.bSelectUpdatefileAndUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSelectUpdatefileAndUpdate.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSelectUpdatefileAndUpdate.Location = new System.Drawing.Point(19, 18);
            this.bSelectUpdatefileAndUpdate.Name = "bSelectUpdatefileAndUpdate";
            this.bSelectUpdatefileAndUpdate.Size = new System.Drawing.Size(171, 23);
            this.bSelectUpdatefileAndUpdate.TabIndex = 14;
            this.bSelectUpdatefileAndUpdate.Text = "Select updatefile and update";
            this.bSelectUpdatefileAndUpdate.UseVisualStyleBackColor = false;
            this.bSelectUpdatefileAndUpdate.Click += new System.EventHandler(this.bSelectUpdatefileAndUpdate_Click);
            // 
            // gbUpdate
            // 
            this.gbUpdate.Controls.Add(this.bStartMostRecentUpdate);
            this.gbUpdate.Controls.Add(this.bCancelUpdate);
            this.gbUpdate.Controls.Add(this.bSelectUpdatefileAndUpdate);
            this.gbUpdate.Controls.Add(this.pbUpdate);
            this.gbUpdate.Controls.Add(this.label3);
            this.gbUpdate.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbUpdate.Location = new System.Drawing.Point(11, 11);
            this.gbUpdate.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.gbUpdate.Name = "gbUpdate";
            this.gbUpdate.Padding = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.gbUpdate.Size = new System.Drawing.Size(722, 129);
            this.gbUpdate.TabIndex = 23;
            this.gbUpdate.TabStop = false;
            this.gbUpdate.Text = "Update";
            // 
            // bStartMostRecentUpdate
            // 
            this.bStartMostRecentUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bStartMostRecentUpdate.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bStartMostRecentUpdate.Location = new System.Drawing.Point(230, 18);
            this.bStartMostRecentUpdate.Name = "bStartMostRecentUpdate";
            this.bStartMostRecentUpdate.Size = new System.Drawing.Size(476, 23);
            this.bStartMostRecentUpdate.TabIndex = 15;
            this.bStartMostRecentUpdate.Text = "Update device with most recent data";
            this.bStartMostRecentUpdate.UseVisualStyleBackColor = false;
            this.bStartMostRecentUpdate.VisibleChanged += new System.EventHandler(this.bStartMostRecentUpdate_VisibleChanged);
            this.bStartMostRecentUpdate.Click += new System.EventHandler(this.bStartMostRecentUpdate_Click);
            // 
            // bCancelUpdate
            // 
            this.bCancelUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bCancelUpdate.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bCancelUpdate.Location = new System.Drawing.Point(17, 91);
            this.bCancelUpdate.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.bCancelUpdate.Name = "bCancelUpdate";
            this.bCancelUpdate.Size = new System.Drawing.Size(689, 23);
            this.bCancelUpdate.TabIndex = 8;
            this.bCancelUpdate.Text = "Cancel";
            this.bCancelUpdate.UseVisualStyleBackColor = false;
            this.bCancelUpdate.Click += new System.EventHandler(this.bCancelUpdate_Click);
            // 
            // pbUpdate
            // 
            this.pbUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.pbUpdate.Location = new System.Drawing.Point(69, 58);
            this.pbUpdate.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.pbUpdate.Name = "pbUpdate";
            this.pbUpdate.Size = new System.Drawing.Size(637, 15);
            this.pbUpdate.TabIndex = 7;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label3.Location = new System.Drawing.Point(14, 59);
            this.label3.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(51, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Progress:";
            // 
            // StartUpdateTimer
            // 
            this.StartUpdateTimer.Tick += new System.EventHandler(this.StartUpdateTimer_Tick);
            // 
            // gbUpdateLog
            // 
            this.gbUpdateLog.Controls.Add(this.lbDeviceInfo);
            this.gbUpdateLog.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbUpdateLog.Location = new System.Drawing.Point(11, 145);
            this.gbUpdateLog.Name = "gbUpdateLog";
            this.gbUpdateLog.Size = new System.Drawing.Size(721, 100);
            this.gbUpdateLog.TabIndex = 24;
            this.gbUpdateLog.TabStop = false;
            this.gbUpdateLog.Text = "Device info";
            // 
            // lbDeviceInfo
            // 
            this.lbDeviceInfo.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.lbDeviceInfo.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbDeviceInfo.FormattingEnabled = true;
            this.lbDeviceInfo.Location = new System.Drawing.Point(18, 19);
            this.lbDeviceInfo.Name = "lbDeviceInfo";
            this.lbDeviceInfo.ScrollAlwaysVisible = true;
            this.lbDeviceInfo.Size = new System.Drawing.Size(687, 56);
            this.lbDeviceInfo.TabIndex = 0;
            // 
            // gbSerialNumber
            // 
            this.gbSerialNumber.Controls.Add(this.bSetSerialNumber);
            this.gbSerialNumber.Controls.Add(this.edSerialNumber);
            this.gbSerialNumber.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbSerialNumber.Location = new System.Drawing.Point(12, 251);
            this.gbSerialNumber.Name = "gbSerialNumber";
            this.gbSerialNumber.Size = new System.Drawing.Size(720, 51);
            this.gbSerialNumber.TabIndex = 25;
            this.gbSerialNumber.TabStop = false;
            this.gbSerialNumber.Text = "DIY-PRE Amplifier serial number";
            // 
            // bSetSerialNumber
            // 
            this.bSetSerialNumber.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetSerialNumber.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSetSerialNumber.Location = new System.Drawing.Point(662, 17);
            this.bSetSerialNumber.Name = "bSetSerialNumber";
            this.bSetSerialNumber.Size = new System.Drawing.Size(43, 23);
            this.bSetSerialNumber.TabIndex = 1;
            this.bSetSerialNumber.Text = "SET!";
            this.bSetSerialNumber.UseVisualStyleBackColor = false;
            this.bSetSerialNumber.Click += new System.EventHandler(this.bSetSerialNumber_Click);
            // 
            // edSerialNumber
            // 
            this.edSerialNumber.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.edSerialNumber.Location = new System.Drawing.Point(18, 19);
            this.edSerialNumber.Name = "edSerialNumber";
            this.edSerialNumber.Size = new System.Drawing.Size(638, 20);
            this.edSerialNumber.TabIndex = 0;
            this.edSerialNumber.TextChanged += new System.EventHandler(this.edSerialNumber_TextChanged);
            this.edSerialNumber.KeyDown += new System.Windows.Forms.KeyEventHandler(this.edSerialNumber_KeyDown);
            // 
            // gbCalibration
            // 
            this.gbCalibration.Controls.Add(this.tbRightShiftValue);
            this.gbCalibration.Controls.Add(this.label8);
            this.gbCalibration.Controls.Add(this.bSetShiftValue);
            this.gbCalibration.Controls.Add(this.bGetShiftValues);
            this.gbCalibration.Controls.Add(this.tbLeftShiftValue);
            this.gbCalibration.Controls.Add(this.label7);
            this.gbCalibration.Controls.Add(this.lblSwitchResult);
            this.gbCalibration.Controls.Add(this.bSetLeftCalibration);
            this.gbCalibration.Controls.Add(this.label6);
            this.gbCalibration.Controls.Add(this.label4);
            this.gbCalibration.Controls.Add(this.bTestGainSwitch);
            this.gbCalibration.Controls.Add(this.edCalRightFactor);
            this.gbCalibration.Controls.Add(this.label5);
            this.gbCalibration.Controls.Add(this.label2);
            this.gbCalibration.Controls.Add(this.edTestVolume);
            this.gbCalibration.Controls.Add(this.edCalRightOffset);
            this.gbCalibration.Controls.Add(this.bSetRightCalibration);
            this.gbCalibration.Controls.Add(this.label1);
            this.gbCalibration.Controls.Add(this.edCalLeftFactor);
            this.gbCalibration.Controls.Add(this.lblCalOffset);
            this.gbCalibration.Controls.Add(this.edCalLeftOffset);
            this.gbCalibration.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbCalibration.Location = new System.Drawing.Point(11, 316);
            this.gbCalibration.Name = "gbCalibration";
            this.gbCalibration.Size = new System.Drawing.Size(721, 172);
            this.gbCalibration.TabIndex = 26;
            this.gbCalibration.TabStop = false;
            this.gbCalibration.Text = "Calibration";
            // 
            // tbRightShiftValue
            // 
            this.tbRightShiftValue.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.tbRightShiftValue.Location = new System.Drawing.Point(125, 121);
            this.tbRightShiftValue.MaxLength = 4;
            this.tbRightShiftValue.Name = "tbRightShiftValue";
            this.tbRightShiftValue.Size = new System.Drawing.Size(45, 20);
            this.tbRightShiftValue.TabIndex = 37;
            this.tbRightShiftValue.Text = "0000";
            this.tbRightShiftValue.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbShiftValue_KeyPress);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label8.Location = new System.Drawing.Point(16, 124);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(111, 13);
            this.label8.TabIndex = 36;
            this.label8.Text = "Shift RIGHT value: 0x";
            // 
            // bSetShiftValue
            // 
            this.bSetShiftValue.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetShiftValue.ForeColor = System.Drawing.SystemColors.WindowText;
            this.bSetShiftValue.Location = new System.Drawing.Point(176, 95);
            this.bSetShiftValue.Name = "bSetShiftValue";
            this.bSetShiftValue.Size = new System.Drawing.Size(33, 46);
            this.bSetShiftValue.TabIndex = 35;
            this.bSetShiftValue.Text = "set";
            this.bSetShiftValue.UseVisualStyleBackColor = false;
            // 
            // bGetShiftValues
            // 
            this.bGetShiftValues.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bGetShiftValues.ForeColor = System.Drawing.SystemColors.WindowText;
            this.bGetShiftValues.Location = new System.Drawing.Point(215, 95);
            this.bGetShiftValues.Name = "bGetShiftValues";
            this.bGetShiftValues.Size = new System.Drawing.Size(33, 46);
            this.bGetShiftValues.TabIndex = 34;
            this.bGetShiftValues.Text = "get";
            this.bGetShiftValues.UseVisualStyleBackColor = false;
            this.bGetShiftValues.Click += new System.EventHandler(this.bGetShiftValues_Click);
            // 
            // tbLeftShiftValue
            // 
            this.tbLeftShiftValue.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.tbLeftShiftValue.Location = new System.Drawing.Point(125, 95);
            this.tbLeftShiftValue.MaxLength = 4;
            this.tbLeftShiftValue.Name = "tbLeftShiftValue";
            this.tbLeftShiftValue.Size = new System.Drawing.Size(45, 20);
            this.tbLeftShiftValue.TabIndex = 33;
            this.tbLeftShiftValue.Text = "0000";
            this.tbLeftShiftValue.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbShiftValue_KeyPress);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label7.Location = new System.Drawing.Point(16, 98);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(103, 13);
            this.label7.TabIndex = 32;
            this.label7.Text = "Shift LEFT value: 0x";
            // 
            // lblSwitchResult
            // 
            this.lblSwitchResult.AutoSize = true;
            this.lblSwitchResult.Location = new System.Drawing.Point(358, 58);
            this.lblSwitchResult.Name = "lblSwitchResult";
            this.lblSwitchResult.Size = new System.Drawing.Size(35, 13);
            this.lblSwitchResult.TabIndex = 31;
            this.lblSwitchResult.Text = "label7";
            // 
            // bSetLeftCalibration
            // 
            this.bSetLeftCalibration.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetLeftCalibration.ForeColor = System.Drawing.SystemColors.WindowText;
            this.bSetLeftCalibration.Location = new System.Drawing.Point(275, 17);
            this.bSetLeftCalibration.Name = "bSetLeftCalibration";
            this.bSetLeftCalibration.Size = new System.Drawing.Size(43, 23);
            this.bSetLeftCalibration.TabIndex = 9;
            this.bSetLeftCalibration.Text = "set L";
            this.bSetLeftCalibration.UseVisualStyleBackColor = false;
            this.bSetLeftCalibration.Click += new System.EventHandler(this.bSetLeftCalibration_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label6.Location = new System.Drawing.Point(227, 58);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(134, 13);
            this.label6.TabIndex = 30;
            this.label6.Text = "Switchresult (0dB<=>472)=";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label4.Location = new System.Drawing.Point(525, 22);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(82, 13);
            this.label4.TabIndex = 8;
            this.label4.Text = "correction Right";
            // 
            // bTestGainSwitch
            // 
            this.bTestGainSwitch.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bTestGainSwitch.ForeColor = System.Drawing.SystemColors.WindowText;
            this.bTestGainSwitch.Location = new System.Drawing.Point(146, 53);
            this.bTestGainSwitch.Name = "bTestGainSwitch";
            this.bTestGainSwitch.Size = new System.Drawing.Size(75, 23);
            this.bTestGainSwitch.TabIndex = 29;
            this.bTestGainSwitch.Text = "test gain";
            this.bTestGainSwitch.UseVisualStyleBackColor = false;
            this.bTestGainSwitch.Click += new System.EventHandler(this.bTestGainSwitch_Click);
            // 
            // edCalRightFactor
            // 
            this.edCalRightFactor.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.edCalRightFactor.Location = new System.Drawing.Point(607, 19);
            this.edCalRightFactor.Name = "edCalRightFactor";
            this.edCalRightFactor.Size = new System.Drawing.Size(50, 20);
            this.edCalRightFactor.TabIndex = 7;
            this.edCalRightFactor.Enter += new System.EventHandler(this.edCalRightFactor_Enter);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label5.Location = new System.Drawing.Point(16, 58);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(42, 13);
            this.label5.TabIndex = 28;
            this.label5.Text = "Volume";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label2.Location = new System.Drawing.Point(390, 22);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(61, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "offset Right";
            // 
            // edTestVolume
            // 
            this.edTestVolume.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.edTestVolume.Location = new System.Drawing.Point(69, 55);
            this.edTestVolume.Name = "edTestVolume";
            this.edTestVolume.Size = new System.Drawing.Size(65, 20);
            this.edTestVolume.TabIndex = 27;
            // 
            // edCalRightOffset
            // 
            this.edCalRightOffset.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.edCalRightOffset.Location = new System.Drawing.Point(451, 19);
            this.edCalRightOffset.Name = "edCalRightOffset";
            this.edCalRightOffset.Size = new System.Drawing.Size(65, 20);
            this.edCalRightOffset.TabIndex = 5;
            this.edCalRightOffset.Enter += new System.EventHandler(this.edCalRightOffset_Enter);
            // 
            // bSetRightCalibration
            // 
            this.bSetRightCalibration.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetRightCalibration.ForeColor = System.Drawing.SystemColors.WindowText;
            this.bSetRightCalibration.Location = new System.Drawing.Point(663, 17);
            this.bSetRightCalibration.Name = "bSetRightCalibration";
            this.bSetRightCalibration.Size = new System.Drawing.Size(43, 23);
            this.bSetRightCalibration.TabIndex = 4;
            this.bSetRightCalibration.Text = "set R";
            this.bSetRightCalibration.UseVisualStyleBackColor = false;
            this.bSetRightCalibration.Click += new System.EventHandler(this.bSetRightCalibration_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label1.Location = new System.Drawing.Point(145, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(75, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "correction Left";
            // 
            // edCalLeftFactor
            // 
            this.edCalLeftFactor.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.edCalLeftFactor.Location = new System.Drawing.Point(220, 19);
            this.edCalLeftFactor.Name = "edCalLeftFactor";
            this.edCalLeftFactor.Size = new System.Drawing.Size(50, 20);
            this.edCalLeftFactor.TabIndex = 2;
            this.edCalLeftFactor.Enter += new System.EventHandler(this.edCalLeftFactor_Enter);
            // 
            // lblCalOffset
            // 
            this.lblCalOffset.AutoSize = true;
            this.lblCalOffset.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.lblCalOffset.Location = new System.Drawing.Point(16, 22);
            this.lblCalOffset.Name = "lblCalOffset";
            this.lblCalOffset.Size = new System.Drawing.Size(54, 13);
            this.lblCalOffset.TabIndex = 1;
            this.lblCalOffset.Text = "offset Left";
            // 
            // edCalLeftOffset
            // 
            this.edCalLeftOffset.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.edCalLeftOffset.Location = new System.Drawing.Point(69, 19);
            this.edCalLeftOffset.Name = "edCalLeftOffset";
            this.edCalLeftOffset.Size = new System.Drawing.Size(65, 20);
            this.edCalLeftOffset.TabIndex = 0;
            this.edCalLeftOffset.Enter += new System.EventHandler(this.edCalLeftOffset_Enter);
            // 
            // EditDIYPREAMPForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.ClientSize = new System.Drawing.Size(742, 497);
            this.Controls.Add(this.gbCalibration);
            this.Controls.Add(this.gbSerialNumber);
            this.Controls.Add(this.gbUpdateLog);
            this.Controls.Add(this.gbUpdate);
            this.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditDIYPREAMPForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DIY-PRE amplifier configuration tool";
            this.Activated += new System.EventHandler(this.EditDIYPREAMPForm_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EditDIYPREAMPForm_FormClosing);
            this.Load += new System.EventHandler(this.EditDIYPREAMPForm_Load);
            this.Shown += new System.EventHandler(this.EditDIYPREAMPForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).EndInit();
            this.gbUpdate.ResumeLayout(false);
            this.gbUpdate.PerformLayout();
            this.gbUpdateLog.ResumeLayout(false);
            this.gbSerialNumber.ResumeLayout(false);
            this.gbSerialNumber.PerformLayout();
            this.gbCalibration.ResumeLayout(false);
            this.gbCalibration.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Timer timer1;
        private System.IO.FileSystemWatcher fileSystemWatcher1;
        private System.Windows.Forms.Button bSelectUpdatefileAndUpdate;
        private System.Windows.Forms.GroupBox gbUpdate;
        private System.Windows.Forms.Button bCancelUpdate;
        private System.Windows.Forms.ProgressBar pbUpdate;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Timer StartUpdateTimer;
        private System.Windows.Forms.GroupBox gbUpdateLog;
        private System.Windows.Forms.ListBox lbDeviceInfo;
        private System.Windows.Forms.GroupBox gbSerialNumber;
        private System.Windows.Forms.TextBox edSerialNumber;
        private System.Windows.Forms.Button bSetSerialNumber;
        private System.Windows.Forms.GroupBox gbCalibration;
        private System.Windows.Forms.Button bSetRightCalibration;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox edCalLeftFactor;
        private System.Windows.Forms.Label lblCalOffset;
        private System.Windows.Forms.TextBox edCalLeftOffset;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox edCalRightFactor;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox edCalRightOffset;
        private System.Windows.Forms.Button bSetLeftCalibration;
        private System.Windows.Forms.Label lblSwitchResult;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button bTestGainSwitch;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox edTestVolume;
        private System.Windows.Forms.Button bStartMostRecentUpdate;
        private System.Windows.Forms.TextBox tbLeftShiftValue;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox tbRightShiftValue;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button bSetShiftValue;
        private System.Windows.Forms.Button bGetShiftValues;
    }
}
