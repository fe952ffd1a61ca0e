/*
 * Main window that lists each pre-amp as it attaches or detaches and reports its firmware and
 * module state. HidScanner delivers DeviceStateEvent through MainController. On attach the form
 * hides and sends one query report to the mainboard. It then decodes the reply's versions and
 * bootloader flags, passes them to the device and MainController, and warns about modules left in
 * a bootloader or an interrupted update. On detach it flags an interrupted update, clears the
 * serial number and shows itself again. InformUpdateInfo lets other threads append lines to the
 * list.
 */
using System;
using System.Text;
using System.Windows.Forms;
using HIDInterface;

namespace DIYPre_ConfigTool
{
  public partial class MainForm : Form
  {
    /// <summary>
    /// Cleared on detach; bRestoreScreen_Click reopens this device's edit form while it is set.
    /// </summary>
    private HidDevice _lastHiddenDevice;
    private String _retrieveUpdateInfoResult;
    private bool _newVersionInformed;
    /// <summary>
    /// Set when an attached device reports an update in progress. On detach, this and the device's
    /// own flag together decide whether the update was cut off.
    /// </summary>
    private bool _updateStarted;
    /// <summary>
    /// Read by MainForm_Shown to warn once the form is visible again; reset on every attach.
    /// </summary>
    private bool _updateInterrupted;
    public MainForm()
    {
      InitializeComponent();
      _retrieveUpdateInfoResult = "";
      _newVersionInformed = false;
      _lastHiddenDevice = null;
      _updateStarted = false;

      // Program.mainController is assigned before enableScanner is called, because attach events
      // read it inside DeviceStateEvent.
      Program.mainController = new MainController(DeviceStateEvent, this /*synchronization context of main form */);
      Program.mainController.enableScanner();
    }

    public HidDevice LastHiddenDevice { get { return _lastHiddenDevice; } set { _lastHiddenDevice = value; } }


    private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      Program.mainController.Close();
    }

    private string CheckBootloaderRunning(bool bootldrRunning)
    {
      if (bootldrRunning)
      {
        return " (bootloader active)";
      }
      return "";
    }

    /// <summary>
    /// Updates controls directly, so it depends on being called on the form's thread, which the
    /// scanner's synchronization context provides.
    /// </summary>
    private void DeviceStateEvent(HidDeviceLogic device, AttachDetachEnum attachDetached)
    {
      switch (attachDetached)
      {
        case AttachDetachEnum.AD_ATTACHED:
          {
            // The form stays hidden while a device is attached and shows again on detach.
            Hide();
            lbInfo.Items.Add("DIY-PRE Amplifier connected\r");
            lbInfo.Items.Add($"Manufacturer= {device.ManufacturerString}\r");
            lbInfo.Items.Add($"ProductString= {device.ProductString}\r");
            lbInfo.Items.Add($"SerialNumber= {device.SerialnumberString}\r");
            if (device.UpdateStarted)
            {
              _updateStarted = true;
            }
            _updateInterrupted = false;
            // Index 0 holds the report index and the rest is the report. Bytes 1 to 3 select the
            // mainboard info query.
            Byte[] txBuf = new Byte[65];
            Byte[] rxBuf = new Byte[65];
            txBuf[0] = 0; // This is the report index as expected by the lower layer driver
            txBuf[1] = (byte)DIYUSBCommands.USBCOM_USB_QUERY;
            txBuf[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            txBuf[3] = (byte)DIYConfigToolSubCommands.CTSC_QUERY;
            float hwVersion;
            Byte fwBuild;
            Byte fwMinor;
            Byte fwMajor;
            bool isBluetooth = false;
            bool mainBootloaderRunning;
            bool frontBootloaderRunning;
            bool digInBootloaderRunning;
            bool phonoBootloaderRunning;
            bool eqBootloaderRunning;

            // first connect to mainboard
            if (device.ReadAfterWriteUsbCommand(ref txBuf, ref rxBuf, 100))
            {
              // Reply bytes used below: [1] run mode; [3] and [5] application and bootloader
              // versions in BCD; [4] hardware version in BCD. Bit 0 of [6], [12], [19], [24] and
              // [29] holds the per-module bootloader flags; bit 1 of [12] marks Bluetooth; [58] to
              // [60] hold the bundle build, minor and major.
              hwVersion = HidDeviceLogic.BcdToFloat(rxBuf[4]);
              fwBuild = rxBuf[58];
              fwMinor = rxBuf[59];
              fwMajor = rxBuf[60];
              isBluetooth = (rxBuf[12] & 0x02) != 0;
              mainBootloaderRunning = (rxBuf[6] & 0x01) != 0;
              frontBootloaderRunning = (rxBuf[12] & 0x01) != 0;
              digInBootloaderRunning = (rxBuf[19] & 0x01) != 0;
              phonoBootloaderRunning = (rxBuf[24] & 0x01) != 0;
              eqBootloaderRunning = (rxBuf[29] & 0x01) != 0;

              float appFwVersion;
              float bootFwVersion;
              // -1 marks a version as unknown so the checks below skip its line. E.g. mode 2
              // leaves appFwVersion at -1 and lists only the bootloader version; any mode other
              // than 1 or 2 also marks the hardware unknown.
              switch (rxBuf[1])
              {
                case 1:
                  lbInfo.Items.Add("Mainboard application is running\r");
                  if (isBluetooth)
                  {
                    lbInfo.Items.Add("Bluetooth module installed\r");
                  }
                  appFwVersion = HidDeviceLogic.BcdToFloat(rxBuf[3]);
                  bootFwVersion = -1.0f;
                  break;

                case 2:
                  lbInfo.Items.Add("Mainboard bootloader is running\r");
                  appFwVersion = -1f;
                  bootFwVersion = HidDeviceLogic.BcdToFloat(rxBuf[5]);
                  break;

                default:
                  lbInfo.Items.Add("Don't know what connected\r");
                  appFwVersion = -1f;
                  bootFwVersion = -1f;
                  hwVersion = -1f;
                  break;
              }
              if (appFwVersion >= 0.0)
              {
                lbInfo.Items.Add($"Mainboard application firmware version= {appFwVersion:0.0}\r");
              }
              if (bootFwVersion >= 0.0)
              {
                lbInfo.Items.Add($"Mainboard bootloader firmware version= {bootFwVersion:0.0}\r");
              }
              if (hwVersion >= 0)
              {
                lbInfo.Items.Add($"Hardware version= {hwVersion:0.0}\r");
              }
              else
              {
                lbInfo.Items.Add($"Unable to detect hardware\r");
              }
              lbInfo.Items.Add($"Loaded bundlefirmware version: v{fwMajor}.{fwMinor}.{fwBuild}");

              Program.mainController.ExtractFirmwareVersions(hwVersion);

              // With no forced bundle file set in the controller, the update is treated as a web
              // update.
              device.IsWebUpdate = (Program.mainController.ForcedBundleUpdateFile == null);

              device.SetUpdateInfo(hwVersion, appFwVersion, fwBuild, fwMinor, fwMajor, isBluetooth);
              device.ShowUpdateButtonOnEditForm();
              // The serial read from the PCB takes precedence. If it is null or empty, whatever
              // the user typed into the box is used instead.
              Program.mainController.PcbSerialnumber = device.ReadSerialNumberStr();
              if (Program.mainController.PcbSerialnumber == null || Program.mainController.PcbSerialnumber.Length == 0)
              {
                Program.mainController.PcbSerialnumber = edSerialNumber.Text;
              }
              else
              {
                edSerialNumber.Text = Program.mainController.PcbSerialnumber;
              }

              // bootFwVersion stays -1 unless the mainboard bootloader answered, so this branch
              // covers the running application and unknown modes.
              if (bootFwVersion <= 0.0)  // bootloader not running? ( could have been running in case of update-error rollback
              {
                // Skipped while the device's restored state says an update is under way.
                if (device.UpdateStarted == false)  // only in case not yet updated, do action, otherwise info will screw up uploaded files.
                {
                  // The overview is fetched only while the device's module list is still empty.
                  if (device.ModuleListCount == 0)
                  {
                    device.GetDeviceOverview(hwVersion, appFwVersion);
                  }

                  StringBuilder str = new StringBuilder();
                  if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT) && frontBootloaderRunning)
                  {
                    str.AppendLine("- FRONT bootloader is running");
                  }
                  if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN) && digInBootloaderRunning)
                  {
                    str.AppendLine("- DIGIN bootloader is running");
                  }
                  if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO) && phonoBootloaderRunning)
                  {
                    str.AppendLine("- PHONO bootloader is running");
                  }
                  if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_EQ) && eqBootloaderRunning)
                  {
                    str.AppendLine("- EQ bootloader is running");
                  }

                  // Only modules present in the overview and flagged as in bootloader are listed;
                  // an empty builder means no warning.
                  if (str.Length > 0)
                  {
                    str.Insert(0, "The connected device seems to be updated or is in error state. Did you forget to power-cycle the PREAMP after updating the firmware? " +
                                    "If so, please power-cycle the device before continuing.\rIf the update failed, please try again.\rDetected bootloaders:\r");
                    MessageBox.Show(str.ToString(), "Bootloaders detected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                  }
                }
              }
              else if (device.FirstAttach)
              {
                MessageBox.Show("It appears that the DIYPREAMP is in an interrupted update state. Recovery of the main-module will now commence.\r" +
                                 "Only the main-module will be updated!\r" +
                                 "Please hit one of the update buttons in 'Update settings'",
                                 "DIYPREAMP already update-state",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Warning);
                device.mainUpdateOnly = true;
              }

              // While an update is under way, the module checks below use the module list restored
              // by HidScanner rather than a fresh overview.
              lbInfo.Items.Add($"Found MAIN module" + CheckBootloaderRunning(mainBootloaderRunning));
              if (mainBootloaderRunning)
              {
                lbInfo.Items.Add("Please update mainboard first. The updateprocess can then continue using the mainboard application.");
              }
              if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT))
              {
                lbInfo.Items.Add($"Found FRONT module" + CheckBootloaderRunning(frontBootloaderRunning));
              }
              if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN))
              {
                lbInfo.Items.Add($"Found DIGIN module" + CheckBootloaderRunning(digInBootloaderRunning));
              }
              if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO))
              {
                lbInfo.Items.Add($"Found PHONO module" + CheckBootloaderRunning(phonoBootloaderRunning));
              }
              if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_EQ))
              {
                lbInfo.Items.Add($"Found EQ module" + CheckBootloaderRunning(eqBootloaderRunning));
              }
            }
            // not connected succesfully
            else
            {
              lbInfo.Items.Add("Timeout occured on last command\r");
            }
          }
          break;

        case AttachDetachEnum.AD_DETACHED:
          // A detach counts as interrupted only if this form saw the update start and the device
          // was updating a module other than main.
          if (_updateStarted && device.UpdateStarted && device.CurrentUpdateModule != HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN)
          {
            _updateInterrupted = true;
          }
          _lastHiddenDevice = null;
          lbInfo.Items.Add("DIY-PRE Amplifier removed\r");
          edSerialNumber.Text = "";
          Program.mainController.PcbSerialnumber = "";
          edSerialNumber.Enabled = true;
          Show();
          MainForm_Shown(this, EventArgs.Empty);
          break;
      }

      // Runs for every state; the restore button is enabled while any device remains connected.
      lblNrOfDevicesConnected.Text = Program.mainController.connectedDevices.Count.ToString();
      bRestoreScreen.Enabled = (Program.mainController.connectedDevices.Count > 0);
      // Scrolls the list so the newest line is visible.
      lbInfo.TopIndex = lbInfo.Items.Count - 1;
    }

    private void bRestoreScreen_Click(object sender, EventArgs e)
    {
      if (_lastHiddenDevice != null)
      {
        _lastHiddenDevice.ShowEditForm();
      }
    }

    public bool NewVersionInformed { get { return _newVersionInformed; } set { _newVersionInformed = value; } }


    /// <summary>
    /// Callable from other threads. It re-enters itself on the UI thread through BeginInvoke, which
    /// does not wait, and uses the blocking Invoke if BeginInvoke throws.
    /// </summary>
    public void InformUpdateInfo(string infoStr, bool popUpMsg = false)
    {
      if (InvokeRequired)
      {
        MethodInvoker del = delegate { InformUpdateInfo(infoStr, popUpMsg); };
        try
        {
          BeginInvoke(del);
        }
        catch (Exception)
        {
          Invoke(del);
        }
      }
      else
      {
        lbInfo.Items.Add(infoStr);
        // Keeps the most recent message.
        _retrieveUpdateInfoResult = infoStr;
        if (popUpMsg)
        {
          MessageBox.Show(infoStr, "Bundle information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }
    }

    private void MainForm_Activated(object sender, EventArgs e)
    {
      // Every activation puts the cursor in the serial number box.
      ActiveControl = edSerialNumber;
    }

    /// <summary>
    /// Shown fires only the first time the form is shown, so the detach that shows the form again
    /// calls this too.
    /// </summary>
    private void MainForm_Shown(object sender, EventArgs e)
    {
      if (_updateInterrupted)
      {
        MessageBox.Show("It appears that the DIYPREAMP update is interrupted. Please re-attach the pre-amp and restart the update procedure",
                         "DIYPREAMP removed",
                         MessageBoxButtons.OK,
                         MessageBoxIcon.Hand);
      }
    }
  }
}
