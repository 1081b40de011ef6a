using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RotatorFWUpdate.Tests
{
    public class DeviceTests
    {
        readonly string folder = Ui.NewFolder();

        [Fact]
        public void LoadShowsTheInstalledVersionOrWarnsWithNothingAtThePort()
        {
            string port = Path.Combine(folder, "ttyRotator");
            using (StandIn.Device(port))
            using (var form = Ui.Open(port, Ui.NoServer))
                Assert.Equal("2.1.0", Ui.Get<Label>(form, "CurrentFirmLBL").Text);
            var shown = new List<string>();
            // With no device behind the port, the load shows exactly one box, caught in shown
            // because Open adds the boxes it answers there.
            using (Ui.Open(Path.Combine(folder, "none"), Ui.NoServer, shown))
                Assert.StartsWith("Unable to Connect:", Assert.Single(shown));
        }

        [Fact]
        public void UploadNowWritesTheParsedRowsIntoTheDevice()
        {
            string port = Path.Combine(folder, "ttyRotator"), hex = Path.Combine(folder, "Rotator V3.0.0.hex");
            File.WriteAllText(hex, Ui.Hex);
            using (var device = StandIn.Device(port))
            using (var form = Ui.Open(port, Ui.NoServer))
            {
                Ui.Click(form, "BrowseBtn", file: hex);
                var shown = Ui.Click(form, "UploadNowBtn");

                string info = Ui.Get<TextBox>(form, "txtInfo").Text;
                Assert.Contains("Hex-file successfully parsed", info);
                // Ui.Hex holds 8 data bytes at byte address 0 and 16 at 0x400; at 4 bytes an
                // instruction that is 2 instructions at program address 0 and 4 at 0x200, and with
                // 64-instruction rows spanning 128 addresses they fall in rows 0x000000 and
                // 0x000200, hence 6 words in 2 rows.
                Assert.Contains("6 program words found in 2 rows", info);
                Assert.Contains("Upload Complete: The device firmware has been successfully upgraded!", shown);
                // The device prints its lines from its own process, so the test waits for its
                // summary line before reading the row lines.
                Ui.Until(() => device.Output.Contains("write done: 2 rows"));
                Assert.Equal(new[] { "row 0x000000 written", "row 0x000200 written" }, device.Output.Where(l => l.StartsWith("row")));
            }
        }

        [Fact]
        public void UploadNowWithABadChecksumWritesNothing()
        {
            string port = Path.Combine(folder, "ttyRotator"), hex = Path.Combine(folder, "Rotator V3.0.0.hex");
            File.WriteAllText(hex, Ui.Hex.Replace("37000F", "370010"));
            using (var device = StandIn.Device(port))
            using (var form = Ui.Open(port, Ui.NoServer))
            {
                Ui.Click(form, "BrowseBtn", file: hex);
                var shown = Ui.Click(form, "UploadNowBtn");

                Assert.Equal(new[] { ": Parse of hex file failed, write process aborted." }, shown);
                Assert.Contains("Line 3: checksum error", Ui.Get<TextBox>(form, "txtInfo").Text);
                // The device never logging this command shows the failed parse stopped the upload
                // before the form sent it.
                Assert.DoesNotContain("command <H123REBOOT>", device.Output);
            }
        }

        [Fact]
        public void FactoryResetSendsTheThreeResetCommandsAndClosesOrShowsWhyItCannot()
        {
            string port = Path.Combine(folder, "ttyRotator");
            using (var device = StandIn.Device(port))
            {
                // Not in a using block: a successful reset is expected to close and dispose the
                // form itself.
                var form = Ui.Open(port, Ui.NoServer);
                var shown = Ui.Click(form, "FactoryReset");

                Assert.Equal(": Reset complete.", shown.Last());
                Assert.True(form.IsDisposed);
                Assert.Equal(new[] { "command <F123RESETF>", "command <R123RESETR>", "command <H123RESETH>" },
                    device.Output.Where(l => l.Contains("RESET")));
            }
            // With no device at the port the reset fails, shows an error box and leaves the form
            // open.
            using (var form = Ui.Open(Path.Combine(folder, "none"), Ui.NoServer))
            {
                Assert.StartsWith("Error: An error occurred during factory reset.", Ui.Click(form, "FactoryReset").Last());
                Assert.True(form.Visible);
            }
        }
    }
}
