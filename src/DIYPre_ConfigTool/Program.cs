using System;
using System.Windows.Forms;
using HIDInterface;

namespace DIYPre_ConfigTool
{
  public enum DIYConfigToolSubCommands
  {
    /// <summary>
    /// Has the same value as USBQRYSUBCMD_GET_INFO; the attach query sends both, in bytes 2 and 3.
    /// </summary>
    CTSC_QUERY = 1,         // same as USBQRYSUBCMD_GET_INFO, for mainboard only
                            // the following SCs are for main only
    CTSC_ReadSystemMetrics = 5
  }

  #region USB commands
  public enum DIYUSBCommands
  {
    USBCOM_USB_INVALID = 0,

    USBCOM_USB_QUERY = 1,

    USBCOM_USB_HW_INIT = 6,
    USBCOM_USB_INIT = 10,
    USBCOM_REQ_BUS = 11,
    USBCOM_REL_BUS = 12,

    USBCOM_HWA_FRONTBOARD_CONFIGDATA = 30,
    USBCOM_HWA_MAINBOARD = 31,
    USBCOM_HWA_DIGINBOARD_CONFIGDATA = 32,
    USBCOM_HWA_PHONOBOARD_CONFIGDATA = 33,

    USBCOM_VERSIONINFO = 40,
    USBCOM_SERIALNUMBER = 41,
    USBCOM_CALIBRATIONFACTORS = 42,

    USBCOM_TEST_GAIN_SWITCH = 43,

    USBCOM_FW_UPDATE = 64,  // start firmwareupdate
    USBCOM_CRC_CHECK = 65,  // perform crc check of update data
    USBCOM_TEST = 99
  };

  public enum DIYUSBQUERYSubCommands
  {
    USBQRYSUBCMD_GET_INFO = 1, //employed by mainboard only
    USBQRYSUBCMD_PC_APP_CLOSED = 2, //employed by mainboard only
    USBQRYSUBCMD_MAKE_MAIN_BUSMASTER = 3, //employed by mainboard only
    USBQRYSUBCMD_GET_CONTROL_RECORD = 4,  //employed by mainboard only
    USBQRYSUBCMD_GET_MODULE_STATUS = 5,   // employed by mainboard only

    USBQRYSUBCMD_START_APPLICATION = 98,
    USBQRYSUBCMD_START_BOOTLOADER = 99
  };

  /// <summary>
  /// Commands of parser 1 that the bootloader answers.
  /// </summary>
  public enum DiyPre_Config_AppCommandsEnum
  {
    CMD_DO_WARMSTART = DIYUSBQUERYSubCommands.USBQRYSUBCMD_START_APPLICATION
  };

  public enum DiyPre_Config_ErrorCodeEnum
  {
    EC_NO_ERROR = 0
  };

  /// <summary>
  /// The parameter read request that RetrieveSystemMetrics sends.
  /// </summary>
  public enum DataRequestTypes
  {
    CMD_READ_PARAM = 0x1E
  };

  public enum MainBusRequests
  {
    CMD_READ_SYSTEM_METRICS = 5
  };
  #endregion



  /// <summary>
  /// Result of fetching a bundle; RR_OK is 0, so a default-initialised value reads as success.
  /// </summary>
  public enum RemoteResult
  {
    RR_OK = 0,
    RR_FILE_NOT_FOUND,
    RR_FILE_INVALID,
    RR_GENERAL_ERROR
  }

  /// <summary>
  /// Stream is only meaningful when remoteResult is RR_OK.
  /// </summary>
  public struct remoteData
  {
    public System.IO.Stream data;
    public RemoteResult remoteResult;
  };


  static class Program
  {
    public const Byte APPLICATION_VERSION = 1;
    public static MainController mainController;

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // Must run before the form builds the controller and its scanner, and hid_exit must run only
      // after Application.Run returns and every device is closed.
      HidApi.hid_init();  // libusb should be initialized before any hidSanners are started. Even when not using.

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainForm());

      HidApi.hid_exit();  // close libusb library
    }
  }
}
