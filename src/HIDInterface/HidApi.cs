/*
 * Declares the native hidapi calls the program uses. They cover library setup and teardown,
 * enumerating devices, opening a device by path, sending and receiving reports, and reading the
 * manufacturer, product and serial strings. Every call is a static extern that the runtime binds
 * to the library on first use. Device handles are plain IntPtr values that the caller opens and
 * must close itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HIDInterface
{
    /// <summary>
    /// P/Invoke declarations of the native hidapi library. Strings come back in the platform's
    /// default width (CharSet.Auto), the same convention the scanner uses for the strings of
    /// hid_device_info.
    /// </summary>
    internal static class HidApi
    {
        /// <summary>
        /// Name without extension or prefix, so the loader finds the platform's file for it.
        /// </summary>
        private const string HIDAPI = "hidapi";

        [DllImport(HIDAPI)]
        public static extern int hid_init();

        [DllImport(HIDAPI)]
        public static extern int hid_exit();

        /// <summary>
        /// The returned list is native memory, released only through hid_free_enumeration.
        /// </summary>
        [DllImport(HIDAPI)]
        public static extern IntPtr hid_enumerate(ushort vendor_id, ushort product_id);

        [DllImport(HIDAPI)]
        public static extern void hid_free_enumeration(IntPtr devs);

        /// <summary>
        /// The path string uses the default ANSI marshalling, unlike the string getters below.
        /// </summary>
        [DllImport(HIDAPI)]
        public static extern IntPtr hid_open_path(string path);

        [DllImport(HIDAPI)]
        public static extern void hid_close(IntPtr device);

        [DllImport(HIDAPI)]
        public static extern int hid_write(IntPtr device, byte[] data, uint length);

        /// <summary>
        /// The buffer must hold at least length bytes; the count is passed separately, not taken
        /// from the array.
        /// </summary>
        [DllImport(HIDAPI)]
        public static extern int hid_read_timeout(IntPtr device, byte[] data, uint length, int milliseconds);

        /// <summary>
        /// maxlen counts characters, so it should not exceed the StringBuilder's capacity.
        /// </summary>
        [DllImport(HIDAPI, CharSet = CharSet.Auto)]
        public static extern int hid_get_manufacturer_string(IntPtr device, StringBuilder buffer, uint maxlen);

        [DllImport(HIDAPI, CharSet = CharSet.Auto)]
        public static extern int hid_get_product_string(IntPtr device, StringBuilder buffer, uint maxlen);

        [DllImport(HIDAPI, CharSet = CharSet.Auto)]
        public static extern int hid_get_serial_number_string(IntPtr device, StringBuilder buffer, uint maxlen);
    }
}
