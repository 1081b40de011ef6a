/*
 * Checks the form's own behaviour without a device or a version server: starting through the
 * program's entry point, choosing a hex file and closing. Controls and the private
 * uploadInProgress field are reached by reflection, through Ui.Get and FieldInfo. Every modal box
 * a click opens is answered by the timer in Ui.Answer, which returns each box's caption and text
 * for the asserts.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RotatorFWUpdate.Tests
{
    public class FormTests
    {
        [Fact]
        public void StartOpensTheWindowWithItsTextIconAndPorts()
        {
            // Set before the entry point runs, so the version lookup made on load goes to an
            // address where nothing is served.
            Ui.Settings["VersionInfoURL"] = Ui.NoServer;
            Form window = null;
            string label = null;
            object[] ports = null;
            // Answer replies to any box shown at start-up while the entry point runs its own
            // message loop; the inner timer waits for the main window, reads it and ends that
            // loop.
            Ui.Answer(() =>
            {
                var timer = new Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    window = Application.OpenForms.OfType<Firmware_Upgrade_Assistant>().FirstOrDefault();
                    // More than one open form means a message box is still up, so the timer waits
                    // until it is answered before reading the window.
                    if (window == null || !window.Visible || Application.OpenForms.Count > 1) return;
                    timer.Stop();
                    label = Ui.Get<Label>(window, "label5").Text;
                    ports = Ui.Get<ComboBox>(window, "comboBoxCOMPort").Items.Cast<object>().ToArray();
                    // Exit is queued to the window's thread, so the loop ends after this tick
                    // returns and the values read stay available for the asserts after Answer.
                    window.BeginInvoke((MethodInvoker)Application.Exit);
                };
                timer.Start();
                typeof(Firmware_Upgrade_Assistant).Assembly.EntryPoint.Invoke(null, null);
            });

            Assert.Equal("Firmware Upgrade Assistant", window.Text);
            // Compared with the form's resource, so the test follows the resource text instead of
            // holding a copy of it.
            Assert.Equal(new ComponentResourceManager(typeof(Firmware_Upgrade_Assistant)).GetString("label5.Text"), label);
            Assert.Contains("web server", label);
            Assert.NotNull(window.Icon);
            Assert.Equal(SerialPort.GetPortNames(), ports);
        }

        [Fact]
        public void BrowseTakesANamedHexFileAndNoOnABadNameChangesNothing()
        {
            string folder = Ui.NewFolder(), bad = Path.Combine(folder, "firmware.hex"), good = Path.Combine(folder, "Rotator V3.0.0.hex");
            File.WriteAllText(bad, Ui.Hex);
            File.WriteAllText(good, Ui.Hex);
            using (var form = Ui.Open(Path.Combine(folder, "none"), Ui.NoServer))
            {
                // The name firmware.hex is refused, and answering No to its Bad Filename box must
                // leave the path empty and upload disabled.
                var shown = Ui.Click(form, "BrowseBtn", DialogResult.No, bad);
                Assert.StartsWith("Bad Filename:", Assert.Single(shown));
                Assert.Equal("", Ui.Get<TextBox>(form, "HexFilePathTB").Text);
                Assert.False(Ui.Get<Button>(form, "UploadNowBtn").Enabled);

                // A name like Rotator V3.0.0.hex is taken with no box, disables the other two
                // source buttons and stores its folder as DefaultHexDir.
                Assert.Empty(Ui.Click(form, "BrowseBtn", file: good));
                Assert.Equal(good, Ui.Get<TextBox>(form, "HexFilePathTB").Text);
                Assert.True(Ui.Get<Button>(form, "UploadNowBtn").Enabled);
                Assert.False(Ui.Get<Button>(form, "BrowseBtn").Enabled);
                Assert.False(Ui.Get<Button>(form, "AutoDownloadBtn").Enabled);
                Assert.Equal(folder, Ui.Settings["DefaultHexDir"]);
            }
        }

        [Fact]
        public void CloseClosesTheWindowUnlessAnUploadIsInProgress()
        {
            var form = Ui.Open(Path.Combine(Ui.NewFolder(), "none"), Ui.NoServer);
            // The flag is private, so reflection sets it to imitate an upload without running one.
            var uploadInProgress = typeof(Firmware_Upgrade_Assistant).GetField("uploadInProgress", BindingFlags.NonPublic | BindingFlags.Instance);
            uploadInProgress.SetValue(form, true);
            Assert.StartsWith("Upload in Progress:", Assert.Single(Ui.Click(form, "CloseBtn")));
            Assert.True(form.Visible);

            uploadInProgress.SetValue(form, false);
            Assert.Empty(Ui.Click(form, "CloseBtn"));
            Assert.True(form.IsDisposed);
        }
    }
}
