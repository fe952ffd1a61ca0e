using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace HIDInterface
{
    /// <summary>
    /// Pair of USB vendor and product IDs that the scanner enumerates on every pass; immutable once
    /// constructed.
    /// </summary>
    public class UsbScanFilter
    {
        private ushort _vendorID;
        private ushort _productID;

        public UsbScanFilter(ushort VendorID, ushort ProductID)
        {
            _vendorID = VendorID;
            _productID = ProductID;
        }

        public ushort VendorID { get => _vendorID; }
        public ushort ProductID { get => _productID;}
    }

    /// <summary>
    /// class with functionality to detect HidDevices and run a callback method for attach en detach events
    /// </summary>
    public class HidScannerLogic
    {
        #region Fields

        /// <summary>
        /// Held by reference, not copied; changing the caller's list while the scan thread iterates
        /// it throws, and that ends scanning.
        /// </summary>
        private List<UsbScanFilter> _scanList;
        private Thread _scannerThread;
        private int _scanIntervalMillisecs = 250;
        /// <summary>
        /// Volatile because the UI thread clears it while the scan thread reads it each pass.
        /// </summary>
        private volatile bool _asyncScanOn;
        private List<HidDeviceLogic> _hidDevices;

        /// <summary>
        /// One report ID byte plus a 64-byte report; the command buffers in this tool are sized to
        /// match.
        /// </summary>
        public const uint USBPACKETLEN = 65;
        #endregion

        #region Events
        /// <summary>
        /// To get the HidDevice attach and detach events at the owning form.
        /// </summary>
        protected event attachDetachEvent _callbackAttachDetachEvent;
        #endregion

        public bool IsScanning { get => _asyncScanOn; }

        /// <summary>
        /// The callback is attached once here; a null callback just means no events are raised.
        /// </summary>
        public HidScannerLogic(List<UsbScanFilter> scanList, attachDetachEvent attachDetachCallback, int scanIntervalMillisecs = 250)
        {
            _hidDevices = new List<HidDeviceLogic>();
            _scanList = scanList;
            _scanIntervalMillisecs = scanIntervalMillisecs;

            _callbackAttachDetachEvent += attachDetachCallback;
        }

        /// <summary>
        /// Only reaches devices currently in the list and ignores each reply; a device that does
        /// not answer costs up to 100 ms.
        /// </summary>
        public void SendDisconnectToAllDevices()
        {
            byte[] outBuf = new byte[65];
            byte[] inBuf = new byte[65];

            // just to not disturb other functions like play/pause/previous/next
            outBuf[0] = 0;
            // Byte 0 is the report ID, byte 1 selects the parser on the device, byte 2 the
            // command.
            outBuf[1] = (byte)DIYPre_ConfigTool.DIYUSBCommands.USBCOM_USB_QUERY;
            outBuf[2] = (byte)DIYPre_ConfigTool.DIYUSBQUERYSubCommands.USBQRYSUBCMD_PC_APP_CLOSED;  // 2 is the code for disconnect
            foreach (var hidDevice in _hidDevices)
            {
                hidDevice.ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100);
            }
        }


        public List<HidDeviceLogic> HidDevices
        {
            get { return _hidDevices; }
        }



        /// <summary>
        /// Returns whether hid_enumerate finds any device with this VID/PID; the list is freed.
        /// </summary>
        public static bool ScanOnce(ushort vid, ushort pid)
        {
            IntPtr start = HidApi.hid_enumerate(vid, pid);
            HidApi.hid_free_enumeration(start);
            return start != IntPtr.Zero;
        }

        public void StartAsyncScan()
        {
            // Guards against a second scan thread, since both would mutate the same device list
            // without locking.
            if (_asyncScanOn) { return; }

            _asyncScanOn = true;
            _scannerThread = new Thread(ScanLoop);
            _scannerThread.Name = "RenritroAsyncDeviceScanThread";
            _scannerThread.Start();
        }

        /// <summary>
        /// Clears the flag and waits for the thread to finish its current pass and sleep, so no
        /// scan touches the list after this returns.
        /// </summary>
        public void StopAsyncScan()
        {
            _asyncScanOn = false;
            _scannerThread?.Join();
        }

        public bool SendUsbCommand(HidDeviceLogic hidDevice, ref byte[] outBuf)
        {
            bool success = false;

            if (hidDevice != null && hidDevice.IsConnected)
            {
                success = hidDevice.SendUsbCommand(ref outBuf);
            }

            return success;
        }

        public bool ReadAfterWriteUsbCommand(HidDeviceLogic hidDevice, ref byte[] outBuf, ref byte[] inBuf, int timeout)
        {
            bool success = false;
            if (hidDevice != null && hidDevice.IsConnected)
            {
                success = hidDevice.ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, timeout);
            }
            return success;
        }

        /// <summary>
        /// The scan thread has ended when the list is emptied here, since StopAsyncScan waits for
        /// it.
        /// </summary>
        public void Close()
        {
            StopAsyncScan();

            // close all open HIDs
            while (_hidDevices.Count > 0)
            {
                // Each handle is closed before its entry is removed, so no open handle is left
                // without an owner.
                _hidDevices[0].Close();
                _hidDevices.RemoveAt(0);
            }
        }

        private void AddToDeviceList(HidDeviceLogic device)
        {
            _hidDevices.Add(device);
        }

        private HidDeviceLogic LookupDeviceInList(string uniquePathStr)
        {
            foreach (var entry in _hidDevices)
            {
                // The key is the HIDAPI path with the serial number appended, so the same unit on
                // another port counts as a different device.
                if (entry.LookupPathStr.Equals(uniquePathStr))
                {
                    return entry;
                }
            }

            return null;
        }

        private bool DeleteDeviceFromList(string uniquePathStr)
        {
            for (int i = 0; i < _hidDevices.Count; i++)
            {
                if (_hidDevices[i].LookupPathStr.Equals(uniquePathStr))
                {
                    // The device is closed before removal; callers must not use it after a detach
                    // callback.
                    _hidDevices[i].Close();
                    _hidDevices.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Override point so the application can create its own device subclasses; the serial
        /// number is passed in but not used by this default.
        /// </summary>
        protected virtual HidDeviceLogic CreateNewHidDevice
            (IntPtr deviceHandle, ushort vendorId, ushort productId, string serialnumber, string path, uint usbPacketLen)
        {
            return new HidDeviceLogic(deviceHandle, vendorId, productId, path, usbPacketLen);
        }

        protected virtual void CallBackAttachDetach(HidDeviceLogic device, AttachDetachEnum state)
        {
            if (_callbackAttachDetachEvent != null)
            {
                _callbackAttachDetachEvent?.Invoke(device, state);
            }
        }

        /// <summary>
        /// Returns how many devices matching this VID/PID are present on this pass, counting ones
        /// that were already open; the caller ignores the count.
        /// </summary>
        private int EnumerateUsbDevices(UInt16 vendorId, UInt16 productId)
        {
            var foundDevices = 0;
            {
                var ptrFirst = HidApi.hid_enumerate(vendorId, productId);
                if (ptrFirst != IntPtr.Zero)
                {

                    var ptrCurr = ptrFirst;

                    try
                    {
                        string uniqueSerialPath = null;
                        string serialnumber = null;
                        HidDeviceLogic foundHidDevice = null;
                        while (ptrCurr != IntPtr.Zero)
                        {
                            // The native list is read node by node via info.next until a null
                            // pointer ends it.
                            hid_device_info info = (hid_device_info)Marshal.PtrToStructure(ptrCurr, typeof(hid_device_info));

                            serialnumber = Marshal.PtrToStringAuto(info.serial_number);
                            // If the device reports no serial number, the key falls back to the
                            // path alone.
                            uniqueSerialPath = info.path + serialnumber;

                            // before opening device, first check if already open
                            foundHidDevice = LookupDeviceInList(uniqueSerialPath);

                            // A known entry that is still connected is not reopened, so its handle
                            // is reused and no duplicate attach event is sent.
                            if ((foundHidDevice == null) || ((foundHidDevice != null) && (!foundHidDevice.IsConnected)))
                            {
                                // device not yet in internal list or marked as disconnected
                                // so try to open device now
                                var deviceHandle = HidApi.hid_open_path(info.path);

                                // Opening can fail, for example when another process holds the
                                // device; the device is then skipped and retried on the next pass.
                                if (deviceHandle != IntPtr.Zero)
                                {
                                    if (foundHidDevice == null)
                                    {
                                        // device not yet in list, so create it
                                        foundHidDevice = CreateNewHidDevice(deviceHandle, vendorId, productId, serialnumber, info.path, USBPACKETLEN);
                                        foundHidDevice.LookupPathStr = uniqueSerialPath;

                                        // add to internal list
                                        AddToDeviceList(foundHidDevice);
                                    }
                                    else
                                    {
                                        // device in list but was marked as marked as disconnected
                                        foundHidDevice.SetDeviceHandle(deviceHandle);
                                    }

                                    // callback
                                    CallBackAttachDetach(foundHidDevice, AttachDetachEnum.AD_ATTACHED);
                                }

                            }

                            // Clearing the mark keeps a device that is still present from being
                            // detached later in the same pass; an entry that could not be reopened
                            // still has a non-null reference here, so it is kept too.
                            if (foundHidDevice != null)
                            {
                                foundHidDevice.MarkedForDisconnected = false;
                                foundDevices++;
                            }


                            ptrCurr = info.next;
                        }
                    }
                    finally
                    {
                        // Always frees the native list, even when a callback throws, because its
                        // strings have already been copied into managed memory.
                        HidApi.hid_free_enumeration(ptrFirst);
                    }
                }
            }

            return foundDevices;
        }
        private void ScanLoop()
        {
            // for conversion float/double to string
            System.Globalization.CultureInfo cin = System.Globalization.CultureInfo.InvariantCulture;
            // Culture is set per thread, so this only changes formatting on the scanner thread.
            System.Threading.Thread.CurrentThread.CurrentCulture = cin;
            System.Threading.Thread.CurrentThread.CurrentUICulture = cin;

            // do while not MustStop.
            while (_asyncScanOn)
            {
                try
                {
                    // mark all devices still in memory for disconnect
                    foreach (var entry in _hidDevices)
                    {
                        // Mark and sweep: every device starts each pass as gone, and enumeration
                        // clears the mark on the ones still found.
                        entry.MarkedForDisconnected = true;
                    }

                    // plugin new devices + clear out flag for any device that still exists (so that they wont be disconnected)
                    foreach (var entry in _scanList)
                    {
                        EnumerateUsbDevices(entry.VendorID, entry.ProductID);
                    }

                    // remove all unplugged devices
                    bool removed;
                    // The loop restarts after every removal because removing from a List while
                    // inside foreach over it would throw.
                    do
                    {
                        removed = false;
                        foreach (var entry in _hidDevices)
                        {
                            if (entry.MarkedForDisconnected)
                            {
                                // device not any more found so now decide for disconnect
                                // callback because not found any more
                                CallBackAttachDetach(entry, AttachDetachEnum.AD_DETACHED);

                                // remove from internal list
                                DeleteDeviceFromList(entry.LookupPathStr);
                                removed = true;
                                break;
                            }
                        }
                    } while (removed);
                }
                catch (Exception ex)
                {
                    // Any exception stops scanning for good; the loop exits after the sleep and is
                    // only resumed by calling StartAsyncScan again.
                    _asyncScanOn = false;
                }

                // wait
                Thread.Sleep(_scanIntervalMillisecs);

            } // while
        }
    }
}
