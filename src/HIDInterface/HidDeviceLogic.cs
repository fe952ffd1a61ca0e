/*
 * Drives one USB HID device through hidapi. A background thread reads fixed-size packets and
 * routes each one. If a read-after-write request is pending, the packet becomes its reply;
 * otherwise it goes to the registered receive callback. The public methods build 65-byte command
 * packets and exchange them through ReadAfterWriteUsbCommand to query the boards (status, bus
 * master, Bluetooth, metrics, serial number, calibration, update log) and to update firmware. An
 * update runs DetermineUpdateStep to pick the next module and its Intel HEX file from a bundle INI
 * file. BundleUpdate then starts the bootloader, sends every record in program mode and again in
 * verify mode through SendFile, SendUpdateHexLine and SendUpdateBinaryLine, and signs the
 * application. Current module, progress counters, result code and text, and log path persist in
 * instance fields between calls, so moving CurrentUpdateModule forward and calling again selects
 * the next module.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace HIDInterface
{
    /// <summary>
    /// One instance per opened device handle: the constructor starts its reader thread and Close
    /// stops it. Every request method blocks the calling thread while it waits for replies and
    /// sleeps between retries. Some, such as StartBootloader, can take many seconds, so calling
    /// them on a UI thread stalls that thread.
    /// </summary>
    public class HidDeviceLogic
    {
        /// <summary>
        /// Despite the name, every use shown treats this as a reply timeout in milliseconds (500).
        /// It serves update records, PrepareUpdate, ShowFrontInfo and WriteCalibration.
        /// </summary>
        public const int UPDATE_RECORD_ROOM_SIZE = 500;

        /// <summary>
        /// Values 0x00 to 0x05 are the standard Intel HEX record types. 0x80 and 0x81 are extra
        /// types that the SPI memory methods build with CreateHexLine: an info record carrying the
        /// line count and a tag, and a program-mode record naming the target memory.
        /// </summary>
        private enum IntelHexRecordType
        {
            INTEL_HEX_INFO_TYPE                 = 0x80,
            INTEL_HEX_PGMMODE_TYPE              = 0x81,
            //---------------------------------------------
            INTEL_HEX_DATA_RECORD               = 0x00,
            INTEL_HEX_ENDOFFILE_RECORD          = 0x01,
            INTEL_HEX_EXTENDED_SEGMENTADDRESS_RECORD    = 0x02,
            INTEL_HEX_START_SEGMENTADDRESS_RECORD       = 0x03,
            INTEL_HEX_EXTENDED_LINEARADDRESS_RECORD     = 0x04,
            INTEL_HEX_START_LINEARADDRESS_RECORD        = 0x05
        }

        /// <summary>
        /// The high nibble equals the board's ModuleHardwareAddress (FRONT is 0x20, and its
        /// memories are 0x21 and 0x22). The low nibble picks the target: 0 for the controller, 1
        /// for I2C memory, 2 for SPI memory. SendFile compares these same values as two hex digits
        /// after ":01000081".
        /// </summary>
        private enum IntelHexPGMType
        {
            PGM_NONE                            = 0x00,
            PGM_MAIN_PIC                        = 0x10,
            PGM_FRONT_PIC                       = 0x20,
            PGM_FRONT_I2C_MEMORY                = 0x21,
            PGM_FRONT_SPI_MEMORY                = 0x22,
            PGM_DIGIN_PIC                       = 0x30,
            PGM_DIGIN_I2C_MEMORY                = 0x31,
            PGM_DIGIN_SPI_MEMORY                = 0x32,
            PGM_PHONO_PIC                       = 0x40,
            PGM_EQ_PIC                          = 0x50
        }

        /// <summary>
        /// CreateDeviceOverviewItem derives this from a status byte: bit 7 clear gives RM_UNKNOWN;
        /// otherwise bit 0 set gives RM_BOOTLOADER and bit 0 clear gives RM_APPLICATION.
        /// </summary>
        public enum RunMode
        {
            RM_UNKNOWN          = 0x00,
            RM_APPLICATION      = 0x01,
            RM_BOOTLOADER       = 0x02
        }

        /// <summary>
        /// BC_Firm_Update (0x40) is byte 1 of a packet for MAIN. For the other boards it is byte 3,
        /// after the config-data routing command and a length byte.
        /// </summary>
        public enum ModuleBootloaderCommands
        {
            BC_USBCOM_USB_QUERY = 0x01,    //!< Request the USB device to send a command.

            BC_Firm_Update = 0x40,         //!<Request firmware update
        }

        /// <summary>
        /// Implicit values run 0 to 5 in declared order; one of these follows BC_Firm_Update in
        /// every update packet.
        /// </summary>
        public enum UpdateSubCommand
        {
            USC_InitUpdate = 0x00, USC_StartPgm, USC_StartVerify, USC_HourGlassOnOff, USC_ShowUpdateItem, USC_SignApplication
        }

        /// <summary>
        /// The ASCII ACK and NAK control codes. Sub-board replies carry one of these in byte 1,
        /// with an error code in byte 2 after a NAK.
        /// </summary>
        public enum MessageAckNak
        {
            MSG_ACK = 0x06, MSG_NAK = 0x15
        }

        /// <summary>
        /// ShowFrontInfo masks this to two bits and packs it into bits 2 and 3 of its flag byte.
        /// </summary>
        public enum LabelAlignment
        {
            AL_LEFT=0, AL_RIGHT, AL_CENTER
        }

        /// <summary>
        /// A value type: GetDeviceOverview fills in the versions on a local copy before adding it.
        /// To change an item already in ModulesInstalled, read the element, modify it and assign it
        /// back.
        /// </summary>
        public struct DeviceOverviewItem
        {
            public ModuleHardwareAddress hardwareAddress;
            public RunMode activeFirmware;
            public float hardwareVersion;
            public float softwareVersion;
            public bool BTpresent;

            public DeviceOverviewItem(ModuleHardwareAddress hardwareAddress, RunMode activeFirmware, float hardwareVersion, float softwareVersion, bool BTpresent)
            {
                this.hardwareAddress = hardwareAddress;
                this.activeFirmware = activeFirmware;
                this.hardwareVersion = hardwareVersion;
                this.softwareVersion = softwareVersion;
                this.BTpresent = BTpresent;
            }
        }

        /// <summary>
        /// A reference type, so an UpdateLogRecord's versionBCD can be edited in place. New
        /// instances hold version 0.0.0 and CCMD_OK.
        /// </summary>
        public class UpdateVersion
        {
            public UpdateResult updateResult;
            public byte build;
            public byte minor;
            public byte major;

            public UpdateVersion()
            {
                this.build = 0;
                this.minor = 0;
                this.major = 0;
                this.updateResult = UpdateResult.CCMD_OK;
            }
        }

        /// <summary>
        /// Mirrors one update-log record read from or written to the device: three version bytes, a
        /// signed result byte and a 32-bit seconds count. The seconds count from the epoch fixed in
        /// ConvertFromRenritroTimestamp.
        /// </summary>
        public class UpdateLogRecord
        {
            public UpdateVersion versionBCD;
            public UInt32 secondsSince2020;

            public UpdateLogRecord()
            {
                this.versionBCD = new UpdateVersion();
                this.secondsSince2020 = 0;
            }

            public DateTime GetDateTime()
            {
                // The result has DateTimeKind.Utc because the epoch is built as UTC.
                return ConvertFromRenritroTimestamp(this.secondsSince2020);
            }

            public void SetRecordTime(DateTime newTime)
            {
                // SecondsSince drops fractions, so a time 90.7 s after the epoch stores 90.
                this.secondsSince2020 = SecondsSince(newTime);
            }
        }

        /// <summary>
        /// Three 32-bit counters copied out of a device reply. They stay zero until ImportFromFront
        /// succeeds.
        /// </summary>
        public class SystemMetrics
        {
            private UInt32 _acConnectedTimer;
            private UInt32 _preAMPRunningTimer;
            private UInt32 _preAMPStartCounter;

            public SystemMetrics()
            {
                Init();
            }
            /// <summary>
            /// Decodes three consecutive little-endian UInt32 values starting at startIx, 12 bytes
            /// in all. Returns false, with all counters reset, when the array is too short.
            /// </summary>
            public bool ImportFromFront(byte[] frontData, int startIx)
            {
                bool metricsImported = true;
                try
                {
                    // Byte n is weighted by 256^n. For example, bytes 10 27 00 00 give 0x10 + 256
                    // * 0x27 = 10000.
                    this._acConnectedTimer = frontData[startIx] + 256u * frontData[startIx + 1] + 65536U * frontData[startIx + 2] + 16777216U * frontData[startIx + 3];
                    this._preAMPRunningTimer = frontData[startIx + 4] + 256u * frontData[startIx + 5] + 65536U * frontData[startIx + 6] + 16777216U * frontData[startIx + 7];
                    this._preAMPStartCounter = frontData[startIx + 8] + 256u * frontData[startIx + 9] + 65536U * frontData[startIx + 10] + 16777216U * frontData[startIx + 11];
                }
                catch
                {
                    // An index error can strike after some fields were already assigned, so all
                    // three are reset to keep mixed old and new values out.
                    Init();
                    metricsImported = false;
                }
                return metricsImported;
            }
            public void Init()
            {
                _acConnectedTimer = 0;
                _preAMPRunningTimer = 0;
                _preAMPStartCounter = 0;
            }

            public UInt32 ACConnectedTimer { get { return _acConnectedTimer; } }
            public UInt32 PREAMPRunningTimer { get { return _preAMPRunningTimer; } }
            public UInt32 PREAMPStartCounter { get { return _preAMPStartCounter; } }
        }

        //all modules(boards)
        public enum ModuleHardwareAddress   // NEVER change these values for older DIYPREAMPs won't update
        {
            /// <summary>
            /// The values rise in update order MAIN &lt; FRONT &lt; DIGIN &lt; PHONO &lt; EQ;
            /// DetermineUpdateStep compares them with &lt;=, and Next walks them in that order.
            /// Each value's high nibble matches the IntelHexPGMType codes of the same board, and
            /// RetrieveBoardStatus and similar calls send the value itself as a byte.
            /// </summary>
            HW_ADDRESS_INVALID  = 0x00,
            HW_ADDRESS_MAIN     = 0x10,
            HW_ADDRESS_FRONT    = 0x20,
            HW_ADDRESS_DIGIN    = 0x30,
            HW_ADDRESS_PHONO    = 0x40,
            HW_ADDRESS_EQ       = 0x50,
            HW_ADDRESS_HTS      = 0x90
        }

        /// <summary>
        /// Every value fits in a signed byte, because device replies carry the code in one byte
        /// that the code casts through sbyte. SendFile goes on only for values &gt;= 0, that is
        /// CCMD_OK or end of file.
        /// </summary>
        public enum UpdateResult
        {
            CCMD_HEX_REC_END_OF_FILE_FOUND  =  1, CCMD_OK = 0, CCMD_HEX_REC_UNKNOW_TYPE = -1,
            CCMD_HEX_REC_PGM_ERROR          = -5,
            CCMD_HEX_REC_DECODE_ERROR       = -9, CCMD_HEX_REC_CRC_ERROR  = -10,
            CCMD_COMMAND_ERROR              =-20, CCMD_NO_APPLICATION = -21, CCMD_SIGN_APPLICATION_ERROR = -22,
            CCMD_MESSAGE_ERROR              =-50, CCMD_SWADDRESS_ERROR = -51, CCMD_CONFIGTOOLCMD_ERROR = -52, CCMD_MODULE_SETUP_FAILURE = -53,
            CCMD_HEX_REC_DEVID_ERROR        =-98, CCMD_HEX_REC_VERIFY_ERROR  = -99, CCMD_USER_CANCELLED = -100,
            CCMD_NOTHING_TO_DO              =-101, CCMD_FILE_NOT_EXIST = -102, CCMD_WRONG_FILE_TYPE = -103
        }

        /// <summary>
        /// Returning true asks SendFile to cancel. moduleProgress runs 0 to 50 during the program
        /// pass and 50 to 100 during the verify pass.
        /// </summary>
        public delegate bool updateProgress(int minValue, int maxValue, int progressValue, ModuleHardwareAddress currentModule, double moduleProgress);
        public delegate void responseReceivedEvent(HidDeviceLogic device, byte[] dataReceived);
        public delegate void clearScannerDeviceParamsCallBack(Object sender);
        public delegate void updateButtonOnEditForm();

        /// <summary>
        /// Each of these events is subscribed through a method that removes the delegate before
        /// adding it, so the same delegate never ends up attached twice.
        /// </summary>
        private event clearScannerDeviceParamsCallBack _clrScannerParam;
        private event updateButtonOnEditForm _callBackUpdateButtonOnEditForm;
        private event responseReceivedEvent _callbackResponseReceivedLogic;

        /// <summary>
        /// How long the reader thread waits on _dataPacketTransmit in each loop pass, and how long
        /// it sleeps per pass while no device is connected.
        /// </summary>
        private const int READ_TIMEOUT_MSECS = 50;

        private Thread _readThread;
        private IntPtr _deviceHandle;
        private byte[] _outbuf;
        private bool _asyncReadOn;
        /// <summary>
        /// Bytes per hid_write. The reader expects one byte less per incoming packet, and the
        /// read-after-write buffer is sized from it.
        /// </summary>
        private readonly uint _usbPacketLen;
        private bool _deviceConnected;
        /// <summary>
        /// Set by ReadAfterWriteUsbCommand for the duration of a request; the reader thread checks
        /// it to decide whether a packet is a reply or goes to the callback.
        /// </summary>
        private bool _busyReadAfterWrite;
        private bool _readAfterWriteDataAvailable;
        /// <summary>
        /// Replaced by a fresh clone for each stored reply; ReadAfterWriteUsbCommand hands this
        /// reference back to its caller.
        /// </summary>
        private byte[] _readAfterWriteDataBuf;
        private string _manufacturerStr;
        private string _productStr;
        private string _serialNumberStr;
        private readonly string _usbPath;
        private bool _markForDisconnected;

        private string _lookupPathStr;
        private string _bundleFilePath;
        private string _bundleUpdateFilename;

        private bool _firstAttach = true;
        private bool _isWebUpdate;
        private bool _mainUpdateOnly;

        private string _moduleUpdateFilename;

        private readonly ushort _vendorId;
        private readonly ushort _productId;

        private int _ProgressMin;
        private int _progressValue;
        private int _ProgressMax;

        /// <summary>
        /// Line counts for the DIGIN board, computed by DetermineUpdateStep from the bundle INI
        /// when DIGIN is the selected module.
        /// </summary>
        private int _DIGIN_UC_HEX_LINES;
        private int _DIGIN_SPI_HEX_LINES;
        private int _DIGIN_SPI_STARTLINE;
        private int _DIGIN_TOTAL_HEX_LINES;

        /// <summary>
        /// The module being updated. DetermineUpdateStep overwrites it with _ProgressModule, the
        /// module it selected, which is HW_ADDRESS_INVALID when nothing is left to update.
        /// </summary>
        private ModuleHardwareAddress _currentUpdateModule;
        private ModuleHardwareAddress _ProgressModule;

        private string _scannerLookupKey;
        private string _logFilename;
        private string _idSerialNumber;
        /// <summary>
        /// Both start at -1. The hardware version is also rewritten from each RetrieveBoardStatus
        /// reply, and createSectionName formats it into INI section names.
        /// </summary>
        private float _hardwareVersion;
        private float _firmwareVersion;

        /// <summary>
        /// The bundle version now installed, from SetUpdateInfo or from bytes 58 to 60 of a
        /// board-status reply. CheckUpdateNecessary compares it against the _new* fields.
        /// </summary>
        private byte _bundleBuild;
        private byte _bundleMinor;
        private byte _bundleMajor;
        /// <summary>
        /// Start at -1, so CheckUpdateNecessary returns false until SetUpdateInfo or
        /// ChangeUpdateInfo copies a target version in.
        /// </summary>
        private int _newMajorVersion=-1;
        private int _newMinorVersion=-1;
        private int _newBuildVersion=-1;

        private bool _btModuleInstalled;
        private bool _updateStarted;
        private bool _usbWriteBusy;

        /// <summary>
        /// Taken by SendUsbCommand and by the reader thread when it closes a lost handle, so a
        /// write never runs while the handle is being closed and cleared.
        /// </summary>
        private object sendUsbLock = new object();
        private List<DeviceOverviewItem> _deviceModulesList;

        protected string _updateResultStr;
        protected UpdateResult _updateResult;
        /// <summary>
        /// Hex digit table; the SPI memory methods use it to turn a PGM type's high nibble into one
        /// ASCII character of the info record tag.
        /// </summary>
        private char[] bin2hex = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Stores the identity and packet size, then reads the device strings and starts the reader
        /// thread at once. Received packets can therefore reach the callback as soon as
        /// SetReceiveEventProperty registers one.
        /// </summary>
        public HidDeviceLogic(IntPtr deviceHandle, ushort aVendorId, ushort aProductId, string path, uint usbPacketLen)
        {
            this._usbPacketLen = usbPacketLen;
            this._asyncReadOn = false;
            this._readAfterWriteDataBuf = new byte[usbPacketLen];
            this._usbPath = path;
            this._callbackResponseReceivedLogic = null;
            this._markForDisconnected = false;
            this._bundleUpdateFilename = null;
            this._vendorId = aVendorId;
            this._productId = aProductId;
            this._updateStarted = false;
            this._scannerLookupKey = "";
            this._hardwareVersion = -1;
            this._firmwareVersion = -1;

            // The handle must be stored before the thread starts: the thread's name includes it,
            // and the first loop pass tests it.
            this.SetDeviceHandle(deviceHandle);
            this.StartAsyncRead();
        }

        public virtual void Close()
        {
            this.StopAsyncRead();
        }

        /// <summary>
        /// Removing before adding means repeated registration of the same delegate leaves exactly
        /// one subscription; distinct delegates accumulate.
        /// </summary>
        public virtual void SetReceiveEventProperty(responseReceivedEvent receiverCallback)
        {
            this._callbackResponseReceivedLogic -= receiverCallback;
            this._callbackResponseReceivedLogic += receiverCallback;
        }

        public virtual void SetClearScannerParamsCallback(clearScannerDeviceParamsCallBack clrScannerParam)
        {
                this._clrScannerParam -= clrScannerParam;
                this._clrScannerParam += clrScannerParam;
        }

        public void AddCallBackUpdateButtonOnEditForm(updateButtonOnEditForm ubef)
        {
            this._callBackUpdateButtonOnEditForm -= ubef;
            this._callBackUpdateButtonOnEditForm += ubef;
        }

        /// <summary>
        /// Null until GetDeviceOverview creates it or a caller assigns one; ModuleListCount and
        /// ModuleInPreAmp handle the null case.
        /// </summary>
        public List<DeviceOverviewItem> ModulesInstalled
        {
            get { return _deviceModulesList; }
            set { _deviceModulesList = value; }
        }
        public bool UpdateStarted
        {
            get { return _updateStarted; }
            set { _updateStarted = value; }
        }
        public byte BundleBuild { get {return _bundleBuild; }}
        public byte BundleMinor { get { return _bundleMinor; } }
        public byte BundleMajor { get { return _bundleMajor; } }

        public bool BTModuleInstalled { get { return _btModuleInstalled; } }

        public bool MarkedForDisconnected { get { return _markForDisconnected; } set {_markForDisconnected = value; } }

        public string ManufacturerString { get {return _manufacturerStr;   } }

        public string ProductString { get {return _productStr;  } }

        public string SerialnumberString { get { return _serialNumberStr; } }

        public ushort VendorId { get{ return _vendorId; } }
        public ushort ProductId { get{ return _productId;} }
        public string IDSerialNumber { get { return _idSerialNumber; } }
        public float HardwareVersion { get { return _hardwareVersion; } }
        public float FirmwareVersion { get { return _firmwareVersion; } }
        /// <summary>
        /// True when the USB serial string has 'B' as its fifth character, for example "1234B...".
        /// A null or shorter string gives false.
        /// </summary>
        public bool IsBootloader { get { return (_serialNumberStr!=null && _serialNumberStr.Length >= 5 && _serialNumberStr.Substring(4, 1) == "B") ; } }

        public int ModuleListCount
        {
            get
            {
                if (_deviceModulesList == null)
                    return 0;
                return _deviceModulesList.Count;
            }
        }

        public string ScannerLookupKey
        {
            get { return _scannerLookupKey; }
            set { _scannerLookupKey = value;}
        }

        public UpdateResult LastUpdateResult
        {
            get { return _updateResult; }
            set { _updateResult = value; }
        }

        public string LastUpdateResultStr
        {
            get { return _updateResultStr; }
            set { _updateResultStr = value; }
        }

        public ModuleHardwareAddress CurrentUpdateModule
        {
            get { return _currentUpdateModule; }
            set { _currentUpdateModule = value; }
        }

        public string LogFilename {
            get { return _logFilename; }
            set { _logFilename = value; }
        }

        public string ModuleUpdateFilename {
            get { return this._moduleUpdateFilename; }
            set { this._moduleUpdateFilename = value; }
        }   

        public int ProgressMin {
            get { return this._ProgressMin; }
            set { this._ProgressMin = value; }
        }
        public int ProgressMax {
            get { return this._ProgressMax; }
            set { this._ProgressMax = value; }
        }
        public int Progress {
            get { return this._progressValue; }
            set { this._progressValue = value; }
        }

        /// <summary>
        /// A module counts as present when it appears in the overview list with application or
        /// bootloader firmware; RM_UNKNOWN entries and a null list give false.
        /// </summary>
        public bool ModuleInPreAmp(ModuleHardwareAddress module)
        {
            if(_deviceModulesList!=null)
            {
                foreach (DeviceOverviewItem doi in _deviceModulesList)
                {
                    if (doi.hardwareAddress == module && doi.activeFirmware != RunMode.RM_UNKNOWN)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Notifies the clear-parameters listener first, then forgets the bundle and module file
        /// names. Setting the current module to HW_ADDRESS_INVALID means the next
        /// DetermineUpdateStep with initUpdate must restart from MAIN.
        /// </summary>
        public void RemoveCacheData()
        {
            if(this._clrScannerParam!=null)
                this._clrScannerParam(this);

            this._bundleUpdateFilename = "";
            this._moduleUpdateFilename = "";
            this._currentUpdateModule = ModuleHardwareAddress.HW_ADDRESS_INVALID;
        }
        public void ShowUpdateButtonOnEditForm()
        {
            if (_callBackUpdateButtonOnEditForm != null)
                _callBackUpdateButtonOnEditForm();
        }

        /// <summary>
        /// Path, bundle file name and target version come from the application's main controller
        /// object; the installed versions and Bluetooth flag come from the arguments.
        /// StartUpdateLog needs the path and file name set here.
        /// </summary>
        public void SetUpdateInfo(float aHardwareVersion, float aFirmwareVersion, byte bundleBuild, byte bundleMinor, byte bundleMajor, bool btModuleInstalled)
        {
            this._bundleFilePath = DIYPre_ConfigTool.Program.mainController.BundleFilePath;
            this._bundleUpdateFilename = DIYPre_ConfigTool.Program.mainController.UpdateInfoFilename;

            this._newMajorVersion = DIYPre_ConfigTool.Program.mainController.NewMajorVersion;
            this._newMinorVersion = DIYPre_ConfigTool.Program.mainController.NewMinorVersion;
            this._newBuildVersion = DIYPre_ConfigTool.Program.mainController.NewBuildVersion;

            this._firmwareVersion = aFirmwareVersion;
            this._hardwareVersion = aHardwareVersion;

            this._bundleBuild = bundleBuild;
            this._bundleMinor = bundleMinor;
            this._bundleMajor = bundleMajor;

            this._btModuleInstalled = btModuleInstalled;
        }

        /// <summary>
        /// Refreshes only the target version and bundle location from the main controller, leaving
        /// installed versions and the Bluetooth flag as they were.
        /// </summary>
        public void ChangeUpdateInfo()
        {
            this._newMajorVersion = DIYPre_ConfigTool.Program.mainController.NewMajorVersion;
            this._newMinorVersion = DIYPre_ConfigTool.Program.mainController.NewMinorVersion;
            this._newBuildVersion = DIYPre_ConfigTool.Program.mainController.NewBuildVersion;
            this._bundleFilePath = DIYPre_ConfigTool.Program.mainController.BundleFilePath;
            this._bundleUpdateFilename = DIYPre_ConfigTool.Program.mainController.UpdateInfoFilename;
        }

        public bool IsWebUpdate { get { return this._isWebUpdate; } set { this._isWebUpdate = value; } }
        public string BundleFilePath { get { return this._bundleFilePath; } set { this._bundleFilePath = value; } }
        public bool mainUpdateOnly { get { return _mainUpdateOnly; } set { _mainUpdateOnly = value; } }
        public bool FirstAttach { get { return this._firstAttach; } set { this._firstAttach = value; } }

        public string BundleUpdateFilename { get { return this._bundleUpdateFilename; } set { this._bundleUpdateFilename = value; } }
        public int NewMajorVersion { get {return this._newMajorVersion; } }
        public int NewMinorVersion { get { return this._newMinorVersion; } }
        public int NewBuildVersion { get { return this._newBuildVersion; } }
        

        public string LookupPathStr
        {
            // Never returns null: an unset path reads as an empty string.
            get { if(_lookupPathStr != null) 
                    return _lookupPathStr;
                return ""; }
            set { _lookupPathStr = value; }

        }
        public string Path { get { return _usbPath; } }

        /// <summary>
        /// Compares major, then minor, then build. For example, target 2.1.0 against installed
        /// 2.0.9 is true at the minor step; an equal version returns false.
        /// </summary>
        public bool CheckUpdateNecessary()
        {
            if (_newMajorVersion > _bundleMajor)
                return true;
            if (_newMajorVersion == _bundleMajor && _newMinorVersion > _bundleMinor)
                return true;
            if (_newMajorVersion == _bundleMajor && _newMinorVersion == _bundleMinor && _newBuildVersion > _bundleBuild)
                return true;
            return false;
        }

        /// <summary>
        /// Returns the path with a separator at the end, reusing the style already in it. On
        /// Windows, "dir\sub" gives "dir\sub\" and "dir/sub" gives "dir/sub/"; a path ending in
        /// either separator comes back unchanged.
        /// </summary>
        public static string IncludeTrailingPathDelimiter(string path)
        {
            string strc = System.IO.Path.DirectorySeparatorChar.ToString();

            string strcAlt = System.IO.Path.AltDirectorySeparatorChar.ToString();

            // Trailing whitespace is removed first, so "dir\ " is tested as "dir\".
            path = path.TrimEnd();
            {   
                if (path.EndsWith(strc) || path.EndsWith(strcAlt))
                    return path;
                else if (path.Contains(strcAlt))
                    return path + strcAlt;
            
                return path + strc;
            }
        }

        /// <summary>
        /// Only the five board addresses have names; HW_ADDRESS_HTS and HW_ADDRESS_INVALID give an
        /// empty string, which also shows up in error messages built from it.
        /// </summary>
        public string ModuleAddressToStr(ModuleHardwareAddress hwAddress){
            switch(hwAddress){
                case ModuleHardwareAddress.HW_ADDRESS_MAIN : 
                    return "MAIN";
                case ModuleHardwareAddress.HW_ADDRESS_FRONT : 
                    return "FRONT";
                case ModuleHardwareAddress.HW_ADDRESS_DIGIN : 
                    return "DIGIN";
                case ModuleHardwareAddress.HW_ADDRESS_PHONO : 
                    return "PHONO";
                case ModuleHardwareAddress.HW_ADDRESS_EQ : 
                    return "EQ";
                default : 
                    return "";
            }
        }

        // conversion functions for time
        public static DateTime ConvertFromRenritroTimestamp(uint nrOfSeconds)
        { 
            // The result is the fixed UTC epoch plus nrOfSeconds, so 86400 gives exactly one day
            // after it. SecondsSince uses the same epoch for the reverse direction.
            var date = new DateTime(2022, 1, 1, 00, 00, 00, 0, DateTimeKind.Utc);

            return date.AddSeconds(nrOfSeconds);
        }
        /// <summary>
        /// Subtracts the epoch from the date and rounds down to whole seconds before casting to
        /// uint.
        /// </summary>
        public static uint SecondsSince(DateTime date)
        {
            var renriTroDate = new DateTime(2022, 1, 1, 00, 00, 00, 0, DateTimeKind.Utc);

            return (uint)Math.Floor((date - renriTroDate).TotalSeconds);
        }

        /// <summary>
        /// A zero handle marks the device disconnected, so the reader thread idles and sends fail.
        /// A non-zero handle also refreshes the manufacturer, product and serial strings.
        /// </summary>
        public void SetDeviceHandle(IntPtr deviceHandle)
        {
            if (this._deviceHandle != deviceHandle)
            {
                this._deviceHandle = deviceHandle;
            }
            _deviceConnected = deviceHandle != IntPtr.Zero;

            if (_deviceConnected)
            {
                StringBuilder stringBuffer = new StringBuilder(255);

                // hidapi returns 0 on success. On failure the previous string is kept, and the
                // same 255-character buffer is reused for all three reads.
                int result = HidApi.hid_get_manufacturer_string(this._deviceHandle, stringBuffer, 255);
                if (result == 0)
                    _manufacturerStr = stringBuffer.ToString();

                result = HidApi.hid_get_product_string(this._deviceHandle, stringBuffer, 255);
                if (result == 0)
                    _productStr = stringBuffer.ToString();

                result = HidApi.hid_get_serial_number_string(this._deviceHandle, stringBuffer, 255);
                if (result == 0)
                    _serialNumberStr = stringBuffer.ToString();

                stringBuffer.Clear();
            }
        }

        /// <summary>
        /// The flag guard keeps a second call from starting a second reader. Threads created this
        /// way are foreground threads, so the process keeps running until Close lets this loop end.
        /// </summary>
        private void StartAsyncRead()
        {
            if (_asyncReadOn)
                return;
            _asyncReadOn = true;
            this._readThread = new Thread(ReadAsyncUsbCommand);
            _readThread.Name = "RenritroAsyncReadThread" + _deviceHandle.ToString();
            _readThread.Start();
        }

        /// <summary>
        /// Only clears the flag: the thread finishes its current pass, at most about 50 ms of
        /// waiting, then closes the handle in CleanUpObject. Close returns without waiting for
        /// that.
        /// </summary>
        private void StopAsyncRead()
        {
            _asyncReadOn = false;
        }

        /// <summary>
        /// The callback receives the reader thread's own input buffer, which the next read
        /// overwrites. A listener that keeps the data must copy it.
        /// </summary>
        protected virtual void CallbackDataAvailable(HidDeviceLogic device, byte[] dataReceived)
        {
            if (_callbackResponseReceivedLogic != null)
                _callbackResponseReceivedLogic(this, dataReceived);
        }

        /// <summary>
        /// Reader loop. While connected, it waits briefly for a send signal, polls for one packet,
        /// and routes a full packet either to a pending read-after-write request or to the receive
        /// callback. A read error drops the connection. Once the running flag is cleared, the
        /// handle is closed.
        /// </summary>
        private void ReadAsyncUsbCommand()
        {
            byte[] inBuf = new byte[_usbPacketLen];

            while (_asyncReadOn)
            {
                if (_deviceHandle !=IntPtr.Zero && _deviceConnected)
                {
                    // Blocks up to READ_TIMEOUT_MSECS unless ReadAfterWriteUsbCommand releases the
                    // semaphore after a write, in which case polling for the reply starts at once.
                    _dataPacketTransmit.WaitAsync(READ_TIMEOUT_MSECS).Wait();
                        // Asks for one byte less than the write length, with a 1 ms timeout;
                        // hidapi returns 0 when no packet is waiting.
                        int read_result = HidApi.hid_read_timeout(this._deviceHandle, inBuf, (uint)(_usbPacketLen - 1), 1);
                        // Only a packet of exactly the expected length is handled; shorter reads
                        // are dropped.
                        if (read_result == _usbPacketLen - 1)
                        {
                            // A maximum count of 1 and CurrentCount 0 mean no reply is stored yet.
                            // The first full packet arriving during a pending request is taken as
                            // its reply, whatever its content.
                            if (this._busyReadAfterWrite && _dataPacketReceived.CurrentCount == 0)
                            {
                                // Cloned because inBuf is reused by the next read, while the
                                // requester reads this buffer later on its own thread.
                                _readAfterWriteDataBuf = (byte[])inBuf.Clone();
                                _readAfterWriteDataAvailable = true;
                                _dataPacketReceived.Release();

                            }
                            else
                            {
                                CallbackDataAvailable(this, inBuf);
                            }
                        }
                        else if (read_result < 0)
                        {
                            // A negative read result is treated as device loss. The handle is
                            // closed and cleared so IsConnected turns false and the loop falls
                            // back to sleeping; the lock keeps a send from using it meanwhile.
                            lock (sendUsbLock)
                            {
                                HidApi.hid_close(this._deviceHandle);
                                this._deviceConnected = false;
                                this._deviceHandle = IntPtr.Zero;
                            }
                        }

                } else
                {
                    // Without a usable handle there is nothing to poll, so the loop only checks
                    // the running flag every 50 ms.
                    Thread.Sleep(READ_TIMEOUT_MSECS);
                }
            }
            // Runs only after StopAsyncRead, on the reader thread itself.
            CleanUpObject();
        }

        /// <summary>
        /// Virtual so a derived class can add its own teardown; this version only closes the
        /// current handle.
        /// </summary>
        public virtual void CleanUpObject()
        {
            HidApi.hid_close(this._deviceHandle);
        }

        /// <summary>
        /// True only with a non-zero handle and the connected flag. Both are cleared together when
        /// the reader sees a read error.
        /// </summary>
        public bool IsConnected
        {
            get { return (this._deviceHandle != IntPtr.Zero && this._deviceConnected); }
        }

        /// <summary>
        /// Writes exactly _usbPacketLen bytes and succeeds only when hidapi reports that many
        /// written. Byte 0 is the report number, left 0 by every caller. The callers pass 65-byte
        /// buffers, so _usbPacketLen cannot exceed 65.
        /// </summary>
        public bool SendUsbCommand(ref byte[] outBuf)
        {
            bool result = false;
            lock (sendUsbLock)
            {
                if (this._deviceConnected)
                {
                    result = (HidApi.hid_write (_deviceHandle, outBuf, this._usbPacketLen))== this._usbPacketLen;
                }
            }
            return result;
        }


        /// <summary>
        /// Maps a sub-board to the USB command that routes a packet to it. Only FRONT, PHONO and
        /// DIGIN have one; MAIN, EQ and any other value yield USBCOM_USB_INVALID.
        /// </summary>
        private DIYPre_ConfigTool.DIYUSBCommands deviceAddressToConfigData(ModuleHardwareAddress deviceAddress)
        {
            DIYPre_ConfigTool.DIYUSBCommands result;

            switch (deviceAddress)
            {
                case ModuleHardwareAddress.HW_ADDRESS_FRONT:
                    result = DIYPre_ConfigTool.DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
                    break;
                case ModuleHardwareAddress.HW_ADDRESS_PHONO:
                    result = DIYPre_ConfigTool.DIYUSBCommands.USBCOM_HWA_PHONOBOARD_CONFIGDATA;
                    break;
                case ModuleHardwareAddress.HW_ADDRESS_DIGIN:
                    result = DIYPre_ConfigTool.DIYUSBCommands.USBCOM_HWA_DIGINBOARD_CONFIGDATA;
                    break;
                default:
                    result = DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_INVALID;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Sends outBuf and waits up to timeout ms for the reader thread to store one reply. On
        /// success, inBuf is replaced by the stored buffer. On disconnection, write failure or
        /// timeout it returns false and leaves inBuf as passed in. The flags and buffer are single
        /// instance fields, so requests must come one at a time.
        /// </summary>
        public bool ReadAfterWriteUsbCommand(ref byte[] outBuf, ref byte[] inBuf, int timeout)
        {
            bool result = false;
            if (this._deviceConnected)
            {
                // Flags are set before the write, so a reply that arrives immediately is already
                // routed to this request and not to the callback.
                _readAfterWriteDataAvailable = false;

                _busyReadAfterWrite = true;
                if (SendUsbCommand(ref outBuf))
                {
                    // Wakes the reader from its wait so it polls for the reply right after the
                    // write.
                    _dataPacketTransmit.Release();
                    _dataPacketReceived.WaitAsync(timeout).Wait();
                    if (_readAfterWriteDataAvailable)
                    {
                        inBuf = _readAfterWriteDataBuf;
                        result = true;
                    }
                }
                this._busyReadAfterWrite = false;
            }
            return result;
        }
        /// <summary>
        /// Both signing and programming failures read "Programming error". Codes without a case,
        /// such as CCMD_MODULE_SETUP_FAILURE, give an empty string.
        /// </summary>
        public string UpdateResultToStr(UpdateResult anUpdateResult)
        {
            switch(anUpdateResult)
            {
                case UpdateResult.CCMD_HEX_REC_VERIFY_ERROR : return "Verify error";
                case UpdateResult.CCMD_HEX_REC_DEVID_ERROR : return "Wrong module selected";
                case UpdateResult.CCMD_CONFIGTOOLCMD_ERROR : return "Update command error";
                case UpdateResult.CCMD_SWADDRESS_ERROR : return "Invalid register";
                case UpdateResult.CCMD_MESSAGE_ERROR : return "Syntax error";
                case UpdateResult.CCMD_NO_APPLICATION : return "No application found";
                case UpdateResult.CCMD_COMMAND_ERROR : return "Command error";
                case UpdateResult.CCMD_HEX_REC_CRC_ERROR : return "CRC error detected";
                case UpdateResult.CCMD_HEX_REC_DECODE_ERROR : return "Decoding error";
                case UpdateResult.CCMD_SIGN_APPLICATION_ERROR :
                case UpdateResult.CCMD_HEX_REC_PGM_ERROR:
                    return "Programming error";
                case UpdateResult.CCMD_WRONG_FILE_TYPE : return "Wrong file content found";
                case UpdateResult.CCMD_HEX_REC_UNKNOW_TYPE : return "Invalid update datafile";
                case UpdateResult.CCMD_OK : return "OK";
                case UpdateResult.CCMD_HEX_REC_END_OF_FILE_FOUND : return "End of file";
                case UpdateResult.CCMD_FILE_NOT_EXIST : return "File did not exist";
                case UpdateResult.CCMD_NOTHING_TO_DO : return "No update needed";
                case UpdateResult.CCMD_USER_CANCELLED : return  "User cancelled";
                    
                default : return "";
            }
        }

        /// <summary>
        /// Wraps one decoded record (count, address, type, data, checksum) in an update packet,
        /// sends it, and turns the reply into an UpdateResult. A missing reply counts as
        /// CCMD_HEX_REC_PGM_ERROR.
        /// </summary>
        public UpdateResult SendUpdateBinaryLine(ModuleHardwareAddress deviceAddress, byte[] intelHexArray, bool aProgramMode)
        {
            UpdateResult result = UpdateResult.CCMD_OK;    // UpdateResult

            byte[] outbuf = new byte[65];
            byte[] inBuf = new byte[65];

            //Intel hex record: 06000012733B -> LL(06) AA(0000) type(12) data(73 3B)

            Array.Clear(outbuf, 0, outbuf.Length);

            int dataSend, lenToBeSend, dataOffset;
            // MAIN takes the firmware command and sub-command directly in bytes 1 and 2, leaving
            // 62 bytes of record space from byte 3.
            if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
            {
                dataOffset = 3;
                lenToBeSend = intelHexArray.Length < (65 - dataOffset) ? intelHexArray.Length: 65 - dataOffset;
                outbuf[1] = (byte)ModuleBootloaderCommands.BC_Firm_Update;
                outbuf[2] = (byte)(aProgramMode ? UpdateSubCommand.USC_StartPgm : UpdateSubCommand.USC_StartVerify);
            }
            else
            {
                // Sub-boards need a routing command and a length byte first, leaving 60 bytes from
                // byte 5. The length counts the record plus command and sub-command: a record with
                // 4 data bytes is 9 bytes long, so byte 2 becomes 11.
                dataOffset = 5;
                lenToBeSend = intelHexArray.Length < (65 - dataOffset) ? intelHexArray.Length :65 - dataOffset;
                outbuf[1] = (byte)deviceAddressToConfigData(deviceAddress);
                outbuf[2] = (byte)(lenToBeSend + 2);
                outbuf[3] = (byte)ModuleBootloaderCommands.BC_Firm_Update;
                outbuf[4] = (byte)(aProgramMode ? UpdateSubCommand.USC_StartPgm : UpdateSubCommand.USC_StartVerify);
            }

            for (dataSend=0; dataSend < lenToBeSend; dataSend++)
            {
                outbuf[dataSend + dataOffset] = intelHexArray[dataSend];
            }

            // A 2 ms pause precedes every packet to a sub-board; MAIN packets go out without it.
            if(deviceAddress != ModuleHardwareAddress.HW_ADDRESS_MAIN)
                Thread.Sleep(2);

            bool commSucceeded = ReadAfterWriteUsbCommand(ref outbuf, ref inBuf, UPDATE_RECORD_ROOM_SIZE);

            if (commSucceeded)
            {
                if(deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                {
                    // MAIN replies with a signed result code in byte 1, so 0xF6 reads as -10,
                    // CCMD_HEX_REC_CRC_ERROR.
                    result = (UpdateResult)((sbyte)inBuf[1]);
                }
                else
                {
                    // Sub-boards answer ACK in byte 1 on success; anything else takes the signed
                    // code in byte 2 as the result.
                    if (inBuf[1] == (byte)MessageAckNak.MSG_ACK)
                        result = UpdateResult.CCMD_OK;
                    else
                        result = (UpdateResult)((sbyte)inBuf[2]); // error class
                }
            }
            else
                result = UpdateResult.CCMD_HEX_REC_PGM_ERROR;
            return result;
        }

        /// <summary>
        /// Parses one Intel HEX text line, checks its checksum and sends the decoded bytes through
        /// SendUpdateBinaryLine. A checksum mismatch returns CCMD_HEX_REC_CRC_ERROR, and a
        /// malformed line that throws returns CCMD_HEX_REC_PGM_ERROR.
        /// </summary>
        public UpdateResult SendUpdateHexLine(ModuleHardwareAddress deviceAddress, string IntelHexArray, bool aProgramMode)
        {
            UpdateResult result = UpdateResult.CCMD_OK;
            int checksum = 0;
            byte[] decodedBin;
            IntelHexRecordType hexRecordType;

            //:04 0000 00 7A 32 08 28 B3
            //Intel hex record: 06000012733B -> LL(06) AA(0000) type(12) data(73 3B)
            if (IntelHexArray.Length > 10 && IntelHexArray.StartsWith(":"))
            {
                try
                {

                    // Fixed columns: count at 1-2, address at 3-6, type at 7-8, then two hex
                    // digits per data byte starting at column 9, and the checksum right after the
                    // data.
                    int byteCount = int.Parse(IntelHexArray.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                    int pgmAddress = int.Parse(IntelHexArray.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
                    hexRecordType = (IntelHexRecordType)byte.Parse(IntelHexArray.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);

                    // Five bytes beyond the data: count, address high, address low, type, and the
                    // checksum stored at the end.
                    decodedBin = new byte[byteCount + 5];

                    decodedBin[0] = (byte)byteCount;
                    decodedBin[1] = (byte)((pgmAddress >> 8) & 0xFF);
                    decodedBin[2] = (byte)(pgmAddress & 0xFF);

                    checksum = decodedBin[0] + decodedBin[1] + decodedBin[2];
                    decodedBin[3] = (byte)hexRecordType;

                    checksum += decodedBin[3];
                    
                    int inIx = 9, bufIx;
                    for (bufIx = 0, inIx = 9; bufIx < byteCount; bufIx++, inIx += 2)
                    {
                        decodedBin[bufIx + 4] = byte.Parse(IntelHexArray.Substring(inIx, 2), System.Globalization.NumberStyles.HexNumber);
                        checksum += decodedBin[bufIx + 4];
                    }

                    // The Intel HEX checksum is the two's complement of the byte sum. For
                    // ":01000081205E", 0x01+0x00+0x00+0x81+0x20 = 0xA2, and -0xA2 & 0xFF = 0x5E
                    // matches.
                    checksum = (-checksum) & 0xFF;

                    // On a checksum mismatch nothing is sent, and the CRC error is reported.
                    if (checksum == int.Parse(IntelHexArray.Substring(inIx, 2), System.Globalization.NumberStyles.HexNumber))
                    {
                        decodedBin[bufIx + 4] = (byte)checksum;
                        result = SendUpdateBinaryLine(deviceAddress, decodedBin, aProgramMode);
                    }
                    else
                        result = UpdateResult.CCMD_HEX_REC_CRC_ERROR;
                }
                catch
                {
                    // Any parse or index failure, such as a line shorter than its count promises
                    // or a non-hex digit, ends up here.
                    result = UpdateResult.CCMD_HEX_REC_PGM_ERROR;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the init-update sub-command to put a module's bootloader into programming mode. It
        /// tries up to three times, 100 ms apart, but only while the device answers
        /// CCMD_COMMAND_ERROR. A missing reply ends the loop at once with CCMD_HEX_REC_PGM_ERROR.
        /// </summary>
        public UpdateResult PrepareUpdate(ModuleHardwareAddress deviceAddress)
        {
            UpdateResult result = UpdateResult.CCMD_COMMAND_ERROR;    // UpdateResult

            byte[] outbuf = new byte[65];
            byte[] inBuf = new byte[65];

            Array.Clear(outbuf, 0, outbuf.Length);
            if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
            {
                outbuf[1] = (byte)ModuleBootloaderCommands.BC_Firm_Update;
                outbuf[2] = (byte)UpdateSubCommand.USC_InitUpdate;
            }
            else
            {
                outbuf[1] = (byte)deviceAddressToConfigData(deviceAddress);
                // The fixed length 5 is what this class sends for sub-board commands without a
                // record; StartBootloader and SignApplication use the same value.
                outbuf[2] = 5;
                outbuf[3] = (byte)ModuleBootloaderCommands.BC_Firm_Update;
                outbuf[4] = (byte)UpdateSubCommand.USC_InitUpdate;
            }

            int tryCnt = 0;
            // try to set module in programming mode
            while (result == UpdateResult.CCMD_COMMAND_ERROR && ++tryCnt <=3)
            {
                Thread.Sleep(100);

                if (ReadAfterWriteUsbCommand(ref outbuf, ref inBuf, UPDATE_RECORD_ROOM_SIZE))
                    {
                    if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                        result = (UpdateResult)((sbyte)inBuf[1]);
                    else if (inBuf[1] == (byte)MessageAckNak.MSG_ACK)
                        result = UpdateResult.CCMD_OK;
                    else
                        result = (UpdateResult)((sbyte)inBuf[2]);
                }
            else
                    result = UpdateResult.CCMD_HEX_REC_PGM_ERROR;
            }
            return result;
        }

        /// <summary>
        /// Asks MAIN for the info block and returns the status byte of the requested board, or -1
        /// when nothing comes back or the address is unknown. Each reply also overwrites
        /// _hardwareVersion and the three bundle version fields.
        /// </summary>
        private int RetrieveBoardStatus(ModuleHardwareAddress deviceAddress)
        {
            int result = -1;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            Array.Clear(outBuf, 0, outBuf.Length);

            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_QUERY;
            outBuf[2] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            outBuf[3] = (byte)deviceAddress;


            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
            {
                switch (deviceAddress)
                {
                    case ModuleHardwareAddress.HW_ADDRESS_MAIN:
                        // A zero status byte for MAIN or FRONT becomes 0x80, which GetModuleStatus
                        // then reads as valid and in application mode. The other boards keep 0,
                        // which reads as unknown.
                        if (inBuf[6] == 0) //if zero then do not check bit 7
                        {
                            inBuf[6] |= 0x80;
                        }
                        result = inBuf[6];
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_FRONT:
                        if (inBuf[12] == 0) //if zero then do not check bit 7
                        {
                            inBuf[12] |= 0x80;
                        }
                        result = inBuf[12];
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_DIGIN:
                        result = inBuf[19];
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_PHONO:
                        result = inBuf[24];
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_EQ:
                        result = inBuf[29];
                        break;
                    default:
                        result = -1;
                        break;
                }
                // Byte 4 holds the hardware version as BCD: 0x23 becomes 2.3. Bytes 58 to 60 are
                // build, minor and major of the installed bundle.
                _hardwareVersion = BcdToFloat(inBuf[4]);
                _bundleBuild = inBuf[58];
                _bundleMinor = inBuf[59];
                _bundleMajor = inBuf[60];

                // For sub-boards, bit 0 of byte 6 set turns any status into -1, so GetModuleStatus
                // retries and ends with -1.
                if (result >= 0 && deviceAddress != ModuleHardwareAddress.HW_ADDRESS_MAIN && (inBuf[6] & 0x01) != 0)
                    result = -1;    // if module itself is still in bootloader mode then it is not available
            }
            return result;

        }

        /// <summary>
        /// Builds an overview entry from one status byte. Bit 7 marks the byte as valid, bit 0
        /// means bootloader and bit 1 means Bluetooth present; 0x83, for example, gives
        /// RM_BOOTLOADER with Bluetooth. Both versions are set to 0.
        /// </summary>
        private DeviceOverviewItem CreateDeviceOverviewItem(ModuleHardwareAddress moduleToBeTested, byte mainBufResult)
        {
            DeviceOverviewItem result;

            if (mainBufResult >= 0)
            {
                if ((mainBufResult & 0x80) == 0x80)
                {
                    RunMode rm = (mainBufResult & 0x01) != 0 ? RunMode.RM_BOOTLOADER : RunMode.RM_APPLICATION;
                    bool btPresent = (mainBufResult & 0x02) == 0x02;
                    result = new DeviceOverviewItem(moduleToBeTested, rm, 0, 0, btPresent);
                } else
                    result = new DeviceOverviewItem(moduleToBeTested, RunMode.RM_UNKNOWN, 0, 0, false);
            }
            else
                result = new DeviceOverviewItem(moduleToBeTested, RunMode.RM_UNKNOWN, 0, 0, false);

            return result;
        }

        /// <summary>
        /// Low nibble as tenths plus high nibble as units: 0x15 gives 1 + 0.5 = 1.5. Nibbles above
        /// 9 are not rejected.
        /// </summary>
        public static float BcdToFloat(byte bcd)
        {
            return (((bcd & 0x0F) / 10f) + ((bcd & 0xF0) >> 4));

        }

        /// <summary>
        /// Queries MAIN once and appends an entry for MAIN carrying the given versions. Entries for
        /// FRONT, DIGIN, PHONO and EQ follow only when MAIN runs its application. The list is never
        /// cleared here, so repeated calls add more entries. Returns false only when MAIN does not
        /// reply.
        /// </summary>
        public bool GetDeviceOverview(float aHardwareVersion, float aFirmwareVersion)
        {
            if (_deviceModulesList == null)
                _deviceModulesList = new List<DeviceOverviewItem>();

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            Array.Clear(outBuf, 0, outBuf.Length);

            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_QUERY;
            outBuf[2] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            outBuf[3] = (byte)ModuleHardwareAddress.HW_ADDRESS_MAIN;


            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
            {
                DeviceOverviewItem doi = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_MAIN, inBuf[6]);
                doi.hardwareVersion = aHardwareVersion;
                doi.softwareVersion = aFirmwareVersion;
                _deviceModulesList.Add(doi);

                // The sub-board status bytes (12, 19, 24 and 29) are used as received, without
                // RetrieveBoardStatus's zero-to-0x80 change, so a zero byte gives RM_UNKNOWN.
                if (doi.activeFirmware == RunMode.RM_APPLICATION)
                {
                    doi = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_FRONT, inBuf[12]);
                    _deviceModulesList.Add(doi);

                    doi = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_DIGIN, inBuf[19]);
                    _deviceModulesList.Add(doi);

                    doi = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_PHONO, inBuf[24]);
                    _deviceModulesList.Add(doi);

                    doi = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_EQ, inBuf[29]);
                    _deviceModulesList.Add(doi);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 1 for bootloader, 0 for application, -1 for no reply or a disabled module, and
        /// -2 when bit 7 is clear. The do-while makes up to four attempts, pausing 250 ms after
        /// each negative one.
        /// </summary>
        public int GetModuleStatus(ModuleHardwareAddress deviceAddress)
        {
            int result = -1;    // UpdateResult

            int tryCnt = 0;
            int statusRes;
            do
            {
                statusRes = RetrieveBoardStatus(deviceAddress);
                // 0x81 gives 1, 0x80 gives 0, 0x01 gives -2. For MAIN, a zero byte has already
                // become 0x80 and so gives 0.
                if (statusRes >= 0 && (statusRes & 0x80) != 0)
                {
                    if ((statusRes & 0x01) != 0)
                        result = 1;
                    else
                        result = 0;
                }
                else if (statusRes < 0)
                {
                    result = -1;
                }
                else
                    result = -2;    // unknown - usually a permanent state
                if(result< 0)
                    Thread.Sleep(250);
                if (result >= 0)
                    break;
            } while (++tryCnt <= 3);
            return result;
        }        

        /// <summary>
        /// Sends the module-status query for hwAddress up to twice, 100 ms apart after a miss. Only
        /// whether a reply arrived is returned; its content is not read.
        /// </summary>
        public bool RetrieveModuleStatus(ModuleHardwareAddress hwAddress)
        {
            bool result = false;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            Array.Clear(outBuf, 0, outBuf.Length);
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_QUERY;
            outBuf[2] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_MODULE_STATUS;
            outBuf[3] = (byte)hwAddress;

            for (int commTry = 1; commTry < 3; commTry++)
            {
                if (!ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
                {
                    Thread.Sleep(100);
                }
                else
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Bit 5 of the board's status byte flags bus master. For MAIN a zero byte becomes 0x80
        /// first, which reads as not master.
        /// </summary>
        public bool IsBusMaster(ModuleHardwareAddress hwAddress)
        {
            int statusRes = RetrieveBoardStatus(hwAddress);

            // When RetrieveBoardStatus returns -1 (no reply), this reports false.
            return statusRes >= 0 && (statusRes & 0x20) != 0;
        }

        /// <summary>
        /// Sends the info query with CTSC_QUERY in the address byte and reads bit 1 of reply byte
        /// 12. No reply gives false.
        /// </summary>
        public bool HasBluetoothModule()
        {
            bool result = false;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            outBuf[0] = 0x00;
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_QUERY;
            outBuf[2] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            outBuf[3] = (byte)DIYPre_ConfigTool.DIYConfigToolSubCommands.CTSC_QUERY;
            if(ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
                {
                result = (inBuf[12] & 0x02) != 0;
            }
            return result;
        }

        /// <summary>
        /// Makes MAIN bus controller when it is not already master, reads the three system
        /// counters, and releases the bus again only if this call took it. Without a reply the
        /// returned metrics are all zero.
        /// </summary>
        public SystemMetrics RetrieveSystemMetrics()
        {
            SystemMetrics sysMetrics = new SystemMetrics();
            bool isMainMaster = false;

            if(!IsBusMaster(ModuleHardwareAddress.HW_ADDRESS_MAIN))
            {
                SetMainBusController();
                isMainMaster = true;
            }
            byte metricsCommandByte = 0x01; // get 

            byte[] sendBuf = new byte[65];
            byte[] recvBuf = new byte[65];

            sendBuf[0] = 0x00;
            sendBuf[1] = (byte)DIYPre_ConfigTool.DataRequestTypes.CMD_READ_PARAM;
            // Bit 7 is set on the get code, so byte 2 is 0x81.
            sendBuf[2] = (byte)(metricsCommandByte | 0x80);
            sendBuf[3] = (byte)DIYPre_ConfigTool.MainBusRequests.CMD_READ_SYSTEM_METRICS;

            for (int commTry = 1; commTry < 3; commTry++)
            {
                Thread.Sleep(100);

                if (ReadAfterWriteUsbCommand(ref sendBuf, ref recvBuf, 250))
                {
                    // The counters start at reply byte 1. The import result is not checked,
                    // because a failed import already leaves zeros.
                    sysMetrics.ImportFromFront(recvBuf, 1);
                    break;
                }
            }
            if(isMainMaster)
            { 
                // A 100 ms pause separates the last read from the release request.
                Thread.Sleep(100);
                ReleaseMainBusController();
            }
            return sysMetrics;
        }

        /// <summary>
        /// Shows up to three text lines on the front board's display through its bootloader. It
        /// needs FRONT listed as present, or in bootloader status when it is not listed. Returns
        /// true only on an ACK within three attempts.
        /// </summary>
        public bool ShowFrontInfo(string line1, string line2, string line3, int nrOfLines, bool hourGlassOnOff, LabelAlignment alignLabel)
        {
            bool result = false;

            if (ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_FRONT) || GetModuleStatus(ModuleHardwareAddress.HW_ADDRESS_FRONT) == 1)
            {
                byte[] outBuf = new byte[65];
                byte[] inBuf = new byte[65];

                Array.Clear(outBuf, 0, outBuf.Length);

                outBuf[1] = (byte)deviceAddressToConfigData(ModuleHardwareAddress.HW_ADDRESS_FRONT);
                // The length is 5 plus each line with its terminator: lines "A", "BC" and "" give
                // 5 + 2 + 3 + 1 = 11. All three lines and three terminators must fit in bytes 6 to
                // 64 (59 bytes), or the array index throws.
                outBuf[2] = (byte)(5 + line1.Length + 1 + line2.Length + 1 + line3.Length + 1);
                outBuf[3] = (byte)ModuleBootloaderCommands.BC_Firm_Update;
                outBuf[4] = (byte)UpdateSubCommand.USC_ShowUpdateItem;
                // The flag byte holds the line count in its low bits, the hourglass in bit 7 and
                // the alignment in bits 2-3. Three lines, centered, with the hourglass give 3 |
                // 0x80 | 0x08 = 0x8B.
                outBuf[5] = (byte)nrOfLines;
                if (hourGlassOnOff)
                    outBuf[5] |= 0x80;
                outBuf[5] |= (byte)(((byte)alignLabel & 0x03) << 2);
                // Each character is sent as the low byte of its UTF-16 code, so only single-byte
                // characters arrive unchanged.
                int outIx = 6, strIx = 0;
                for (; strIx < line1.Length; strIx++)
                    outBuf[outIx++] = (byte)line1[strIx];
                outBuf[outIx++] = 0;
                for (strIx = 0; strIx < line2.Length; strIx++)
                    outBuf[outIx++] = (byte)line2[strIx];
                outBuf[outIx++] = 0;
                for (strIx = 0; strIx < line3.Length; strIx++)
                    outBuf[outIx++] = (byte)line3[strIx];
                outBuf[outIx++] = 0;

                int tryCnt = 0;
                // A NAK or an unknown reply leaves result false, so the loop keeps retrying until
                // an ACK arrives or three attempts are used.
                while (!result && ++tryCnt <= 3)
                {
                    Thread.Sleep(100);
                    if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, UPDATE_RECORD_ROOM_SIZE))
                    {
                        switch ((MessageAckNak)inBuf[1])
                        {
                            case MessageAckNak.MSG_ACK:
                                result = true;
                                break;
                            case MessageAckNak.MSG_NAK:
                                result = false;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Switches a module into its bootloader and confirms it. A module whose status is already
        /// 1 returns true without sending. MAIN first becomes bus controller, and any reply to the
        /// start command counts as success. A sub-board is re-queried afterwards and must then
        /// report bootloader status.
        /// </summary>
        public bool StartBootloader(ModuleHardwareAddress deviceAddress)
        {
            bool result = false;
            bool startedBootloader = false;

            int boardStatus = GetModuleStatus(deviceAddress);
            // Any status other than 1, including -1 and -2, leads to a start attempt.
            if (boardStatus != 1 || (boardStatus < 0 && ModuleInPreAmp(deviceAddress) && this.UpdateStarted))
            {
                byte[] outBuf = new byte[65];
                byte[] inBuf = new byte[65];
                int tryCnt = 0;

                Array.Clear(outBuf, 0, outBuf.Length);

                // MAIN gets the start command only if it could be made bus controller; otherwise
                // startedBootloader stays false and the method returns false.
                if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                {
                    startedBootloader = SetMainBusController();

                    outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_QUERY;
                    outBuf[2] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_START_BOOTLOADER;
                }
                else
                {
                    // Sub-boards get the start sub-command routed through their config-data
                    // command.
                    startedBootloader = true;
                    outBuf[1] = (byte)deviceAddressToConfigData(deviceAddress);
                    outBuf[2] = 5;
                    outBuf[3] = (byte)ModuleBootloaderCommands.BC_USBCOM_USB_QUERY;
                    outBuf[4] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_START_BOOTLOADER;
                }
                if (startedBootloader)
                {
                    startedBootloader = false;
                    // Up to three attempts, each preceded by a 1 s sleep and given a 1 s reply
                    // timeout.
                    while (!startedBootloader && ++tryCnt <= 3)
                    {
                        Thread.Sleep(1000);

                        if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 1000))
                        {
                            startedBootloader = true;
                            if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                            {
                                result = true;
                            }
                        }
                    }

                }
                // After a sub-board accepted the command, the code waits 2 s, then polls its
                // module status with growing waits. The first reply decides the result through
                // GetModuleStatus. In the worst case this takes about 2 + (1+1) + (2+2) + (3+3) =
                // 14 s.
                if (startedBootloader && deviceAddress != ModuleHardwareAddress.HW_ADDRESS_MAIN)
                {
                    Array.Clear(outBuf, 0, outBuf.Length);
                    outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_QUERY;
                    outBuf[2] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_MODULE_STATUS;
                    outBuf[3] = (byte)(deviceAddress);

                    tryCnt = 0;
                    int timeout = 1000;
                    Thread.Sleep(2000);

                    while (!result && ++tryCnt <= 3)
                    {
                        Thread.Sleep(timeout);

                        if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, timeout))
                        {
                            // GetModuleStatus may itself retry up to four times.
                            result = GetModuleStatus(deviceAddress) == 1;   // not elegant
                            break;
                        }
                        timeout += 1000;
                    }
                }
            }
            else
                result = true;
            return result;
        }

        /// <summary>
        /// The message names the selected module, not the target found in the file, and the result
        /// becomes CCMD_WRONG_FILE_TYPE.
        /// </summary>
        private bool ReturnFalseAndSetUpdateResult(string expectedContent)
        {
            this._updateResultStr = "update: wrong file content found, expected " + expectedContent;
            this._updateResult = UpdateResult.CCMD_WRONG_FILE_TYPE;
            return false;
        }
        /// <summary>
        /// Sends every line of one module's hex file in program or verify mode, advancing the
        /// shared progress counters and checking program-mode records against the selected module.
        /// The first failure is written to the log and ends the pass. An empty array sets
        /// CCMD_NOTHING_TO_DO but still returns true.
        /// </summary>
        private bool SendFile(ref string[] lines, bool aProgramMode, updateProgress progressUpdate)
        {
            bool processSucceeded = true;
            bool cancelled = false;
            string description = "";
            if (lines.Count() > 0)
            {
                int currentLine = 0;
                _updateResultStr = "";

                _updateResult = UpdateResult.CCMD_OK;

                // Only the program pass puts the module into programming mode first. The verify
                // pass starts its line counter at the line count, so its share of progress runs
                // from 50 to 100.
                if (aProgramMode)
                    _updateResult = PrepareUpdate(_currentUpdateModule);
                else
                {
                    _updateResult = UpdateResult.CCMD_OK;
                    currentLine += lines.Count();
                }
                _updateResultStr = UpdateResultToStr(_updateResult);

                if (aProgramMode)
                    description = "PGM";
                else
                    description = "VFY";
                switch (_currentUpdateModule)
                {
                    case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN:
                        description = description + " MAIN controller";
                        break;
                    case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT:
                        description = description + " FRONT controller";
                        break;
                    case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN:
                        description = description + " DIGIN controller";
                        break;
                    case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO:
                        description = description + " PHONO controller";
                        break;
                    case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_EQ:
                        description = description + " EQ controller";
                        break;
                    default:
                        description = description + ": unknown controller";
                        break;
                }


                // Cast through sbyte to match the single-byte result codes: CCMD_OK (0) and end of
                // file (1) go on, while any error skips the whole loop.
                if ((sbyte)(_updateResult) >= 0) // 0 = SUCCESS, 1.... = file end reached
                {
                    foreach (string line in lines)
                    {
                        // A cancel returned by the progress callback is acted on at the start of
                        // the next line, so that line is not sent.
                        if (cancelled)
                        {
                            _updateResultStr = "update: user cancelled";
                            _updateResult = UpdateResult.CCMD_USER_CANCELLED;
                            processSucceeded = false;
                        }
                        if (processSucceeded)
                        {
                            // A PGM-mode record (":01000081") names its target in the data byte.
                            // The update stops when the target does not match the selected module.
                            if (line.StartsWith(":01000081"))
                                switch(line.Substring(9,2))
                                {
                                    case "10":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_MAIN)
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule));
                                        break;
                                    case "20":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_FRONT)
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule));
                                        break;
                                    case "21":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_FRONT)
                                        {
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule) + " I2C data");
                                            break;
                                        }
                                        else
                                            description += ", I2C memory";
                                        break;
                                    case "22":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_FRONT)
                                        {
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule) + " SPI data");
                                            break;
                                        }
                                        else
                                            description += ", SPI memory";
                                        break;
                                    case "30":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_DIGIN)
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule));
                                        break;
                                    case "31":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_DIGIN)
                                        {
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule) + " I2C data");
                                            break;
                                        }
                                        else
                                            description += ", I2C memory";
                                        break;
                                    case "32":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_DIGIN)
                                        {
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule) + " SPI data");
                                            break;
                                        }
                                        else
                                            description += ", SPI memory";
                                        break;
                                    case "40":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_PHONO)
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule));
                                        break;
                                    case "50":
                                        if (_currentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_EQ)
                                            processSucceeded = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(_currentUpdateModule));
                                        break;
                                }
                            // A line is sent only while nothing has failed; any result other than
                            // CCMD_OK stops the pass, including end of file from the device.
                            if (processSucceeded)
                            {
                                _updateResult = SendUpdateHexLine(_currentUpdateModule, line, aProgramMode);
                                if (_updateResult != UpdateResult.CCMD_OK)
                                {
                                    processSucceeded = false;
                                    this._updateResultStr = UpdateResultToStr(_updateResult);
                                }
                                else if(progressUpdate != null)
                                    cancelled = progressUpdate(_ProgressMin, _ProgressMax, ++_progressValue, _currentUpdateModule, (++currentLine * 50.0) / lines.Count());
                            }
                        }
                        // The log line combines the pass and module description with the failure
                        // text, for example "PGM FRONT controller => FAIL: CRC error detected".
                        if (!processSucceeded)
                        {
                            if (!string.IsNullOrEmpty(description))
                            {
                                description = description + " => FAIL";
                                _updateResultStr = description + ": " + _updateResultStr;
                            }
                            AddToLog(_updateResultStr);
                            break;
                        }
                    }
                    // Success is logged only after the verify pass, so one entry covers both
                    // passes of a module.
                    if (processSucceeded && !string.IsNullOrEmpty(description) && !aProgramMode)
                    {
                        description = description + " => SUCCESS";
                        AddToLog(description);
                   }
                }

            }    
            else
            {
                this._updateResultStr = "update: nothing to do";
                this._updateResult = UpdateResult.CCMD_NOTHING_TO_DO;
            }

            return processSucceeded;
        }


        
        /// <summary>
        /// Appends "-HW" and the hardware version with one decimal in invariant culture: "MAININFO"
        /// with version 2.3 gives "MAININFO-HW2.3". Before any version is known, the -1 default
        /// gives "MAININFO-HW-1.0".
        /// </summary>
        public string createSectionName(string sectionPrefix)
        {
            return sectionPrefix+"-HW" + this._hardwareVersion.ToString("N1", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the bundle INI file, selects the next module to update and sets
        /// ModuleUpdateFilename to its hex file in the bundle's directory. With initUpdate it first
        /// restarts at MAIN and totals the progress maximum. Returns true only when a module was
        /// selected and its file exists; otherwise the reason is left in the result fields.
        /// </summary>
        public bool DetermineUpdateStep(string aBundleFilename, bool initUpdate)
        {
            bool result = false;
            bool modulefileOK = true;

            if (File.Exists(aBundleFilename))
            {
                // Module file names in the INI file are relative to the bundle file's own
                // directory.
                string bundleFilepath = IncludeTrailingPathDelimiter(new FileInfo(aBundleFilename).Directory.FullName);
                DIYPre_ConfigTool.IniFile bundleInfo = new DIYPre_ConfigTool.IniFile(aBundleFilename);
                string sbundleVersion = bundleInfo.IniReadString(createSectionName("BUNDLEINFO"), "Version", "");
                string sbundleTimestamp = bundleInfo.IniReadString(createSectionName("BUNDLEINFO"), "Timestamp", "20000101-120000");
                // initUpdate starts a new run: module MAIN, progress reset, and the maximum summed
                // from every section that will be updated.
                if (initUpdate)
                {
                    // get total nr of linecount for progress indication;
                    this._bundleUpdateFilename = aBundleFilename;
                    this.ModuleUpdateFilename = "";
                    this._currentUpdateModule = ModuleHardwareAddress.HW_ADDRESS_MAIN;

                    this._ProgressMin = 0;
                    this._progressValue = 0;
                    this._ProgressMax = 0;

                    if (bundleInfo.KeyExists(createSectionName("MAININFO"), "Filename"))
                    {
                        this._ProgressMax += bundleInfo.IniReadInteger(createSectionName("MAININFO"), "NrOfUpdateLines", 0);
                    }
                    else
                    {
                        // When only MAIN may be updated but the bundle has no MAIN section, the
                        // run is refused with CCMD_MODULE_SETUP_FAILURE.
                        if (mainUpdateOnly)
                        {
                            _updateResultStr = "update: datafile MUST contain main-module firmware, to get the DIYPREAMP up and running again!";
                            _updateResult = UpdateResult.CCMD_MODULE_SETUP_FAILURE;
                            modulefileOK = false;

                        }
                    }
                    if(!mainUpdateOnly && modulefileOK)
                    { 
                        if (bundleInfo.KeyExists(createSectionName("FRONTINFO"), "Filename"))
                        {
                            // FRONT and DIGIN count their SPI data lines as well as their
                            // controller lines; DIGIN, PHONO and EQ count only when the board is
                            // present.
                            this._ProgressMax += bundleInfo.IniReadInteger(createSectionName("FRONTINFO"), "NrOfUpdateLines", 0);
                            this._ProgressMax += bundleInfo.IniReadInteger(createSectionName("FRONTINFO"), "nrOfSPIDataLines", 0);
                        }
                        if (bundleInfo.KeyExists(createSectionName("DIGININFO"), "Filename") && this.ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                        {
                            this._ProgressMax += bundleInfo.IniReadInteger(createSectionName("DIGININFO"), "NrOfUpdateLines", 0);
                            this._ProgressMax += bundleInfo.IniReadInteger(createSectionName("DIGININFO"), "nrOfSPIDataLines", 0);
                        }
                        if (bundleInfo.KeyExists(createSectionName("PHONOINFO"), "Filename") && this.ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_PHONO))
                        {
                            this._ProgressMax += bundleInfo.IniReadInteger(createSectionName("PHONOINFO"), "NrOfUpdateLines", 0);
                        }
                        if (bundleInfo.KeyExists(createSectionName("EQINFO"), "Filename") && this.ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_EQ))
                        {
                            this._ProgressMax += bundleInfo.IniReadInteger(createSectionName("EQINFO"), "NrOfUpdateLines", 0);
                        }
                    }
                    // Each line is sent once to program and once to verify: 300 counted lines give
                    // a maximum of 600.
                    this._ProgressMax *= 2; // program and verify pass for progressbar
                }
                if(modulefileOK) {  
                    // Sections are tried in MAIN, FRONT, DIGIN, PHONO, EQ order. A section is
                    // taken when it exists and the current module is not past it; except for
                    // FRONT, the board must also be present. With CurrentUpdateModule at DIGIN but
                    // no DIGIN board, a PHONO section on an installed PHONO board is chosen.
                    _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_INVALID;
                    if (bundleInfo.KeyExists(createSectionName("MAININFO"), "Filename") && this.CurrentUpdateModule == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                    {
                        _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_MAIN;
                        this.ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("MAININFO"), "Filename", "");
                    }
                    else if (!mainUpdateOnly && bundleInfo.KeyExists(createSectionName("FRONTINFO"), "Filename") && this.CurrentUpdateModule <= ModuleHardwareAddress.HW_ADDRESS_FRONT)
                    {
                        _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_FRONT;
                        this.ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("FRONTINFO"), "Filename", "");
                        this._DIGIN_SPI_HEX_LINES = bundleInfo.IniReadInteger(createSectionName("FRONTINFO"), "nrOfSPIDataLines", 0);

                        // The module's status is queried before its update, and its reply is
                        // ignored.
                        RetrieveModuleStatus(ModuleHardwareAddress.HW_ADDRESS_FRONT);
                        Thread.Sleep(100);
                    }
                    else if (!mainUpdateOnly && bundleInfo.KeyExists(createSectionName("DIGININFO"), "Filename") && this.CurrentUpdateModule <= ModuleHardwareAddress.HW_ADDRESS_DIGIN && this.ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                    {
                        _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_DIGIN;
                        this._DIGIN_SPI_HEX_LINES = bundleInfo.IniReadInteger(createSectionName("FRONTINFO"), "nrOfSPIDataLines", 0);
                        this.ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("DIGININFO"), "Filename", "");

                        this._DIGIN_UC_HEX_LINES = bundleInfo.IniReadInteger(createSectionName("DIGININFO"), "NrOfUpdateLines", 0);
                        // The SPI start line comes 6 lines after the controller lines, so 1000
                        // controller lines give 1006.
                        this._DIGIN_SPI_STARTLINE = this._DIGIN_UC_HEX_LINES + 6; // 6 EEPROM data chars
                        this._DIGIN_TOTAL_HEX_LINES = this._DIGIN_UC_HEX_LINES + this._DIGIN_SPI_HEX_LINES;

                        RetrieveModuleStatus(ModuleHardwareAddress.HW_ADDRESS_DIGIN);
                        Thread.Sleep(100);
                    }
                    else if (!mainUpdateOnly && bundleInfo.KeyExists(createSectionName("PHONOINFO"), "Filename") && this.CurrentUpdateModule <= ModuleHardwareAddress.HW_ADDRESS_PHONO && this.ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_PHONO))
                    {
                        _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_PHONO;
                        this.ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("PHONOINFO"), "Filename", "");

                        RetrieveModuleStatus(ModuleHardwareAddress.HW_ADDRESS_PHONO);
                        Thread.Sleep(100);
                    }
                    else if (!mainUpdateOnly && bundleInfo.KeyExists(createSectionName("EQINFO"), "Filename") && this.CurrentUpdateModule <= ModuleHardwareAddress.HW_ADDRESS_EQ && this.ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_EQ))
                    {
                        _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_EQ;
                        this.ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("EQINFO"), "Filename", "");

                        RetrieveModuleStatus(ModuleHardwareAddress.HW_ADDRESS_EQ);
                        Thread.Sleep(100);
                    }
                    // CurrentUpdateModule always follows the selection, becoming
                    // HW_ADDRESS_INVALID when no section matched.
                    if (this.CurrentUpdateModule != _ProgressModule)
                    {
                        this.CurrentUpdateModule = _ProgressModule;
                    }
                    if (this.ModuleUpdateFilename != null && this.ModuleUpdateFilename != "" && this.CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_INVALID)
                    {
                        // The INI file name becomes a full path by prefixing the bundle directory,
                        // which already ends in a separator.
                        this.ModuleUpdateFilename = bundleFilepath + this.ModuleUpdateFilename;
                        result = true;
                    }
                    // A selected module whose file is missing turns the result false with
                    // CCMD_FILE_NOT_EXIST.
                    if (this._ProgressModule != ModuleHardwareAddress.HW_ADDRESS_INVALID && !File.Exists(ModuleUpdateFilename))
                    {
                        this._updateResultStr = "update: update datafile does not exist ('" + System.IO.Path.GetFileName(ModuleUpdateFilename) + "')";
                        this._updateResult = UpdateResult.CCMD_FILE_NOT_EXIST;
                        result = false;
                    }
                }
                else
                    result = false;

            }
            else
            {
                // A missing bundle file leaves all update state unchanged and reports
                // CCMD_FILE_NOT_EXIST.
                this._updateResultStr = "update: bundle updatefile does not exist ('" + System.IO.Path.GetFileName(aBundleFilename) + "')";
                this._updateResult = UpdateResult.CCMD_FILE_NOT_EXIST;
            }
            return result;
        }

        /// <summary>
        /// Updates the one module chosen by DetermineUpdateStep: program pass, verify pass, then
        /// signing, each running only if the previous step succeeded. To update the next module,
        /// the caller advances CurrentUpdateModule and calls again.
        /// </summary>
        public bool BundleUpdate(updateProgress pb)
        {
            bool result = false;
            if (this.DetermineUpdateStep(this.BundleUpdateFilename, false))
            {
                if (_ProgressModule != ModuleHardwareAddress.HW_ADDRESS_INVALID)
                {
                    string[] linesInProgramUpdateFile = File.ReadAllLines(ModuleUpdateFilename);
                    // For FRONT the front bootloader is not started here; DIGIN is put into its
                    // bootloader first when present, and the FRONT passes follow.
                    if (_currentUpdateModule == ModuleHardwareAddress.HW_ADDRESS_FRONT)
                    {
                        if (ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                            StartBootloader(ModuleHardwareAddress.HW_ADDRESS_DIGIN);
                        if (SendFile(ref linesInProgramUpdateFile, true, pb)) // programmodus
                        {
                            if (SendFile(ref linesInProgramUpdateFile, false, pb)) // verify modus
                            {
                                if (SignApplication(_currentUpdateModule))
                                    result = true;
                            }
                        }
                    }
                    else
                    {

                        // Every other module must first be switched into its bootloader.
                        if (StartBootloader(_currentUpdateModule))
                        {
                            if (SendFile(ref linesInProgramUpdateFile, true, pb)) // programmodus
                            {
                                if (SendFile(ref linesInProgramUpdateFile, false, pb)) // verify modus
                                {
                                    if (SignApplication(this._currentUpdateModule))
                                        result = true;
                                }
                            }
                        }
                    }
                }
                else
                    result = true;
            }
            return result;
        }

        /// <summary>
        /// Sends the sign-application sub-command. MAIN must answer 0 (CCMD_OK) in byte 1, and a
        /// sub-board must answer ACK. Any other outcome, or no reply, sets
        /// CCMD_SIGN_APPLICATION_ERROR with a message naming the module.
        /// </summary>
        public bool SignApplication(ModuleHardwareAddress deviceAddress)
        {
            bool result = false;
            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            Array.Clear(outBuf, 0, outBuf.Length);

            if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
            {
                outBuf[1] = (byte)ModuleBootloaderCommands.BC_Firm_Update; // 0x40
                outBuf[2] = (byte)UpdateSubCommand.USC_SignApplication; // 5;
            }
            else
            {
                outBuf[1] = (byte)deviceAddressToConfigData(deviceAddress);
                outBuf[2] = 5;
                outBuf[3] = (byte)ModuleBootloaderCommands.BC_Firm_Update; // 0x40
                outBuf[4] = (byte)UpdateSubCommand.USC_SignApplication; // 5;
            }
            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
                {
                if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                {
                    if (inBuf[1] == (byte)UpdateResult.CCMD_OK)
                        result = true;
                }
                else if (inBuf[1] == (byte)MessageAckNak.MSG_ACK)
                    result = true;
                else
                    result = false;
            }
            if(!result)
            {
                this._updateResultStr = "Failed to sign " + this.ModuleAddressToStr(deviceAddress) + " application";
                this._updateResult = UpdateResult.CCMD_SIGN_APPLICATION_ERROR;
            }
            return result;
        }

        /// <summary>
        /// Reads the identification serial number. The text is taken from reply byte 3 up to the
        /// first byte below 32. Returns null without a successful reply, and an empty string when
        /// byte 3 is already a control byte; only a non-empty result updates IDSerialNumber.
        /// </summary>
        public string ReadSerialNumberStr()
        {
            string result = null;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            outBuf[0] = 0x00;
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_SERIALNUMBER;
            outBuf[2] = 0x01;

            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
            {
                if (inBuf[1] == 0x01)
                {
                    if (inBuf[3] < 32)
                    {
                        result = "";
                    }
                    else
                    {
                        int ix = 3;
                        // A printable run reaching the end of the buffer is taken whole, so a
                        // missing terminator stops at the array end.
                        while (ix < inBuf.Length && inBuf[ix] >= 32)
                        {
                            ix++;
                        }
                        byte[] serialArray = new byte[ix - 3];
                        Array.Copy(inBuf, 3, serialArray, 0, ix - 3);
                        // Decoded with the platform's default encoding, so bytes above 127 may
                        // decode differently on different systems.
                        result = System.Text.Encoding.Default.GetString(serialArray);
                        _idSerialNumber = result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the serial number from byte 4 onwards, followed by a zero byte. At most 59
        /// characters fit, each sent as the low byte of its UTF-16 code. Success needs reply byte 1
        /// equal to 0x01.
        /// </summary>
        public bool WriteSerialNumber(string newSerialNumber)
        {
            bool result = false;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            char[] newSerial = newSerialNumber.ToCharArray();

            outBuf[0] = 0x00;
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_SERIALNUMBER;
            outBuf[2] = 0x02;

            int ix;
            // The limit of outBuf.Length - 6 keeps the terminator at index 63 or lower.
            for (ix = 0; ix < newSerialNumber.Length && ix < (outBuf.Length - 6); ix++)
                outBuf[ix + 4] = (byte)newSerial[ix];
            outBuf[ix + 4] = 0; // terminating 0

            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 250))
            {
                if (inBuf[1] == 0x01)
                {
                    result = true;

                }
            }
            return result;
        }


        /// <summary>
        /// Reads four 32-bit floats from reply bytes 3 to 18: left offset, left factor, right
        /// offset, right factor. The ref arguments are changed only after a successful reply.
        /// </summary>
        public bool ReadCalibration(ref float calLOffset, ref float calLFactor, ref float calROffset, ref float calRFactor)
        {
            bool result = false;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            outBuf[0] = 0x00;
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_CALIBRATIONFACTORS;
            outBuf[2] = 0x01;

            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
            {
                if (inBuf[1] == 0x01)
                {
                    try
                    {

                        // Bytes are weighted little-endian, then reinterpreted as a float: 00 00
                        // 80 3F gives 0x3F800000, which is 1.0. In the default unchecked context a
                        // high byte of 128 or more wraps the int, and the cast to UInt32 keeps the
                        // same 32 bits.
                        UInt32 calParm = (UInt32)(inBuf[3] + (256 * inBuf[4]) + (65536 * inBuf[5]) + (16777216 * inBuf[6]));    //protocol is little endian
                        calLOffset = BitConverter.ToSingle(BitConverter.GetBytes(calParm), 0);
                        calParm = (UInt32)(inBuf[7] + (256 * inBuf[8]) + (65536 * inBuf[9]) + (16777216 * inBuf[10]));       //protocol is little endian
                        calLFactor = BitConverter.ToSingle(BitConverter.GetBytes(calParm), 0);
                        calParm = (UInt32)(inBuf[11] + (256 * inBuf[12]) + (65536 * inBuf[13]) + (16777216 * inBuf[14]));   //protocol is little endian
                        calROffset = BitConverter.ToSingle(BitConverter.GetBytes(calParm), 0);
                        calParm = (UInt32)(inBuf[15] + (256 * inBuf[16]) + (65536 * inBuf[17]) + (16777216 * inBuf[18]));            //protocol is little endian
                        calRFactor = BitConverter.ToSingle(BitConverter.GetBytes(calParm), 0);

                        result = true;
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads two little-endian UInt16 values from reply bytes 3-4 and 5-6; bytes 3 = 0x10 and 4
        /// = 0x01 give shiftLeft = 272.
        /// </summary>
        public bool GetShiftValues(ref UInt16 shiftLeft, ref UInt16 shiftRight)
        {
            bool result = false;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            outBuf[0] = 0x00;
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_TEST_GAIN_SWITCH;
            outBuf[2] = 0x03;  // 0x03 = typeconversion shift values


            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
            {
                if (inBuf[1] == 0x01)
                {
                    try
                    {
                        shiftLeft = (ushort)(inBuf[3] + (256 * inBuf[4]));    // little endian
                        shiftRight = (ushort)(inBuf[5] + (256 * inBuf[6]));   // little endian

                        result = true;
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }
            return result;
        }




        /// <summary>
        /// Sends a volume scaled by 100 as a little-endian 16-bit value in bytes 4 and 5, and reads
        /// back a float from reply bytes 3 to 6. Returns false when no reply or a status other than
        /// 0x01 arrives.
        /// </summary>
        public bool ConvertGainSwitchValue(float volume, ref float switchValue)
        {
            bool result = false;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            // The scaled value is truncated: 12.5 gives 1250 = 0x04E2, sent as E2 04. Only the low
            // 16 bits are sent.
            UInt32 tmpData = (UInt32)(volume * 100);
            outBuf[0] = 0x00;
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_TEST_GAIN_SWITCH;
            outBuf[2] = 0x01;

            outBuf[4] = (byte)(tmpData & 0xFF);    // little endian
            outBuf[5] = (byte)((tmpData>>8) & 0xFF);   // little endian


            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100))
            {
                if (inBuf[1] == 0x01)
                {
                    try
                    {
                        UInt32 parm = (UInt32)(inBuf[3] + (256 * inBuf[4]) + (65536 * inBuf[5]) + (16777216 * inBuf[6]));    //protocol is little endian
                        switchValue = BitConverter.ToSingle(BitConverter.GetBytes(parm), 0);

                        result = true;
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }
            return result;
        }




        /// <summary>
        /// Writes one channel's offset and factor as two 4-byte floats from byte 4; byte 2 selects
        /// the channel, 0x02 for left and 0x03 for right. A 100 ms pause follows every attempt,
        /// whether or not it succeeded.
        /// </summary>
        public bool WriteCalibration(bool leftSide, float calOffset, float calFactor)
        {
            bool result = false;

            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            outBuf[0] = 0x00;
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_CALIBRATIONFACTORS;
            if(leftSide) 
                outBuf[2] = 0x02;  // = typeconversion channel L
            else
                outBuf[2] = 0x03;  // = typeconversion channel R

            // BitConverter uses the host's byte order, which matches the little-endian order the
            // read side assumes on common PC platforms.
            byte[] dataOffsetArray = BitConverter.GetBytes(calOffset);
            byte[] dataFactorArray = BitConverter.GetBytes(calFactor);

            int bufIx = 0, inBufIx = 4;
            for (bufIx = 0; bufIx < 4; bufIx++)
                outBuf[inBufIx++] = dataOffsetArray[bufIx];
            for (bufIx = 0; bufIx < 4; bufIx++)
                outBuf[inBufIx++] = dataFactorArray[bufIx];


            if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, UPDATE_RECORD_ROOM_SIZE))
            {
                if (inBuf[1] == 0x01)
                {
                    result = true;
                    
                }
            }
            Thread.Sleep(100);  // to give bootloader time to process mesages
            return result;
        }

        /// <summary>
        /// Reads up to six update-log records starting at index. Returns null for a count of 0,
        /// when nothing replies, or when reply status is neither 0x01 nor 0x02. Otherwise the list
        /// holds the records up to the first empty one.
        /// </summary>
        public List<UpdateLogRecord> ReadUpdateLogRecords(int index, int Count)
        {
            List<UpdateLogRecord> result = null;

            if (Count > 6) //log capacity
                Count = 6;

            if (Count == 0)
                return null;

            byte[] datagram = new byte[65];
            byte[] inBuf = new byte[65];

            datagram[0] = 0x00;
            datagram[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_VERSIONINFO;
            datagram[2] = 0x01; //read
            // The index is split into a low byte in 3 and a high byte in 5: index 300 sends 0x2C
            // and 0x01.
            datagram[3] = (byte)index; // read from index
            datagram[4] = (byte)(Count); // read number of records
            datagram[5] = (byte) (index >> 8);


            if (ReadAfterWriteUsbCommand(ref datagram, ref inBuf, 100))
            {
                if (inBuf[1] == 0x01 || inBuf[1] == 0x02)
                {
                    int dataStart = 0;
                    result = new List<UpdateLogRecord>(Count);

                    // Record n starts at reply byte 3 + 8n: build, minor, major, signed result,
                    // then a little-endian seconds count in the next four bytes.
                    for (int recordCount = 0; recordCount < Count; recordCount++)
                    {
                        UInt32 secondsSince2020 = (UInt32)(inBuf[dataStart + 7] + (256 * inBuf[dataStart + 8]) + (65536 * inBuf[dataStart + 9]) + (16777216 * inBuf[dataStart + 10]));    //protocol is little endian
                        // A zero timestamp marks an unused slot and ends the list.
                        if (secondsSince2020 == 0)   // no use to import empty records
                            break;

                        UpdateLogRecord nextUpdateRecord = new UpdateLogRecord();
                        nextUpdateRecord.versionBCD.build = inBuf[dataStart + 3];
                        nextUpdateRecord.versionBCD.minor = inBuf[dataStart + 4];
                        nextUpdateRecord.versionBCD.major = inBuf[dataStart + 5];
                        nextUpdateRecord.versionBCD.updateResult = (UpdateResult)((sbyte)inBuf[dataStart + 6]);
                        nextUpdateRecord.secondsSince2020 = secondsSince2020;

                        result.Add(nextUpdateRecord);

                        dataStart += 8;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Builds a log record for the given version and result, stamped with the current time, and
        /// writes it to the device. The write layout starts at byte 4, one byte later than the read
        /// layout. Success needs reply byte 1 equal to 0x01.
        /// </summary>
        public bool WriteUpdateLogRecord(int majorVersion, int minorVersion, int buildVersion, UpdateResult updateResult)
        {
            bool result = false;
            UpdateLogRecord ulr = new UpdateLogRecord();
            ulr.versionBCD.build = (byte)buildVersion;
            ulr.versionBCD.minor = (byte)minorVersion;
            ulr.versionBCD.major = (byte)majorVersion;
            ulr.versionBCD.updateResult = updateResult;
            // Local time is stored as seconds since the epoch used by ConvertFromRenritroTimestamp,
            // which is a UTC value, so the stored time is offset by the PC's time zone.
            ulr.SetRecordTime(DateTime.Now);

            byte[] datagram = new byte[65];
            byte[] inBuf = new byte[65];

            datagram[0] = 0x00;
            datagram[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_VERSIONINFO;
            datagram[2] = 0x02; //write
            datagram[4] = ulr.versionBCD.build;
            datagram[5] = ulr.versionBCD.minor;
            datagram[6] = ulr.versionBCD.major;
            // The code is stored as a byte, so -99 goes out as 0x9D and reads back as -99 through
            // the sbyte cast in ReadUpdateLogRecords.
            datagram[7] = (byte)ulr.versionBCD.updateResult;
            // The timestamp is split into four bytes, least significant first.
            datagram[8] = (byte)(ulr.secondsSince2020 & 0x000000FF);
            datagram[9] = (byte)((ulr.secondsSince2020 & 0x0000FF00) >> 8);
            datagram[10] = (byte)((ulr.secondsSince2020 & 0x00FF0000) >> 16);
            datagram[11] = (byte)((ulr.secondsSince2020 & 0xFF000000) >> 24);

            if (ReadAfterWriteUsbCommand(ref datagram, ref inBuf, 250))
            {
                if (inBuf[1] == 0x01)
                    result = true;
            }

            return result;
        }

        /// <summary>
        /// Creates or overwrites a log file next to the bundle with the bundle's name and a .log
        /// extension. It writes the target version, start time and serial number, reading the
        /// serial from the device when it is not known yet. A failure returns false and clears the
        /// log path, which turns AddToLog into a no-op.
        /// </summary>
        public bool StartUpdateLog()
        {
            bool result = true;
            // Runs outside the try block, so the bundle path and file name from SetUpdateInfo or
            // ChangeUpdateInfo must be set; Path.Combine throws on null.
            this._logFilename = System.IO.Path.ChangeExtension(System.IO.Path.Combine(this._bundleFilePath, this._bundleUpdateFilename), ".log");
            try
            {
                if(string.IsNullOrEmpty(_idSerialNumber))
                {
                    ReadSerialNumberStr();
                }
                if (string.IsNullOrEmpty(_idSerialNumber))
                {
                    _idSerialNumber = "not available";
                }

                using (StreamWriter sw = File.CreateText(this._logFilename))
                {
                    sw.WriteLine("Update v" + this.NewMajorVersion + "." + this.NewMinorVersion + "." + this.NewBuildVersion + " started at " + System.DateTime.Now.ToString("f", CultureInfo.CreateSpecificCulture("en-US")));
                    sw.WriteLine("Serialnumber: " + this._idSerialNumber);
                }
            }
            catch
            {
                result = false;
                this._logFilename = "";
            }
            return result;
        }

        /// <summary>
        /// Appends one line when a log file is set. It returns true when no log is set and false
        /// only when the write throws.
        /// </summary>
        public bool AddToLog(string str)
        {
            bool result = true;
            if (!string.IsNullOrEmpty(this._logFilename))
            {
                try
                {
                    using (StreamWriter sw = File.AppendText(this._logFilename))
                    {
                        sw.WriteLine(str);
                    }
                }
                catch
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the whole log text, or an empty string when no log file is set. Read errors are
        /// not caught here.
        /// </summary>
        public string ReadUpdateLogResult()
        {
            string retValue = null;
            if (!string.IsNullOrEmpty(this._logFilename))
            {
                using (StreamReader sr = new StreamReader(this._logFilename))
                {
                    retValue = sr.ReadToEnd();
                }
            }
            else
                retValue = "";
            return retValue;
        }

        /// <summary>
        /// Makes MAIN the bus controller. The request form depends on MAIN's status: application
        /// (0) uses the bus request command, and bootloader (1) uses the make-busmaster query. Any
        /// other status returns false at once, without setting the result fields. Up to three
        /// attempts, each with a 1 s reply timeout.
        /// </summary>
        public bool SetMainBusController()
        {
            bool result = false;

            byte[] datagram = new byte[65];
            byte[] inBuf = new byte[65];

            int bootloaderStatus = GetModuleStatus(ModuleHardwareAddress.HW_ADDRESS_MAIN);
            datagram[0] = 0x00;
            if (bootloaderStatus == 0)
                datagram[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_REQ_BUS;
            else if (bootloaderStatus == 1)
            {
                datagram[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_QUERY;
                datagram[2] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_MAKE_MAIN_BUSMASTER;
            }
            else
                return false;

            int tryCnt = 0;
            // The 250 ms pause follows only a missing reply; a reply with a status other than 0x01
            // is retried at once.
            while (!result && ++tryCnt <=3)
            {
                if (ReadAfterWriteUsbCommand(ref datagram, ref inBuf, 1000))
                {
                    if (inBuf[1] == 0x01)
                        result = true;
                }
                else
                    Thread.Sleep(250);
            }
            if(!result)
            {
                this._updateResultStr = "Failed to setup main module";
                _updateResult = UpdateResult.CCMD_MODULE_SETUP_FAILURE;
            }

            return result;
        }

        /// <summary>
        /// Gives the bus back with the release command. It uses the same three-attempt pattern as
        /// SetMainBusController and sets CCMD_MODULE_SETUP_FAILURE on failure.
        /// </summary>
        public bool ReleaseMainBusController()
        {
            bool result = false;

            byte[] datagram = new byte[65];
            byte[] inBuf = new byte[65];

            datagram[0] = 0x00;
            datagram[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_REL_BUS;

            int tryCnt = 0;
            while (!result && ++tryCnt <= 3)
            {
                if (ReadAfterWriteUsbCommand(ref datagram, ref inBuf, 1000))
                {
                    if (inBuf[1] == 0x01)
                        result = true;
                }
                else
                    Thread.Sleep(250);
            }
            if (!result)
            {
                this._updateResultStr = "Failed to release main busmaster";
                _updateResult = UpdateResult.CCMD_MODULE_SETUP_FAILURE;
            }

            return result;
        }

        /// <summary>
        /// Formats bytes as one Intel HEX record with the given type and address. lineLen caps how
        /// many bytes of data go in: the SPI methods use 1 for the program-mode record, 0 for the
        /// end-of-file record and the default 16 for the info record.
        /// </summary>
        private string CreateHexLine(int address, in byte[] data, IntelHexRecordType hexRecordType, int lineLen = 16)
        {
            //sample intelhex line :10010000214601360121470136007EFE09D2190140

            StringBuilder buf = new StringBuilder(50);
            int i, checksum;
            byte type = (byte)hexRecordType;
            int lineLenCounter = 0, lineOffset = 0, remainingLineLenCounter = 0;

            // The remaining count is capped at lineLen before the loop, so the loop runs once and
            // a single record is returned.
            remainingLineLenCounter = data.Length;
            if (lineLen == 0)
                remainingLineLenCounter = 0;
            else
                if (remainingLineLenCounter > lineLen)
                remainingLineLenCounter = lineLen;
            do
            {
                if (lineOffset>0)
                    buf.Append("\r");     //only add crlf between lines
                if (remainingLineLenCounter > lineLen)
                {
                    lineLenCounter = lineLen;
                    remainingLineLenCounter -= lineLen;
                }
                else
                {
                    lineLenCounter = remainingLineLenCounter;
                    remainingLineLenCounter = 0;
                }
                buf.Clear();
                buf.Append(":");
                buf.Append(lineLenCounter.ToString("X2"));
                buf.Append(address.ToString("X4"));
                buf.Append(type.ToString("X2"));

                if(lineLenCounter>0)
                    buf.Append(BitConverter.ToString(data, lineOffset, lineLenCounter).Replace("-",""));
                
                // The checksum covers count, both address bytes, type and data. For the
                // end-of-file call, 0x00 + 0x00 + 0x00 + 0x01 = 1 gives 0xFF and ":00000001FF".
                checksum = lineLenCounter;
                checksum += ((address >> 8) & 0xFF) + (address & 0xFF);
                checksum += type;

                for (i = 0; i < lineLenCounter; i++)
                {
                    checksum += data[lineOffset + i];
                }

                lineOffset += lineLen;
                checksum = ((-checksum) & 0xFF);
                buf.Append((checksum).ToString("X2"));
            } while (remainingLineLenCounter > 0);

            return buf.ToString();
        }

        /// <summary>
        /// Writes a hex file into the front board's SPI memory. The order is: file exists, MAIN
        /// becomes bus controller, FRONT enters its bootloader, then programming mode. The file's
        /// records are wrapped in an info record, a program-mode record and an end-of-file record
        /// and sent one by one. Any step that fails returns false.
        /// </summary>
        public bool SetFrontSPImemory(string filename)
        {
            bool result = true;
            List<string> lines = new List<string>();

            if(File.Exists(filename))
            {
                if(SetMainBusController())
                {
                    if(StartBootloader(ModuleHardwareAddress.HW_ADDRESS_FRONT))
                    {
                        if (this.PrepareUpdate(ModuleHardwareAddress.HW_ADDRESS_FRONT)==UpdateResult.CCMD_OK)
                        {
                            byte[] b = new byte[16];
                            b[0] = (byte)IntelHexPGMType.PGM_FRONT_SPI_MEMORY;
                            // With 0x22 as its single data byte this record reads ":01000081225C"
                            // (1 + 0x81 + 0x22 = 0xA4, and -0xA4 & 0xFF = 0x5C). The PGM check in
                            // SendFile uses the same form.
                            lines.Add(CreateHexLine(0, b, IntelHexRecordType.INTEL_HEX_PGMMODE_TYPE, 1));
                            // Only lines starting with ':' are kept; other lines are ignored, and
                            // ':' lines of 10 characters or fewer set result to false.
                            foreach (string currentline in File.ReadLines(filename))
                            {
                                if (currentline.Length > 0)
                                {
                                    if (currentline.StartsWith(":"))
                                    {
                                        if (currentline.Length > 10)
                                        {
                                            lines.Add(currentline);
                                        }
                                        else
                                        {
                                            result = false;
                                        }
                                    }
                                }
                            }
                            // More than one entry means the file gave at least one record; with
                            // only the program-mode record, nothing is sent.
                            if( lines.Count > 1)
                            {
                                b[0] = (byte)IntelHexPGMType.PGM_NONE;
                                lines.Add(CreateHexLine(0, b, IntelHexRecordType.INTEL_HEX_ENDOFFILE_RECORD, 0));
                                // The count includes the program-mode and end-of-file records but
                                // not the info record inserted next: 100 file records give 102,
                                // stored little-endian as 0x66 0x00 0x00 0x00.
                                UInt32 linesToBurnCount = (UInt32)lines.Count;
                                b[0] = (byte)(linesToBurnCount & 0xFF);
                                b[1] = (byte)((linesToBurnCount >> 8) & 0xFF);
                                b[2] = (byte)((linesToBurnCount >> 16) & 0xFF);
                                b[3] = (byte)((linesToBurnCount >> 24) & 0xFF);
                                b[4] = 0;
                                b[5] = 0;
                                b[6] = 0;
                                b[7] = 0;
                                b[8] = (byte)'D';
                                b[9] = (byte)'I';
                                b[10] = (byte)'Y';
                                b[11] = (byte)'P';
                                b[12] = (byte)'R';
                                b[13] = (byte)'E';
                                b[14] = (byte)'-';
                                // The tag ends with the PGM type's high nibble as a hex digit,
                                // 0x22 >> 4 = 2 giving '2', the board's address digit.
                                b[15] = (byte)this.bin2hex[(int)IntelHexPGMType.PGM_FRONT_SPI_MEMORY >> 4];
                                // Inserted at the front, so the device receives the info record
                                // first, then the program-mode record, the data, and the
                                // end-of-file record last.
                                lines.Insert(0, CreateHexLine(0, b, IntelHexRecordType.INTEL_HEX_INFO_TYPE));
                                result = true;
                                for (int i = 0; i < lines.Count; i++)
                                {
                                    // The first record that fails to send or is refused ends the
                                    // sending, and the method reports false.
                                    if (this.SendUpdateHexLine(ModuleHardwareAddress.HW_ADDRESS_FRONT, lines[i], true) != UpdateResult.CCMD_OK)
                                    {
                                        result = false;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                            result = false;

                    }
                    else
                        result = false; ;
                }
                else
                    result = false;
            }
            else
                result = false;
            return result;
        }

        /// <summary>
        /// Same sequence as SetFrontSPImemory, aimed at the DIGIN board. The program-mode record is
        /// ":01000081324C" (1 + 0x81 + 0x32 = 0xB4, and -0xB4 &amp; 0xFF = 0x4C), and the tag digit
        /// is '3'.
        /// </summary>
        public bool SetDIGINSPImemory(string filename)
        {
            bool result = true;
            List<string> lines = new List<string>();

            if (File.Exists(filename))
            {
                if (SetMainBusController())
                {
                    if (StartBootloader(ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                    {
                        if (this.PrepareUpdate(ModuleHardwareAddress.HW_ADDRESS_DIGIN) == UpdateResult.CCMD_OK)
                        {
                            byte[] b = new byte[16];
                            // The PGM type selects DIGIN's SPI memory, and every record, including
                            // the framing ones, is sent to HW_ADDRESS_DIGIN.
                            b[0] = (byte)IntelHexPGMType.PGM_DIGIN_SPI_MEMORY;
                            lines.Add(CreateHexLine(0, b, IntelHexRecordType.INTEL_HEX_PGMMODE_TYPE, 1));
                            foreach (string currentline in File.ReadLines(filename))
                            {
                                if (currentline.Length > 0)
                                {
                                    if (currentline.StartsWith(":"))
                                    {
                                        if (currentline.Length > 10)
                                        {
                                            lines.Add(currentline);
                                        }
                                        else
                                        {
                                            result = false;
                                        }
                                    }
                                }
                            }
                            if (lines.Count > 1)
                            {
                                b[0] = (byte)IntelHexPGMType.PGM_NONE;
                                lines.Add(CreateHexLine(0, b, IntelHexRecordType.INTEL_HEX_ENDOFFILE_RECORD, 0));
                                UInt32 linesToBurnCount = (UInt32)lines.Count;
                                b[0] = (byte)(linesToBurnCount & 0xFF);
                                b[1] = (byte)((linesToBurnCount >> 8) & 0xFF);
                                b[2] = (byte)((linesToBurnCount >> 16) & 0xFF);
                                b[3] = (byte)((linesToBurnCount >> 24) & 0xFF);
                                b[4] = 0;
                                b[5] = 0;
                                b[6] = 0;
                                b[7] = 0;
                                b[8] = (byte)'D';
                                b[9] = (byte)'I';
                                b[10] = (byte)'Y';
                                b[11] = (byte)'P';
                                b[12] = (byte)'R';
                                b[13] = (byte)'E';
                                b[14] = (byte)'-';
                                b[15] = (byte)this.bin2hex[(int)IntelHexPGMType.PGM_DIGIN_SPI_MEMORY >> 4];
                                lines.Insert(0, CreateHexLine(0, b, IntelHexRecordType.INTEL_HEX_INFO_TYPE));
                                result = true;
                                for (int i = 0; i < lines.Count; i++)
                                {
                                    if (this.SendUpdateHexLine(ModuleHardwareAddress.HW_ADDRESS_DIGIN, lines[i], true) != UpdateResult.CCMD_OK)
                                    {
                                        result = false;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                            result = false;

                    }
                    else
                        result = false; ;
                }
                else
                    result = false;
            }
            else
                result = false;
            return result;
        }

        /// <summary>
        /// Both semaphores have a maximum count of 1. Each HidDeviceLogic instance has its own, so
        /// read-after-write calls on two devices cannot consume each other's signals.
        /// </summary>
        private SemaphoreSlim _dataPacketReceived = new SemaphoreSlim(0,1);
        /// <summary>
        /// ReadAfterWriteUsbCommand releases this one after a write, so the reader thread ends its
        /// wait and polls for the reply at once. Field initializers run before the constructor
        /// body, so both semaphores exist before the reader thread starts.
        /// </summary>
        private SemaphoreSlim _dataPacketTransmit = new SemaphoreSlim(0,1);
    }

    public static class ModuleHardwareAddressExtensions
    {
        /// <summary>
        /// The next address in the enum's declared order; HW_ADDRESS_INVALID after the last one,
        /// which ends the update loop.
        /// </summary>
        public static HidDeviceLogic.ModuleHardwareAddress Next(this HidDeviceLogic.ModuleHardwareAddress address)
        {
            // Enum.GetValues returns the values sorted by numeric value: INVALID, MAIN, FRONT,
            // DIGIN, PHONO, EQ, HTS. FRONT gives DIGIN, EQ gives HTS, and HTS gives INVALID. A
            // value not in the enum makes IndexOf return -1, so index 0 gives INVALID as well.
            var addresses = (HidDeviceLogic.ModuleHardwareAddress[])Enum.GetValues(typeof(HidDeviceLogic.ModuleHardwareAddress));
            int ix = Array.IndexOf(addresses, address) + 1;
            return ix < addresses.Length ? addresses[ix] : HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_INVALID;
        }
    }
}
