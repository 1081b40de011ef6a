using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RotatorFWUpdate.Tests
{
    public class WebTests
    {
        readonly string folder = Ui.NewFolder();

        // Serves a version list with the entries given, {0} standing for the server's address, and the hex file.
        StandIn Serve(string entries, out string url, string program = "-m http.server")
        {
            var server = StandIn.Server(folder, out url, program);
            // The entries are formatted with the server's base address, so each firmware url
            // points back to this same server.
            File.WriteAllText(Path.Combine(folder, "versions.xml"), "<versions>" + string.Format(entries, url) + "</versions>");
            File.WriteAllText(Path.Combine(folder, "Rotator_V2.2.0.hex"), Ui.Hex);
            // The caller gets the list's own address, ready to go into the VersionInfoURL setting.
            url += "versions.xml";
            return server;
        }

        /// <summary>
        /// The form looks up the product AquilaFirmware, as the renaming test's expected message
        /// shows; the 2.2.0 here is the version the load test expects to see.
        /// </summary>
        const string Latest = "<firmware product='AquilaFirmware' version='2.2.0' url='{0}Rotator_V2.2.0.hex' />";

        [Fact]
        public void LoadShowsTheLatestVersionFromTheList()
        {
            string url, port = Path.Combine(folder, "ttyRotator");
            using (Serve(Latest, out url))
            using (StandIn.Device(port))
            using (var form = Ui.Open(port, url))
                Assert.Equal("2.2.0", Ui.Get<Label>(form, "NewFirmLBL").Text);
        }

        [Fact]
        public void AutoDownloadThenUploadNowWritesAndRemovesTheDownloadedFile()
        {
            string url, port = Path.Combine(folder, "ttyRotator");
            // The download is expected in the user's application data folder, under the file name
            // at the end of the entry's url.
            string download = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rotator_V2.2.0.hex");
            using (Serve(Latest, out url))
            using (var device = StandIn.Device(port))
            using (var form = Ui.Open(port, url))
            {
                Assert.Empty(Ui.Click(form, "AutoDownloadBtn"));
                // The download finishes while the form keeps handling events, so Until pumps them
                // until the label reports completion.
                Ui.Until(() => Ui.Get<Label>(form, "DownloadingLBL").Text == "Download Complete!");
                Assert.Equal(Ui.Hex, File.ReadAllText(download));

                Assert.Contains("Upload Complete: The device firmware has been successfully upgraded!", Ui.Click(form, "UploadNowBtn"));
                // The auto-downloaded file is temporary: after the upload the form deletes it and
                // logs that it did.
                Assert.Contains("Temporary hex file removed", Ui.Get<TextBox>(form, "txtInfo").Text);
                Assert.False(File.Exists(download));
                Ui.Until(() => device.Output.Contains("write done: 2 rows"));
            }
        }

        [Fact]
        public void AutoDownloadWithoutAnAnswerOrAnEntryShowsWhyAndDownloadsNothing()
        {
            string url;
            // Under this one server the loop first tries NoServer, where reading the list throws
            // and gives could not be read. It then tries the served list, whose only entry is for
            // OtherFirmware and so gives lists no firmware for AquilaFirmware.
            using (Serve(Latest.Replace("AquilaFirmware", "OtherFirmware"), out url))
                foreach (string list in new[] { Ui.NoServer, url })
                    using (var form = Ui.Open(Path.Combine(folder, "none"), list))
                    {
                        string shown = Assert.Single(Ui.Click(form, "AutoDownloadBtn"));
                        Assert.StartsWith("Unable to obtain most recent firmware from web server", shown);
                        Assert.Contains(list == url ? "lists no firmware for AquilaFirmware" : "could not be read", shown);
                        Assert.False(Ui.Get<Label>(form, "DownloadingLBL").Visible);
                        Assert.False(Ui.Get<Button>(form, "UploadNowBtn").Enabled);
                    }
        }

        // A web server that answers HEAD for a hex file but fails each GET of it.
        const string FailingServer = "import functools, http.server, sys\n" +
            "class Handler(http.server.SimpleHTTPRequestHandler):\n" +
            "    def do_GET(self):\n" +
            "        if self.path.endswith('.hex'): self.send_error(500)\n" +
            "        else: super().do_GET()\n" +
            "http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), functools.partial(Handler, directory=sys.argv[5])).serve_forever()\n";

        [Fact]
        public void AutoDownloadOfAMissingOrFailedFileShowsWhyAndEnablesNoUpload()
        {
            string url, none = Path.Combine(folder, "none"), program = Path.Combine(folder, "failing.py");
            File.WriteAllText(program, FailingServer);
            // The entry points at Missing_V2.2.0.hex, which the folder lacks; the form is expected
            // to show one box and close itself.
            using (Serve(Latest.Replace("Rotator_", "Missing_"), out url))
            using (var form = Ui.Open(none, url))
            {
                Assert.StartsWith("Download Not Found:", Assert.Single(Ui.Click(form, "AutoDownloadBtn")));
                Assert.True(form.IsDisposed);
                Assert.False(Ui.Get<bool>(form, "fileIsDownloading"));
            }
            using (Serve(Latest, out url, program))
            using (var form = Ui.Open(none, url))
            {
                // The error box comes from the download after the click has returned, so Answer
                // wraps both the click and the wait on fileIsDownloading to catch and answer it.
                var shown = Ui.Answer(() =>
                {
                    Ui.Get<Button>(form, "AutoDownloadBtn").PerformClick();
                    Ui.Until(() => !Ui.Get<bool>(form, "fileIsDownloading"));
                });
                // The box has an empty caption, hence the leading colon and space.
                Assert.StartsWith(": Firmware Auto-Download Error:", Assert.Single(shown));
                Assert.False(Ui.Get<Button>(form, "UploadNowBtn").Enabled);
            }
        }
    }
}
