/*
 * End-to-end tests that share the single App fixture and its attached unit. Each test gets the
 * unit through Unit<T> and drives its window with Click or Ui. It takes a dialog mark and waits
 * for captions shown after it. Test order is not fixed and all tests act on one program and one
 * unit. So a test that hands the window a local bundle, or leaves the unit in its bootloader,
 * restores the web bundle and the application before it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HIDInterface;
using Xunit;

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// One test a job, driving the program's windows as a user would.
    /// </summary>
    [Collection("unit")]
    public class ProgramTests
    {
        readonly App _app;

        /// <summary>
        /// xUnit passes in the shared collection fixture.
        /// </summary>
        public ProgramTests(App app)
        {
            _app = app;
        }

        /// <summary>
        /// Writes a .upd in a new temp folder plus copies of the named stubs hex files. For
        /// example, ("front") gives [BUNDLEINFO-HW1.0] Version=1.1.0 and [FRONTINFO-HW1.0]
        /// Filename=front.hex NrOfUpdateLines=6. With no modules only the BUNDLEINFO section is
        /// written. Returns the .upd path.
        /// </summary>
        string LocalBundle(params string[] modules)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string ini = "[BUNDLEINFO-HW1.0]\r\nVersion=1.1.0\r\n";
            foreach (string module in modules)
            {
                File.Copy(Path.Combine(App.Stubs, "bundle", module + ".hex"), Path.Combine(folder, module + ".hex"));
                ini += $"[{module.ToUpper()}INFO-HW1.0]\r\nFilename={module}.hex\r\nNrOfUpdateLines=6\r\n";
            }
            File.WriteAllText(Path.Combine(folder, "DiyPreAmp.upd"), ini);
            return Path.Combine(folder, "DiyPreAmp.upd");
        }

        /// <summary>
        /// Hands the unit window the web bundle again, as its next attach would, after a local
        /// bundle or a recovery has left it on another.
        /// </summary>
        void RestoreWebBundle(HidDevice unit)
        {
            App.Wait(() => string.IsNullOrEmpty(unit.BundleUpdateFilename), 30, "the update to end");    // RemoveCacheData ends it
            // Set before HandBundle, so the window treats the bundle as a web update again.
            unit.IsWebUpdate = true;
            HandBundle(unit, null);
        }

        /// <summary>
        /// Has the program read the bundle again, the given local .upd or (null) the web bundle,
        /// and hand it to the unit window.
        /// </summary>
        void HandBundle(HidDevice unit, string forcedBundle)
        {
            // Runs as one step on the UI thread. The forced file is set first, the versions are
            // read again for the unit's hardware version, and only then are the window's update
            // info and button refreshed.
            _app.Ui(() =>
            {
                Program.mainController.ForcedBundleUpdateFile = forcedBundle;
                Program.mainController.ExtractFirmwareVersions(unit.HardwareVersion);
                unit.ChangeUpdateInfo();
                unit.ShowUpdateButtonOnEditForm();
            });
        }

        [Fact]
        public void StartOpensTheMainWindowAndCountsTheUnit()
        {
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            // The main window's count of attached units.
            Assert.Equal("1", _app.Ui(() => App.Find<Label>(_app.Main, "lblNrOfDevicesConnected").Text));
            Assert.True(_app.Ui(() => unit.EditForm.Visible));
        }

        [Fact]
        public void WebBundleIsFetchedUnzippedAndCopiedToBak()
        {
            // The scanner starts only after the startup fetch returns, so an attached unit means
            // the fetch has finished.
            _app.Unit<DiyPre_Main_HidDevice>();
            foreach (string folder in new[] { _app.BundleFolder, Path.Combine(_app.BundleFolder, "BAK") })
            {
                foreach (string file in new[] { "DiyPreAmp.zip", "DiyPreAmp.upd", "main.hex", "front.hex", "digin.hex", "phono.hex" })
                {
                    Assert.True(File.Exists(Path.Combine(folder, file)), file + " in " + folder);
                }
            }

            // A server that never answers: the fetch times out and reports false, so the scanner
            // still starts.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Accepts connections at the socket level but never replies, so the HTTP request can
            // only time out.
            silent.Start();
            string url = Properties.Settings.Default.UpdateBaseUrl;
            Properties.Settings.Default["UpdateBaseUrl"] = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/";
            try
            {
                // Result blocks until the fetch task completes.
                Assert.False(MainController.readReleaseFile(Path.GetTempPath(), "DiyPreAmp.zip").Result);
            }
            finally
            {
                // Restored in finally so later tests still reach the served bundle.
                Properties.Settings.Default["UpdateBaseUrl"] = url;
                silent.Stop();
            }
        }

        [Fact]
        public void AttachListsTheUnitAndItsModules()
        {
            _app.Unit<DiyPre_Main_HidDevice>();
            // Some lines end in '\r', which is trimmed before comparing.
            string[] info = _app.Items(_app.Main, "lbInfo").Select(i => i.TrimEnd('\r')).ToArray();
            Assert.Contains("SerialNumber= 0505A123", info);
            Assert.Contains("Mainboard application is running", info);
            Assert.Contains("Bluetooth module installed", info);
            Assert.Contains("Mainboard application firmware version= 1.2", info);
            Assert.Contains("Hardware version= 1.0", info);
            foreach (string module in new[] { "MAIN", "FRONT", "DIGIN", "PHONO" })
            {
                Assert.Contains($"Found {module} module", info);
            }
            Assert.DoesNotContain("Found EQ module", info);
        }

        [Fact]
        public void AttachInformsOfTheNewBundleOnce()
        {
            _app.Unit<DiyPre_Main_HidDevice>();
            string[] info = _app.Items(_app.Main, "lbInfo");
            Assert.Contains("New update bundle available: v1.1.0", info);
            Assert.Contains("Bundle information updated", info);
            // Counts every dialog of the whole run, so the bundle notice must have appeared
            // exactly once across all tests.
            Assert.Single(_app.DialogCaptions(0), "Bundle information");
        }

        [Fact]
        public void SerialNumberIsTypedSetAndReadBack()
        {
            var form = _app.Unit<DiyPre_Main_HidDevice>().EditForm;
            var serial = _app.Ui(() => App.Find<TextBox>(form, "edSerialNumber"));
            // A fresh unit shows this prompt in an editable box.
            Assert.Equal("Please enter a valid serialnumber", _app.Ui(() => serial.Text));
            Assert.False(_app.Ui(() => serial.ReadOnly));

            _app.Ui(() => serial.Text = "DP-0042");
            _app.Click(form, "bSetSerialNumber");
            // ReadOnly becomes true once the set is done, and the set button is hidden.
            App.Wait(() => _app.Ui(() => serial.ReadOnly), 5, "the serial number to be set");
            Assert.Equal("DP-0042", _app.Ui(() => serial.Text));
            Assert.False(_app.Ui(() => App.Find<Button>(form, "bSetSerialNumber").Visible));
        }

        [Fact]
        public void UnitWindowShowsHistoryMetricsAndBluetooth()
        {
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            string[] items = _app.Items(unit.EditForm, "lbDeviceInfo");
            Assert.Equal("Bluetooth module detected", items[0]);
            // Uptimes are written as days, then two-digit hours, minutes and seconds, followed by
            // the power-on count.
            Assert.Matches(@"^AC \d+d:\d\dh:\d\dm:\d\ds, ON \d+d:\d\dh:\d\dm:\d\ds, #ON \d+$", items[1]);

            // Adds a log record for version 1.0.7 with a verify error; it shows as "01.00.07".
            Assert.True(unit.WriteUpdateLogRecord(1, 0, 7, HidDeviceLogic.UpdateResult.CCMD_HEX_REC_VERIFY_ERROR));
            // ShowUpdateList is private and is invoked by reflection to refresh the list.
            _app.Ui(() => typeof(EditDIYPREAMPForm).GetMethod("ShowUpdateList", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(unit.EditForm, null));
            Assert.Contains(_app.Items(unit.EditForm, "lbDeviceInfo"), i => i.StartsWith("01.00.07 Installed ") && i.EndsWith(" Verify error"));
        }

        [Fact]
        public void WebUpdateRunsMainThroughTheBootloaderThenTheModules()
        {
            var form = _app.Unit<DiyPre_Main_HidDevice>().EditForm;
            Assert.StartsWith("Update device with webversion v1.1.0 (current v1.", _app.Ui(() => App.Find<Button>(form, "bStartMostRecentUpdate").Text));
            // Only dialogs shown after this mark count.
            int mark = _app.DialogCount;
            _app.Click(form, "bStartMostRecentUpdate");
            _app.WaitDialog(mark, "Update success");
            Assert.DoesNotContain("Device not properly responding", _app.DialogCaptions(mark));

            // Fetched again rather than reused, because the update passed through the bootloader.
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            string log = unit.ReadUpdateLogResult();
            foreach (string module in new[] { "MAIN", "FRONT", "DIGIN", "PHONO" })
            {
                Assert.Contains($"VFY {module} controller => SUCCESS", log);
            }
            // Bundle v1.1.0 shows as "01.01.00".
            Assert.Contains(_app.Items(unit.EditForm, "lbDeviceInfo"), i => i.StartsWith("01.01.00 Installed ") && i.EndsWith(" OK"));

            // The unit now holds the bundle: a second start asks first, and No starts nothing.
            _app.Answers["Update probably not necessary"] = DialogResult.No;
            mark = _app.DialogCount;
            _app.Click(unit.EditForm, "bStartMostRecentUpdate");
            _app.WaitDialog(mark, "Update probably not necessary");
            _app.Answers.Remove("Update probably not necessary");
            // No update is running after the No.
            Assert.False(unit.UpdateStarted);
        }

        [Fact]
        public void BundleWithoutMainUpdatesTheModules()
        {
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            // The bundle holds no MAIN section.
            string bundle = LocalBundle("front", "digin", "phono");
            HandBundle(unit, bundle);
            int mark = _app.DialogCount;
            _app.Click(unit.EditForm, "bStartMostRecentUpdate");
            _app.WaitDialog(mark, "Update success");
            string log = unit.ReadUpdateLogResult();
            // Restored before the asserts, so a failing assert still leaves the web bundle in
            // place.
            RestoreWebBundle(unit);
            Thread.Sleep(500);      // the click has returned, or shows its own dialog now
            Assert.DoesNotContain("Device not properly responding", _app.DialogCaptions(mark));
            Assert.Contains("VFY PHONO controller => SUCCESS", log);
            // MAIN must not appear anywhere in the log.
            Assert.DoesNotContain("MAIN", log);
        }

        [Fact]
        public void WithoutABundleTheWebButtonIsDisabled()
        {
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            string bundle = Path.Combine(_app.BundleFolder, "DiyPreAmp.upd");
            // Renamed rather than deleted, and moved back in finally.
            File.Move(bundle, bundle + ".away");
            try
            {
                HandBundle(unit, null);
                var button = _app.Ui(() => App.Find<Button>(unit.EditForm, "bStartMostRecentUpdate"));
                Assert.Equal("No web-update available", _app.Ui(() => button.Text));
                Assert.False(_app.Ui(() => button.Enabled));
            }
            finally
            {
                File.Move(bundle + ".away", bundle);
                RestoreWebBundle(unit);
            }
        }

        [Fact]
        public void LocalFileUpdateEndsAsFailedOnCancel()
        {
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            // Set before the click, so the dialog thread fills in the file dialog it opens.
            _app.FileToOpen = LocalBundle("front", "digin", "phono");
            int mark = _app.DialogCount;
            _app.Click(unit.EditForm, "bSelectUpdatefileAndUpdate");
            // The cancel is sent only once the update is running.
            App.Wait(() => unit.UpdateStarted, 30, "the update to start");
            _app.Click(unit.EditForm, "bCancelUpdate");
            _app.WaitDialog(mark, "Update failed");
            RestoreWebBundle(unit);
            Assert.Contains("update: user cancelled", unit.ReadUpdateLogResult());
        }

        [Fact]
        public void CalibrationDefaultsSetGainSwitchAndShiftValues()
        {
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            var form = unit.EditForm;
            // Reads a control's text on the UI thread.
            string Text(string name) => _app.Ui(() => App.Find<Control>(form, name).Text);
            Assert.True(_app.Ui(() => App.Find<GroupBox>(form, "gbCalibration").Visible));
            // Defaults the window shows for this unit: offset 472 and factor 1.
            Assert.Equal("472", Text("edCalLeftOffset"));
            Assert.Equal("1", Text("edCalRightFactor"));

            // Text that is not a number gives a conversion error dialog and nothing is set.
            _app.Ui(() => App.Find<TextBox>(form, "edCalLeftOffset").Text = "not a number");
            int mark = _app.DialogCount;
            _app.Click(form, "bSetLeftCalibration");
            _app.WaitDialog(mark, "Number conversion error", 10);

            // A comma decimal, which the readback below expects as 470.5.
            _app.Ui(() => App.Find<TextBox>(form, "edCalLeftOffset").Text = "470,5");
            _app.Ui(() => App.Find<TextBox>(form, "edCalRightOffset").Text = "471");
            _app.Click(form, "bSetLeftCalibration");
            _app.Click(form, "bSetRightCalibration");
            // The right set button hides once its value is written.
            App.Wait(() => !_app.Ui(() => App.Find<Button>(form, "bSetRightCalibration").Visible), 10, "the calibration to be set");
            float leftOffset = 0, leftFactor = 0, rightOffset = 0, rightFactor = 0;
            Assert.True(unit.ReadCalibration(ref leftOffset, ref leftFactor, ref rightOffset, ref rightFactor));
            // The factors stay 1 because only the offsets were changed.
            Assert.Equal(new[] { 470.5f, 1f, 471f, 1f }, new[] { leftOffset, leftFactor, rightOffset, rightFactor });

            _app.Ui(() => App.Find<TextBox>(form, "edTestVolume").Text = "3.3");
            _app.Click(form, "bTestGainSwitch");
            App.Wait(() => Text("lblSwitchResult") == "3.5", 5, "the gain switch result");
            _app.Click(form, "bGetShiftValues");
            App.Wait(() => Text("tbLeftShiftValue") == "01D7", 5, "the left shift value");
            Assert.Equal("01D7", Text("tbRightShiftValue"));
        }

        [Fact]
        public void ClosingTheUnitWindowHidesItAndRestoreBringsItBack()
        {
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            // A user close on an attached window hides it, shows the main window and records the
            // unit there.
            _app.Ui(() => unit.EditForm.Close());
            Assert.False(_app.Ui(() => unit.EditForm.Visible));
            Assert.True(_app.Ui(() => _app.Main.Visible));
            Assert.Same(unit, _app.Main.LastHiddenDevice);

            // The main window's restore button shows the last hidden unit window again.
            _app.Click(_app.Main, "bRestoreScreen");
            App.Wait(() => _app.Ui(() => unit.EditForm.Visible), 5, "the unit window");
        }

        [Fact]
        public void BootloaderWindowGoesBackToTheApplicationAndRecoversMain()
        {
            // The unit leaves and reattaches as its bootloader device.
            Assert.True(_app.Unit<DiyPre_Main_HidDevice>().StartBootloader(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
            var loader = _app.Unit<DiyPre_MainBootloader_HidDevice>();
            // The main window is hidden while the bootloader window is up.
            Assert.False(_app.Ui(() => _app.Main.Visible));
            Assert.Contains("Mainboard bootloader is running", _app.Items(_app.Main, "lbInfo").Select(i => i.TrimEnd('\r')));
            // Returns the unit to its application before it is sent back to the bootloader.
            _app.Click(loader.EditForm, "bBackToApplication");

            Assert.True(_app.Unit<DiyPre_Main_HidDevice>().StartBootloader(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
            loader = _app.Unit<DiyPre_MainBootloader_HidDevice>();
            var form = loader.EditForm;
            bool Enabled(string button) => _app.Ui(() => App.Find<Button>(form, button).Enabled);

            // A bundle without a MAIN step for this unit updates nothing, and says so.
            HandBundle(loader, LocalBundle());
            int mark = _app.DialogCount;
            _app.Click(form, "bStartMostRecentUpdate");
            _app.WaitDialog(mark, "Update failed");
            Assert.True(Enabled("bSelectFile"));

            // A MAIN-only recovery can be cancelled, and is then not reported as a success.
            loader.mainUpdateOnly = true;   // as the attach of an interrupted update sets it
            string bundle = LocalBundle("main");
            // One header record (type 0x81, data 0x10), 3000 data records and an end record, so
            // the update runs long enough to cancel.
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(bundle), "main.hex"), new[] { UpdateRuleTests.Record(0, 0x81, 0x10) }
                .Concat(Enumerable.Range(0, 3000).Select(i => UpdateRuleTests.Record(i, 0, 1, 2, 3, 4))).Concat(new[] { UpdateRuleTests.Record(0, 1) }));
            _app.FileToOpen = bundle;
            mark = _app.DialogCount;
            _app.Click(form, "bSelectFile");
            // Cancel enabled and file selection disabled means the update is running.
            App.Wait(() => Enabled("bCancelUpdate") && !Enabled("bSelectFile"), 30, "the update to start");
            _app.Click(form, "bCancelUpdate");
            _app.WaitDialog(mark, "Update failed");
            Assert.DoesNotContain("Main module update success", _app.DialogCaptions(mark));
            Assert.Contains("update: user cancelled", loader.ReadUpdateLogResult());

            // Without auto reboot, a MAIN update leaves the unit in its bootloader.
            loader.mainUpdateOnly = false;
            HandBundle(loader, null);
            // Auto reboot is off, so the unit should stay in its bootloader.
            _app.Ui(() => App.Find<CheckBox>(form, "cbAutoRebootAfterUpdate").Checked = false);
            // Clicked inside Ui, so the call returns only after the click handler and the update
            // it runs.
            _app.Ui(() => App.Find<Button>(form, "bStartMostRecentUpdate").PerformClick());
            Assert.True(Enabled("bSelectFile"));
            Assert.Contains("VFY MAIN controller => SUCCESS", loader.ReadUpdateLogResult());
            // Gives a reboot time to drop the connection before it is checked.
            Thread.Sleep(500);
            Assert.True(loader.IsConnected);

            // With MAIN only, success reports its own caption.
            loader.mainUpdateOnly = true;
            mark = _app.DialogCount;
            _app.Click(form, "bStartMostRecentUpdate");
            _app.WaitDialog(mark, "Main module update success");
            Assert.Contains("VFY MAIN controller => SUCCESS", loader.ReadUpdateLogResult());

            Assert.True(loader.Warmstart());    // as cycling the mains power restarts the unit
            // Waits for the unit to return as its application.
            var unit = _app.Unit<DiyPre_Main_HidDevice>();
            unit.mainUpdateOnly = false;     // as a restart of the program leaves it
            // Leaves the window on the web bundle for later tests.
            RestoreWebBundle(unit);
        }
    }
}
