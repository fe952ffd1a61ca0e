using System;
using HIDInterface;
using System.Windows.Forms;

// =========================================================================================
//
// DIYPre_HIDDevice Class and DIYPre_HIDDevice Class implementations
//
// =========================================================================================

namespace DIYPre_ConfigTool
{
    /// <summary>
    /// HidDevice implementation for the DIY-PRE main device. Inherits all basic functionality
    /// from the HidDevice class, but may implement extensions.
    /// </summary>
    public class DiyPre_Main_HidDevice : HidDevice
    {
        /// <summary>
        /// Constructor, for in the hidScanner class.
        /// </summary>
        /// <param name="deviceHandle"></param>
        /// <param name="aVendorId"></param>
        /// <param name="aProductId"></param>
        /// <param name="path"></param>
        /// <param name="usbPacketLen"></param>
        public DiyPre_Main_HidDevice(IntPtr deviceHandle, UInt16 aVendorId, UInt16 aProductId, string path, UInt32 usbPacketLen)
            : base(deviceHandle, aVendorId, aProductId, path, usbPacketLen)
        {
        }

        #region Form management

        /// <summary>
        /// Wires device replies to the form so that ShowReceivedData can display them.
        /// </summary>
        public override Form CreateEditForm()
        {
            EditDIYPREAMPForm aForm = new EditDIYPREAMPForm(this);
            // setup callback for main received data
            SetReceiveEventProperty(new HidDeviceLogic.responseReceivedEvent(this.DiyPre_Main_DataReceived));
            return aForm;
        }


        #endregion Form management

        #region Processing device type specific data

        /// <summary>
        /// Ignores data while no edit form exists; the cast assumes EditForm is an
        /// EditDIYPREAMPForm.
        /// </summary>
        public void DiyPre_Main_DataReceived(Object sender, byte[] data)
        {
            if (EditForm != null)
            {
                (EditForm as EditDIYPREAMPForm).ShowReceivedData(sender, data);
            }
        }
        #endregion Processing device type specific data

        #region Individual data send commands

        /// <summary>
        /// Requires EditForm to be set, or logging the sent message below throws.
        /// </summary>
        public void InitUsb()
        {
            byte[] outBuf = new byte[65];
            // 0:unused, 1:applicationId, 2:commandId
            outBuf[0] = 0;
            outBuf[1] = 1;  //eeprom application
            outBuf[2] = 1;  // USB interface test
            outBuf[3] = 1;  // just test a bit by sending a number
            SendUsbCommand(ref outBuf);
            (EditForm as EditDIYPREAMPForm).WriteUSBOutMessage(ref outBuf);

        }

        

        /// <summary>
        /// The form timer is started before sending, so timing begins even if the send fails.
        /// </summary>
        public void SetPCAppPresent()
        {
            byte[] outBuf = new byte[65];
            // 0:unused, 1:applicationId, 2:commandId
            outBuf[0] = 0;
            outBuf[1] = 1;  //eeprom application
            // Byte 1 selects the eeprom application parser; command 3 tells the device the PC app
            // is present.
            outBuf[2] = 3;  // tell the device that a PC app is present now

            (EditForm as EditDIYPREAMPForm).StartTimer();
            SendUsbCommand(ref outBuf);
            (EditForm as EditDIYPREAMPForm).WriteUSBOutMessage(ref outBuf);
        }

        #endregion Individual data send commands

    }
}
