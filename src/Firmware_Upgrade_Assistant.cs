/*
 * Lets the user pick a firmware hex file and write it to the device over a serial port, showing
 * progress and messages in the form. On load it reads the installed firmware version over the
 * serial port and asks a web service for the latest version. The file comes either from an
 * auto-download into the roaming application-data folder or from a Browse dialog. Both paths
 * enable Upload Now and set fileIsAutoDownloaded, which tells the upload which path to parse. The
 * upload parses the file, sends a reboot command on its own port, and hands the write to the ds30
 * loader, whose events feed txtInfo and progressBar. uploadInProgress blocks closing the form
 * while the upload runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ds30Loader;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;
using System.Linq;
using System.Diagnostics;

namespace RotatorFWUpdate
{
    public partial class Firmware_Upgrade_Assistant : Form
    {
        /// <summary>
        /// Set for the whole Upload Now handler and cleared in its finally block; FormClosing
        /// cancels any close while it is true.
        /// </summary>
        private bool uploadInProgress;
        /// <summary>
        /// Stays 0.0 when the load-time read fails, so any file or server version then compares as
        /// newer and no "not newer" warning appears.
        /// </summary>
        private Version CurrentFirmwareVersion = new Version();
        /// <summary>
        /// Local path the auto-download writes to; Upload Now parses it when fileIsAutoDownloaded
        /// is set, and deletes it after a successful write.
        /// </summary>
        string hexFileDestPath = string.Empty;
        string hexFileSourcePath = string.Empty;
        string hexFileName = string.Empty;
        private NewVersionChecker NVC = new NewVersionChecker();
        /// <summary>
        /// Set once the async download has started and cleared by the completion handler on both
        /// success and error; a second Auto Download click is refused while it is true.
        /// </summary>
        private volatile bool fileIsDownloading;
        /// <summary>
        /// Set by Auto Download before the download starts and cleared by Browse, so the most
        /// recent choice decides which path Upload Now parses.
        /// </summary>
        private bool fileIsAutoDownloaded;

        public Firmware_Upgrade_Assistant()
        {
            InitializeComponent();

            // The loader's event is static, so it is subscribed once here rather than per upload;
            // subscribing again would append every message twice.
            clsds30Loader.Writeing += new clsds30Loader.WriteingDelegate(clsds30Loader_Writeing);
            // Fills the port list once at construction; ports attached later do not appear. The
            // first port is preselected so that Load can query the device without user input.
            this.comboBoxCOMPort.Items.AddRange(SerialPort.GetPortNames());
            if (this.comboBoxCOMPort.Items.Count > 0) comboBoxCOMPort.SelectedIndex = 0;

        }

        /// <summary>
        /// Routes loader events to the form: every message type is appended to txtInfo as its own
        /// line, while the three step events drive progressBar.
        /// </summary>
        private void clsds30Loader_Writeing(object sender, clsWriteingEventArgs e)
        {
            switch (e.eventType)
            {
                case clsWriteingEventArgs.EventType.Aborted:
                    txtInfo.Text += e.message + "\r\n";
                    break;
                case clsWriteingEventArgs.EventType.Started:
                    txtInfo.Text += e.message + "\r\n";
                    break;
                case clsWriteingEventArgs.EventType.Stopped:
                    txtInfo.Text += e.message + "\r\n";
                    break;
                case clsWriteingEventArgs.EventType.Information:
                    txtInfo.Text += e.message + "\r\n";
                    break;
                case clsWriteingEventArgs.EventType.Warning:
                    txtInfo.Text += e.message + "\r\n";
                    break;
                case clsWriteingEventArgs.EventType.StepStarted:
                    // tabLevel is used directly as the bar value, so it has to stay within the
                    // bar's 0–100 range or setting Value throws.
                    progressBar.Value = e.tabLevel;
                    progressBar.Visible = true;
                    break;
                case clsWriteingEventArgs.EventType.StepProgress:
                    progressBar.Value = e.tabLevel;
                    break;
                case clsWriteingEventArgs.EventType.StepDone:
                    // Resets the bar to 0 and hides it, so the next StepStarted shows it from a
                    // clean state.
                    progressBar.Value = 0;
                    progressBar.Visible = false;
                    break;
                case clsWriteingEventArgs.EventType.Error:
                    txtInfo.Text += e.message + "\r\n";
                    break;
                default:
                    txtInfo.Text += "Unknown download event" + "\r\n";
                    break;
            }
        }

        /// <summary>
        /// Reads the installed version first; if that throws, the latest-version lookup in the same
        /// try is skipped as well and the user is asked whether to go on.
        /// </summary>
        private void Firmware_Upgrade_Assistant_Load(object sender, EventArgs e)
        {
            // Get the version of firmware currently running

            try
            {
                CurrentFirmwareVersion = GetCurrentVersion();
                CurrentFirmLBL.Text = CurrentFirmwareVersion.ToString();

                // Check the web server for the most recently available firmware (doesn't need the serial port)

                Version latestVersion;
                string hexPath = String.Empty;
                // The lookup reports failure through its return value, so on failure the label
                // simply keeps its placeholder text.
                if (NVC.GetLatestVersionInfo("AquilaFirmware", out latestVersion, out hexPath)) NewFirmLBL.Text = latestVersion.ToString();

                Thread.Sleep(100);
            }
            catch
            {

                var result = MessageBox.Show("The program was unable to read a current firmware version from your device. It is likely that you have not selected the correct serial port or that you have a power/connection problem. It is recommended that you resolve this issue before continuing. Are you sure you want to continue?", "Unable to Connect", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                // Answering No closes the form while it is still loading.
                if (result == System.Windows.Forms.DialogResult.No) this.Close();
            }
        }

        /// <summary>
        /// Opens the selected port at 115200 8N1, sends a fixed command and scans the reply lines
        /// for one containing "Firmware"; an exception from the port or from parsing reaches the
        /// caller.
        /// </summary>
        private Version GetCurrentVersion()
        {
            using (SerialPort port = new SerialPort(comboBoxCOMPort.Text))

                try
                {
                    port.BaudRate = 115200;
                    port.Parity = Parity.None;
                    port.DataBits = 8;
                    port.StopBits = StopBits.One;
                    // Each ReadLine waits at most one second, so a silent device makes the first
                    // read throw a TimeoutException instead of hanging.
                    port.ReadTimeout = 1000;
                    port.Open();
                    // Clears stale input so the first line read belongs to this request.
                    port.DiscardInBuffer();
                    port.WriteLine("<H123GETCFG>");
                    // The first reply line is only checked if nothing more is buffered; otherwise
                    // the loop below overwrites it.
                    string res = port.ReadLine();
                    Thread.Sleep(5);

                    // The device sends back a bunch of stuff, we want to find the line "Firmware=#.#"

                    int guard = 0;
                    // Stops on the first line containing "Firmware", when no bytes are buffered,
                    // or after about 14 lines, with 5 ms pauses letting more data arrive.
                    while (port.BytesToRead > 0)
                    {
                        res = port.ReadLine();
                        if (res.Contains("Firmware")) break;
                        Thread.Sleep(5);
                        if (guard++ > 12) break;
                    }

                    // For a line "Firmware=2.3" the split gives "2.3", which becomes Version
                    // 2.3.0. A line without '=' makes the index throw.
                    return new Version( res.Split('=')[1] + ".0" ); // The ".0" is to get the nominal major.minor.revision format
                }
                catch (Exception)
                {
                    throw;
                }
            
            return new Version("0.0.0");

        }

        void webClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            DownloadProgBar.Value = e.ProgressPercentage;

        }

        /// <summary>
        /// Runs when the async download ends; on error it clears the downloading flag and reports,
        /// leaving the Upload, Browse and Download buttons as they were.
        /// </summary>
        void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                fileIsDownloading = false;
                DownloadingLBL.Text = "Download Failed!";
                System.Windows.Forms.MessageBox.Show("Firmware Auto-Download Error: " + e.Error.Message);
                return;
            }
            // Shows a placeholder path in italics; the real location stays in hexFileDestPath,
            // which Upload Now uses because fileIsAutoDownloaded is set.
            HexFilePathTB.Text = "(temporary location)/" + hexFileName;
            HexFilePathTB.Font = new Font(this.Font, FontStyle.Italic);
            fileIsDownloading = false;
            DownloadingLBL.Text = "Download Complete!";
            // Once a file is ready, Upload is enabled and both ways of choosing another file are
            // disabled for the rest of this form's life.
            UploadNowBtn.Enabled = true;
            BrowseBtn.Enabled = false;
            AutoDownloadBtn.Enabled = false;

            Thread.Sleep(500);

        }

        /// <summary>
        /// Works in two stages. The first asks the server for the latest version and hex URL, and
        /// may end the form if the device is already current. The second checks that the URL exists
        /// and starts an async download whose events update the form.
        /// </summary>
        private void AutoDownloadBtn_Click(object sender, EventArgs e)
        {
            EventLogger.LogMessage("Attempting to auto-download new firmware hex file...", TraceLevel.Info);

            if (fileIsDownloading)
            {
                EventLogger.LogMessage("A file is already downloading...", TraceLevel.Info);
                MessageBox.Show("A file is currently downloading. Please wait for the download to complete.", "Please Wait");
                return;
            }

            try
            {
                this.Cursor = Cursors.WaitCursor; // Hourglass (ms)

                Version latestVersion;
                string hexPath = String.Empty;

                // On failure the out path argument is shown as the message body.
                if (!NVC.GetLatestVersionInfo("AquilaFirmware", out latestVersion, out hexPath))
                {
                    EventLogger.LogMessage("Unable to obtain most recent firmware from web server", TraceLevel.Error);
                    MessageBox.Show(hexPath, "Unable to obtain most recent firmware from web server. Do you have an Internet connection?");
                    return;
                }

                EventLogger.LogMessage("Attempting to auto-download new firmware hex file...", TraceLevel.Info);

                hexFileSourcePath = hexPath; // The URL remote path include the hex file

                NewFirmLBL.Text = latestVersion.ToString();

                EventLogger.LogMessage("Web server reported latest firmware version is: " + latestVersion.ToString(), TraceLevel.Info);
                EventLogger.LogMessage("Web server reported path to hex file is: " + hexFileSourcePath, TraceLevel.Info);

                hexFileName = Path.GetFileName(hexFileSourcePath);

                // Equal or older server versions still let the user continue; answering No closes
                // the whole form.
                if (CurrentFirmwareVersion.CompareTo(latestVersion) >= 0)
                {
                    var rslt = MessageBox.Show("The firmware you have currently installed is already the latest version. Are you sure you want to continue?", "Warning", MessageBoxButtons.YesNo);
                    if (rslt == System.Windows.Forms.DialogResult.No) { this.Close(); return; }
                }
            }
            catch (Exception ex)
            {
                EventLogger.LogMessage("Firmware upgrade error: " + ex.ToString() + " " + ex.Message, TraceLevel.Error);
                System.Windows.Forms.MessageBox.Show("Firmware Version Check Error: " + ex.Message);
                return;
            }
            finally
            {
                this.Cursor = Cursors.Default;

            } // always ends back at default

            // The local file keeps the server file's name, placed in the user's roaming
            // application-data folder.
            hexFileDestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.GetFileName(hexFileSourcePath));
            fileIsAutoDownloaded = true;

            try
            {
                this.Cursor = Cursors.WaitCursor; 

                EventLogger.LogMessage("Attempting to download hex file.", TraceLevel.Info);
                WebClient webClient = new WebClient();


                // Use WebRequest to test the URL for existence and not throw an exception if it does not
                try
                {
                    // A HEAD request checks that the file exists without downloading it; a non-OK
                    // status is turned into an exception so both cases reach the same handler.
                    WebRequest webRequest = WebRequest.Create(hexFileSourcePath);
                    webRequest.Method = "HEAD";
                    webRequest.Credentials = CredentialCache.DefaultCredentials;
                    using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new System.ApplicationException();
                    }
                }
                catch (Exception e1)
                {
                    EventLogger.LogMessage(e1.ToString(), TraceLevel.Error);
                    MessageBox.Show("The auto-download file could not be found on the web server. Please contact Jalrobex/Starlight technical support for the most recent hex file.", "Download Not Found");

                    // A missing file closes the form instead of returning to it.
                    this.Close();
                    return;
                }

                // Handlers are attached before the download starts so no progress or completion
                // event is missed. Since the download is started from the UI thread, WebClient
                // raises them on that thread, where they can touch controls.
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
                webClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);

                // Returns right away; the file is written in the background and completion is
                // reported through the handler above.
                webClient.DownloadFileAsync(new Uri(hexFileSourcePath), hexFileDestPath);

                // The flag is set after the call returns, and the completion handler clears it
                // later on the same UI thread.
                fileIsDownloading = true;
                DownloadingLBL.Text = "Downloading...";
                DownloadingLBL.Visible = true;
                DownloadProgBar.Visible = true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Firmware Auto-Download Error: " + ex.Message); 
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Runs the whole upload on the UI thread: load the ds30 loader, look up the device, parse
        /// the hex file, reboot the device into its bootloader, then write. Each failed step shows
        /// a message and returns, and the finally block still clears uploadInProgress.
        /// </summary>
        private void UploadNowBtn_Click(object sender, EventArgs e)
        {
            if (HexFilePathTB.Text.Length == 0)
            {
                MessageBox.Show("You must select the path to the desired Hex file in order to perform upload.", "File Path Error");
                return;
            }
            // From here on, FormClosing refuses to close the form until the finally block below
            // clears the flag.
            uploadInProgress = true;

            bool HexWriteSuccess = false;

            try
            {
                this.Cursor = Cursors.WaitCursor; // Hourglass (ms)

                // get the currently running app folder, and get dll from this location.
                string sCurrApplicationFolderPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

                // initialize the loader dll
                bool isSuccess = false;
                // The loader is initialized from the folder of the running executable, so its
                // support files have to sit next to it.
                clsds30Loader.Initialize(sCurrApplicationFolderPath, ref isSuccess);
                if (!isSuccess)
                {
                    MessageBox.Show("Failed to initialize ds30 Loader.", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.Cursor = Cursors.Default;
                    return;
                }

                // get pic24 device object from device database
                clsDevice objDevice = clsDeviceDb.DeviceGet("PIC24HJ128GP204");
                if (objDevice == null)
                {
                    MessageBox.Show("Unknown device, write aborted.", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.Cursor = Cursors.Default;
                    return;
                }

                // open the hex file
                clsHex objHex = null;
                // An auto-downloaded file is read from its real location, because the text box
                // then holds only a placeholder.
                if (fileIsAutoDownloaded)
                    objHex = new clsHex(hexFileDestPath);
                else // Manual upload chosen
                    objHex = new clsHex(HexFilePathTB.Text);

                bool isOk = false;

                // parse the hex file content
                objHex.HexFileValidate += new clsHex.HexFileValidateDelegate(objHex_HexFileValidate);
                // Both handlers are attached before parsing so that the parse reports in txtInfo.
                objHex.HexFileParse += new clsHex.HexFileParseDelegate(objHex_HexFileParse);
                // Parsing is set up for the device found above; isOk reports the result instead of
                // an exception.
                objHex.ParseHexFile(new clsParseSettings() { device = objDevice }, false, 0, ref isOk);
                if (!isOk)
                {
                    MessageBox.Show("Parse of hex file failed, write process aborted.", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.Cursor = Cursors.Default;
                    return;
                }

                // setup write settings
                bool isAborted = false;
                clsWriteSettings objWriteSettings = new clsWriteSettings();
                objWriteSettings.portName = comboBoxCOMPort.Text;      // communication port name
                objWriteSettings.writeProgram = true;                  // write program content
                objWriteSettings.baudRate = 115200;
                // Maps the box text to milliseconds, for example "30 Sec" to 30000. Any other
                // text, including anything typed in, falls back to 10000.
                switch (TimeoutCB.Text)
                {
                    case "10 Sec":
                        objWriteSettings.timeout = 10000;
                        break;
                    case "30 Sec":
                        objWriteSettings.timeout = 30000;
                        break;
                    case "60 Sec":
                        objWriteSettings.timeout = 60000;
                        break;
                    default:
                        objWriteSettings.timeout = 10000;
                        break;
                }

                // write the content to the pic
                MessageBox.Show("After pressing 'OK' the device will automatically reboot. If this fails you can cycle the power to the device before the timeout period expires.", "Bootloader", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtInfo.Text += "Waiting for device power cycle..." + Environment.NewLine;

                // Opens its own connection to send the reboot command, then closes it before the
                // loader's write so that the port is free again.
                using (SerialPort port = new SerialPort(objWriteSettings.portName, objWriteSettings.baudRate))
                {
                    port.Open();
                    port.Write("<H123REBOOT>");
                    // Drops bytes already waiting so that the loop below reacts only to output
                    // that arrives after the reboot command.
                    port.ReadExisting();  // try to clear the buffer
                    DateTime wait = DateTime.UtcNow;

                    // Busy-polls until the first byte arrives, then waits one more second. It
                    // gives up after timeout minus 2000 ms, so 10 s allows 8 s of waiting.
                    while (DateTime.UtcNow.Subtract(wait).TotalMilliseconds < objWriteSettings.timeout - 2000)
                    {
                        if (port.BytesToRead > 0)
                        {
                            Thread.Sleep(1000);
                            break;
                        }
                    }
                    EventLogger.LogMessage("Bootloader discarding " + port.BytesToRead + " bytes of junk before bootload", TraceLevel.Info);
                    // Drains and discards the device's startup output, so none of it reaches the
                    // loader once the port is closed.
                    port.ReadExisting();
                    port.DiscardInBuffer();
                    port.Close();
                }

                // Performs the actual write over the same port name and baud rate; result messages
                // arrive through the Writeing handler while it runs.
                clsds30Loader.Write(objDevice, objHex, objWriteSettings, 0, ref isAborted);
                if (!isAborted)
                {
                    MessageBox.Show("Write failed", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.Cursor = Cursors.Default;
                    HexWriteSuccess = false;
                    return;
                }

                // Set only after the write; the success message below is shown only when this is
                // reached.
                HexWriteSuccess = true;

                // Finally, make sure we get rid of the temporary auto-download hex file
                if (fileIsAutoDownloaded)
                {
                    try
                    {
                        File.Delete(hexFileDestPath);
                        txtInfo.Text += "Temporary hex file removed" + Environment.NewLine;
                    }
                    catch { }
                }

            }

            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("An error occurred during firmware upload. " + ex.Message, "Error");

            }
            finally
            {
                // Cleared on every exit path, including the early returns inside the try, so the
                // form can be closed again.
                uploadInProgress = false;
                this.Cursor = Cursors.Default;
            }

            // Shown after the finally block, so the cursor is already reset when the message
            // appears.
            if(HexWriteSuccess)
            System.Windows.Forms.MessageBox.Show("The device firmware has been successfully upgraded!", "Upload Complete");




        }

        /// <summary>
        /// Reports parse events in txtInfo; on success it reads the word and row counts from the
        /// clsHex that raised the event.
        /// </summary>
        private void objHex_HexFileParse(object sender, clsHexFileParseEventArgs e)
        {
            clsHex objHex = (clsHex)sender;

            switch (e.eventType)
            {
                case clsHexFileParseEventArgs.EventType.Started:
                    txtInfo.Text += "Parsing hex-file..." + Environment.NewLine;
                    break;
                case clsHexFileParseEventArgs.EventType.ErrorFound:
                    txtInfo.Text += e.message + Environment.NewLine;
                    break;
                case clsHexFileParseEventArgs.EventType.WarningFound:
                    txtInfo.Text += e.message + Environment.NewLine;
                    break;
                case clsHexFileParseEventArgs.EventType.Aborted:
                    txtInfo.Text += "Parsing of hex-file failed" + Environment.NewLine;
                    break;
                case clsHexFileParseEventArgs.EventType.Successful:
                    txtInfo.Text += "Hex-file successfully parsed" + Environment.NewLine;
                    txtInfo.Text += Environment.NewLine;
                    // Counts come from the parsed object, for example program words and the rows
                    // they occupy, followed by EEPROM and configuration word counts.
                    txtInfo.Text += objHex.progWordsUsed.ToString() + " program words found in " + objHex.progRowsUsed.ToString() + " rows " + Environment.NewLine;
                    txtInfo.Text += objHex.eeWordsUsed.ToString() + " EEprom words found " + Environment.NewLine;
                    txtInfo.Text += objHex.configWordsUsed.ToString() + " Configuration words found " + Environment.NewLine;
                    break;
                default:
                    txtInfo.Text += "Unknown hex parse event" + Environment.NewLine;
                    break;
            }
        }

        /// <summary>
        /// Reports validation events in txtInfo; the success case appends "OK" with no line break,
        /// so the next message starts on the same line.
        /// </summary>
        private void objHex_HexFileValidate(object sender, clsHexFileValidateEventArgs e)
        {
            switch (e.eventType)
            {
                case clsHexFileValidateEventArgs.EventType.Started:
                    txtInfo.Text += "Validating hex-file..." + Environment.NewLine;
                    break;

                case clsHexFileValidateEventArgs.EventType.ProcessEnded:
                    txtInfo.Text += e.message + Environment.NewLine;
                    break;
                case clsHexFileValidateEventArgs.EventType.Successful:
                    txtInfo.Text += "OK";
                    break;
                default:
                    txtInfo.Text += "Unknown hex validate event" + Environment.NewLine;
                    break;
            }
        }

        /// <summary>
        /// Cancels any close, including from the Close button or from code, while uploadInProgress
        /// is set.
        /// </summary>
        private void Firmware_Upgrade_Assistant_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (uploadInProgress)
            {
                MessageBox.Show("A firmware upload is currently in progress. Terminating the upload now could cause damage to the device. Please wait until the upload is complete.", "Upload in Progress");
                e.Cancel = true;
            }
        }

        private void CloseBtn_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void BrowseBtn_Click(object sender, EventArgs e)
        {
            // Starts the dialog in the last directory used, falling back to the desktop when the
            // saved one no longer exists.
            string CurrentDir = Properties.Settings.Default.DefaultHexDir;
            if(!Directory.Exists(CurrentDir)) CurrentDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            OpenFileDialog O = new OpenFileDialog();
            O.Title = "Select a Hex File for Upload";
            O.Filter = "Hex File|*.hex";
            O.DefaultExt = ".hex";
            O.InitialDirectory = CurrentDir;
            O.Multiselect = false;
            // Cancelling the dialog leaves the file choice and all buttons unchanged.
            if (O.ShowDialog() != DialogResult.OK) return;

            // Expects a name ending in "V" plus a version with three dotted parts. "Rotator
            // V2.4.1" has 'V' at index 8, leaving "2.4.1", which later becomes Version 2.4.1.0.
            String F = Path.GetFileNameWithoutExtension(O.FileName);
            int p = F.LastIndexOf('V');
            // A 'V' at index 0 or no 'V' at all (index -1) counts as a bad name; with -1 the whole
            // name is kept and checked further.
            bool AlertUser = p <= 0;
            F = F.Substring(p + 1);
            if (F.Split('.').Length != 3) AlertUser = true;

            if (AlertUser)
            {
                // Name check failed
                if (MessageBox.Show("The hex file you selected is not recognized as an acceptable firmware file because it does not have the expected filename format (ProductName Vn.n.n.hex). Do you still want to continue with the upload?", "Bad Filename", MessageBoxButtons.YesNo) != DialogResult.Yes)
                    return;
            }
            else
            {
                try
                {
                    // Adds ".0" so that the file version has four parts. A part that is not a
                    // number throws and leads to the bad-filename prompt below.
                    Version V = new Version(F + ".0");

                    if (CurrentFirmwareVersion.CompareTo(V) >= 0)
                        if (MessageBox.Show("The version number of the file you selected is not newer than the version currently running. Do you still want to continue with the upload?", "Older Version Selected", MessageBoxButtons.YesNo) != DialogResult.Yes)
                            return;
                }
                catch
                {
                    // Name check failed
                    if (MessageBox.Show("The hex file you selected is not recognized as an acceptable firmware file because it does not have the expected filename format (ProductName Vn.n.n.hex). Do you still want to continue with the upload?", "Bad Filename", MessageBoxButtons.YesNo) != DialogResult.Yes)
                        return;
                }

            }

            // The chosen file's folder is saved to the settings even when the user accepted a
            // warning, so the next Browse starts there.
            FileInfo fInfo = new FileInfo(O.FileName);
            Properties.Settings.Default.DefaultHexDir = fInfo.DirectoryName;
            Properties.Settings.Default.Save();

            HexFilePathTB.Text = O.FileName;
            O.Dispose();

            // As after an auto-download, Upload is enabled and both ways of choosing a file are
            // disabled.
            UploadNowBtn.Enabled = true;
            BrowseBtn.Enabled = false;
            AutoDownloadBtn.Enabled = false;
            // Clearing the flag makes Upload Now parse the path typed in the text box rather than
            // hexFileDestPath.
            fileIsAutoDownloaded = false;

        }

        /// <summary>
        /// Each append moves the caret to the end and scrolls to it, so the newest line stays
        /// visible.
        /// </summary>
        private void txtInfo_TextChanged(object sender, EventArgs e)
        {
            txtInfo.SelectionStart = txtInfo.Text.Length; // auto-scroll
            txtInfo.ScrollToCaret();
        }

        /// <summary>
        /// After confirmation, sends three fixed commands on one connection. Before each later
        /// command it sleeps 2 s. After each one it waits for the first reply byte, adds one
        /// second, and drains the buffer. On success it closes the form.
        /// </summary>
        private void FactoryReset_Click(object sender, EventArgs e)
        {
            if(MessageBox.Show("This will reset your device back to the factory defaults. Are you sure you wish to continue?", "Factory Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try
                {
                    this.UseWaitCursor = true;

                    // Connect with the device

                    clsWriteSettings objWriteSettings = new clsWriteSettings();
                    objWriteSettings.portName = comboBoxCOMPort.Text;      // communication port name
                    objWriteSettings.writeProgram = true;                  // write program content
                    objWriteSettings.baudRate = 115200;


                    // The write settings object is used here only for its port name and baud rate
                    // and for the timeout in the waiting loops.
                    using (SerialPort port = new SerialPort(objWriteSettings.portName, objWriteSettings.baudRate))
                    {
                        port.Open();
                        port.DiscardInBuffer();
                        port.DiscardOutBuffer();
                        port.ReadExisting();
                        DateTime start = DateTime.UtcNow;

                        // The timer starts before the write, so the wait below counts from just
                        // before the command is sent.
                        port.Write("<F123RESETF>");

                        while (DateTime.UtcNow.Subtract(start).TotalMilliseconds < objWriteSettings.timeout - 2000)
                        {
                            if (port.BytesToRead > 0)
                            {
                                Thread.Sleep(1000);
                                break;
                            }
                        }

                        port.ReadExisting();
                        port.DiscardInBuffer();
                        port.ReadExisting();

                        // Second part of fixed factory reset needed due to firmware timing issue.

                        start = DateTime.UtcNow;
                        // The 2 s pause is counted inside the wait, because start is taken before
                        // the sleep.
                        Thread.Sleep(2000);
                        port.Write("<R123RESETR>");

                        while (DateTime.UtcNow.Subtract(start).TotalMilliseconds < objWriteSettings.timeout - 2000)
                        {
                            if (port.BytesToRead > 0)
                            {
                                Thread.Sleep(1000);
                                break;
                            }
                        }

                        port.ReadExisting();
                        port.DiscardInBuffer();
                        port.ReadExisting();

                        start = DateTime.UtcNow;
                        Thread.Sleep(2000);
                        // The third command follows the same wait-then-drain pattern as the two
                        // before it.
                        port.Write("<H123RESETH>");

                        while (DateTime.UtcNow.Subtract(start).TotalMilliseconds < objWriteSettings.timeout - 2000)
                        {
                            if (port.BytesToRead > 0)
                            {
                                Thread.Sleep(1000);
                                break;
                            }
                        }

                        port.ReadExisting();
                        port.DiscardInBuffer();
                        port.ReadExisting();
                        port.Close();
                    }

                    // Shown only after all three stages finish without an exception; the form then
                    // closes.
                    MessageBox.Show("Reset complete.");
                    Close();


                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("An error occurred during factory reset. " + ex.Message, "Error");
                }
                finally
                {
                    this.UseWaitCursor = false;
                }
            }
            
        }
    }
}
