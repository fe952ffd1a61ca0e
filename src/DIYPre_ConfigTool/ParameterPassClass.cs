/*
 * Holds a snapshot of one device's firmware-update state, keyed by the string HidScanner builds
 * from vendor id, product id and serial. HidScanner fills one on detach and copies its properties
 * back onto the device when a device with the same key attaches. This lets the update state
 * outlive the device object while it re-enumerates.
 */
using System;
using System.Collections.Generic;
using HIDInterface;

namespace DIYPre_ConfigTool
{
  public class ParameterPassClass
  {
    /// <summary>
    /// Some parameters go to differently named properties: hwAddress becomes UpdateHardwareAddress
    /// and updateDataFilename becomes UpdateDataFilename. HidScanner passes the device's
    /// CurrentUpdateModule and ModuleUpdateFilename for these.
    /// </summary>
    public ParameterPassClass(string key, string logFilename, string updateBundleFilename, string updateDataFilename, HidDeviceLogic.ModuleHardwareAddress hwAddress, HidDeviceLogic.UpdateResult lastUpdateResult, string lastUpdateResultStr, int progressMin, int progressMax, int progress, bool updateStarted, List<HidDeviceLogic.DeviceOverviewItem> modulesInstalled, bool mainUpdateOnly, bool isWebUpdate)
    {
      _key = key;
      _logFilename = logFilename;
      _updateBundleFilename = updateBundleFilename;
      _updateDataFilename = updateDataFilename;
      _updateHardwareAddress = hwAddress;
      _lastUpdateResultStr = lastUpdateResultStr;
      _lastUpdateResult = lastUpdateResult;
      _progressMin = progressMin;
      _progressMax = progressMax;
      _progress = progress;
      _updateStarted = updateStarted;
      // Keeps the list instance passed in rather than a copy, so later changes to that list show
      // here too.
      _deviceOverviewItems = modulesInstalled;
      _mainUpdateOnly = mainUpdateOnly;
      _isWebUpdate = isWebUpdate;
    }
    /// <summary>
    /// Read-only because HidScanner finds and removes entries by this value.
    /// </summary>
    public string Key {  get { return _key; } }
    public string UpdateDataFilename
    {
      get { return _updateDataFilename; }
      set { _updateDataFilename = value; }
    }
    public bool IsWebUpdate
    {
      get { return _isWebUpdate; }
      set { _isWebUpdate = value; }
    }
    /// <summary>
    /// The lower-case names match the device properties these values are copied to and from.
    /// </summary>
    public bool mainUpdateOnly
    {
      get { return _mainUpdateOnly; }
      set {  _mainUpdateOnly = value; }
    }
    public List<HidDeviceLogic.DeviceOverviewItem> modulesInstalled
    {
      get { return _deviceOverviewItems; }
      set {  _deviceOverviewItems = value; }
    }
    public string UpdateBundleFilename
    {
      get { return _updateBundleFilename; }
      set { _updateBundleFilename = value; }
    }
    public HidDeviceLogic.ModuleHardwareAddress UpdateHardwareAddress
    {
      get { return _updateHardwareAddress; }
      set { _updateHardwareAddress = value; }
    }
    public string LastUpdateResultStr
    {
      get { return _lastUpdateResultStr; }
      set { _lastUpdateResultStr = value; }
    }
    public HidDeviceLogic.UpdateResult LastUpdateResult
    {
      get { return _lastUpdateResult; }
      set { _lastUpdateResult = value; }
    }
    /// <summary>
    /// Not checked against ProgressMin or ProgressMax.
    /// </summary>
    public int Progress
    {
      get { return _progress; }
      set { _progress = value; }
    }
    public int ProgressMin
    {
      get { return _progressMin; }
      set { _progressMin = value; }
    }
    public int ProgressMax
    {
      get { return _progressMax; }
      set { _progressMax = value; }
    }
    public string LogFilename
    {
      get { return _logFilename; }
      set { _logFilename = value; }
    }
    public bool UpdateStarted
    {
      get { return _updateStarted; }
      set { _updateStarted = value; }
    }
    private string _key;
    private string _updateDataFilename;
    private string _updateBundleFilename;
    private string _lastUpdateResultStr;
    private HidDeviceLogic.ModuleHardwareAddress _updateHardwareAddress;
    private HidDeviceLogic.UpdateResult _lastUpdateResult;
    private int _progressMin;
    private int _progressMax;
    private int _progress;
    private string _logFilename;
    private bool _updateStarted;
    private List<HidDeviceLogic.DeviceOverviewItem> _deviceOverviewItems;
    private bool _mainUpdateOnly;
    private bool _isWebUpdate;
  }
}
