/*
 * Pairs a HID device with whether it was attached or detached, so both travel together as one
 * value.
 */
namespace DIYPre_ConfigTool {
  public class AttachDetachInfo {
    public HIDInterface.HidDeviceLogic device;
    public HIDInterface.AttachDetachEnum attachDetached;
    public AttachDetachInfo(HIDInterface.HidDeviceLogic aDevice, HIDInterface.AttachDetachEnum aAttachDetached) {
      device = aDevice;
      attachDetached = aAttachDetached;
    }
  }
}
