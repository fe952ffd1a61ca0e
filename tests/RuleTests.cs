/*
 * Checks the update rules and error paths below the windows. UpdateRuleTests opens a second
 * HidDevice on the attached unit's path and reads its module status and overview. It writes Intel
 * HEX records and .upd bundles into a temp folder, feeds them to the update calls, and checks the
 * result codes. The second handle has no window, so its Close only releases the device.
 * ScannerAndIniRuleTests needs no unit: it checks the scanner's device key, the lifetime of its
 * scan thread, and the IniFile reads, writes and deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HIDInterface;
using Xunit;
using static HIDInterface.HidDeviceLogic;

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// The rules and error paths the update jobs rest on, on a second handle to the unit.
    /// </summary>
    [Collection("unit")]
    public class UpdateRuleTests : IDisposable
    {
        readonly App _app;
        readonly HidDevice _device;
        readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public UpdateRuleTests(App app)
        {
            _app = app;
            var unit = app.Unit<DiyPre_Main_HidDevice>();
            // A handle separate from the program's own one, opened on the same device path.
            _device = new HidDevice(HidApi.hid_open_path(unit.Path), unit.VendorId, unit.ProductId, unit.Path, HidScannerLogic.USBPACKETLEN);
            // Reads the main module status and the overview before any update call.
            _device.GetModuleStatus(ModuleHardwareAddress.HW_ADDRESS_MAIN);
            _device.GetDeviceOverview(_device.HardwareVersion, 1.2f);
        }

        public void Dispose()
        {
            _device.Close();
        }

        /// <summary>
        /// Builds an Intel HEX line: count, address high and low, type, data, then the low byte of
        /// the negated sum. For example, Record(0, 1) sums to 1, giving the checksum FF and
        /// ":00000001FF".
        /// </summary>
        internal static string Record(int address, int type, params byte[] data)
        {
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            return ":" + BitConverter.ToString(bytes).Replace("-", "") + ((-bytes.Sum(b => b)) & 0xFF).ToString("X2");
        }

        /// <summary>
        /// The hex file is written only when lines are given, so ("FRONTINFO", "absent.hex") names
        /// a file that does not exist. Each call overwrites the folder's single DiyPreAmp.upd, with
        /// NrOfUpdateLines set to the line count.
        /// </summary>
        string Bundle(string section, string file, params string[] lines)
        {
            if (lines.Length > 0) File.WriteAllLines(Path.Combine(_folder, file), lines);
            string bundle = Path.Combine(_folder, "DiyPreAmp.upd");
            File.WriteAllText(bundle, $"[BUNDLEINFO-HW1.0]\r\nVersion=1.1.0\r\n[{section}-HW1.0]\r\nFilename={file}\r\nNrOfUpdateLines={lines.Length}\r\n");
            return bundle;
        }

        bool Update(string bundle)
        {
            // The step must be accepted first; on failure the assert shows the reason text.
            Assert.True(_device.DetermineUpdateStep(bundle, true), _device.LastUpdateResultStr);
            return _device.BundleUpdate(null);
        }

        [Fact]
        public void RecordsAreCheckedBeforeTheyAreSent()
        {
            string good = Record(0x4000, 0, 1, 2, 3, 4);
            // The bytes of good sum to 0x4E, so its checksum is B2; replacing it with 00 breaks
            // it.
            string corrupted = good.Substring(0, good.Length - 2) + "00";
            Assert.Equal(UpdateResult.CCMD_HEX_REC_CRC_ERROR, _device.SendUpdateHexLine(ModuleHardwareAddress.HW_ADDRESS_PHONO, corrupted, true));

            // A header with data 0x30 is refused for a PHONO step as the wrong file type.
            Assert.False(Update(Bundle("PHONOINFO", "other.hex", Record(0, 0x81, 0x30), good, Record(0, 1))));
            Assert.Equal(UpdateResult.CCMD_WRONG_FILE_TYPE, _device.LastUpdateResult);

            Assert.False(Update(Bundle("PHONOINFO", "corrupted.hex", Record(0, 0x81, 0x40), corrupted, Record(0, 1))));
            Assert.EndsWith("CRC error detected", _device.LastUpdateResultStr);

            // The same record after a header with data 0x40 is accepted, and the module status
            // then reads 0.
            Assert.True(Update(Bundle("PHONOINFO", "phono.hex", Record(0, 0x81, 0x40), good, Record(0, 1))), _device.LastUpdateResultStr);
            Assert.Equal(0, _device.GetModuleStatus(ModuleHardwareAddress.HW_ADDRESS_PHONO));
        }

        [Fact]
        public void MemoryWritesStopAtARecordThatFails()
        {
            string good = Record(0, 0, 1, 2, 3, 4);
            string file = Path.Combine(_folder, "spi.hex");
            // The bad record sits between two good ones.
            File.WriteAllLines(file, new[] { good, good.Substring(0, good.Length - 2) + "00", good });
            Assert.False(_device.SetFrontSPImemory(file));
            Assert.False(_device.SetDIGINSPImemory(file));
        }

        [Fact]
        public void BundlesLackingWhatTheUpdateNeedsAreRefused()
        {
            string bundle = Bundle("FRONTINFO", "absent.hex");
            Program.mainController.ForcedBundleUpdateFile = bundle;
            try
            {
                // The forced bundle names a missing front file, so extraction fails and lists it.
                Assert.False(Program.mainController.ExtractFirmwareVersions(1.0f));
                App.Wait(() => _app.Items(_app.Main, "lbInfo").Contains("Missing front updatefile"), 5, "the missing file to be listed");
            }
            finally
            {
                // Returns the program to the web bundle even if an assert above fails.
                Program.mainController.ForcedBundleUpdateFile = null;
                Program.mainController.ExtractFirmwareVersions(1.0f);
            }
            Assert.False(_device.DetermineUpdateStep(bundle, true));
            Assert.Equal(UpdateResult.CCMD_FILE_NOT_EXIST, _device.LastUpdateResult);

            // Applies to this second handle only; a PHONO-only bundle then has no step to set up.
            _device.mainUpdateOnly = true;
            Assert.False(_device.DetermineUpdateStep(Bundle("PHONOINFO", "phono.hex", Record(0, 1)), true));
            Assert.Equal(UpdateResult.CCMD_MODULE_SETUP_FAILURE, _device.LastUpdateResult);
        }
    }

    public class ScannerAndIniRuleTests
    {
        [Fact]
        public void ScannerKeepsOneKeyForBothModesOfAUnit()
        {
            var scanner = new HidScanner(new List<UsbScanFilter>(), null, null);
            var createKey = typeof(HidScanner).GetMethod("CreateKey", BindingFlags.NonPublic | BindingFlags.Instance);
            // The key is vendor and product in hex plus the serial without its fifth character, so
            // "0505A123" and "0505B123" map to the same key.
            Assert.Equal("345E.07D0.0505123", createKey.Invoke(scanner, new object[] { (ushort)0x345E, (ushort)0x07D0, "0505A123" }));
            Assert.Equal("345E.07D0.0505123", createKey.Invoke(scanner, new object[] { (ushort)0x345E, (ushort)0x07D0, "0505B123" }));
        }

        [Fact]
        public void ScanThreadHasEndedWhenScanningStopsOrTheScannerCloses()
        {
            var scanner = new HidScannerLogic(new List<UsbScanFilter> { new UsbScanFilter(0x345E, 0x7D0) }, null);
            var thread = typeof(HidScannerLogic).GetField("_scannerThread", BindingFlags.NonPublic | BindingFlags.Instance);
            scanner.StartAsyncScan();
            var first = (Thread)thread.GetValue(scanner);
            // StopAsyncScan must have ended the first thread by the time it returns, since it is
            // checked after the restart.
            scanner.StopAsyncScan();
            scanner.StartAsyncScan();
            bool firstAlive = first.IsAlive;
            var second = (Thread)thread.GetValue(scanner);
            // Close ends the second thread and empties the device list.
            scanner.Close();
            Assert.False(firstAlive);
            Assert.False(second.IsAlive);
            Assert.Empty(scanner.HidDevices);
        }

        [Fact]
        public void IniReadsDefaultsAndDeletesKeysAndSections()
        {
            // A file that does not exist yet, so reads return the given defaults.
            var ini = new IniFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".upd"));
            Assert.Equal("none", ini.IniReadString("MAININFO-HW1.0", "Filename", "none"));
            Assert.Equal(7, ini.IniReadInteger("MAININFO-HW1.0", "NrOfUpdateLines", 7));

            ini.IniWriteString("MAININFO-HW1.0", "Filename", "main.hex");
            ini.IniWriteInteger("MAININFO-HW1.0", "NrOfUpdateLines", 12);
            // Section and key names match regardless of case.
            Assert.Equal("main.hex", ini.IniReadString("maininfo-hw1.0", "FILENAME"));
            Assert.Equal(12, ini.IniReadInteger("MAININFO-HW1.0", "NrOfUpdateLines"));
            ini.IniWriteString("MAININFO-HW1.0", "NrOfUpdateLines", "many");
            // A value that is not a number reads as the default.
            Assert.Equal(7, ini.IniReadInteger("MAININFO-HW1.0", "NrOfUpdateLines", 7));

            ini.DeleteKey("MAININFO-HW1.0", "Filename");
            Assert.False(ini.KeyExists("MAININFO-HW1.0", "Filename"));
            Assert.True(ini.KeyExists("MAININFO-HW1.0", "NrOfUpdateLines"));
            // Deleting the section removes the keys left in it.
            ini.DeleteSection("MAININFO-HW1.0");
            Assert.False(ini.KeyExists("MAININFO-HW1.0", "NrOfUpdateLines"));
        }
    }
}
