/*
 * Coordinates the HID device scanner with the download, unpacking and version check of a firmware
 * update bundle kept in a DIYPREAMP folder under application data. enableScanner first fetches
 * DiyPreAmp.zip through readReleaseFile and extracts it when it differs from the copy in the BAK
 * subfolder; only then does it start scanning. ExtractFirmwareVersions reads the bundle's .upd INI
 * file through IniFile, compares its version with the backed-up one, and reports to MainForm. On
 * success it copies the bundle to BAK, and on failure it can fall back to BAK. HidScanner events
 * pass through deviceAttachEvent to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;


namespace DIYPre_ConfigTool {
  public class MainController {
    private HidScanner _hidDriver;
    private List<HIDInterface.UsbScanFilter> _usbScanFilter;
    private HIDInterface.attachDetachEvent _attachDetachCallback;
    private MainForm _mainForm;
    /// <summary>
    /// Folder holding the active bundle; ExtractFirmwareVersions sets it and switches it to the BAK
    /// folder when the new bundle fails validation but backup info was read.
    /// </summary>
    private string _bundleFilePath;
    private string _updateInfoFilename;
    /// <summary>
    /// When set, a specific .upd file used instead of searching the application-data folder; its
    /// directory becomes the bundle path.
    /// </summary>
    private string _forcedBundleUpdateFile;
    private string _pcbSerialnumber;
    /// <summary>
    /// Version parts of the backed-up .upd in BAK; -1 until ExtractFirmwareVersions parses them.
    /// </summary>
    private int _lastMajorVersion = -1;
    private int _lastMinorVersion = -1;
    private int _lastBuildVersion = -1;
    /// <summary>
    /// Version parts of the current bundle's .upd; -1 until parsed.
    /// </summary>
    private int _newMajorVersion = -1;
    private int _newMinorVersion = -1;
    private int _newBuildVersion = -1;

    /// <summary>
    /// Registers two USB filter entries and hands the scanner the SynchronizationContext current at
    /// construction, with deviceAttachEvent as its handler; scanning does not start until
    /// enableScanner.
    /// </summary>
    public MainController(HIDInterface.attachDetachEvent attachDetachCallback, MainForm aMainForm, int scanIntervalMillisecs = 250) {
      _mainForm = aMainForm;
      _attachDetachCallback = attachDetachCallback;
      _usbScanFilter = new List<HIDInterface.UsbScanFilter>();

      _usbScanFilter.Add(new HIDInterface.UsbScanFilter(0x345E, 0x7D0));
      _usbScanFilter.Add(new HIDInterface.UsbScanFilter(0x4D8, 0xFF89));

      _pcbSerialnumber = null;
      _hidDriver = new HidScanner(_usbScanFilter, deviceAttachEvent, SynchronizationContext.Current, scanIntervalMillisecs);
    }

    /// <summary>
    /// Order matters: scanning is stopped first, then devices are sent a disconnect, then the
    /// scanner itself is closed.
    /// </summary>
    public void Close() {
      disableScanner();
      _hidDriver.SendDisconnectToAllDevices();
      _hidDriver.Close();
    }

    public string BundleFilePath {
      get { return _bundleFilePath; }
    }

    public string UpdateInfoFilename {
      // Set by ExtractFirmwareVersions to the .upd file it reads; the folder search yields a full
      // path.
      get { return _updateInfoFilename; }
      set {  _updateInfoFilename = value; }
    }
    public string ForcedBundleUpdateFile {
      get { return _forcedBundleUpdateFile; }
      set { _forcedBundleUpdateFile = value; }
    }
    public string PcbSerialnumber {
      get { return _pcbSerialnumber; }
      set { _pcbSerialnumber = value; }
    }

    public int LastMajorVersion {
      get { return _lastMajorVersion; }
    }
    public int LastMinorVersion {
      get { return _lastMinorVersion; }
    }
    public int LastBuildVersion {
      get { return _lastBuildVersion; }
    }
    public int NewMajorVersion {
      get { return _newMajorVersion; }
    }
    public int NewMinorVersion {
      get { return _newMinorVersion; }
    }
    public int NewBuildVersion {
      get { return _newBuildVersion; }
    }

    private remoteData readReleaseFileAsync(string aFilename) {
      // Runs the download on a pool thread and blocks the caller until it finishes; Wait wraps any
      // escaping exception in an AggregateException.
      var task = Task.Run(() => DorlerixHttpClient.GetRemoteUpdateFile(Properties.Settings.Default.UpdateBaseUrl + aFilename));
      task.Wait();
      return task.Result;
    }

    /// <summary>
    /// Downloads one file from the configured base URL and saves it under aFilePath only if the
    /// body starts like a ZIP archive. Returns false for a non-ZIP body, a failed write or a caught
    /// network or I/O error.
    /// </summary>
    public static async Task<bool> readReleaseFile(string aFilePath, string aFilename) {
      bool retVal = true;
      try {
        if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) {
          using (HttpClient client = new HttpClient()) {
            Stream responseStream = null;
            HttpResponseMessage response = await client.GetAsync(Properties.Settings.Default.UpdateBaseUrl + aFilename);
            response.EnsureSuccessStatusCode();
            responseStream = await response.Content.ReadAsStreamAsync();

            // A ZIP archive starts with the local-file-header signature 50 4B 03 04; isZip keeps
            // only the length test when fewer than four bytes are read.
            responseStream.Seek(0, SeekOrigin.Begin);
            bool isZip = responseStream.Length > 4;
            byte[] signature = new byte[4];
            if (responseStream.Read(signature, 0, signature.Length) == 4) {
              isZip = (signature[0] == 0x50 && signature[1] == 0x4B && signature[2] == 0x03 && signature[3] == 0x04);
            }

            if (isZip) {
              String fileName = Path.Combine(aFilePath, aFilename);

              FileStream fileStream = null;
              try {
                // An existing copy is deleted before File.Create; otherwise the folder is created,
                // which does nothing if it already exists.
                if (File.Exists(fileName)) {
                  File.Delete(fileName);
                } else {
                  Directory.CreateDirectory(aFilePath);
                }

                fileStream = File.Create(fileName);
                // Rewinds again because the signature check consumed four bytes; without it the
                // saved file would lack the ZIP header.
                responseStream.Seek(0, SeekOrigin.Begin);
                responseStream.CopyTo(fileStream);
                await fileStream.FlushAsync();
              } catch (Exception) {
                // A write failure only turns the result false; a partly written file stays on
                // disk.
                retVal = false;
              } finally {
                // Close the file stream...
                if (fileStream != null) {
                  fileStream.Close();
                }
              }

            } else {
              retVal = false;
            }
          }
        }
      } catch(Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is IOException) {
        // Only network, cancellation and I/O exceptions map to false; others propagate. With no
        // network reported, nothing is downloaded and the result stays true.
        retVal = false;
      }
      return retVal;
    }

    // This method loads new files (if available) in the background
    private async Task<bool> GetHttpFile(string outputPath, string outputFilename) {
      // Runs readReleaseFile on a pool thread and passes its success flag through unchanged.
      return await Task.Run(
        async () => { return await readReleaseFile(outputPath, outputFilename); }
      );
    }

    // Remove executables from pc and and also zipfile if option is true
    private bool RemoveFiles(string sourceDir, bool removeZipfileAlso = true) {
      // Deletes .hex and .upd files, plus .zip when requested, matching extensions
      // case-insensitively. The first failed delete ends the loop, leaving later files in place,
      // and returns false.
      bool retVal = true;
      DirectoryInfo diSource = new DirectoryInfo(sourceDir);
      try {
        foreach (FileInfo fi in diSource.GetFiles()) {
          switch (Path.GetExtension(fi.Name).ToLower()) {
            case ".hex":
            case ".upd":
              fi.Delete();
              break;
            case ".zip":
              if (removeZipfileAlso) {
                fi.Delete();
              }
              break;
          }
        }
      } catch {
        retVal = false;
      }
      return retVal;
    }

    private string FindFirstFilename(string folder, string filter) {
      // Returns whichever match Directory.GetFiles lists first, including the folder part, or null
      // when the folder is missing or has no match.
      string retVal = null;

      if (Directory.Exists(folder)) {
        string[] files = Directory.GetFiles(folder, filter);
        if (files.Length > 0) {
          retVal = files[0];
        }
      }
      return retVal;
    }

    private bool CopyFilesToBakFolder(string sourceDir, string destinationDir) {
      // Copies .hex, .upd and .zip files into destinationDir, overwriting same-named files; the
      // first failure returns false and leaves the backup partial.
      bool retVal = true;
      DirectoryInfo diSource = new DirectoryInfo(sourceDir);

      try {
        // If the destination directory doesn't exist, create it.       
        if (!Directory.Exists(destinationDir)) {
          Directory.CreateDirectory(destinationDir);
        }
        foreach (FileInfo fi in diSource.GetFiles()) {
          string extension = Path.GetExtension(fi.Name).ToLower();
          if (extension == ".hex" || extension == ".upd" || extension == ".zip") {
            File.Copy(Path.Combine(sourceDir, Path.GetFileName(fi.Name)), Path.Combine(destinationDir, Path.GetFileName(fi.Name)), true);
          }
        }
      } catch (Exception) {
        retVal = false;
      }
      return retVal;
    }

    private bool FilesDiffer(string file1, string file2) {
      // Reports true unless both files exist and their MD5 hashes match, so a missing backup
      // counts as different. If hashing fails, the distinct placeholders "1" and "2" make the
      // files compare as different.
      bool retVal = true;
      if (File.Exists(file1) && File.Exists(file2)) {
        using (var md5 = MD5.Create()) {
          string hash1, hash2;
          using (var stream = File.OpenRead(file1)) {
            try {
              hash1 = BitConverter.ToString(md5.ComputeHash(stream)).ToLowerInvariant();
            } catch (Exception) {
              hash1 = "1";
            }
          }
          using (var stream = File.OpenRead(file2)) {
            try {
              hash2 = BitConverter.ToString(md5.ComputeHash(stream)).ToLowerInvariant();
            } catch (Exception) {
              hash2 = "2";
            }
          }
          retVal = !String.Equals(hash1, hash2);
        }
      }
      return retVal;
    }


    public bool ExtractFirmwareVersions(float hardwareVersion) {
      // Validates the bundle for one hardware version and decides whether it is newer than the
      // backup. Returns false when the bundle version is missing or unparsable, or when a listed
      // part file is absent.
      bool retVal = true;
      string filename, bakFilespath;
      // Without a forced file the bundle lives in the application-data DIYPREAMP folder; with one,
      // the forced file's folder is used. In both cases the backup is read from the
      // application-data DIYPREAMP\BAK folder.
      if (_forcedBundleUpdateFile == null) {
        _bundleFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DIYPREAMP");
        bakFilespath = Path.Combine(_bundleFilePath, "BAK");
      } else {
        _bundleFilePath = Path.GetDirectoryName(_forcedBundleUpdateFile);
        bakFilespath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DIYPREAMP"), "BAK");
      }
      filename = FindFirstFilename(bakFilespath, "DiyPreAmp*.upd");

      bool bakinfoIsRetrieved = false;
      bool updateinfoIsRetrieved = false;
      bool newerInfoPresent = false;
      IniFile bundleInfo = null;
      // Section names carry the hardware version with one decimal in invariant culture, e.g. 2f
      // gives BUNDLEINFO-HW2.0.
      string subsection = "BUNDLEINFO-HW" + hardwareVersion.ToString("N1", CultureInfo.InvariantCulture);
      string value;

      // The backed-up version must be three dot-separated integers such as 3.1.7; any other number
      // of parts is ignored, leaving bakinfoIsRetrieved false without failing.
      if (!string.IsNullOrEmpty(filename) && File.Exists(filename)) {
        bundleInfo = new IniFile(filename);
        value = bundleInfo.IniReadString(subsection, "Version", "");
        string[] items = value.Split('.');
        if (items.Length == 3) {
          try {
            _lastMajorVersion = int.Parse(items[0]);
            _lastMinorVersion = int.Parse(items[1]);
            _lastBuildVersion = int.Parse(items[2]);
            bakinfoIsRetrieved = true;
          } catch {
            retVal = false;
          }
        }
      }

      if (string.IsNullOrEmpty(_forcedBundleUpdateFile)) {
        _updateInfoFilename = FindFirstFilename(_bundleFilePath, "DiyPreAmp*.upd");
      } else {
        _updateInfoFilename = _forcedBundleUpdateFile;
      }

      if (!string.IsNullOrEmpty(_updateInfoFilename) && File.Exists(_updateInfoFilename)) {
        // Path.Combine returns _updateInfoFilename unchanged when it is already a full path, as
        // the folder search yields.
        bundleInfo = new IniFile(Path.Combine(_bundleFilePath, _updateInfoFilename));
        value = bundleInfo.IniReadString(subsection, "Version", "");
        string timeStamp = bundleInfo.IniReadString(subsection, "Timestamp", "20000101-120000");
        string[] items = value.Split('.');
        if (items.Length == 3) {
          try {
            _newMajorVersion = int.Parse(items[0]);
            _newMinorVersion = int.Parse(items[1]);
            _newBuildVersion = int.Parse(items[2]);
            updateinfoIsRetrieved = !string.IsNullOrEmpty(items[0]) && !string.IsNullOrEmpty(items[1]) && !string.IsNullOrEmpty(items[2]);
          } catch {
            updateinfoIsRetrieved = false;
            retVal = false;
          }
        } else {
          updateinfoIsRetrieved = false;
        }
      } else {
        updateinfoIsRetrieved = false;
      }
      if (updateinfoIsRetrieved) {
        // Newer means there is no backup version, or major, then minor, then build is greater:
        // backup 3.1.7 against bundle 3.2.0 is newer by minor, while 3.1.7 against 3.1.7 is not.
        newerInfoPresent = (!bakinfoIsRetrieved || (_newMajorVersion > _lastMajorVersion) || ((_newMajorVersion == _lastMajorVersion) && (_newMinorVersion > _lastMinorVersion)) || ((_newMajorVersion == _lastMajorVersion) && (_newMinorVersion == _lastMinorVersion) && (_newBuildVersion > _lastBuildVersion)));
        string subsectionKey = "MAININFO-HW" + hardwareVersion.ToString("N1", CultureInfo.InvariantCulture);
        // Each part section is checked only if it has a Filename key. The listed file must exist
        // in the bundle folder, otherwise the user is told and the result turns false, but later
        // sections are still checked.
        if (bundleInfo.KeyExists(subsectionKey, "Filename")) {
          filename = bundleInfo.IniReadString(subsectionKey, "Filename", "");
          if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename))) {
            _mainForm.InformUpdateInfo("Missing main updatefile", false);
            retVal = false;
          }
        }
        subsectionKey = "FRONTINFO-HW" + hardwareVersion.ToString("N1", CultureInfo.InvariantCulture);
        if (bundleInfo.KeyExists(subsectionKey, "Filename")) {
          filename = bundleInfo.IniReadString(subsectionKey, "Filename", "");
          if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename))) {
            _mainForm.InformUpdateInfo("Missing front updatefile", false);
            retVal = false;
          }
        }
        subsectionKey = "DIGININFO-HW" + hardwareVersion.ToString("N1", CultureInfo.InvariantCulture);
        if (bundleInfo.KeyExists(subsectionKey, "Filename")) {
          filename = bundleInfo.IniReadString(subsectionKey, "Filename", "");
          if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename))) {
            _mainForm.InformUpdateInfo("Missing digin updatefile", false);
            retVal = false;
          }
        }
        subsectionKey = "PHONOINFO-HW" + hardwareVersion.ToString("N1", CultureInfo.InvariantCulture);
        if (bundleInfo.KeyExists(subsectionKey, "Filename")) {
          filename = bundleInfo.IniReadString(subsectionKey, "Filename", "");
          if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename))) {
            _mainForm.InformUpdateInfo("Missing phono updatefile", false);
            retVal = false;
          }
        }
        subsectionKey = "EQINFO-HW" + hardwareVersion.ToString("N1", CultureInfo.InvariantCulture);
        if (bundleInfo.KeyExists(subsectionKey, "Filename")) {
          filename = bundleInfo.IniReadString(subsectionKey, "Filename", "");
          if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename))) {
            _mainForm.InformUpdateInfo("Missing eq updatefile", false);
            retVal = false;
          }
        }

      } else {
        _mainForm.InformUpdateInfo("Unable to download valid update bundle!!", false);
        retVal = false;
      }
      // Only a valid bundle is announced and copied to BAK. The new-version notice passes true
      // only while MainForm.NewVersionInformed is still false, then sets it.
      if (retVal) {
        if (newerInfoPresent) {
          _mainForm.InformUpdateInfo(string.Format("New update bundle available: v{0}.{1}.{2}", _newMajorVersion, _newMinorVersion, _newBuildVersion), !_mainForm.NewVersionInformed);
          _mainForm.NewVersionInformed = true;
        }
        if (updateinfoIsRetrieved) {
          _mainForm.InformUpdateInfo("Bundle information updated", false);
        }
        CopyFilesToBakFolder(_bundleFilePath, bakFilespath);
      } else {
        if (bakinfoIsRetrieved) {
          // Later readers of BundleFilePath then use the BAK folder.
          _bundleFilePath = bakFilespath;
        }
      }
      return retVal;
    }


    // Functions related to the connected and new files and binaries
    private async Task<bool> RetrieveUpdateFiles() {
      // Downloads DiyPreAmp.zip into the application-data DIYPREAMP folder and extracts it only
      // when it differs from the backed-up zip, so an unchanged bundle is not unpacked again. A
      // failed download leaves the folder untouched and still returns true.
      bool retVal = true;
      string bundleFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DIYPREAMP");
      string updateZipFilename = Path.Combine(bundleFilePath, "DiyPreAmp.zip");
      string previousUpdateZipFilename = Path.Combine(Path.Combine(bundleFilePath, "BAK"), "DiyPreAmp.zip");

      if (await GetHttpFile(bundleFilePath, Path.GetFileName(updateZipFilename))) {
        if (FilesDiffer(updateZipFilename, previousUpdateZipFilename)) {
          // remove any leftover hex files or upd file
          RemoveFiles(bundleFilePath, false);

          try {
            // ExtractToDirectory throws when a target file already exists, which is why old .hex
            // and .upd files are removed first while the fresh zip is kept.
            ZipFile.ExtractToDirectory(updateZipFilename, bundleFilePath);
          } catch (Exception e) {
            _mainForm.InformUpdateInfo("Error retrieving updatebundle\r" + e.Message, false);
            retVal = false;
            // After a failed extraction, all bundle files, the zip included, are deleted, so no
            // half-extracted set is left behind.
            RemoveFiles(bundleFilePath, true);
          }
        }
      }
      return retVal;
    }

    private void deviceAttachEvent(HIDInterface.HidDeviceLogic device, HIDInterface.AttachDetachEnum attachDetached) {
      // Without a callback, events are dropped, including the attach preparation. On attach, the
      // device gets the current context and MainForm for its edit form, but only when a
      // SynchronizationContext is current on the calling thread.
      if (_attachDetachCallback != null) {
        // prepare the device com context
        if ((attachDetached == HIDInterface.AttachDetachEnum.AD_ATTACHED) && (SynchronizationContext.Current != null)) {
          (device as HIDInterface.HidDevice).PrepareEditForm(SynchronizationContext.Current, _mainForm);
        }
        _attachDetachCallback(device, attachDetached);
      }
    }

    public async void enableScanner() {
      // The bundle download and extraction finish on a pool thread before scanning starts, so
      // devices are detected only after the update files are in place. As async void, this cannot
      // be awaited by callers.
      await Task.Run(async () => {
        await RetrieveUpdateFiles();
      }
      );
      _hidDriver.StartAsyncScan();
    }

    public void disableScanner() {
      _hidDriver.StopAsyncScan();
    }

    public HidScanner HIDDriver {
      get { return _hidDriver; }
    }
    public List<HIDInterface.HidDeviceLogic> connectedDevices {
      get { return _hidDriver.HidDevices; }

    }
  }
}
