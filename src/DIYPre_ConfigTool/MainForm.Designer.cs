namespace DIYPre_ConfigTool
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
      this.label1 = new System.Windows.Forms.Label();
      this.lblNrOfDevicesConnected = new System.Windows.Forms.Label();
      this.lbInfo = new System.Windows.Forms.ListBox();
      this.bRestoreScreen = new System.Windows.Forms.Button();
      this.edSerialNumber = new System.Windows.Forms.TextBox();
      this.label2 = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(11, 9);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(253, 16);
      this.label1.TabIndex = 1;
      this.label1.Text = "Number of PRE-AMP devices connected:";
      // 
      // lblNrOfDevicesConnected
      // 
      this.lblNrOfDevicesConnected.AutoSize = true;
      this.lblNrOfDevicesConnected.Location = new System.Drawing.Point(288, 9);
      this.lblNrOfDevicesConnected.Name = "lblNrOfDevicesConnected";
      this.lblNrOfDevicesConnected.Size = new System.Drawing.Size(14, 16);
      this.lblNrOfDevicesConnected.TabIndex = 2;
      this.lblNrOfDevicesConnected.Text = "0";
      // 
      // lbInfo
      // 
      this.lbInfo.BackColor = System.Drawing.SystemColors.ControlDarkDark;
      this.lbInfo.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
      this.lbInfo.FormattingEnabled = true;
      this.lbInfo.ItemHeight = 16;
      this.lbInfo.Location = new System.Drawing.Point(15, 45);
      this.lbInfo.Margin = new System.Windows.Forms.Padding(4);
      this.lbInfo.Name = "lbInfo";
      this.lbInfo.Size = new System.Drawing.Size(659, 260);
      this.lbInfo.TabIndex = 3;
      // 
      // bRestoreScreen
      // 
      this.bRestoreScreen.ForeColor = System.Drawing.SystemColors.Desktop;
      this.bRestoreScreen.Location = new System.Drawing.Point(526, 9);
      this.bRestoreScreen.Margin = new System.Windows.Forms.Padding(4);
      this.bRestoreScreen.Name = "bRestoreScreen";
      this.bRestoreScreen.Size = new System.Drawing.Size(148, 28);
      this.bRestoreScreen.TabIndex = 4;
      this.bRestoreScreen.Text = "Restore screen";
      this.bRestoreScreen.UseVisualStyleBackColor = true;
      this.bRestoreScreen.Click += new System.EventHandler(this.bRestoreScreen_Click);
      // 
      // edSerialNumber
      // 
      this.edSerialNumber.BackColor = System.Drawing.SystemColors.ButtonHighlight;
      this.edSerialNumber.Location = new System.Drawing.Point(115, 322);
      this.edSerialNumber.Margin = new System.Windows.Forms.Padding(4);
      this.edSerialNumber.Name = "edSerialNumber";
      this.edSerialNumber.Size = new System.Drawing.Size(559, 22);
      this.edSerialNumber.TabIndex = 6;
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(16, 325);
      this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(87, 16);
      this.label2.TabIndex = 7;
      this.label2.Text = "Serialnumber";
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
      this.ClientSize = new System.Drawing.Size(687, 357);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.edSerialNumber);
      this.Controls.Add(this.bRestoreScreen);
      this.Controls.Add(this.lbInfo);
      this.Controls.Add(this.lblNrOfDevicesConnected);
      this.Controls.Add(this.label1);
      this.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
      this.MaximizeBox = false;
      this.Name = "MainForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "DIY-PRE Amplifier";
      this.Activated += new System.EventHandler(this.MainForm_Activated);
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
      this.Shown += new System.EventHandler(this.MainForm_Shown);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label lblNrOfDevicesConnected;
    private System.Windows.Forms.ListBox lbInfo;
    private System.Windows.Forms.Button bRestoreScreen;
    private System.Windows.Forms.TextBox edSerialNumber;
    private System.Windows.Forms.Label label2;
  }
}
