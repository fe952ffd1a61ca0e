/*
 * Provides the configuration window for a preamp reached through an owner HID device object. It
 * shows the serial number, calibration, update log and usage metrics, and drives firmware bundle
 * updates. Load shrinks the window to hide calibration, and a one-shot timer then reads the device
 * and resumes an interrupted update when the owner still holds a bundle name and a last result
 * string. StartUpdate either starts the MAIN module bootloader and returns early, or walks the
 * remaining modules through UpdateOtherModules, which reports through UpdateProgressCallback and
 * ends in EndUpdate. The _abortUpdate flag, set by Cancel and returned from the progress callback,
 * is the shared cancel signal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HIDInterface;
using static HIDInterface.HidDeviceLogic;

namespace DIYPre_ConfigTool
{
    public partial class EditDIYPREAMPForm : Form
    {

        /// <summary>
        /// Stops the stopwatch started by StartTimer and formats the first 65 bytes of data as
        /// decimals followed by the elapsed time. data must hold at least 65 bytes, otherwise
        /// indexing throws IndexOutOfRangeException.
        /// </summary>
        public void ShowReceivedData(object sender, byte[] data)
        {
            long lElapsedMs = -1;
            // _stopWatch stays null until StartTimer runs, so in that case the reported time keeps
            // the -1 sentinel.
            if (_stopWatch != null)
            {
                _stopWatch.Stop();
                lElapsedMs = _stopWatch.ElapsedMilliseconds;
            }

            StringBuilder lListBoxStringBuilder = new StringBuilder(325);
            for (int i = 0; i < 65; i++)
            {
                lListBoxStringBuilder.Append($"{data[i]:D} ");
            }
            lListBoxStringBuilder.Append($" ({lElapsedMs} msec)");
        }

        /// <summary>
        /// Forwards only when the calling thread has a synchronization context, as a Windows Forms
        /// UI thread does; calls from threads without one are dropped.
        /// </summary>
        public void DeviceDataReceived(object sender, byte[] data)
        {
            if (SynchronizationContext.Current != null)
            {
                ShowReceivedData(sender, data);
            }
        }

        /// <summary>
        /// Starts a fresh stopwatch that ShowReceivedData later stops, so call it just before
        /// sending the request being timed.
        /// </summary>
        public void StartTimer()
        {
            _stopWatch = Stopwatch.StartNew();
        }


        /// <summary>
        /// Every device read, write and update step goes through this object, and it also keeps the
        /// update state (CurrentUpdateModule, UpdateStarted, LastUpdateResultStr) that the form's
        /// methods share.
        /// </summary>
        readonly DiyPre_Main_HidDevice _Owner;

        Stopwatch _stopWatch;

        /// <summary>
        /// Set by Cancel and cleared at the start of StartUpdate and ContinueUpdate.
        /// UpdateProgressCallback hands it back to BundleUpdate.
        /// </summary>
        bool _abortUpdate;
        /// <summary>
        /// Calibration values last read from or written to the device. NaN means no value is known,
        /// and EnableCalibration treats such a channel as editable.
        /// </summary>
        float _calLOffset = float.NaN;
        float _calLFactor = float.NaN;
        float _calROffset = float.NaN;
        float _calRFactor = float.NaN;
        /// <summary>
        /// Set when ShowCalibration filled in defaults for a channel. It is cleared only after a
        /// successful WriteCalibration for that channel.
        /// </summary>
        bool _calLFilledWithDefault = false;
        bool _calRFilledWithDefault = false;
        /// <summary>
        /// Full window height captured in Load before the window is shrunk. EnableCalibration
        /// restores it when calibration must be shown.
        /// </summary>
        int _originalHeight;


        /// <summary>
        /// Whole-percent part of the last module progress. The starting value of -1 cannot match
        /// any real percentage, so the first callback always writes the caption.
        /// </summary>
        int _lastModuleUpdatProgress = -1;

        /// <summary>
        /// Registers ShowUpdateButton with the owner so the owner can refresh the update button.
        /// Cancel starts disabled and is enabled only when an update is started from either update
        /// button.
        /// </summary>
        public EditDIYPREAMPForm(DiyPre_Main_HidDevice aHidDevice)
        {
            InitializeComponent();

            _Owner = aHidDevice;
            _Owner.AddCallBackUpdateButtonOnEditForm(ShowUpdateButton);
            bCancelUpdate.Enabled = false;
        }

        /// <summary>
        /// Formats the first 65 bytes of bufOut as two-digit uppercase hex, so 10 becomes "0A ".
        /// The buffer must hold at least 65 bytes.
        /// </summary>
        public void WriteUSBOutMessage(ref byte[] bufOut)
        {
            StringBuilder lListBoxStringBuilder = new StringBuilder(320);

            for (int i = 0; i < 65; i++)
            {
                lListBoxStringBuilder.Append(bufOut[i].ToString("X2") + " ");
            }
        }

        /// <summary>
        /// Passed to BundleUpdate as the updateProgress delegate. Returning _abortUpdate is how a
        /// Cancel click reaches the running update.
        /// </summary>
        bool UpdateProgressCallback(int minValue, int maxValue, int progressValue, ModuleHardwareAddress currentModule, double moduleProgress)
        {
            pbUpdate.Minimum = minValue;
            pbUpdate.Maximum = maxValue;
            // ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so
            // the value is clamped first. With min 0 and max 100, a value of 105 becomes 100.
            if (progressValue < minValue) progressValue = minValue;
            else if (progressValue > maxValue) progressValue = maxValue;
            pbUpdate.Value = progressValue;
            // The caption is rewritten only when the truncated percentage changes, so 41.2
            // followed by 41.9 writes once. The N0 format rounds for display, so 41.9 shows as 42.
            if (_lastModuleUpdatProgress != (int)moduleProgress)
            {
                gbUpdate.Text = String.Format("Update {0} module ({1,1:N0}%)", _Owner.ModuleAddressToStr(_Owner.CurrentUpdateModule), moduleProgress);
            }
            _lastModuleUpdatProgress = (int)moduleProgress;
            // The update runs inside a UI event handler. DoEvents pumps messages so the bar
            // repaints and a Cancel click can set _abortUpdate before the next callback.
            Application.DoEvents();
            return _abortUpdate;
        }

        private void bSelectUpdatefileAndUpdate_Click(object sender, EventArgs e)
        {//Firmware update

            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Update bundle (*.upd)|*.upd";
                ofd.FilterIndex = 1;
                ofd.RestoreDirectory = true;
                // After a .upd file is chosen, the owner is marked as a local update and the
                // controller's forced bundle file is set. Version and button info are then
                // refreshed before StartUpdate runs with the chosen path.
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    bCancelUpdate.Enabled = true;
                    _Owner.IsWebUpdate = false;

                    //Load local Firmware
                    Program.mainController.ForcedBundleUpdateFile = ofd.FileName;
                    // ForcedBundleUpdateFile is assigned on the line before, ahead of the version
                    // extraction and the update info refresh.
                    Program.mainController.ExtractFirmwareVersions(_Owner.HardwareVersion);
                    _Owner.ChangeUpdateInfo();
                    _Owner.ShowUpdateButtonOnEditForm();

                    // The owner's update log is started before StartUpdate runs, and EndUpdate
                    // later adds the result record with WriteUpdateLogRecord.
                    _Owner.StartUpdateLog();
                    StartUpdate(ofd.FileName);
                }
            }
        }

        /// <summary>
        /// Builds a read-parameter request for system metrics addressed to the MAIN module id, with
        /// 128 ORed into the id byte. It sends the request through ReadAfterWriteUsbCommand with
        /// 100 as the last argument, then formats the reply bytes. The stopwatch starts just before
        /// the send.
        /// </summary>
        private void button10_Click(object sender, EventArgs e)
        {//Get system metrics
            byte lModuleId = (byte)ModuleHardwareAddress.HW_ADDRESS_MAIN;
            byte[] bufOut = new byte[65];
            byte[] bufIn = new byte[65];

            bufOut[0] = 0;
            bufOut[1] = (byte)DataRequestTypes.CMD_READ_PARAM;
            bufOut[2] = (byte)(lModuleId | 128);
            bufOut[3] = (byte)MainBusRequests.CMD_READ_SYSTEM_METRICS;
            bufOut[4] = 1;

            StartTimer();
            _Owner.ReadAfterWriteUsbCommand(ref bufOut, ref bufIn, 100);
            WriteUSBOutMessage(ref bufIn);
        }

        /// <summary>
        /// Only sets the flag. The update stops when the next progress callback returns the flag to
        /// BundleUpdate.
        /// </summary>
        private void bCancelUpdate_Click(object sender, EventArgs e)
        {
            _abortUpdate = true;
        }

        /// <summary>
        /// Splits the seconds by repeated division and subtraction. For example, 90061 gives 1 day
        /// (86400) with 3661 left, which gives 1 hour with 61 left, which gives 1 minute and 1
        /// second: "1d:01h:01m:01s". Days are not zero-padded.
        /// </summary>
        private string convertSecondsToTimeString(uint seconds)
        {
            uint days = seconds / (24 * 60 * 60);
            seconds -= days * (24 * 60 * 60);
            uint hours = seconds / (60 * 60);
            seconds -= hours * (60 * 60);
            uint minutes = seconds / (60);
            seconds -= minutes * (60);

            return String.Format("{0:D}d:{1:D2}h:{2:D2}m:{3:D2}s", days, hours, minutes, seconds);
        }

        /// <summary>
        /// When a bundle name is known, the button text shows the new version
        /// (NewMajor/Minor/BuildVersion) and the current version (Bundle fields). It says
        /// "webversion" or "localversion" depending on IsWebUpdate.
        /// </summary>
        public void ShowUpdateButton()
        {
            // An empty BundleUpdateFilename means no bundle is known, so the button is disabled.
            if (!String.IsNullOrEmpty(_Owner.BundleUpdateFilename))
            {

                if (_Owner.IsWebUpdate)
                {
                    bStartMostRecentUpdate.Text = String.Format("Update device with webversion v{0}.{1}.{2} (current v{3}.{4}.{5})", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, _Owner.BundleMajor, _Owner.BundleMinor, _Owner.BundleBuild);
                }
                else
                {
                    bStartMostRecentUpdate.Text = String.Format("Update device with localversion v{0}.{1}.{2} (current v{3}.{4}.{5})", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, _Owner.BundleMajor, _Owner.BundleMinor, _Owner.BundleBuild);
                }
                bStartMostRecentUpdate.Enabled = true;
            }
            else
            {
                bStartMostRecentUpdate.Text = "No web-update available";
                bStartMostRecentUpdate.Enabled = false;
            }
        }

        /// <summary>
        /// Each line is inserted at index 0, so the last one inserted shows first: the Bluetooth
        /// line sits above the timer line, and both sit above the update log entries added before
        /// them. The two timers are formatted as durations and the start counter as a plain number.
        /// </summary>
        void AddAdditionalDeviceInfo()
        {
            SystemMetrics metrics = _Owner.RetrieveSystemMetrics();

            lbDeviceInfo.Items.Insert(0, String.Format("AC {0}, ON {1}, #ON {2}", convertSecondsToTimeString(metrics.ACConnectedTimer), convertSecondsToTimeString(metrics.PREAMPRunningTimer), metrics.PREAMPStartCounter));
            if (_Owner.HasBluetoothModule())
            {
                lbDeviceInfo.Items.Insert(0, "Bluetooth module detected");
            }
        }

        /// <summary>
        /// Disables itself first so it fires only once per Load. Device reads run here, after Load
        /// has returned. The order is: clear the list, show serial, calibration, update log and
        /// button, then put the metrics on top.
        /// </summary>
        private void StartUpdateTimer_Tick(object sender, EventArgs e)
        {
            StartUpdateTimer.Enabled = false;

            lbDeviceInfo.Items.Clear();
            ShowSerialNumber();
            ShowCalibration();
            ShowUpdateList();

            ShowUpdateButton();

            if (bStartMostRecentUpdate.CanFocus)
            {
                bStartMostRecentUpdate.Focus();
            }

            AddAdditionalDeviceInfo();

            // A bundle name and a last result string still held by the owner are taken to mean an
            // update is pending, so ContinueUpdate resumes it. EndUpdate clears
            // LastUpdateResultStr, so a finished update does not trigger this.
            if (!String.IsNullOrEmpty(_Owner.BundleUpdateFilename) &&
                !String.IsNullOrEmpty(_Owner.LastUpdateResultStr))
            { //continue update
                ContinueUpdate();
            }
        }

        private void EditDIYPREAMPForm_Load(object sender, EventArgs e)
        {
            // Starts the one-shot StartUpdateTimer. The serial box is read-only and the Set button
            // hidden until ShowSerialNumber decides otherwise.
            StartUpdateTimer.Enabled = true;

            edSerialNumber.Text = "";
            edSerialNumber.ReadOnly = true;
            bSetSerialNumber.Visible = false;
            bSetSerialNumber.Enabled = false;
            edSerialNumber.Width = lbDeviceInfo.Width;

            _originalHeight = this.Height;
            // Outer height minus client height is the window frame, and adding the calibration
            // group's top cuts the window off where that group starts. With the designer's client
            // height of 497 and group top of 316, an outer height of 536 gives 39 + 316 = 355.
            int editorTop = _originalHeight - this.ClientSize.Height + gbCalibration.Location.Y;
            gbCalibration.Visible = false;
            this.Height = editorTop;
        }

        /// <summary>
        /// Re-enables both update buttons, clears UpdateStarted and logs either CCMD_OK or the
        /// owner's LastUpdateResult. It then reloads the list and resets CurrentUpdateModule,
        /// LastUpdateResultStr and the forced bundle file, so a later StartUpdateTimer_Tick sees no
        /// pending update.
        /// </summary>
        void EndUpdate(bool updateSuccess)
        {
            _Owner.ShowFrontInfo("", "", "", 0, false, LabelAlignment.AL_CENTER);
            bSelectUpdatefileAndUpdate.Enabled = true;
            bStartMostRecentUpdate.Enabled = true;
            System.Threading.Thread.Sleep(10);
            _Owner.UpdateStarted = false;
            if (updateSuccess)
            {
                _Owner.WriteUpdateLogRecord(_Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, UpdateResult.CCMD_OK);
                _Owner.ShowFrontInfo(">Update finished<", "Please cycle", "mains power", 3, false, LabelAlignment.AL_CENTER);
                // When mainUpdateOnly is set, the parameter list is not cleared and no success box
                // appears; only the front panel message is shown.
                if (!_Owner.mainUpdateOnly)
                {
                    Program.mainController.HIDDriver.RemoveAllParamsFromList();
                    MessageBox.Show("The update was successfull\r" +
                                    _Owner.ReadUpdateLogResult() +
                                    "\r(If modules were not updated, where they should be after a failed earlier update, please re-run the update. The missing module should then be detected)",
                                    "Update success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                _Owner.WriteUpdateLogRecord(_Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, _Owner.LastUpdateResult);
                _Owner.ShowFrontInfo("!Update failed!", "Please try", "again", 3, false, LabelAlignment.AL_CENTER);
                MessageBox.Show("The update failed:\r" +
                                _Owner.ReadUpdateLogResult(),
                                "Update failed", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            lbDeviceInfo.Items.Clear();
            ShowUpdateList();

            _Owner.CurrentUpdateModule = ModuleHardwareAddress.HW_ADDRESS_INVALID;
            _Owner.LastUpdateResultStr = null;
            Program.mainController.ForcedBundleUpdateFile = null;
            AddAdditionalDeviceInfo();
        }

        /// <summary>
        /// Checks the main bus controller, starts the FRONT bootloader and then calls
        /// DetermineUpdateStep(file, true). If the current module is MAIN, it starts that module's
        /// bootloader and returns true right away. It skips RemoveCacheData and leaves
        /// UpdateStarted set and CurrentUpdateModule at MAIN for ContinueUpdate. Otherwise
        /// UpdateOtherModules does the work, and the result is true only if it succeeds.
        /// </summary>
        public bool StartUpdate(String aFilename)
        {
            bool updateFailure = false;
            _abortUpdate = false;
            bSelectUpdatefileAndUpdate.Enabled = false;
            bStartMostRecentUpdate.Enabled = false;
            _Owner.UpdateStarted = true;

            if (_Owner.SetMainBusController())
            {
                if (_Owner.StartBootloader(ModuleHardwareAddress.HW_ADDRESS_FRONT))
                {
                    if (_Owner.DetermineUpdateStep(aFilename, true))
                    {
                        _Owner.ShowFrontInfo("", "", "", 0, false, LabelAlignment.AL_CENTER);
                        if (_Owner.CurrentUpdateModule == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                        {
                            System.Threading.Thread.Sleep(10);
                            _Owner.ShowFrontInfo("MAIN update", "Busy...", "", 2, true, LabelAlignment.AL_CENTER);
                            gbUpdate.Text = "Update info: MAIN module";
                            _Owner.StartBootloader(_Owner.CurrentUpdateModule);
                            System.Threading.Thread.Sleep(500);
                            return true; //No further calls
                        }
                        else
                        { //Do not Update the main module first
                            System.Threading.Thread.Sleep(500);
                            updateFailure = !UpdateOtherModules();
                        }
                    }
                    else
                    {
                        // LastUpdateResultStr is left as the owner set it. Only the two front
                        // panel contact failures set their own text here.
                        updateFailure = true;
                    }
                }
                else
                {
                    _Owner.LastUpdateResultStr = "Unable to contact front panel";
                    updateFailure = true;
                }
            }
            else
            {
                _Owner.LastUpdateResultStr = "Unable to contact front panel";
                updateFailure = true;
            }
            // Still set only when the update failed before any module was sent, so EndUpdate has
            // not run: the buttons come back and a new update can start.
            if (_Owner.UpdateStarted)
            {
                bSelectUpdatefileAndUpdate.Enabled = true;
                bStartMostRecentUpdate.Enabled = true;
                _Owner.UpdateStarted = false;
            }
            // Runs on every path except the MAIN early return.
            _Owner.RemoveCacheData();

            return !updateFailure;
        }

        /// <summary>
        /// Walks modules from CurrentUpdateModule using Next() until the value is INVALID, skipping
        /// modules not in the preamp. If BundleUpdate returns false, the loop stops by setting
        /// INVALID. If it returns true with a negative LastUpdateResult, the run is marked failed
        /// but continues with the next module. EndUpdate always runs at the end.
        /// </summary>
        bool UpdateOtherModules()
        {
            bool isSuccessful = true;
            pbUpdate.Minimum = _Owner.ProgressMin;
            pbUpdate.Maximum = _Owner.ProgressMax;
            pbUpdate.Value = _Owner.Progress;

            while (_Owner.CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_INVALID)
            {
                if (_Owner.ModuleInPreAmp(_Owner.CurrentUpdateModule))
                {
                    String updateStr = _Owner.ModuleAddressToStr(_Owner.CurrentUpdateModule);
                    _Owner.ShowFrontInfo(updateStr + " update", "Busy...", "", 2, true, LabelAlignment.AL_CENTER);
                    gbUpdate.Text = "Update " + updateStr;
                    if (_Owner.BundleUpdate(new updateProgress(UpdateProgressCallback)))
                    {

                        // A negative result code counts as a failure; zero or positive counts as
                        // success.
                        if ((int)_Owner.LastUpdateResult < 0)
                        {
                            isSuccessful = false;
                        }
                        else
                        {
                            _Owner.ShowFrontInfo(updateStr + " update", "Success", "", 2, true, LabelAlignment.AL_CENTER);
                        }
                        _Owner.CurrentUpdateModule = _Owner.CurrentUpdateModule.Next();
                    }
                    else
                    {
                        isSuccessful = false;
                        _Owner.CurrentUpdateModule = ModuleHardwareAddress.HW_ADDRESS_INVALID;
                    }
                }
                else
                {
                    _Owner.CurrentUpdateModule = _Owner.CurrentUpdateModule.Next();
                }
            }
            EndUpdate(isSuccessful);
            return isSuccessful;
        }

        /// <summary>
        /// Resumes after a MAIN update using the owner's stored bundle name and
        /// DetermineUpdateStep(..., false). Only the file-select button is re-enabled at the end;
        /// the other button comes back through EndUpdate once UpdateOtherModules runs.
        /// </summary>
        public bool ContinueUpdate()
        {
            _abortUpdate = false;
            bool updateFailure = false;
            bSelectUpdatefileAndUpdate.Enabled = false;
            bStartMostRecentUpdate.Enabled = false;

            if (_Owner.SetMainBusController())
            {
                _Owner.ShowFrontInfo("", "", "", 0, false, LabelAlignment.AL_CENTER);
                System.Threading.Thread.Sleep(100);
                _Owner.ShowFrontInfo("MAIN update", "Success", "", 2, true, LabelAlignment.AL_CENTER);

                //Jump to the next update, as main is already updated
                _Owner.CurrentUpdateModule = _Owner.CurrentUpdateModule.Next();
                if (_Owner.DetermineUpdateStep(_Owner.BundleUpdateFilename, false))
                {
                    System.Threading.Thread.Sleep(500);
                    updateFailure = !UpdateOtherModules();
                }
                else
                {
                    updateFailure = true;
                }
            }
            else
            {
                updateFailure = true;
            }
            _Owner.RemoveCacheData();
            bSelectUpdatefileAndUpdate.Enabled = true;
            return !updateFailure;
        }

        private void EditDIYPREAMPForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Tag is unboxed to int, so a null or non-int Tag throws here. With Tag 0, a user
            // close is cancelled and the owner hides the form instead, so the same instance can be
            // shown again. Other close reasons close it normally.
            bool isOwnerForm = ((int)this.Tag == 0);
            if ((e.CloseReason == CloseReason.UserClosing) & isOwnerForm)
            {
                e.Cancel = true;
                _Owner.HideEditForm();
            }
        }

        /// <summary>
        /// A channel is editable only while its values are NaN or were filled with defaults, and
        /// the Set button is hidden whenever it is disabled. The window grows only when a default
        /// was filled, so NaN alone enables the controls but leaves the group hidden. Nothing here
        /// shrinks the window back.
        /// </summary>
        void EnableCalibration()
        {
            bSetLeftCalibration.Enabled = this._calLFilledWithDefault ||
            float.IsNaN(this._calLOffset) || float.IsNaN(this._calLFactor);
            bSetLeftCalibration.Visible = bSetLeftCalibration.Enabled;

            bSetRightCalibration.Enabled =  this._calRFilledWithDefault ||
                float.IsNaN(this._calROffset) || float.IsNaN(this._calRFactor);
            bSetRightCalibration.Visible = bSetRightCalibration.Enabled;

            edCalLeftOffset.Enabled = bSetLeftCalibration.Enabled;
            edCalLeftFactor.Enabled = bSetLeftCalibration.Enabled;
            edCalRightOffset.Enabled = bSetRightCalibration.Enabled;
            edCalRightFactor.Enabled = bSetRightCalibration.Enabled;

            if (this._calLFilledWithDefault || this._calRFilledWithDefault)
            {
                this.Height = _originalHeight;
                gbCalibration.Visible = true;
            }

        }
        /// <summary>
        /// All four values are read by ref. If ReadCalibration fails, the boxes keep their old text
        /// but EnableCalibration still runs on the current fields. Default offset = 472 - shiftSum,
        /// where shiftSum is the switch value at volume 0, matching the "0dB&lt;=&gt;472" label.
        /// For example, shiftSum 12 gives offset 460 and factor 1. If ConvertGainSwitchValue fails,
        /// the values stay NaN and no defaults are marked.
        /// </summary>
        void ShowCalibration()
        {

            if (_Owner.ReadCalibration(ref _calLOffset, ref _calLFactor, ref _calROffset, ref _calRFactor))
            {
                //No signal on one of the channels: fill in default values
                if (float.IsNaN(_calLOffset) || float.IsNaN(_calROffset))
                {
                    float shiftSum = 0;
                    if (_Owner.ConvertGainSwitchValue(0, ref shiftSum))
                    {
                        lblSwitchResult.Text = shiftSum.ToString();
                        edTestVolume.Text = (0).ToString();
                        if (float.IsNaN(_calLOffset))
                        {
                            _calLOffset = 472 - shiftSum;
                            _calLFactor = 1;
                            _calLFilledWithDefault = true;
                        }
                        if (float.IsNaN(_calROffset))
                        {
                            _calROffset = 472 - shiftSum;
                            _calRFactor = 1;
                            _calRFilledWithDefault = true;
                        }
                    }
                }

                edCalLeftOffset.Text = _calLOffset.ToString();
                edCalLeftFactor.Text = _calLFactor.ToString();
                edCalRightOffset.Text = _calROffset.ToString();
                edCalRightFactor.Text = _calRFactor.ToString();
            }
            EnableCalibration();
        }

        /// <summary>
        /// Also serves as a marker: edSerialNumber_KeyDown clears the box only when its text equals
        /// this string exactly.
        /// </summary>
        const string _serialNumberEmptyText = "Please enter a valid serialnumber";
        /// <summary>
        /// With a null or empty serial, the box becomes editable and is narrowed by the Set
        /// button's width plus an 8-pixel gap. Otherwise the box is read-only and full width.
        /// </summary>
        void ShowSerialNumber()
        {
            String serStr = _Owner.ReadSerialNumberStr();
            edSerialNumber.Text = "";
            if (String.IsNullOrEmpty(serStr))
            {
                edSerialNumber.Text = _serialNumberEmptyText;
                edSerialNumber.ReadOnly = false;
                edSerialNumber.Width = lbDeviceInfo.Width - bSetSerialNumber.Width - 8;
                bSetSerialNumber.Visible = true;
            }
            else
            {
                bSetSerialNumber.Visible = false;
                edSerialNumber.Width = lbDeviceInfo.Width;
                edSerialNumber.Text = serStr;
                edSerialNumber.ReadOnly = true;
            }
        }

        /// <summary>
        /// Commas become dots and parsing uses the invariant culture, so "1,5" and "1.5" both give
        /// 1.5 in any locale. An explicit NaN check is needed because float.Parse accepts "NaN".
        /// The fields are updated before the write, so after a failed write the default flag stays
        /// set and the channel stays editable. Parse exceptions show a conversion error and return
        /// false.
        /// </summary>
        bool WriteLeftOrRightCalibration(bool leftValue, String calOffsetStr, String calFactorStr)
        {
            float calOffset;
            float calFactor;
            bool result = false;

            try
            {
                calOffset = float.Parse(calOffsetStr.Replace(',', '.'), CultureInfo.InvariantCulture);
                calFactor = float.Parse(calFactorStr.Replace(',', '.'), CultureInfo.InvariantCulture);
                if (float.IsNaN(calOffset) || float.IsNaN(calFactor))
                {
                    MessageBox.Show("Offset or Factor is not a number", "Number conversion error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    if (leftValue)
                    {
                        _calLOffset = calOffset;
                        _calLFactor = calFactor;
                    }
                    else
                    {
                        _calROffset = calOffset;
                        _calRFactor = calFactor;
                    }

                    result = _Owner.WriteCalibration(leftValue, calOffset, calFactor);
                    if (result)
                    {
                        if (leftValue)
                        {
                            _calLFilledWithDefault = false;
                        }
                        else
                        {
                            _calRFilledWithDefault = false;
                        }
                    }
                    EnableCalibration();
                }
            }
            catch
            {
                MessageBox.Show("Offset or Factor conversion error", "Number conversion error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
        return result;
        }

        private void bSetLeftCalibration_Click(object sender, EventArgs e)
        {
            WriteLeftOrRightCalibration(true, edCalLeftOffset.Text, edCalLeftFactor.Text);
        }

        private void bSetRightCalibration_Click(object sender, EventArgs e)
        {
            WriteLeftOrRightCalibration(false, edCalRightOffset.Text, edCalRightFactor.Text);

        }

        /// <summary>
        /// ShowCalibration writes a NaN field with ToString in the current culture, and this
        /// compares against the same text. On focus, that text is replaced by the default: 0 for
        /// offsets and 1 for factors.
        /// </summary>
        void EnterCalibrationEdit(TextBox tb, float defaultValue)
        {
            if (!String.IsNullOrEmpty(tb.Text))
            {
                if (float.NaN.ToString().Equals(tb.Text))
                {
                    tb.Text = defaultValue.ToString();
                }
            }
        }

        private void edCalLeftOffset_Enter(object sender, EventArgs e)
        {
            EnterCalibrationEdit((TextBox)sender, 0);
        }

        private void edCalLeftFactor_Enter(object sender, EventArgs e)
        {
            EnterCalibrationEdit((TextBox)sender, 1);
        }

        private void edCalRightOffset_Enter(object sender, EventArgs e)
        {
            EnterCalibrationEdit((TextBox)sender, 0);
        }

        private void edCalRightFactor_Enter(object sender, EventArgs e)
        {
            EnterCalibrationEdit((TextBox)sender, 1);
        }

        /// <summary>
        /// Parses the volume the same way as calibration and shows the owner's converted switch
        /// value. A parse exception or a false result shows "Error".
        /// </summary>
        private void bTestGainSwitch_Click(object sender, EventArgs e)
        {
            try
            {
                float setVol = float.Parse(edTestVolume.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                float outVol = 0;

                if (_Owner.ConvertGainSwitchValue(setVol, ref outVol))
                {
                    lblSwitchResult.Text = outVol.ToString();
                }
                else
                {
                    lblSwitchResult.Text = "Error";
                }
            }
            catch
            {
                lblSwitchResult.Text = "Error";
            }
        }

        private void tbShiftValue_KeyPress(object sender, KeyPressEventArgs e)
        {
            char c = e.KeyChar;

            // Lets through control characters such as backspace and the hex digits 0-9, A-F and
            // a-f; Handled swallows any other key. With MaxLength 4, the box holds up to four hex
            // digits.
            if (!char.IsControl(c) && (c < '0' || c > '9') && (c < 'A' || c > 'F') && (c < 'a' || c > 'f'))
            {
                e.Handled = true;
            }

        }

        /// <summary>
        /// Shows each 16-bit value as four uppercase hex digits, so 4660 becomes "1234". If the
        /// read fails, both boxes keep their text.
        /// </summary>
        private void bGetShiftValues_Click(object sender, EventArgs e)
        {
            ushort leftValue = 0;
            ushort rightValue = 0;
            if (_Owner.GetShiftValues(ref leftValue, ref rightValue))
            {
                tbLeftShiftValue.Text = String.Format("{0:X4}", leftValue);
                tbRightShiftValue.Text = String.Format("{0:X4}", rightValue);
            }
        }

        private void bStartMostRecentUpdate_VisibleChanged(object sender, EventArgs e)
        {

        }

        private void EditDIYPREAMPForm_Shown(object sender, EventArgs e)
        {

        }

        private void timer1_Tick(object sender, EventArgs e)
        {

        }

        private void EditDIYPREAMPForm_Activated(object sender, EventArgs e)
        {
            // Focuses the serial box while it is empty. ShowSerialNumber fills it with either a
            // serial or the placeholder, so this mostly applies between Load and the timer tick.
            if (String.IsNullOrEmpty(edSerialNumber.Text))
            {
                this.ActiveControl = edSerialNumber;
            }

        }

        private void edSerialNumber_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyDown fires before the character is inserted, so the first key press replaces the
            // placeholder instead of adding to it.
            if (_serialNumberEmptyText.Equals(edSerialNumber.Text))
            {
                edSerialNumber.Text = "";
            }
        }

        /// <summary>
        /// When CheckUpdateNecessary returns false, asks for confirmation with No as the default.
        /// The bundle path joins BundleFilePath and BundleUpdateFilename. The error box appears
        /// only when StartUpdate returns false, which the MAIN early return never does.
        /// </summary>
        private void bStartMostRecentUpdate_Click(object sender, EventArgs e)
        {
            bool doit = true;
            if (!_Owner.CheckUpdateNecessary())
            {
                if (MessageBox.Show("The device has firmware which is already up-to-date, therefore, no update would be needed. Do you still want to continue and update the pre-amp?",
                    "Update probably not necessary", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                {
                    doit = false;
                }
            }
            if (doit)
            {
                bCancelUpdate.Enabled = true;

                bStartMostRecentUpdate.Enabled = false;
                bSelectUpdatefileAndUpdate.Enabled = false;
                _Owner.IsWebUpdate = true;

                _Owner.StartUpdateLog();

                if (!StartUpdate(Path.Combine(_Owner.BundleFilePath, _Owner.BundleUpdateFilename)))
                {
                    MessageBox.Show(String.Format("The device is not responding ({0})."
                                    + " Please power-cycle the preamp, close and open the update application again and restart the update",
                                    _Owner.LastUpdateResultStr), "Device not properly responding", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Reads log records in pages of 6 until a page comes back null or empty, or the count
        /// reaches 500. The last page can pass the limit, for example 498 + 6 = 504. Records are
        /// listed in reverse order of reading: with 8 records (pages of 6 and 2), index 7 is shown
        /// first and index 0 last.
        /// </summary>
        void ShowUpdateList()
        {
            List<UpdateLogRecord> resultList = null;
            int readCount = 0;

            do
            {
                List<UpdateLogRecord> records = _Owner.ReadUpdateLogRecords(readCount, 6);
                if (records == null || records.Count <= 0) break;
                if (resultList == null)
                {
                    resultList = new List<UpdateLogRecord>(10);
                }
                resultList.AddRange(records);
                readCount += records.Count;
            } while (readCount < 500); //read maximum

            if (resultList != null)
            {
                for (int i = 0; i < resultList.Count; i++)
                {
                    UpdateLogRecord updateLogRecord = resultList[resultList.Count - i - 1];

                    lbDeviceInfo.Items.Add(String.Format("{0:D2}.{1:D2}.{2:D2} Installed {3} {4}", updateLogRecord.versionBCD.major, updateLogRecord.versionBCD.minor, updateLogRecord.versionBCD.build, updateLogRecord.GetDateTime().ToString(), _Owner.UpdateResultToStr(updateLogRecord.versionBCD.updateResult)));
                }
            }
        }

        /// <summary>
        /// Writes the serial, then reads it back. Only an exact match locks the box; otherwise the
        /// button turns red until the next text change resets its color.
        /// </summary>
        private void bSetSerialNumber_Click(object sender, EventArgs e)
        {
            _Owner.WriteSerialNumber(edSerialNumber.Text);
            String readStr = _Owner.ReadSerialNumberStr();
            if (!String.IsNullOrEmpty(readStr) && readStr.Equals(edSerialNumber.Text))
            {
                bSetSerialNumber.Visible = false;
                edSerialNumber.Width = lbDeviceInfo.Width;
                edSerialNumber.Text = readStr;
                edSerialNumber.ReadOnly = true;

            }
            else
            {
                bSetSerialNumber.BackColor = Color.Red;
            }
        }



        /// <summary>
        /// The Set button is enabled only while the text is non-empty, and each edit resets its
        /// color from the red failure state.
        /// </summary>
        private void edSerialNumber_TextChanged(object sender, EventArgs e)
        {
            bSetSerialNumber.Enabled = edSerialNumber.Text.Length > 0;
            bSetSerialNumber.BackColor = System.Drawing.SystemColors.Info;
        }
    }
}
