/*
 * Runs the main window of a desktop tool for a networked measurement module. On startup it
 * restores saved user settings and the theme, then does a periodic update check. Before streaming,
 * charting, test-panel or identify work it checks the module with an ICMP ping and a short
 * command-port session. Streaming writes raw data to a binary file through the shared CmmStreaming
 * instance, and binary files can be inspected, trimmed or batch-converted. The batch list in Batch
 * is consumed one file per converter thread, and each "Completed." status raised through Notifier
 * starts the next file. Settings are written back when the window closes.
 */
using RENDANOR.CmmIV.GUI.Properties;
using RENDANOR.CmmIV.Shared;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.CmmIV.Shared.Commands;
using RENDANOR.CmmIV.Shared.Export;
using RENDANOR.CmmIV.Shared.Streaming;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENDANOR.CmmIV.GUI
{
#pragma warning disable CA1416

    /// <summary>
    /// Main application window.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        #region ***  constants, fields and enums          ********************
        /// <summary>
        /// Location of the update configuration. CheckForUpdate also builds the installer download
        /// address from the part of this string up to and including its last '/'.
        /// </summary>
        private const string UpdaterUrl = "https://updates.device-maker.example/cmm4/update.conf";
        /// <summary>
        /// Single streaming session shared by the Start and Stop buttons. Its IsRunning state also
        /// blocks closing the window while a stream is active.
        /// </summary>
        private readonly Streaming CmmStreaming = new Streaming();
        /// <summary>
        /// Set only in the constructor, from a "-advanced" command-line switch. It shows the test
        /// panel label and is passed on to TestPanelWindow.
        /// </summary>
        private readonly bool Advanced;
        /// <summary>
        /// Assembly version captured at startup; CheckForUpdate compares the remote latest
        /// application version against it.
        /// </summary>
        private readonly Version ApplicationVersion;
        /// <summary>
        /// Pending files of the current batch conversion, consumed from the front by
        /// StartConverterThread. Each new file selection replaces it, and it stays null until the
        /// first batch is chosen.
        /// </summary>
        private BatchConverter Batch;
        #endregion

        #region ***  initialization                      ********************
        public MainWindow()
        {
            InitializeComponent();
            // Routes exceptions that nothing else catches, on any thread of the process, to the
            // error dialog.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            //Upgrade user settings to enable changes in properties unchanged user.config
            if (Properties.Settings.Default.SettingsUpdateRequired)
            {
                // Upgrade pulls values from the previous user.config. Clearing and saving the flag
                // right after keeps the upgrade from repeating on later starts.
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.SettingsUpdateRequired = false;
                Properties.Settings.Default.Save();
            }

            // Every argument, including the executable path, is checked. The match is exact after
            // trimming, so "-Advanced" does not count.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.Trim() == "-advanced") { Advanced = true; }
            }
            // Hidden, not Collapsed, so the label keeps its layout space when the switch is
            // absent.
            TextBlockTestPanel.Visibility = Advanced ? Visibility.Visible : Visibility.Hidden;

            #region ***  accent, theme, title             ****************
            // These strings are joined with the theme name by GetTheme into names such as
            // "Dark.Teal", so they must be accent names known to the theme manager.
            string[] accents = new string[] { "Red", "Green", "Blue", "Purple", "Orange", "Lime", "Emerald", "Teal", "Cyan", "Cobalt", "Indigo", "Violet", "Pink", "Magenta", "Crimson", "Amber", "Yellow", "Brown", "Olive", "Steel", "Mauve", "Taupe", "Sienna" };
            string[] themes = new string[] { "Light", "Dark" };

            foreach (string accent in accents) { ComboBoxAccent.Items.Add(accent); }
            foreach (string theme in themes) { ComboBoxTheme.Items.Add(theme); }

            // A saved value missing from the lists gives -1. The fallbacks are index 9 ("Cobalt")
            // and index 1 ("Dark"), which match the "Dark.Cobalt" default in GetTheme. Setting
            // SelectedIndex raises SelectionChanged, which applies the theme.
            int indexAccent = Array.IndexOf(accents, Properties.Settings.Default.Accent);
            int indexTheme = Array.IndexOf(themes, Properties.Settings.Default.Theme);
            ComboBoxAccent.SelectedIndex = indexAccent > -1 ? indexAccent : 9;
            ComboBoxTheme.SelectedIndex = indexTheme > -1 ? indexTheme : 1;

            Version applicationVersion = Application.ResourceAssembly.GetName().Version;
            Title = string.Format("{0} V{1}", Application.ResourceAssembly.GetName().Name, applicationVersion);
            ApplicationVersion = applicationVersion;
            // The window is shown here, before the license file and update check run, so it is
            // already visible when those open dialogs.
            Show();
            #endregion

            #region ***  streaming widgets                ****************
            // The combo boxes hold boxed enum values, so SelectedItem and SelectedValue are cast
            // straight back to the enum in ButtonStart_Click and StartConverterThread.
            ComboBoxDownSampleRate.ItemsSource = Enum.GetValues(typeof(DownSampleRate));
            ComboBoxTriggerMode.ItemsSource = Enum.GetValues(typeof(TriggerMode));

            TextboxRemoteIp.Text = Properties.Settings.Default.IP;
            TextboxPortStreaming.Text = Properties.Settings.Default.Port;
            TextboxPortCommand.Text = Properties.Settings.Default.PortCommand;
            int triggerMode = Properties.Settings.Default.TriggerMode;
            // A saved index at or beyond the number of enum values falls back to the first mode.
            ComboBoxTriggerMode.SelectedIndex = triggerMode < ComboBoxTriggerMode.Items.Count ? triggerMode : 0;
            TextboxSoftwareTriggerLevel.Text = Properties.Settings.Default.TriggerLevel;

            //Export dialog
            int downSampleRateIndex = Properties.Settings.Default.ExportDownSampleRateIndex;
            CheckBoxWriteLog.IsChecked = Properties.Settings.Default.ExportWriteLog;
            CheckBoxAllChannels.IsChecked = Properties.Settings.Default.ExportAllChannels;
            CheckBoxIgnoreTriggerEvent.IsChecked = Properties.Settings.Default.ExportIgnoreTriggerEvent;
            // Both bounds are checked here; any out-of-range saved index selects the first rate.
            ComboBoxDownSampleRate.SelectedIndex = downSampleRateIndex > -1 && downSampleRateIndex < ComboBoxDownSampleRate.Items.Count ? downSampleRateIndex : 0;
            #endregion

            #region ***  license                          ****************
            // The license file lives inside the TDMS library folder. It is opened with the shell's
            // default handler only once, because the LicenseShown flag is saved right after.
            string licenseText = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TDM C DLL\\license.rtf");
            if (File.Exists(licenseText) && !Properties.Settings.Default.LicenseShown)
            {
                Process.Start(licenseText);
                Properties.Settings.Default.LicenseShown = true;
                Properties.Settings.Default.Save();
            }
            #endregion

            #region ***  startup check for updates        ****************
            // Whole days since the Unix epoch in UTC. For example, with a stored value of 19700
            // and today 19714 the difference is 14, so the check runs and 19714 is stored. The day
            // is saved before the check, so a failed check also waits another 14 days.
            TimeSpan diff = DateTime.UtcNow.Subtract((new DateTime(1970, 1, 1)));
            int epochDays = (int)diff.TotalDays;
            if (epochDays - Properties.Settings.Default.EpochDaysLastUpdate >= 14)
            {
                Properties.Settings.Default.EpochDaysLastUpdate = epochDays;
                Properties.Settings.Default.Save();
                CheckForUpdate(QueryMode.UpdateWithoutMessage);
            }
            #endregion

            // Notifier is static, so this subscription is removed again in MainWindowClosed.
            RENDANOR.masp1.Shared.Notifier.StatusUpdated += OnStatusUpdated;
        }

        /// <summary>
        /// Cancelling the close keeps the window open while a stream runs, so the user has to press
        /// Stop first.
        /// </summary>
        private void MainWindowClosing(object sender, CancelEventArgs e)
        {
            if (CmmStreaming.IsRunning())
            {
                Message.ShowWarning("Exit", "Streaming thread must be closed before exiting application.");
                e.Cancel = true;
            }
        }

        private void MainWindowClosed(object sender, EventArgs e)
        {
            // The casts hold because both combo boxes were filled with strings in the constructor.
            Properties.Settings.Default.Accent = (string)ComboBoxAccent.SelectedItem;
            Properties.Settings.Default.Theme = (string)ComboBoxTheme.SelectedItem;

            Properties.Settings.Default.IP = TextboxRemoteIp.Text;
            Properties.Settings.Default.PortCommand = TextboxPortCommand.Text;
            Properties.Settings.Default.Port = TextboxPortStreaming.Text;
            Properties.Settings.Default.TriggerMode = ComboBoxTriggerMode.SelectedIndex;
            Properties.Settings.Default.TriggerLevel = TextboxSoftwareTriggerLevel.Text;

            //Settings for export dialog
            Properties.Settings.Default.ExportDownSampleRateIndex = ComboBoxDownSampleRate.SelectedIndex;
            // An indeterminate (null) checkbox state is saved as false.
            Properties.Settings.Default.ExportWriteLog = CheckBoxWriteLog.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.ExportAllChannels = CheckBoxAllChannels.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.ExportIgnoreTriggerEvent = CheckBoxIgnoreTriggerEvent.IsChecked.GetValueOrDefault();

            Properties.Settings.Default.Save();
            // Unsubscribing keeps the static event from holding a reference to the closed window
            // and calling into it.
            RENDANOR.masp1.Shared.Notifier.StatusUpdated -= OnStatusUpdated;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Benennungsstile", Justification = "<Ausstehend>")]
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Message.ShowException((Exception)e.ExceptionObject, true);
        }
        #endregion

        #region ***  event handling                      ********************
        /// <summary>
        /// Status events may be raised on worker threads, so the label update is marshalled with
        /// Dispatcher.Invoke, which blocks the raising thread until the UI has run it.
        /// </summary>
        private void OnStatusUpdated(object sender, masp1.Shared.Base.StatusEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                UpdateStatus(e.Text);
            }));

            // The exact text "Completed." signals that an export has finished. The cursor is reset
            // and the next batch file is started on the UI thread; StartConverterThread returns at
            // once when no files remain, which ends the chain.
            const string completed = "Completed.";
            if (e.Text == completed)
            {
                Dispatcher.Invoke(() => { Mouse.OverrideCursor = null; StartConverterThread(); });
            }
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Uses the format overload of UpdateStatus, for example "1,048,576/2,097,152 bytes (50
            // %) downloaded."; the n0 group separator follows the current culture.
            UpdateStatus(@"{0:n0}/{1:n0} bytes ({2} %) downloaded.", e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
        }

        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            UpdateStatus("Download completed.");
        }

        private void UpdateAppStyle()
        {
            // Applies the "Theme.Accent" name from GetTheme to this window only.
            ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, GetTheme());
        }

        private string GetTheme()
        {
            object theme = ComboBoxTheme.SelectedItem;
            object accent = ComboBoxAccent.SelectedItem;
            // Either selection can still be null while the constructor fills the combo boxes, so
            // "Dark.Cobalt" is used. Otherwise, "Light" with "Teal" gives "Light.Teal".
            return theme == null || accent == null ? "Dark.Cobalt" : (string)theme + "." + (string)accent;
        }
        #endregion

        #region ***  methods                             ********************
        private void UpdateStatus(string text, params object[] arguments)
        {
            // A timestamp such as "[14:03:22] " is prepended. The text is treated as a format
            // string only when arguments are given, so plain messages containing braces are shown
            // as they are.
            LabelStatus.Content = string.Format("[{0:HH:mm:ss}] ", DateTime.Now) + (arguments.Length > 0 ? string.Format(text, arguments) : text);
        }

        private void LockControls(bool isStart)
        {
            // With isStart true, the menus and inputs are disabled and only Stop is enabled; false
            // reverses every flag.
            MenuItemTools.IsEnabled = !isStart;
            MenuItemCmm4File.IsEnabled = !isStart;
            MenuItemTheme.IsEnabled = !isStart;
            MenuItemHelp.IsEnabled = !isStart;
            GroupBoxNetwork.IsEnabled = !isStart;
            GroupBoxTestpanel.IsEnabled = !isStart;
            ButtonStart.IsEnabled = !isStart;
            ButtonStop.IsEnabled = isStart;
            ComboBoxTriggerMode.IsEnabled = !isStart;
            TextboxSoftwareTriggerLevel.IsEnabled = !isStart;
        }

        /// <summary>
        /// Checks in two stages: an ICMP ping with a 100 ms timeout, then a command-port session
        /// that reads identity and statistics. silentFail only suppresses the ping-status warning,
        /// and exceptions from either stage are always shown. It returns true only if both stages
        /// succeed.
        /// </summary>
        private bool TestConnection(string remoteIp, int portCommand, bool silentFail, out SystemInformation sysInfo, out string statisticsRaw, out CmmStatistics statistics)
        {
            sysInfo = null;
            statisticsRaw = null;
            statistics = null;
            try
            {
                Ping pingSender = new Ping();
                PingOptions options = new PingOptions
                {
                    DontFragment = true
                };
                // A fixed ASCII payload is used as the echo data, and DontFragment keeps it in one
                // packet.
                byte[] buffer = Encoding.ASCII.GetBytes("Quod licet Iovi, non licet bovi.");
                PingReply reply = pingSender.Send(remoteIp, 100, buffer, options);
                if (reply.Status != IPStatus.Success)
                {
                    if (!silentFail)
                    {
                        Message.ShowWarning("Ping", "Failed to ping CMM IV ({0}). Note that a microcontroller reset takes up to 8 seconds.", reply.Status);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Message.ShowException(ex, false);
                return false;
            }
            try
            {
                // A separate connection is opened just for these two reads and closed right after,
                // so it does not stay open alongside streaming or the child windows.
                CmmCommandsExtended cmdOnly = new CmmCommandsExtended();
                cmdOnly.Connect(remoteIp, portCommand);
                sysInfo = cmdOnly.Identify();
                statisticsRaw = cmdOnly.ReadStatistics(out statistics);
                cmdOnly.Close();
            }
            catch (Exception ex)
            {
                Message.ShowException(ex, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only int.TryParse is applied, so any integer text passes. On failure, port is 0 and the
        /// warning is shown unless silent is set.
        /// </summary>
        private bool GetPort(string text, bool silent, out int port)
        {
            if (!int.TryParse(text, out port))
            {
                if (!silent) { Message.ShowWarning("Parse text", "Failed to parse port."); }
                return false;
            }
            return true;
        }

        /// <summary>
        /// UpdateWithoutMessage shows the dialog only when an update exists; UpdateWithMessage
        /// always shows the version summary.
        /// </summary>
        private enum QueryMode
        {
            UpdateWithoutMessage = 0,
            UpdateWithMessage = 1,
        }
        private void CheckForUpdate(QueryMode mode)
        {
            string url = UpdaterUrl;
            Mouse.OverrideCursor = Cursors.Wait;

            // The order matters: entries 0, 1 and 2 are read below as the latest application
            // version, the latest firmware version and the installer file name.
            masp1.Shared.Base.UpdateQuery[] values = new masp1.Shared.Base.UpdateQuery[]
            {
                new masp1.Shared.Base.UpdateQuery("cmm4-pc", "stable"),
                new masp1.Shared.Base.UpdateQuery("cmm4-microcontroller", "stable"),
                new masp1.Shared.Base.UpdateQuery("cmm4-pc", "download"),
            };

            //Check connection to CMM IV for firmware version, not important expression is value is true
            string remoteIp = TextboxRemoteIp.Text;
            // The firmware comparison is only done when the module answers; this check stays
            // silent apart from exceptions. The pre-set sysInfo is replaced by TestConnection's
            // out value and is read only when connectionCheck is true.
            bool connectionCheck = false;
            SystemInformation sysInfo = new SystemInformation();
            if (GetPort(TextboxPortCommand.Text, true, out int portCommand) && TestConnection(remoteIp, portCommand, true, out sysInfo, out _, out _))
            {
                connectionCheck = true;
            }

            //Updater stuff
            try
            {
                masp1.Shared.Updater.GetValues(url, values);
                // The loop stops before the last entry, so only the two version entries must be
                // valid. An invalid download entry only clears updateAvailable further down.
                for (int i = 0; i < values.Length - 1; i++)
                {
                    masp1.Shared.Base.UpdateQuery update = values[i];
                    if (!update.ResponseValid)
                    {
                        Message.ShowWarning("Check for updates", "Invalid response for key '{0}/{1}'.", update.RequestModule, update.RequestKey);
                        return;
                    }
                }

                bool firmwareUpdateAvailable = false;
                Version used = ApplicationVersion;
                // Version parsing throws on malformed text; the catch below reports the error and
                // the finally resets the cursor.
                Version latestApplication = new Version(values[0].ResponseValue);
                bool applicationUpdateAvailable = latestApplication.CompareTo(used) > 0;
                Version latestFirmware = new Version(values[1].ResponseValue);
                Version usedFirmware = null;
                if (connectionCheck)
                {
                    usedFirmware = new Version(sysInfo.FirmwareMajor, sysInfo.FirmwareMinor, 0, 0);
                    firmwareUpdateAvailable = latestFirmware.CompareTo(usedFirmware) > 0;
                }

                string text = string.Empty;
                text += string.Format("Latest application version: {0}{1}", latestApplication, Environment.NewLine);
                text += string.Format("Used application version: {0}{1}{2}", used, Environment.NewLine, Environment.NewLine);
                text += string.Format("Latest firmware version: {0}{1}", latestFirmware, Environment.NewLine);
                if (connectionCheck) { text += string.Format("Used firmware version: {0}", usedFirmware); }
                else { text += "Failed to read microcontroller firmware version."; }

                //Actual update available
                bool updateAvailable = (applicationUpdateAvailable || firmwareUpdateAvailable) && values[2].ResponseValid;
                // An update is offered only if a newer application or firmware exists and the
                // download entry was answered validly.
                if (updateAvailable)
                {
                    text += Environment.NewLine + Environment.NewLine;
                    text += "Update available, select download folder in next step. Installer must be started manually.";
                }

                // The startup check stays quiet unless an update exists, while the menu command
                // always shows the summary.
                if (updateAvailable || mode == QueryMode.UpdateWithMessage)
                {
                    Message.ShowInformation("Check for updates", "{0}", text);
                }

                if (updateAvailable)
                {
                    string responseValue = values[2].ResponseValue;
                    string exeExtension = Path.GetExtension(responseValue);
                    int index = -1;
                    // Finds the last '/' in the base location. For "x/y/update.conf" with response
                    // "setup.exe", the download address becomes "x/y/setup.exe".
                    for (int i = 0; i < url.Length; i++)
                    {
                        if (url[i] == '/') { index = i; }
                    }
                    string updateUrl = url.Substring(0, index + 1) + values[2].ResponseValue;
                    // The file name and filter come from the server's response, so the dialog
                    // suggests the installer's own name and extension.
                    SaveFileDialog sfd = new SaveFileDialog()
                    {
                        Title = "Download update",
                        FileName = responseValue,
                        Filter = "Update installer|*" + exeExtension
                    };
                    if (sfd.ShowDialog().GetValueOrDefault())
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                            client.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                            // The download runs asynchronously. Progress and completion are
                            // reported through the status handlers, and the wait cursor is reset
                            // in finally before the download ends.
                            client.DownloadFileAsync(new Uri(updateUrl), sfd.FileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Message.ShowException(ex, false);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>
        /// The theme name is appended as the last argument, for example "tcp legacy Dark.Cobalt",
        /// so the external tool can match the current look.
        /// </summary>
        private void StartBootloader(string arguments)
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bootloader\\RENDANOR-MultiBootloader.exe");
            string theme = GetTheme();
            if (!File.Exists(exePath))
            {
                Message.ShowWarning("Bootloader", "File '{0}' not found.", exePath);
                return;
            }

            Process.Start(exePath, arguments + " " + theme);
        }

        /// <summary>
        /// A target that contains the support mail domain is treated as a recipient address and
        /// opens a mail draft. Any other value is treated as a file path that is written and then
        /// opened.
        /// </summary>
        private void CollectModuleInformation(string fileOrAddress)
        {
            try
            {
                //Check connection to CMM IV
                bool isConnected = true;
                // Unlike CheckForUpdate, a port that fails to parse shows a warning here and
                // aborts.
                if (!GetPort(TextboxPortCommand.Text, false, out int portCommand))
                {
                    return;
                }
                if (!TestConnection(TextboxRemoteIp.Text, portCommand, true, out SystemInformation sysInfo, out string statisticsRaw, out CmmStatistics stats))
                {
                    // On a failed connection the user may continue anyway. sysInfo, statisticsRaw
                    // and stats are then null when passed to ModuleInformation.Collect.
                    if (Message.ShowQuestion("Collect module information", "CMM IV not connected. It is recommended to connect the module in order to obtain complete dignose data. Proceed?") != MessageBoxResult.Yes) { return; }
                    isConnected = false;
                }

                List<string> text = ModuleInformation.Collect(isConnected, sysInfo, statisticsRaw, stats);

                if (fileOrAddress.Contains("@device-maker.example"))
                {
                    string mailContent = string.Empty;
                    // Lines are joined with "%0A", the percent-encoded line feed, so the body of
                    // the mailto link keeps its line breaks.
                    foreach (string line in text) { mailContent += line + "%0A"; }
                    Process.Start("mailto:" + fileOrAddress + "?subject=CMM IV module information&body=" + mailContent);
                }
                else
                {
                    // Any existing file is overwritten, then opened with the default application
                    // for its type.
                    File.WriteAllLines(fileOrAddress, text);
                    Process.Start(fileOrAddress);
                }
            }
            catch (Exception ex)
            {
                Message.ShowException(ex, false);
            }
        }

        /// <summary>
        /// Cancelling the dialog leaves Batch untouched. Otherwise a new BatchConverter replaces it
        /// and the first file starts right away.
        /// </summary>
        private void SelectFilesForBatchProcessing(bool isTdms)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = "Select multiple files for batch processing",
                Filter = "CMM4|*.cmm4",
                Multiselect = true,
                FileName = string.Empty
            };
            if (!ofd.ShowDialog().GetValueOrDefault()) { return; }
            Batch = new BatchConverter(isTdms, ofd.FileNames.ToList());
            StartConverterThread();
        }

        /// <summary>
        /// Do not execute UI on main thread.
        /// </summary>
        private void StartConverterThread()
        {
            // An empty list returns without touching the cursor. Otherwise the first file is
            // removed from the list and exported on a new thread, and the next file is started
            // later by OnStatusUpdated.
            if (Batch.Files.Count < 1) { return; }
            // Dispatcher.Invoke keeps the cursor change on the UI thread; the returned cursor is
            // not used.
            Dispatcher.Invoke(new Func<Cursor>(() =>
            {
                Cursor wait = Cursors.Wait;
                Mouse.OverrideCursor = wait;
                return wait;
            }));
            string file = Batch.Files[0];
            Batch.Files.RemoveAt(0);

            //Export settings
            string currentIndex = string.Empty;
            // Counted after the removal. With three files selected, the first run shows "
            // [remaining files: 2]" and the last run shows no suffix.
            int remainingFiles = Batch.Files.Count;
            if (remainingFiles > 0) { currentIndex = string.Format(" [remaining files: {0}]", remainingFiles); }
            // This method is reached only on the UI thread, either from a menu handler or inside
            // Dispatcher.Invoke in OnStatusUpdated, so the controls can be read here. The values
            // are captured before the worker thread starts.
            ExportOptions exportOptions = new ExportOptions(file, (DownSampleRate)ComboBoxDownSampleRate.SelectedValue
                , CheckBoxWriteLog.IsChecked.GetValueOrDefault()
                , CheckBoxAllChannels.IsChecked.GetValueOrDefault()
                , CheckBoxIgnoreTriggerEvent.IsChecked.GetValueOrDefault()
                , currentIndex);

            IExport export;
            // The format is fixed per batch by the menu item that created it: TDMS or CSV.
            if (Batch.IsTdms) { export = new TdmsExport(); }
            else { export = new CsvExport(); }

            // A new thread is a foreground thread by default, so a running export keeps the
            // process alive until it ends.
            Thread thread = new Thread(() =>
            {
                SafeExecute(new Action(() =>
                {
                    Exporter.Start(export, exportOptions);
                }));
            });

            thread.Start();
            Dispatcher.Invoke(new Action(() => { UpdateStatus("Converter thread started."); }));
        }

        private void SafeExecute(Action action)
        {
            // Catching here keeps worker exceptions away from the process-wide handler. The cursor
            // reset, the status text and the dialog are each marshalled to the UI thread.
            try { action(); }
            catch (Exception e)
            {
                Dispatcher.Invoke(new Func<Cursor>(() =>
                {
                    Cursor wait = null;
                    Mouse.OverrideCursor = wait;
                    return wait;
                }));
                Dispatcher.Invoke(new Action(() => { UpdateStatus("Exception thrown from thread."); }));
                Dispatcher.Invoke(new Action(() => { masp1.Shared.MessageBoxTools.ShowException(e); }));
            }
        }
        #endregion

        #region ***  GUI functions                       ********************
        #region ***  tools menu                          ****************
        private void MenuItemToolsModuleIdentification_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Blocks the UI thread until ReceiveBlocking returns; the wait cursor shows this.
                bool cmmIv = masp1.Shared.ModuleIdentification.ReceiveBlocking(null, 65111, 8, out string ipV4, out string productName, out int productVersionMajor, out int productVersionMinor);
                Mouse.OverrideCursor = null;
                if (cmmIv)
                {
                    // The reported IPv4 address is copied to the clipboard so it can be pasted
                    // into the remote IP box.
                    Clipboard.SetText(ipV4);
                    string message = "IPv4: " + ipV4 + Environment.NewLine;
                    message += "Product: " + productName + Environment.NewLine;
                    message += string.Format("Firmware: V{0}.{1}{2}", productVersionMajor, productVersionMinor, Environment.NewLine);
                    message += Environment.NewLine + "IPv4 address copied to clipboard.";
                    masp1.Shared.MessageBoxTools.ShowInformation("Blocking UDP broadcast reception", message);
                }
                else
                {
                    masp1.Shared.MessageBoxTools.ShowWarning("Blocking UDP broadcast reception", "No device found. Check firewall settings.");
                }
            }
            catch (Exception ex)
            {
                // The cursor is reset here as well, because the reset in the try block is skipped
                // when ReceiveBlocking throws.
                Mouse.OverrideCursor = null;
                Message.ShowException(ex, false);
            }
        }

        private void MenuItemToolsBootloader_Click(object sender, RoutedEventArgs e)
        {
            // Starts the external bootloader in its "tcp" mode.
            StartBootloader("tcp");
        }

        private void MenuItemToolsBootloaderLegacy_Click(object sender, RoutedEventArgs e)
        {
            // Starts the external bootloader with "tcp legacy" as its arguments.
            StartBootloader("tcp legacy");
        }

        private void MenuItemToolsExit_Click(object sender, RoutedEventArgs e)
        {
            // Close raises MainWindowClosing, which cancels the close while a stream runs.
            Close();
        }
        #endregion

        #region ***  theme menu                          ****************
        private void ComboBoxTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also fires while the constructor sets the initial index, which applies the saved
            // theme at startup.
            UpdateAppStyle();
        }

        private void ComboBoxAccent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAppStyle();
        }
        #endregion

        #region ***  binary file menu                    ****************
        private void MenuItemBinaryFileInfo_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = "Select input file",
                Filter = "CMM4|*.cmm4",
                FileName = string.Empty
            };
            if (!ofd.ShowDialog().GetValueOrDefault()) { return; }

            try
            {
                using (BinaryReader stream = new BinaryReader(File.Open(ofd.FileName, FileMode.Open)))
                {
                    // Only the header is read. The remainder line is listed only when it is
                    // nonzero.
                    Cmm4Binary.ReadHeader(stream, out long numberSamples, out long remainder, out long triggerTimestamp, out StreamingInformation si);
                    string text = string.Format("Number samples: {0:n0}{1}", numberSamples, Environment.NewLine);
                    if (remainder != 0) { text += string.Format("Remainder: {0:n0}{1}", remainder, Environment.NewLine); }
                    text += string.Format("Sample index trigger event: {0:n0}{1}", triggerTimestamp, Environment.NewLine);
                    text += string.Format("Pre-/post buffer size: {0:n0}{1}", si.PrePostBufferSize, Environment.NewLine);
                    // The value from GetSampleRate is divided by 1000 for the kHz label.
                    text += string.Format("Sample rate [kHz]: {0}", Exporter.GetSampleRate(si.SampleRate) / 1000);
                    masp1.Shared.MessageBoxTools.ShowInformation("CMM4 file info", text);
                }
            }
            catch (Exception ex)
            {
                masp1.Shared.MessageBoxTools.ShowException(ex);
            }
        }

        private void MenuItemBinaryExtract_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = "Select input file",
                Filter = "CMM4|*.cmm4",
                FileName = string.Empty
            };
            if (!ofd.ShowDialog().GetValueOrDefault()) { return; }

            string inputPath = ofd.FileName;
            string outputFileName = Path.GetFileNameWithoutExtension(inputPath);
            outputFileName += "_extracted.cmm4";

            SaveFileDialog sfd = new SaveFileDialog
            {
                Title = "Select output file",
                Filter = "CMM4|*.cmm4",
                FileName = outputFileName
            };
            if (!sfd.ShowDialog().GetValueOrDefault()) { return; }

            // Extract returns false when the input's trigger index is zero, as the warning below
            // states.
            bool isTriggerTimeStampValid = true;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                isTriggerTimeStampValid = Cmm4Binary.Extract(inputPath, sfd.FileName);
            }
            catch (Exception ex)
            {
                masp1.Shared.MessageBoxTools.ShowException(ex);
            }
            finally { Mouse.OverrideCursor = null; }

            if (isTriggerTimeStampValid)
            {
                UpdateStatus("Samples extracted.");
            }
            else
            {
                UpdateStatus("Failed to extract samples from file.");
                masp1.Shared.MessageBoxTools.ShowWarning("Extract samples", "Trigger index of input file is set to zero.");
            }
        }

        private void MenuItemBinaryFileInstallTdms_Click(object sender, RoutedEventArgs e)
        {
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            string tdmDir = Path.Combine(currentDir, "TDM C DLL");
            // The user must confirm before the whole folder, subdirectories included, is deleted.
            MessageBoxResult result = masp1.Shared.MessageBoxTools.ShowQuestion("Delete previous installation", "All files (also in subdirectories) in '" + tdmDir + "' will be deleted. Continue?", MessageBoxButton.OKCancel);
            if (result != MessageBoxResult.OK) { return; }

            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = "Select TDMS library",
                Filter = "ZIP|*.zip",
                FileName = "c_dll_tdm.zip"
            };
            if (!ofd.ShowDialog().GetValueOrDefault()) { return; }

            try
            {
                // The old folder is deleted only after a ZIP was chosen, so cancelling the file
                // dialog keeps the current install. The archive is extracted into the application
                // folder, the parent of tdmDir.
                if (Directory.Exists(tdmDir)) { Directory.Delete(tdmDir, true); }
                masp1.Shared.ZipTools.ExtractToDirectory(ofd.FileName, currentDir);
                UpdateStatus("TDMS library installed.");
            }
            catch (Exception ex)
            {
                masp1.Shared.MessageBoxTools.ShowException(ex);
            }
        }

        private void MenuItemBinaryFileExportToTdms_Click(object sender, RoutedEventArgs e)
        {
            // When the library is incomplete, its download location is copied to the clipboard and
            // can be opened in the browser. No export starts in that case.
            if (!TdmsInstallation.Check(AppDomain.CurrentDomain.BaseDirectory))
            {
                string url = "https://www.ni.com/content/dam/web/product-documentation/c_dll_tdm.zip";
                Clipboard.SetText(url);
                MessageBoxResult result = masp1.Shared.MessageBoxTools.ShowQuestion("TDMS library", "TDMS installation is incomplete." + Environment.NewLine
                    + "- Download ZIP file (URL copied to clipboard)" + Environment.NewLine
                    + "- Unpack ZIP file (menu 'Tools' / 'Install TDMS library...')" + Environment.NewLine
                    + Environment.NewLine + "URL will be opened in browser.", MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK) { Process.Start(url); }
                return;
            }
            SelectFilesForBatchProcessing(true);
        }

        private void MenuItemBinaryFileExportToCsv_Click(object sender, RoutedEventArgs e)
        {
            SelectFilesForBatchProcessing(false);
        }
        #endregion

        #region ***  help menu                           ****************
        private void MenuItemHelp_CheckForUpdateClick(object sender, RoutedEventArgs e)
        {
            CheckForUpdate(QueryMode.UpdateWithMessage);
        }

        private void MenuItemHelpDocumentation_Click(object sender, RoutedEventArgs e)
        {
            // The PDF is opened with the shell's default viewer.
            string docPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "doc\\CMM_IV.pdf");
            if (!File.Exists(docPath))
            {
                Message.ShowWarning("Documentation", "File '{0}' not found.", docPath);
                return;
            }

            Process.Start(docPath);
        }

        private void MenuItemHelpExamples_Click(object sender, RoutedEventArgs e)
        {
            string links = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Examples");
            if (!Directory.Exists(links))
            {
                Message.ShowWarning("Examples", "Directory '" + links + "' not found.");
                return;
            }
            // Opening a directory path through the shell shows it in the file browser.
            Process.Start(links);
        }

        private void MenuItemHelpLvLibrary_Click(object sender, RoutedEventArgs e)
        {
            string link = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENDANOR-CMM-IV-LV.lvlibp");
            if (!File.Exists(link))
            {
                Message.ShowWarning("LV library", "File '" + link + "' not found.");
                return;
            }
            // Only the path is shown; nothing is opened.
            Message.ShowInformation("LV library", "Library path: " + link);
        }

        private void MenuItemHelpCollectEMail_Click(object sender, RoutedEventArgs e)
        {
            // Passing an address takes the mail branch of CollectModuleInformation.
            CollectModuleInformation("support@device-maker.example");
        }

        private void MenuItemHelpCollectFile_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog
            {
                Title = "Save module information",
                FileName = "ModuleInformation.txt",
                Filter = "Text files|*.txt"
            };
            bool result = sfd.ShowDialog().GetValueOrDefault();
            if (!result) { return; }

            // A file path takes the write-and-open branch of CollectModuleInformation.
            CollectModuleInformation(sfd.FileName);
        }

        private void MenuItemHelpAbout_Click(object sender, RoutedEventArgs e)
        {
            // Child windows get the current theme name so they match the main window.
            InfoWindow window = new InfoWindow(theme: GetTheme());
            window.ShowDialog();
        }
        #endregion

        #region ***  widget events                       ****************
        private void ButtonChart_Click(object sender, RoutedEventArgs e)
        {
            // The port and connection are checked with visible warnings; the chart window then
            // gets the IP and command port and opens modally.
            if (!GetPort(TextboxPortCommand.Text, false, out int portCommand))
            {
                return;
            }
            if (!TestConnection(TextboxRemoteIp.Text, portCommand, false, out SystemInformation sysInfo, out string statisticsRaw, out _))
            {
                return;
            }

            ChartWindow window = new ChartWindow(theme: GetTheme(), remoteIp: TextboxRemoteIp.Text, commandPort: portCommand);
            window.ShowDialog();
        }

        private void ButtonTestpanel_Click(object sender, RoutedEventArgs e)
        {
            if (!GetPort(TextboxPortCommand.Text, false, out int portCommand))
            {
                return;
            }
            if (!TestConnection(TextboxRemoteIp.Text, portCommand, false, out SystemInformation sysInfo, out string _, out CmmStatistics _))
            {
                return;
            }

            // Advanced is passed on, so the test panel can expose its extra functions.
            TestPanelWindow window = new TestPanelWindow(theme: GetTheme(), remoteIp: TextboxRemoteIp.Text, commandPort: portCommand, advanced: Advanced);
            window.ShowDialog();
        }

        private void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            string remoteIp = TextboxRemoteIp.Text;
            if (!GetPort(TextboxPortStreaming.Text, false, out int portStreaming)) { return; }
            if (!GetPort(TextboxPortCommand.Text, false, out int portCommand)) { return; }

            //Connection check
            if (!TestConnection(remoteIp, portCommand, false, out SystemInformation sysInfo, out string _, out CmmStatistics _))
            {
                return;
            }

            //trigger mode
            TriggerSettings trigger = new TriggerSettings();
            string inputTriggerLevel = TextboxSoftwareTriggerLevel.Text;
            if (!Parser.CheckInputForTryParse(inputTriggerLevel)) { return; }
            // double.TryParse uses the current culture, so the decimal separator follows the
            // system settings.
            if (!double.TryParse(inputTriggerLevel, out double levelSoftwareTrigger_A)) { Message.ShowWarning("Streaming", "Failed to parse trigger level."); return; }
            trigger.Mode = (TriggerMode)ComboBoxTriggerMode.SelectedItem;
            trigger.LevelSoftwareTrigger_A = levelSoftwareTrigger_A;

            SaveFileDialog sfd = new SaveFileDialog
            {
                Title = "Save stream raw data",
                FileName = "CMM-IV-Streaming.cmm4",
                Filter = "CMM4|*.cmm4|CMM4 (debug data)|*.cmm4"
            };
            // FilterIndex is 1-based. Both entries share the *.cmm4 pattern, and choosing the
            // second ("debug data") passes true as the last argument of StartBinaryFile.
            bool result = sfd.ShowDialog().GetValueOrDefault();
            if (!result) { return; }

            // Controls are locked before streaming starts, leaving only Stop enabled until
            // ButtonStop_Click unlocks them.
            LockControls(true);
            UpdateStatus("Waiting for connection...");

            string path = sfd.FileName;
            CmmStreaming.StartBinaryFile(path, remoteIp, portStreaming, portCommand, trigger, sfd.FilterIndex == 2);
        }

        private void ButtonStop_Click(object sender, RoutedEventArgs e)
        {
            // Stop reports a failure through its out parameter instead of throwing. The controls
            // are unlocked either way.
            CmmStreaming.Stop(out Exception ex);
            if (ex != null) { Message.ShowException(ex, false); }

            UpdateStatus("Ready.");
            LockControls(false);
        }

        private void ComboBoxTriggerMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enables the level box only for modes whose enum name contains "Software"; any other
            // mode disables it.
            TextboxSoftwareTriggerLevel.IsEnabled = ((TriggerMode)ComboBoxTriggerMode.SelectedItem).ToString().Contains("Software");
        }

        private void ButtonIdentify_Click(object sender, RoutedEventArgs e)
        {
            if (!GetPort(TextboxPortCommand.Text, false, out int portCommand))
            {
                return;
            }
            if (TestConnection(TextboxRemoteIp.Text, portCommand, false, out SystemInformation sysInfo, out string _, out CmmStatistics _))
            {
                try
                {
                    // The system information is shown through its ToString output.
                    Message.ShowInformation("System information", string.Format(@"{0}", sysInfo));
                }
                catch (Exception ex)
                {
                    Message.ShowException(ex, false);
                }
            }
        }
        #endregion
        #endregion
    }
}
