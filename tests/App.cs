/*
 * Runs the program as its Main entry does, for tests that share one live instance. The main window
 * gets its own STA thread. A loopback HTTP server serves a zip of the stubs bundle, and
 * UpdateBaseUrl is set before MainForm is built, so its startup fetch reaches that server. A
 * background thread polls the open forms every 100 ms. It logs and answers message boxes from
 * Answers (Yes when none is set) and types FileToOpen into a file dialog. The test thread reaches
 * the UI only through Ui, Click and Wait, and Dispose checks that closing the main window stops
 * the scanner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HIDInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// The program started as Program.Main starts it, on a UI thread of its own, against the unit
    /// stand-in and an update server on 127.0.0.1 that serves the sample bundle. Message boxes are
    /// recorded and answered, a file dialog is given FileToOpen. Disposing closes the main window.
    /// </summary>
    public sealed class App : IDisposable
    {
        /// <summary>
        /// Found once per run by walking up from the test assembly's folder.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// The folder where the tests expect the program to keep the fetched bundle and its BAK
        /// copy.
        /// </summary>
        public readonly string BundleFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DIYPREAMP");
        /// <summary>
        /// Keyed by dialog caption; the dialog thread reads it, so change it before the click that
        /// shows the dialog.
        /// </summary>
        public readonly Dictionary<string, DialogResult> Answers = new Dictionary<string, DialogResult>();
        /// <summary>
        /// Cleared after one use, so a later file dialog is left open.
        /// </summary>
        public string FileToOpen;
        public MainForm Main;
        /// <summary>
        /// Each entry is {caption, text}. It is filled on the UI thread and read by the test
        /// thread, hence the locks.
        /// </summary>
        readonly List<string[]> _dialogs = new List<string[]>();
        readonly HttpListener _server = new HttpListener();
        readonly Thread _ui;
        volatile bool _closed;

        public App()
        {
            string served = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            ZipFile.CreateFromDirectory(Path.Combine(Stubs, "bundle"), Path.Combine(served, "DiyPreAmp.zip"));
            // Port 0 makes the OS pick a free port, which is read and released before HttpListener
            // claims it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server.Prefixes.Add($"http://127.0.0.1:{port}/");
            _server.Start();
            new Thread(() => Serve(served)) { IsBackground = true }.Start();
            // Must precede MainForm creation on the UI thread below.
            Properties.Settings.Default["UpdateBaseUrl"] = $"http://127.0.0.1:{port}/";

            // Main is assigned on the UI thread, so the constructor waits for it before touching
            // Main.
            var created = new ManualResetEventSlim();
            _ui = new Thread(() =>
            {
                // hid_init and hid_exit bracket the message loop on the same thread; hid_exit runs
                // only after Application.Run returns, when Main closes.
                HidApi.hid_init();
                Main = new MainForm();
                created.Set();
                Application.Run(Main);
                HidApi.hid_exit();
            });
            // WinForms windows and common dialogs need a single-threaded apartment.
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.IsBackground = true;
            _ui.Start();
            created.Wait();
            // Invoke and BeginInvoke need the window handle, so nothing calls Ui before it exists.
            Wait(() => Main.IsHandleCreated, 10, "the main window");
            // Started last because it calls Ui, which needs Main's handle.
            new Thread(AnswerDialogs) { IsBackground = true }.Start();
        }

        static string FindStubs()
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(App).Assembly.Location));
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        void Serve(string folder)
        {
            while (_server.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once _server.Stop runs in Dispose, which ends this thread.
                try { context = _server.GetContext(); } catch (HttpListenerException) { return; }
                // Only the last path segment is used: "/a/DiyPreAmp.zip" serves DiyPreAmp.zip from
                // the folder.
                string file = Path.Combine(folder, Path.GetFileName(context.Request.Url.AbsolutePath));
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        void AnswerDialogs()
        {
            // Reads the message text from a non-public field of the WinForms message box form; the
            // reflection result is null when that type or field is absent.
            var textField = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)?.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            while (!_closed)
            {
                Thread.Sleep(100);
                try
                {
                    Ui(() =>
                    {
                        // Snapshot first, because setting DialogResult closes the form and changes
                        // OpenForms during the loop.
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        {
                            if (form.GetType().Name == "MessageBoxForm" && form.Visible)
                            {
                                lock (_dialogs) _dialogs.Add(new[] { form.Text, (string)textField.GetValue(form) });
                                // Setting DialogResult closes the modal box and makes
                                // MessageBox.Show return that value.
                                form.DialogResult = Answers.TryGetValue(form.Text, out var answer) ? answer : DialogResult.Yes;
                            }
                            else if (form.GetType().Name == "DialogForm" && form.Visible && FileToOpen != null)
                            {
                                var controls = All(form).ToList();
                                // Picks the editable ComboBox of exactly that type, the file name
                                // box, so derived combo types are skipped.
                                controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = FileToOpen;
                                // "&" marks a mnemonic, so "&Open" matches too.
                                controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
                                FileToOpen = null;
                            }
                        }
                    });
                }
                catch (Exception) when (_closed) { return; }
            }
        }

        /// <summary>
        /// Depth-first: each control comes before its own children.
        /// </summary>
        static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in All(child)) yield return grandChild;
            }
        }

        /// <summary>
        /// Taken before an action, it serves as the "since" mark for WaitDialog and DialogCaptions.
        /// </summary>
        public int DialogCount { get { lock (_dialogs) return _dialogs.Count; } }

        /// <summary>
        /// The text of the first dialog with this caption shown since the given count.
        /// </summary>
        public string WaitDialog(int since, string caption, int seconds = 90)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                string text;
                // Skip(since) limits the search to dialogs shown after the mark; the first match
                // wins.
                lock (_dialogs) text = _dialogs.Skip(since).FirstOrDefault(d => d[0] == caption)?[1];
                if (text != null) return text;
                Assert.True(DateTime.Now < until, $"timed out waiting for the dialog '{caption}'; shown: " + string.Join(", ", DialogCaptions(since)));
                Thread.Sleep(100);
            }
        }

        public string[] DialogCaptions(int since)
        {
            lock (_dialogs) return _dialogs.Skip(since).Select(d => d[0]).ToArray();
        }

        /// <summary>
        /// Invoke blocks until the action has run on the UI thread and rethrows its exception here.
        /// </summary>
        public void Ui(Action action) { Main.Invoke(action); }

        public T Ui<T>(Func<T> function) { return (T)Main.Invoke(function); }

        public static void Wait(Func<bool> condition, int seconds, string what)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Clicks without waiting, as a user would: what the click starts may show dialogs.
        /// </summary>
        public void Click(Form form, string button)
        {
            // BeginInvoke returns at once, so the test can keep polling while a modal dialog from
            // the click blocks the UI thread.
            Main.BeginInvoke((Action)(() => Find<Button>(form, button).PerformClick()));
        }

        /// <summary>
        /// The attached unit of the given device class, once its window has read the unit.
        /// </summary>
        public T Unit<T>(int seconds = 60) where T : HidDevice
        {
            T unit = null;
            Wait(() => Ui(() =>
            {
                unit = Program.mainController.connectedDevices.OfType<T>().FirstOrDefault(d => d.IsConnected && d.EditForm != null && d.EditForm.Visible);
                // The application window counts as ready only once lbDeviceInfo has items; the
                // bootloader window needs only to be visible.
                return unit != null && (unit.EditForm is EditDIYPREAMPMainBootloader || Find<ListBox>(unit.EditForm, "lbDeviceInfo").Items.Count > 0);
            }), seconds, "the unit as " + typeof(T).Name);
            return unit;
        }

        public string[] Items(Form form, string listBox)
        {
            return Ui(() => Find<ListBox>(form, listBox).Items.Cast<object>().Select(i => i.ToString()).ToArray());
        }

        /// <summary>
        /// Closing the main window ends the program: the scanner stops and every unit is closed.
        /// </summary>
        public void Dispose()
        {
            // Read before closing, since the checks after Join need it.
            var scanner = Program.mainController.HIDDriver;
            _closed = true;
            Ui(() => { Main.Show(); Main.Close(); });     // as a user closes it
            Assert.True(_ui.Join(10000), "the program did not end when its main window closed");
            // Stopping the server last makes Serve's GetContext throw, ending its thread.
            Assert.False(scanner.IsScanning);
            Assert.Empty(scanner.HidDevices);
            _server.Stop();
        }
    }

    /// <summary>
    /// xUnit builds a single App for every test class in the "unit" collection and disposes it
    /// after the last one.
    /// </summary>
    [CollectionDefinition("unit")]
    public class UnitCollection : ICollectionFixture<App>
    {
    }
}
