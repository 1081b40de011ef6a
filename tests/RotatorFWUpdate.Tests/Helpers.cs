using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RotatorFWUpdate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RotatorFWUpdate.Tests
{
    static class Ui
    {
        // Six instructions in two rows, and two configuration words, of a PIC24HJ128GP204.
        public const string Hex = ":020000040000FA\n:080000000002040000000000F2\n:10040000000020000100880000000000FEFF37000F\n" +
                                  ":0200000401F009\n:08000000CF0000000700000022\n:00000001FF\n";
        public const string NoServer = "http://127.0.0.1:1/versions.xml";

        public static ApplicationSettingsBase Settings =>
            (ApplicationSettingsBase)typeof(Firmware_Upgrade_Assistant).Assembly.GetType("RotatorFWUpdate.Properties.Settings")
                .GetProperty("Default").GetValue(null);

        public static T Get<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "fwtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The form as the program opens it, with the user's port and the version list at versionUrl;
        /// the boxes it shows on the way are added to shown.
        /// </summary>
        public static Firmware_Upgrade_Assistant Open(string port, string versionUrl, List<string> shown = null)
        {
            Settings["VersionInfoURL"] = versionUrl;
            var form = new Firmware_Upgrade_Assistant();
            Get<ComboBox>(form, "comboBoxCOMPort").Text = port;
            (shown ?? new List<string>()).AddRange(Answer(form.Show));
            return form;
        }

        public static List<string> Click(Form form, string button, DialogResult reply = DialogResult.Yes, string file = null) =>
            Answer(Get<Button>(form, button).PerformClick, reply, file);

        /// <summary>
        /// Runs action while a timer answers the modal boxes it opens: each message box gets reply, the
        /// open-file dialog gets file. Returns "caption: text" of each message box.
        /// </summary>
        public static List<string> Answer(Action action, DialogResult reply = DialogResult.Yes, string file = null)
        {
            var shown = new List<string>();
            var answered = new HashSet<Form>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(answered.Add).ToList())
                    {
                        if (box.GetType().Name == "MessageBoxForm")
                        {
                            shown.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                            box.DialogResult = reply;
                        }
                        else if (box.GetType().Name == "DialogForm")
                        {
                            Controls(box).OfType<ComboBox>().ElementAt(1).Text = file;
                            Controls(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
                        }
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }

        static IEnumerable<Control> Controls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        /// <summary>Lets the form handle its events until done, for at most 30 s.</summary>
        public static void Until(Func<bool> done)
        {
            for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
            {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "timed out");
                Application.DoEvents();
            }
        }
    }

    /// <summary>A stand-in from stubs/ run as its own process, its output collected.</summary>
    sealed class StandIn : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        StandIn(string arguments)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            process = new Process { StartInfo = new ProcessStartInfo("python3", arguments)
                { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true } };
            process.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
        }

        public List<string> Output { get { lock (lines) return lines.ToList(); } }

        /// <summary>The device stand-in, its serial port at path.</summary>
        public static StandIn Device(string path)
        {
            var device = new StandIn("stubs/device/device.py " + path);
            Ui.Until(() => File.Exists(path));
            return device;
        }

        /// <summary>The web server stand-in, or the given python3 program in its place, serving folder; url is its address.</summary>
        public static StandIn Server(string folder, out string url, string program = "-m http.server")
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new StandIn(program + " " + port + " --bind 127.0.0.1 --directory " + folder);
            url = "http://127.0.0.1:" + port + "/";
            Ui.Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
            return server;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
