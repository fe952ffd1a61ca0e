using System;
using System.Text;
using HIDInterface;
using System.Windows.Forms;

// =========================================================================================
//
// DIYPre_Bootloader_HidDevice Class and DIYPre_Bootloader_HidDevice Class implementations
//
// =========================================================================================

namespace DIYPre_ConfigTool
{
    /// <summary>
    /// HidDevice implementation for the DIY-PRE bootloader device. Inherits all basic functionality
    /// from the HidDevice class, but may implement extensions.
    /// </summary>
    public class DiyPre_MainBootloader_HidDevice : HidDevice
    {
        /// <summary>
        /// Constructor, for in the hidScanner class.
        /// </summary>
        /// <param name="deviceHandle"></param>
        /// <param name="aVendorId"></param>
        /// <param name="aProductId"></param>
        /// <param name="path"></param>
        /// <param name="usbPacketLen"></param>
        public DiyPre_MainBootloader_HidDevice(IntPtr deviceHandle, UInt16 aVendorId, UInt16 aProductId, string path, UInt32 usbPacketLen)
            : base(deviceHandle, aVendorId, aProductId, path, usbPacketLen)
        {
        }

        #region Form management

        /// <summary>
        /// Registers the receive handler before returning, so replies that arrive while the form is
        /// shown reach DiyPre_Main_DataReceived.
        /// </summary>
        public override Form CreateEditForm()
        {
            EditDIYPREAMPMainBootloader aForm = new EditDIYPREAMPMainBootloader(this);

            // setup callback for main received data
            SetReceiveEventProperty(new HidDeviceLogic.responseReceivedEvent(this.DiyPre_Main_DataReceived));

            aForm.SetFilename(BundleUpdateFilename);


            return aForm;
        }


        #endregion Form management

        #region Processing device type specific data

        /// <summary>
        /// Builds a 65-value string of the report, which assumes data holds at least 65 bytes; the
        /// text is not used anywhere.
        /// </summary>
        public void DiyPre_Main_DataReceived(Object sender, byte[] data)
        {
            // data must be copied from the datagram as it will be reused by the next callback
            System.Text.StringBuilder b = new System.Text.StringBuilder(320);
            for (int i = 0; i < 65; i++)
                b.Append(string.Format("{0:D} ", data[i]));
        }
        #endregion Processing device type specific data

        #region Individual data send commands

        /// <summary>
        /// Fire and forget: no reply is read back.
        /// </summary>
        public void InitUsb()
        {
            byte[] outBuf = new byte[65];
            // 0:unused, 1:applicationId, 2:commandId
            outBuf[0] = 0;
            // Byte 1 selects the application parser on the device and byte 2 the command within
            // it.
            outBuf[1] = 1;  //eeprom application
            outBuf[2] = 1;  // USB interface test
            outBuf[3] = 1;  // just test a bit by sending a number
            SendUsbCommand(ref outBuf);

        }

        /// <summary>
        /// Returns true only when the device answers with EC_NO_ERROR in byte 1; a missing reply or
        /// any other code gives false.
        /// </summary>
        public bool Warmstart()
        {
            bool ReceivedHIDdatasuccess = false;

            // create large arrays
            byte[] outBuf = new byte[65]; // HIDAPI(Windows) or libusb(linux) needs 65 bytesfor the write and read back char array
            byte[] inBuf = new byte[65];  // HIDAPI(Windows) or libusb(linux) needs 65 bytes for the write and read back char array

            // Explicit zeroing is redundant for a new array, but it keeps the unused payload bytes
            // at zero if the buffer is reused.
            Array.Clear(outBuf, 0, outBuf.Length);
            // 0:padding, 1:applicationId, 2:commandId
            outBuf[1] = 1;  // parser reference
            outBuf[2] = (byte)DiyPre_Config_AppCommandsEnum.CMD_DO_WARMSTART;

            // UPDATE_RECORD_ROOM_SIZE is passed as the read timeout in milliseconds.
            bool success = ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, UPDATE_RECORD_ROOM_SIZE);
            if (success)
            {
                if (inBuf[1] == (byte)DiyPre_Config_ErrorCodeEnum.EC_NO_ERROR)
                {
                    ReceivedHIDdatasuccess = true;
                }
            }
            return ReceivedHIDdatasuccess;
        }
        #endregion Individual data send commands
    }
}
