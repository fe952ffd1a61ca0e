/*
 * Detects HID devices for the tool, builds the right device object for each, and carries each
 * device's update state across a detach and re-attach. The base scanner calls CreateNewHidDevice
 * for new handles and CallBackAttachDetach on attach and detach. CallBackAttachDetach runs
 * SynchAttachDetach, posted to the synchronization context when one was given. On detach it stores
 * the device's update fields in _parameterPassList under a vendor/product/serial key, and on
 * attach it copies them back before raising the handler. A device removes its own entry through
 * the callback that CreateNewHidDevice sets on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HIDInterface;


namespace DIYPre_ConfigTool
{
  public class HidScanner : HidScannerLogic
  {
    /// <summary>
    /// Context to which attach/detach handling is posted; when null, that handling runs on the scan
    /// thread.
    /// </summary>
    private SynchronizationContext _synchronizationContext;
    /// <summary>
    /// Saved update state per device key. AddParamToList replaces any entry with the same key, so
    /// each key appears at most once.
    /// </summary>
    private List<DIYPre_ConfigTool.ParameterPassClass> _parameterPassList = new List<DIYPre_ConfigTool.ParameterPassClass>();

    /// <summary>
    /// The handler goes both to the base scanner and to the private event that SynchAttachDetach
    /// raises after saving or restoring state.
    /// </summary>
    public HidScanner(List<UsbScanFilter> scanList, attachDetachEvent attachDetachCallback, SynchronizationContext synchronizationContext, int scanIntervalMillisecs = 250) : base(scanList, attachDetachCallback, scanIntervalMillisecs)
    {
      _synchronizationContext = synchronizationContext;
      _MainThreadCallbackAttachDetachEvent += attachDetachCallback;
    }

    private event attachDetachEvent _MainThreadCallbackAttachDetachEvent;

    /// <summary>
    /// When posted, this runs later on the context's thread, so a detach snapshot holds the
    /// device's fields as they are when this runs, not when the scan thread saw the change.
    /// </summary>
    private void SynchAttachDetach(object state)
    {
      HidDeviceLogic dev = ((AttachDetachInfo)state).device;
      AttachDetachEnum ad_state = ((AttachDetachInfo)state).attachDetached;
      string key = string.Empty;
      if (ad_state == AttachDetachEnum.AD_DETACHED)
      {
        // Saved on detach so a device that re-enumerates, e.g. during a firmware update, can get
        // its update state back on the next attach.
        key = CreateKey(dev.VendorId, dev.ProductId, dev.SerialnumberString);
        AddParamToList(key,
                          dev.LogFilename,
                          dev.BundleUpdateFilename,
                          dev.ModuleUpdateFilename,
                          dev.CurrentUpdateModule,
                          dev.LastUpdateResult,
                          dev.LastUpdateResultStr,
                          dev.ProgressMin,
                          dev.ProgressMax,
                          dev.Progress,
                          dev.UpdateStarted,
                          dev.ModulesInstalled,
                          dev.mainUpdateOnly,
                          dev.IsWebUpdate);
        UpdateProgressParam(key, dev.Progress);
      }

      else // attach or initscan
      {
        key = CreateKey(dev.VendorId, dev.ProductId, dev.SerialnumberString);
        // A hit means an earlier detach saved state under this key. MainForm relies on the
        // restored UpdateStarted and on FirstAttach to tell an update it is tracking from an
        // interrupted one.
        DIYPre_ConfigTool.ParameterPassClass par = ListParameter(key);
        if (par != null) // device is known, reinstated after update
        {
          dev.BundleUpdateFilename = par.UpdateBundleFilename;
          dev.ModuleUpdateFilename = par.UpdateDataFilename;
          dev.CurrentUpdateModule = par.UpdateHardwareAddress;
          dev.LastUpdateResultStr = par.LastUpdateResultStr;
          dev.LastUpdateResult = par.LastUpdateResult;
          dev.ProgressMin = par.ProgressMin;
          dev.ProgressMax = par.ProgressMax;
          dev.Progress = par.Progress;
          // Recorded so clearScannerDeviceParamsCallBack can find and remove this entry later.
          dev.ScannerLookupKey = key;
          dev.LogFilename = par.LogFilename;
          dev.UpdateStarted = par.UpdateStarted;
          dev.ModulesInstalled = par.modulesInstalled;
          dev.mainUpdateOnly = par.mainUpdateOnly;
          dev.IsWebUpdate = par.IsWebUpdate;
          dev.FirstAttach = false;
        }
        else
        {
          // No saved state exists for this key, so the device counts as a fresh connection.
          dev.FirstAttach = true;
        }
      }
      // Raised after the save or restore so the handler sees the restored fields. There is no null
      // check here because CallBackAttachDetach only calls this when a handler is subscribed.
      _MainThreadCallbackAttachDetachEvent(dev, ad_state);
    }

    /// <summary>
    /// Builds the key from the ids as four hex digits each, plus the serial without its fifth
    /// character. E.g. vendor 0x345E, product 0x07D0 and serial "0505B12" give "345E.07D0.050512",
    /// the same key as serial "0505X12", so serials differing only in that character map to one
    /// entry.
    /// </summary>
    private string CreateKey(UInt16 vendorId, UInt16 productId, string serialNumber)
    {
      // A serial number of four characters or fewer is used whole.
      if (serialNumber != null)
      {
        string ser = serialNumber.Length > 4 ? serialNumber.Remove(4, 1) : serialNumber;
        return $"{vendorId:X4}.{productId:X4}.{ser}"; ;
      }
      // Every device without a serial shares this one fixed key.
      return "0000.0000." + "H050000";
    }

    /// <summary>
    /// Set on each device by CreateNewHidDevice; senders that are not HidDeviceLogic are ignored.
    /// </summary>
    private void clearScannerDeviceParamsCallBack(object sender)
    {
      if (sender is HidDeviceLogic)
      {
        HidDeviceLogic dev = (HidDeviceLogic)sender;
        RemoveParamFromList(dev.ScannerLookupKey);
      }
    }

    /// <summary>
    /// For vendor 0x345E and product 0x07D0, a fifth serial character 'B' yields
    /// DiyPre_MainBootloader_HidDevice, and any other or missing serial yields
    /// DiyPre_Main_HidDevice. All other ids get a plain HidDevice.
    /// </summary>
    protected override HidDeviceLogic CreateNewHidDevice(IntPtr deviceHandle, UInt16 vendorId, UInt16 productId, string serialNumber, string path, uint usbPacketLen)
    {
      HidDeviceLogic dev = null;

      if (vendorId == 0x345E && productId == 0x07D0)  /*  Vid = 0x345E;  Pid = 2000; */
      {
        if (serialNumber != null)
        {
          // A 'B' as the fifth serial character marks the mainboard bootloader.
          if (serialNumber.Length >= 5 && serialNumber.Substring(4, 1) == "B")
          {
            dev = new DiyPre_MainBootloader_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
          }
          else if (serialNumber.StartsWith("0505"))
          {
            dev = new DiyPre_Main_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
          }
          else
          {
            dev = new DiyPre_Main_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
          }
        }
        else
        {
          dev = new DiyPre_Main_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
        }
      }

      if(dev == null)
      {
        dev = new HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
      }

      // Every device created here gets the callback that drops its saved state.
      dev.SetClearScannerParamsCallback(clearScannerDeviceParamsCallBack);
      return dev;
    }

    /// <summary>
    /// Returns false when no entry exists for the key.
    /// </summary>
    private bool UpdateProgressParam(string key, int progressValue)
    {
      DIYPre_ConfigTool.ParameterPassClass par = ListParameter(key);
      if (par != null)
      {
        par.Progress = progressValue;
        return true;
      }
      return false;
    }

    public bool AddParamToList(string key, 
                                    string logFilename,
                                    string bundleFilename,
                                    string dataFilename,
                                    HidDeviceLogic.ModuleHardwareAddress hwAddress,
                                    HidDeviceLogic.UpdateResult lastUpdateResult,
                                    string lastUpdateResultStr,
                                    int progressMin,
                                    int progressMax,
                                    int progress,
                                    bool updateStarted,
                                    List<HidDeviceLogic.DeviceOverviewItem> installedModules,
                                    bool mainUpdateOnly,
                                    bool isWebUpdate
                                    )
    {
      // Removing first keeps at most one entry per key, so ListParameter's first match is the only
      // one.
      RemoveParamFromList(key);
      _parameterPassList.Add(new DIYPre_ConfigTool.ParameterPassClass(key, 
                                                                      logFilename,
                                                                      bundleFilename, 
                                                                      dataFilename, 
                                                                      hwAddress, 
                                                                      lastUpdateResult, 
                                                                      lastUpdateResultStr, 
                                                                      progressMin, 
                                                                      progressMax, 
                                                                      progress,
                                                                      updateStarted,
                                                                      installedModules,
                                                                      mainUpdateOnly,
                                                                      isWebUpdate
                                                                      ));
      return false;
    }

    /// <summary>
    /// Linear search by exact, case-sensitive key; returns null when absent. A null key throws,
    /// since Equals is called on it.
    /// </summary>
    public DIYPre_ConfigTool.ParameterPassClass ListParameter(string key)
    {
      foreach (DIYPre_ConfigTool.ParameterPassClass par in _parameterPassList)
      {
        if (key.Equals(par.Key))
        {
          return par;
        }
      }
      return null;
    }

    /// <summary>
    /// Stops at the first match, which is enough given the one-entry-per-key rule.
    /// </summary>
    public bool RemoveParamFromList(string key)
    {
      for(int i = 0; i < _parameterPassList.Count; i++)
      {
        if (key.Equals(_parameterPassList[i].Key))
        {
          _parameterPassList.RemoveAt(i);
          return true;
        }
      }
      return false;
    }

    public void RemoveAllParamsFromList()
    {
      while(_parameterPassList.Count > 0)
      {
        _parameterPassList.RemoveAt(0);
      }
    }

    /// <summary>
    /// Called from the scan thread. Without a sync context, the state is saved or restored and the
    /// handler runs on that thread, and must not touch controls.
    /// </summary>
    protected override void CallBackAttachDetach(HidDeviceLogic device, AttachDetachEnum state)
    {
      // With no handler subscribed, nothing is saved or restored either.
      if (_MainThreadCallbackAttachDetachEvent != null)
      {
        if(_synchronizationContext != null)
        {
          // Post queues the call and returns at once, so the scan thread does not wait for the
          // handler.
          _synchronizationContext.Post(SynchAttachDetach, new AttachDetachInfo(device, state));
        }
        else
        {
          SynchAttachDetach(new AttachDetachInfo(device, state));
        }
      }
    }
  }
}
