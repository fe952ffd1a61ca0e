using System;
using System.Threading;
using System.Windows.Forms;
using DIYPre_ConfigTool;

namespace HIDInterface
{
    /// <summary>
    /// A device that owns the window of its unit. The window is made once, shown on attach,
    /// hidden (not closed) when the user closes it, and closed for good on detach.
    /// </summary>
    public class HidDevice : HidDeviceLogic
    {
        private Form _editForm;
        private MainForm _mainForm;
        /// <summary>
        /// The UI thread's context; the scanner thread closes the window through it on detach.
        /// </summary>
        private SynchronizationContext _synchronizationContext;

        public HidDevice(IntPtr deviceHandle, ushort aVendorId, ushort aProductId, string path, uint usbPacketLen)
            : base(deviceHandle, aVendorId, aProductId, path, usbPacketLen)
        {
        }

        public Form EditForm { get { return _editForm; } }

        /// <summary>
        /// Overridden by the devices that have a window of their own; a plain device has none.
        /// </summary>
        public virtual Form CreateEditForm()
        {
            return null;
        }

        /// <summary>
        /// Tag 0 marks the window as connected, so a user close only hides it.
        /// </summary>
        public void PrepareEditForm(SynchronizationContext synchronizationContext, MainForm mainForm)
        {
            _synchronizationContext = synchronizationContext;
            _mainForm = mainForm;
            if (_editForm == null)
            {
                _editForm = CreateEditForm();
            }
            if (_editForm != null)
            {
                _editForm.Tag = 0;
                _editForm.Show();
            }
        }

        public void HideEditForm()
        {
            _editForm.Hide();
            _mainForm.LastHiddenDevice = this;
            _mainForm.Show();
        }

        public void ShowEditForm()
        {
            _editForm?.Show();
        }

        /// <summary>
        /// Tag 99 marks the window as disconnected, so its FormClosing lets the close through.
        /// </summary>
        public override void Close()
        {
            base.Close();
            if (_editForm != null && _synchronizationContext != null)
            {
                _synchronizationContext.Post(state => { _editForm.Tag = 99; _editForm.Close(); }, null);
            }
        }
    }
}
