/*
 * Drives a main-module firmware update on a device that is in bootloader mode, with every command
 * and all update state going through the owning device object. The constructor registers
 * ShowUpdateButton with the owner, which refreshes the most-recent-update button and starts
 * StartUpdateTimer when the owner reports an update already started; the timer tick then calls
 * AutoUpdate once. A user can also start AutoUpdate by picking a bundle file or with the
 * most-recent button. AutoUpdate runs the owner's BundleUpdate on the UI thread, passing
 * UpdateProgressCallback, which redraws progress, pumps messages so Cancel can set _abort, and
 * hands that flag back to stop the update.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using HIDInterface;
using System.Threading;


// ==============================================
//
// Edit form for the DIY-PRE bootloader usb device
//
// ==============================================

namespace DIYPre_ConfigTool
{
    public partial class EditDIYPREAMPMainBootloader : Form
    {
        #region Fields

        /// <summary>
        /// Set once in the constructor; every handler reads update state from it.
        /// </summary>
        readonly DiyPre_MainBootloader_HidDevice _Owner;
        /// <summary>
        /// Starts at -1 so the first progress callback always writes the group box text, since any
        /// percentage of 0 or above differs from it.
        /// </summary>
        int _lastModuleUpdatProgress = -1;

        /// <summary>
        /// Set by the Cancel button, read and returned by UpdateProgressCallback, and reset to
        /// false at the start of each AutoUpdate.
        /// </summary>
        private bool _abort = false;


        #endregion Fields

        #region Setup

        /// <summary>
        /// Form Constructor
        /// </summary>
        /// <param name="aHidDevice">Return to owning class (DiyPre_Bootloader_HidDevice)</param>
        public EditDIYPREAMPMainBootloader(DiyPre_MainBootloader_HidDevice aHidDevice)
        {
            InitializeComponent();

            // Must be assigned before registering ShowUpdateButton, because that callback reads
            // _Owner as soon as the owner invokes it.
            _Owner = aHidDevice;
            // store callback for showing of update buttons
            _Owner.AddCallBackUpdateButtonOnEditForm(new HidDeviceLogic.updateButtonOnEditForm(ShowUpdateButton));
            _abort = false;
            pbUpdate.ForeColor = Color.BlueViolet;
            pbUpdate.Style = ProgressBarStyle.Continuous;
        }
        #endregion //Setup

        #region Form data update/show

        /// <summary>
        /// Format received device data (only when running on a synchronization context)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        public void DeviceDataReceived(object sender, byte[] data)
        {
            // Only formats when a synchronization context exists on the calling thread; the built
            // string is not stored or shown.
            if (SynchronizationContext.Current != null)
            {
                StringBuilder b = new StringBuilder(325);
                for (int i = 0; i < 65; i++)
                    b.Append(string.Format("{0:D} ", data[i]));
            }
        }

        /// <summary>
        /// Show update buttons if update available
        /// </summary>
        private void ShowUpdateButton()
        {
            // start process if update in progress
            StartUpdateTimer.Enabled = _Owner.UpdateStarted;

            // Without a bundle name there is nothing to install, so the button stays disabled.
            if (string.IsNullOrEmpty(_Owner.BundleUpdateFilename))
            {
                bStartMostRecentUpdate.Enabled = false;
            }
            else
            {
                if (_Owner.IsWebUpdate)
                {
                    bStartMostRecentUpdate.Text = string.Format("Update device with webversion v{0}.{1}.{2} (current v{3}.{4}.{5})", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion,
                        _Owner.BundleMajor, _Owner.BundleMinor, _Owner.BundleBuild);
                }
                else
                {
                    bStartMostRecentUpdate.Text = string.Format("Update device with localversion v{0}.{1}.{2} (current v{3}.{4}.{5})", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion,
                        _Owner.BundleMajor, _Owner.BundleMinor, _Owner.BundleBuild);

                }
                // While an update runs the button is disabled, and the file label below is then
                // left unchanged.
                bStartMostRecentUpdate.Enabled = !_Owner.UpdateStarted;

                if (bStartMostRecentUpdate.Enabled)
                {
                    // put also newest file info at filnename label
                    lblFilename.Text = Path.GetFileName(_Owner.BundleUpdateFilename);
                }
            }
        }

        #endregion Form data update/show

        #region Form processing

        /// <summary>
        /// Callback for update progress inside
        /// </summary>
        /// <param name="minValue"></param>
        /// <param name="maxValue"></param>
        /// <param name="progressValue"></param>
        /// <param name="hwAddress"></param>
        /// <param name="moduleProgress"></param>
        /// <returns>abort (true) or continue(false)</returns>
        private bool UpdateProgressCallback(int minValue, int maxValue, int progressValue, HidDeviceLogic.ModuleHardwareAddress hwAddress, double moduleProgress)
        {
            // set min/max
            if (pbUpdate.Minimum != minValue || pbUpdate.Maximum != maxValue)
            {
                // Bounds are written only when they differ from the current ones.
                pbUpdate.Minimum = minValue;
                pbUpdate.Maximum = maxValue;
            }

            // update progressbar only occasionally
            if (progressValue % 10 == 0) // 10 is also the record length
            {
                // Only multiples of 10 reach here; a value past the end is clamped, e.g. max 115
                // and progress 120 gives Value 115, while 125 is skipped by the modulo test.
                if (progressValue <= maxValue)
                {
                    pbUpdate.Value = progressValue;
                }
                else
                {
                    pbUpdate.Value = maxValue;
                }
            }

            // update groupbox text only when module percentage changes
            if (_lastModuleUpdatProgress != (int)(moduleProgress))
            {
                // Example: moduleProgress 41.3 then 41.9 both truncate to 41, so the text is
                // written only for the first of them.
                gbUpdate.Text = string.Format("Update {0} module ({1,1:N0}%)", _Owner.ModuleAddressToStr(_Owner.CurrentUpdateModule), moduleProgress);
            }
            // BundleUpdate runs on the UI thread, so pumping messages here is what lets a Cancel
            // click set _abort during the update.
            Application.DoEvents();

            // store percentage
            _lastModuleUpdatProgress = (int)(moduleProgress);

            // return abort flag
            return _abort;
        }

        /// <summary>
        /// Select file event handler: choose an update bundle and start the main module update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bSelectFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Update bundle (*.upd)|*.upd";
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;

                // Choosing a file marks the update as local, hands the file to the main
                // controller, re-reads firmware versions for this hardware and refreshes the
                // owner's info before the button text is redrawn.
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    _Owner.IsWebUpdate = false;
                    Program.mainController.ForcedBundleUpdateFile = openFileDialog.FileName;
                    Program.mainController.ExtractFirmwareVersions(_Owner.HardwareVersion);
                    _Owner.ChangeUpdateInfo();

                    ShowUpdateButton();
                    // only start immediately if main module update
                    if (_Owner.DetermineUpdateStep(openFileDialog.FileName, true)
                        && _Owner.CurrentUpdateModule == HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN
                        )
                    {
                        // clear line1b
                        _Owner.ShowFrontInfo("", "", "", 0, false, HidDeviceLogic.LabelAlignment.AL_CENTER);
                        // Gives a short pause between clearing the front display and writing the
                        // busy message.
                        Thread.Sleep(10);
                        _Owner.ShowFrontInfo("MAIN update", "Busy...", "", 2, true, HidDeviceLogic.LabelAlignment.AL_CENTER);
                        gbUpdate.Text = "Update info: MAIN module";

                        // CurrentUpdateModule is already MAIN here, so AutoUpdate skips its own
                        // step determination, which only runs when the module is
                        // HW_ADDRESS_INVALID.
                        AutoUpdate(openFileDialog.FileName, cbAutoRebootAfterUpdate.Checked);
                    }
                }
            }
        }

        /// <summary>
        /// Cancel button event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bCancelUpdate_Click(object sender, EventArgs e)
        {
            _abort = true;
        }

        /// <summary>
        /// Back to application event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bBackToApplication_Click(object sender, EventArgs e)
        {
            // cause reset and jump to main app
            _Owner.Warmstart();
        }

        /// <summary>
        /// Extern filename set
        /// </summary>
        /// <param name="aFilename"></param>
        public void SetFilename(string aFilename)
        {
            // A null name disables the most-recent button; any other name leaves its enabled state
            // as it was.
            lblFilename.Text = Path.GetFileName(aFilename);
            if (aFilename == null)
            {
                bStartMostRecentUpdate.Enabled = false;
            }
        }

        /// <summary>
        /// Update
        /// </summary>
        /// <param name="aBundleFileName"></param>
        /// <param name="autoreboot"></param>
        /// <returns>true if the update failed</returns>
        public bool AutoUpdate(string aBundleFileName, bool autoreboot = true)
        {
            // All controls are locked so no second update or warmstart can be started from the
            // message loop that UpdateProgressCallback pumps.
            lblFilename.Text = Path.GetFileName(aBundleFileName);
            bBackToApplication.Enabled = false;
            bCancelUpdate.Enabled = false;
            bSelectFile.Enabled = false;
            bStartMostRecentUpdate.Enabled = false;
            cbAutoRebootAfterUpdate.Enabled = false;


            bool updateFailed = false;
            _abort = false;
            _Owner.StartUpdateLog();


            // determine update step; only the main module can be updated here
            if (_Owner.CurrentUpdateModule == HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_INVALID
                && _Owner.DetermineUpdateStep(aBundleFileName, true)
               )
            {
                // Trace: a bundle whose first step is another module sets _abort, shows a message
                // and fails; because the module is not MAIN, the else branch below then also
                // records CCMD_WRONG_FILE_TYPE and the failure dialog follows.
                _abort = _Owner.CurrentUpdateModule != HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN;
                if (_abort)
                {
                    _Owner.LastUpdateResultStr = "Please select a recent update containing main module firmware";
                    MessageBox.Show(
                        _Owner.LastUpdateResultStr,
                        "Update of main module failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Hand

                        );
                    updateFailed = true;
                    autoreboot = false;
                }

            }

            // perform update
            if (_Owner.CurrentUpdateModule == HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN)
            {
                // update main module
                gbUpdate.Text = "Update info: MAIN module";
                // Cancel is enabled only once BundleUpdate is about to run, so _abort can only be
                // set while the progress callback is polling it.
                bCancelUpdate.Enabled = true;
                if (!_Owner.BundleUpdate(new HidDeviceLogic.updateProgress(this.UpdateProgressCallback)))
                {
                    updateFailed = true;
                    // Resetting to HW_ADDRESS_INVALID makes the next AutoUpdate call run
                    // DetermineUpdateStep again instead of reusing the failed step.
                    _Owner.CurrentUpdateModule = HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_INVALID;
                }
                // now check if we should restart the unit ourselves
                if (!_Owner.mainUpdateOnly)
                {
                    // When the owner reports more than a main-only update, a successful update
                    // with autoreboot warmstarts the device; a failure asks for a power cycle.
                    if ((autoreboot == true) && (updateFailed == false))
                    {
                        _Owner.Warmstart();
                    }
                    else if (updateFailed == true)
                    {
                        MessageBox.Show(
                            "The main-module update failed\rPlease cycle mains power to reboot the DIYPREAMP and then try again..",
                            "Main module update FAILED",
                             MessageBoxButtons.OK, MessageBoxIcon.Asterisk
                         );
                    }
                }
                else if (updateFailed == false)
                {
                    // For a main-only update success never warmstarts here; the user is told on
                    // the front display and in a dialog to cycle mains power.
                    _Owner.ShowFrontInfo(">Update finished<", "Please cycle", "mains power", 3, false, HidDeviceLogic.LabelAlignment.AL_CENTER);
                    MessageBox.Show(
                                 "The main-module is successfully updated\rPlease cycle mains power to reboot the DIYPREAMP\r(switch device off, wait 15 seconds, switch device back on, wait 5 seconds, press volume button)",
                                 "Main module update success",
                                 MessageBoxButtons.OK, MessageBoxIcon.Asterisk
                             );

                }
            }
            else
            {
                // No MAIN step was found, so nothing was updated: this counts as a failure.
                _Owner.LastUpdateResult = HidDeviceLogic.UpdateResult.CCMD_WRONG_FILE_TYPE;
                updateFailed = true;
                autoreboot = false;
            }

            // Controls stay locked only after a successful update with autoreboot, covering both
            // the warmstart path and the main-only path that asks for a power cycle.
            if (!((autoreboot == true) && (updateFailed == false)))
            {
                bBackToApplication.Enabled = true;
                bCancelUpdate.Enabled = true;
                bSelectFile.Enabled = true;
                bStartMostRecentUpdate.Enabled = true;
                cbAutoRebootAfterUpdate.Enabled = true;
            }

            // write update info to logfile
            if (updateFailed == true)
            {
                // Failures are logged with the new version numbers and the owner's last result,
                // and that log result is shown to the user.
                _Owner.WriteUpdateLogRecord(_Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, _Owner.LastUpdateResult);
                MessageBox.Show(
                    "The update failed:\r" +
                    _Owner.ReadUpdateLogResult() +
                    "\rPlease restart the update tool and try again",
                    "Update failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            // True means the update failed, not that it succeeded.
            return updateFailed;

        }
        #endregion //Form processing

        private void StartUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Disabled first so the tick runs once; AutoUpdate pumps messages, and a still-enabled
            // timer could tick again inside it.
            StartUpdateTimer.Enabled = false;

            string serialStr = _Owner.ReadSerialNumberStr();
            if (string.IsNullOrEmpty(serialStr))
            {
                gbUpdate.Text = "Update (no serialnumber found)";
            }
            else
            {
                gbUpdate.Text = string.Format("Update ({0})", serialStr);
            }
            // AutoUpdate re-enables this button at its end unless the update succeeded with
            // autoreboot.
            bStartMostRecentUpdate.Enabled = false;
            // The label text is refreshed only when a bundle path is known; the button stays
            // disabled either way.
            if (!string.IsNullOrEmpty(_Owner.BundleFilePath))
            {
                if (_Owner.IsWebUpdate)
                {
                    bStartMostRecentUpdate.Text = string.Format("Update device with webversion v{0}.{1}.{2} (current v{3}.{4}.{5})", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion,
                        _Owner.BundleMajor, _Owner.BundleMinor, _Owner.BundleBuild);
                }
                else
                {
                    bStartMostRecentUpdate.Text = string.Format("Update device with localversion v{0}.{1}.{2} (current v{3}.{4}.{5})", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion,
                        _Owner.BundleMajor, _Owner.BundleMinor, _Owner.BundleBuild);

                }
            }
            if (_Owner.BundleUpdateFilename != null)
            {
                // Passes the bare file name, not combined with BundleFilePath, and uses the
                // default autoreboot of true whatever the checkbox shows.
                AutoUpdate(_Owner.BundleUpdateFilename);
            }
        }

        /// <summary>
        /// Respond to closing event. Just close the form if the application is being closed.
        /// Close the form but keep the device logic/data in memory if form is being closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditDIYPREAMPMainBootloader_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close while Tag is 0 is cancelled; other close reasons or Tag values let
            // the form close.
            bool keepFormInMemory = ((int)Tag == 0); // connected = 0, disconnected = 99
            if (e.CloseReason == CloseReason.UserClosing && keepFormInMemory)
            {
                // cancel close and show edit form anyway..
                e.Cancel = true;
                // The close is cancelled and the owner hides the form, so form and device state
                // stay in memory for reuse.
                _Owner.HideEditForm();
            }
        }

        private void bStartMostRecentUpdate_Click(object sender, EventArgs e)
        {
            // Builds the full path from the owner's bundle folder and file name and honours the
            // auto-reboot checkbox.
            AutoUpdate(Path.Combine(_Owner.BundleFilePath, _Owner.BundleUpdateFilename), cbAutoRebootAfterUpdate.Checked);
        }

        private void EditDIYPREAMPMainBootloader_Load(object sender, EventArgs e)
        {

        }
    }
}
