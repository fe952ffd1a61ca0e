/*
 * Declares the fields of hidapi's device-info record, with next linking to the following entry.
 * Also declares the attach/detach states and the handler signature HidScanner raises.
 */
using System;

namespace HIDInterface
{
  // DIYPREAMP
  internal struct hid_device_info
  {
    public String path;
    public UInt16 vendor_id;
    public UInt16 product_id;
    public IntPtr serial_number;
    public UInt16 release_number;
    public IntPtr manufacturer_string;
    public IntPtr product_string;
    public UInt16 usage_page;
    public UInt16 usage;
    public Int32 interface_number;
    public IntPtr next;
  }

  public enum AttachDetachEnum { AD_UNKNOWN, AD_ATTACHED, AD_DETACHED }
  public delegate void attachDetachEvent(HidDeviceLogic device, AttachDetachEnum attachDetached);
}
