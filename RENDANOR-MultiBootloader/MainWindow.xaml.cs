/*
 * Provides the main window of a flashing tool: the user picks one of five transports (TCP,
 * multi-SWD over a serial port, classic or FD SPI, UDP), a flash image and target options, then
 * starts an update. The Loaded handler restores persisted settings and then applies command-line
 * or clipboard arguments, which can override the theme, IP, info mode and the single allowed
 * target. The Closing handler writes the settings back. Each Start action reads all UI values on
 * the UI thread, then runs one Update* method on a new thread. While an update runs, the library's
 * Notifier status events are routed into the log through Dispatcher-marshalled helpers.
 */
using RENDANOR.MesSyII.Lib;
using PririNor;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControlzEx.Theming;
using QualaRix.Properties;
using Microsoft.Win32;
using MahApps.Metro.Controls;

namespace QualaRix
{
    public partial class MainWindow : MetroWindow
    {
        #region Members

        /// <summary>
        /// Set only by the "legacy" argument; passed into the classic SPI and TCP updates.
        /// </summary>
        private bool Legacy;

        /// <summary>
        /// Chosen by the "canny" or "messy" argument; it decides whether the system-info button is
        /// shown and which communication class ButtonSysInfo_Click builds.
        /// </summary>
        private SysInfoMode InfoMode = SysInfoMode.None;

        /// <summary>
        /// Filled once in MetroWindow_Loaded; its order matches ComboBoxTargetConfiguration, so the
        /// combo's SelectedIndex indexes straight into this list.
        /// </summary>
        private List<TargetConfiguration> Configurations;

        /// <summary>
        /// Stored in settings as an int (cast on load and save), so reordering members changes how
        /// saved TargetIndex values are read back.
        /// </summary>
        private enum Target
        {
            Tcp,
            MultiSwd,
            SpiClassic,
            SpiFd,
            Udp
        };

        /// <summary>
        /// Its member name is shown directly as the system-info button's text.
        /// </summary>
        private enum SysInfoMode
        {
            None,
            MesSy2Fd,
            CANny
        };

        #endregion

        #region MainWindow

        /// <summary>
        /// Control references are only usable after InitializeComponent; population is deferred to
        /// MetroWindow_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs in this order: settings migration, theme, serial ports, target configurations,
        /// saved selections, then arguments. Arguments come last so they override anything restored
        /// from settings.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Settings.Default.Upgrade copies user settings from a previous application version;
            // clearing the flag and saving keeps this to a single run.
            if (Settings.Default.UpdateRequired)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpdateRequired = false;
                Settings.Default.Save();
            }

            // Themes
            var accentItems = new[]
            {
                "Red", "Green", "Blue", "Purple", "Orange", "Lime", "Emerald", "Teal", "Cyan", "Cobalt", "Indigo", "Violet", "Pink", "Magenta", "Crimson", "Amber", "Yellow", "Brown", "Olive", "Steel", "Mauve", "Taupe", "Sienna",
            };
            // Theme names are joined with the accent as "Theme.Accent" by GetTheme, so both lists
            // must use ControlzEx theme and accent names.
            var themeItems = new[]
            {
                "Light", "Dark",
            };
            // Accent and theme combos must be filled before UpdateStyle, because setting
            // SelectedItem to a string not in Items leaves the selection null.
            foreach (var accentItem in accentItems)
            {
                ComboBoxAccent.Items.Add(accentItem);
            }
            foreach (var themeItem in themeItems)
            {
                ComboBoxTheme.Items.Add(themeItem);
            }

            // An unknown or empty saved accent falls back to index 9, "Cobalt"; an unknown theme
            // falls back to "Dark".
            var accent = Settings.Default.Accent;
            if (!accentItems.Contains(accent))
            {
                accent = accentItems[9];
            }

            var theme = Settings.Default.Theme;
            if (!themeItems.Contains(theme))
            {
                theme = themeItems[1];
            }

            // Applies the restored style before any arguments are parsed; a valid theme argument
            // calls UpdateStyle again and overrides it.
            UpdateStyle(accent, theme);

            // Ports
            var portNames = SerialPort.GetPortNames();
            // Every port is listed; the saved port is selected if it is still present, otherwise
            // the first port is selected. With no ports, nothing is selected.
            var numPorts = portNames.Length;
            var index = -1;
            var preferredPort = Settings.Default.SerialPort;
            for (var i = 0; i < numPorts; i++)
            {
                var portName = portNames[i];
                if (string.Equals(portName, preferredPort))
                {
                    index = i;
                }
                ComboBoxSerialPort.Items.Add(portName);
            }
            if (index > -1)
            {
                ComboBoxSerialPort.SelectedIndex = index;
            }
            else if (numPorts > 0)
            {
                ComboBoxSerialPort.SelectedIndex = 0;
            }

            // Each entry is shown as device, port and the start address as 8 hex digits. For
            // example, a start address of 0x8000 is shown as "[0x00008000]".
            Configurations = TargetConfigurations.Get();
            foreach (var targetConfiguration in Configurations)
            {
                ComboBoxTargetConfiguration.Items.Add($"{targetConfiguration.Device} [{targetConfiguration.Port}] [0x{targetConfiguration.StartAddress:X8}]");
            }

            // GetMinMax parses these labels: "All" selects controllers 1 to 5, and "uC n" selects
            // n only.
            var microcontrollers = new[]
            {
                "All", "uC 1", "uC 2", "uC 3", "uC 4", "uC 5"
            };
            foreach (var microcontroller in microcontrollers)
            {
                ComboBoxMicrocontroller.Items.Add(microcontroller);
            }

            // Preferred target
            var target = (Target) Settings.Default.TargetIndex;

            // Multi-SWD needs a serial port, so with no ports the saved choice falls back to
            // classic SPI.
            if (target == Target.MultiSwd && numPorts == 0)
            {
                target = Target.SpiClassic;
            }

            // Checking a radio button raises its Checked handler, which runs
            // UpdateControlsSettings and enables the matching controls.
            SetRadioButton(target);

            TextboxIp.Text = Settings.Default.Ip;
            // Out-of-range saved indices fall back to 0, because the combo lists can differ from
            // those of the previous run.
            ComboBoxMicrocontroller.SelectedIndex = Settings.Default.ControllerIndex < microcontrollers.Length ? Settings.Default.ControllerIndex : 0;
            CheckboxEraseFlash.IsChecked = Settings.Default.EraseFlash;
            // ComboBoxTargetConfiguration.SelectedIndex is later used unchecked as a
            // Configurations index in ButtonStart_Click.
            ComboBoxTargetConfiguration.SelectedIndex = Settings.Default.TargetConfigurationIndex < Configurations.Count ? Settings.Default.TargetConfigurationIndex : 0;

            // These are disabled after SetRadioButton, so the UpdateControlsSettings run it
            // triggered does not re-enable the serial port combo.
            if (numPorts == 0)
            {
                RadioButtonSwd.IsEnabled = false;
                ComboBoxSerialPort.IsEnabled = false;
                LabelSerialPort.Visibility = Visibility.Visible;
            }

            var version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            Title += " V" + version;

            #region Command line parameters

            // Command line arguments supported:
            // Theme: Light.Cyan, Red@Dark
            // IP address: 192.168.50.27
            // Mode: multiswd, spiclassic, spifd, tcp, udp, ecb, netboot
            // System information: canny, messy
            // Secret mode: legacy

            var args = Environment.GetCommandLineArgs();

            // args[0] is the executable path, so a length of 1 means no user arguments. The
            // clipboard tokens then replace args entirely, without an executable entry.
            if (args.Length == 1) // No arguments: reads parameters from clipboard
            {
                // Any clipboard text is split on spaces; tokens that match no rule below are
                // ignored.
                args = Clipboard.GetText().Split(' ');
            }

            // Collects the names of recognised mode flags for LabelArguments; theme, IP and target
            // arguments are not added.
            var parameters = string.Empty;

            // Dispatch uses '@', then the dot count: one dot is a theme and three dots are an IP.
            // For example, "Light.Cyan" sets theme Light and accent Cyan. The executable path
            // "...\QualaRix.exe" also has one dot, but its accent "exe" fails the list check, so
            // it changes nothing.
            foreach (var arg in args)
            {
                var dots = arg.ToCharArray().Count(c => c == '.');            
                // The '@' form puts the accent first ("Red@Dark"), while the dotted form puts the
                // theme first.
                if (arg.Contains('@')) // Theme alternative
                {
                    var themeLabels = arg.Split('@');
                    if (themeLabels.Length == 2)
                    {
                        accent = themeLabels[0];
                        theme = themeLabels[1];
                        // The style is applied only when both names are known; otherwise the
                        // current style stays.
                        if (accentItems.Contains(accent) && themeItems.Contains(theme))
                        {
                            UpdateStyle(accent, theme);
                        }
                    }
                }
                else if (dots == 1) // Theme
                {
                    var themeLabels = arg.Split('.');
                    if (themeLabels.Length == 2)
                    {
                        accent = themeLabels[1];
                        theme = themeLabels[0];
                        if (accentItems.Contains(accent) && themeItems.Contains(theme))
                        {
                            UpdateStyle(accent, theme);
                        }
                    }
                }
                else if (dots == 3) // IP address
                {
                    TextboxIp.Text = arg;
                }
                else
                {
                    // Target names call EnableOneTarget, which disables all other transports. For
                    // the TCP variants, the second argument selects the target configuration by
                    // index: 0 for "tcp", 1 for "ecb", 2 for "netboot".
                    switch (arg)
                    {
                        case "canny":
                            parameters += "CANNY ";
                            InfoMode = SysInfoMode.CANny;
                            break;

                        case "messy":
                            parameters += "MESSY ";
                            InfoMode = SysInfoMode.MesSy2Fd;
                            break;

                        case "legacy":
                            parameters += "LEGACY ";
                            Legacy = true;
                            break;

                        case "multiswd":
                            EnableOneTarget(Target.MultiSwd);
                            break;

                        case "spiclassic":
                            EnableOneTarget(Target.SpiClassic);
                            break;

                        case "spifd":
                            EnableOneTarget(Target.SpiFd);
                            break;

                        case "udp":
                            EnableOneTarget(Target.Udp);
                            break;

                        case "tcp":
                            EnableOneTarget(Target.Tcp, 0);
                            break;

                        case "ecb":
                            EnableOneTarget(Target.Tcp, 1);
                            break;

                        case "netboot":
                            EnableOneTarget(Target.Tcp, 2);
                            break;
                    }
                }
            }

            // Shows the recognised mode flags, such as "CANNY LEGACY", with the trailing space
            // removed.
            LabelArguments.Content = parameters.Trim();
            // Hidden rather than Collapsed, so the button keeps its layout space when there is no
            // info mode.
            ButtonSysInfo.Visibility = InfoMode == SysInfoMode.None ? Visibility.Hidden : Visibility.Visible;
            ButtonSysInfo.Content = InfoMode;

            #endregion
        }

        /// <summary>
        /// Saves the state that MetroWindow_Loaded restores next start. GetTarget throws if no
        /// radio button is checked.
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            Settings.Default.TargetIndex = (int) GetTarget();
            Settings.Default.Ip = TextboxIp.Text;
            Settings.Default.ControllerIndex = ComboBoxMicrocontroller.SelectedIndex;
            Settings.Default.EraseFlash = CheckboxEraseFlash.IsChecked ?? false;
            // A missing serial selection is stored as an empty string, which matches no port on
            // the next start.
            Settings.Default.SerialPort = ComboBoxSerialPort.SelectedItem == null ? string.Empty : (string)ComboBoxSerialPort.SelectedItem;
            Settings.Default.TargetConfigurationIndex = ComboBoxTargetConfiguration.SelectedIndex;
            Settings.Default.Accent = (string)ComboBoxAccent.SelectedItem;
            Settings.Default.Theme = (string)ComboBoxTheme.SelectedItem;
            Settings.Default.Save();
        }

        /// <summary>
        /// Stores whichever executable was chosen before checking its name. A name without
        /// "ST-LINK_CLI.exe" still stays saved and only triggers a warning.
        /// </summary>
        private void MenuItemLocateExecutable_Click(object sender, RoutedEventArgs e)
        {
            var browser = new OpenFileDialog
            {
                Title = "Select command line tool",
                Filter = "EXE|*.exe",
                FileName = string.Empty
            };
            // ShowDialog returns bool?; cancel or null both count as no selection.
            if (!browser.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            var commandLineTool = browser.FileName;
            Settings.Default.CommandLineTool = commandLineTool;
            Settings.Default.Save();
            var expectedName = "ST-LINK_CLI.exe";
            var file = Path.GetFileName(commandLineTool);
            if (!file.Contains(expectedName))
            {
                MessageBoxTools.ShowWarning("MultiSwd", "Ensure that correct executable has been selected, filename should contain '{0}'.", expectedName);
                return;
            } 
            MessageBoxTools.ShowInformation("Multi-SWD", "Command line tool executable updated ({0}).", file);
        }

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Both combo handlers rebuild the style from the current selections. UpdateStyle ignores
        /// the call while either selection is null.
        /// </summary>
        private void ComboBoxAccent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStyle();
        }

        private void ComboBoxTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStyle();
        }

        /// <summary>
        /// The five menu items differ only in the controller number passed on.
        /// </summary>
        private void MenuItemActivateController1_Click(object sender, RoutedEventArgs e)
        {
            ActivateController(1);
        }

        private void MenuItemActivateController2_Click(object sender, RoutedEventArgs e)
        {
            ActivateController(2);
        }

        private void MenuItemActivateController3_Click(object sender, RoutedEventArgs e)
        {
            ActivateController(3);
        }

        private void MenuItemActivateController4_Click(object sender, RoutedEventArgs e)
        {
            ActivateController(4);
        }

        private void MenuItemActivateController5_Click(object sender, RoutedEventArgs e)
        {
            ActivateController(5);
        }

        /// <summary>
        /// Runs synchronously on the UI thread, so the wait cursor is set directly and the log is
        /// filled through Notifier events during the call.
        /// </summary>
        private void MenuItemClearOptionBytes_Click(object sender, RoutedEventArgs e)
        {
            TextBoxLog.Clear();
            // The subscription is removed on every path that returns normally: the early return
            // and after the try. Without removal, repeated clicks would add duplicate log
            // handlers.
            Notifier.StatusUpdated += OnStatusUpdated;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var commandLineTool = Settings.Default.CommandLineTool;
                // CheckFile shows its own warning, so only the event unsubscription is needed
                // before returning.
                if (!CheckFile(commandLineTool, "Command line tool"))
                {
                    Notifier.StatusUpdated -= OnStatusUpdated;
                    return;
                }
                MultiSwd.ClearOptionBytesOfActiveController(commandLineTool);
            }
            catch (Exception exception)
            {
                MessageBoxTools.ShowException(exception);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            Notifier.StatusUpdated -= OnStatusUpdated;
        }

        /// <summary>
        /// All control values are read here on the UI thread and captured by the thread lambdas,
        /// because WPF controls can't be read from worker threads.
        /// </summary>
        private void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            // uC indices
            var ip = TextboxIp.Text;
            // min and max come from the controller combo: "All" gives 1 to 5, and "uC 2" gives 2
            // to 2.
            GetMinMax(out var min, out var max);

            TextBoxLog.Clear();
            try
            {
                // targets
                var target = GetTarget();
                switch (target)
                {
                    case Target.Tcp:
                        // For TCP, "read info" skips image selection, and flashImage stays null
                        // for Tcp.Update.
                        var readInfo = CheckboxReadInfo.IsChecked ?? false;
                        // Indexes Configurations with the combo selection; the selection order
                        // matches the list order built in MetroWindow_Loaded.
                        var targetConfiguration = Configurations[ComboBoxTargetConfiguration.SelectedIndex];
                        var flashImage = (byte[])null;
                        if(!readInfo)
                        {
                            // The file filter depends on the configuration's image format: raw
                            // binary, or any of the three TINYIMG extensions.
                            var filter = targetConfiguration.Format == ImageFormat.RawBinary ? "Raw binary|*.bin" : "TINYIMG|*.tinyimg; *.tinyimg1; *.tinyimg2";
                            flashImage = SelectFlashImage(filter);
                            // A null image means the dialog or the WAD lump choice was cancelled,
                            // so no thread is started.
                            if (flashImage == null)
                            {
                                return;
                            }
                        }
                        // The update runs on its own thread so the UI stays responsive; the worker
                        // reaches the UI only through Dispatcher calls in EnableControls and
                        // UpdateLog.
                        var threadEthernet = new Thread(() => UpdateEthernet(ip, targetConfiguration, flashImage));
                        threadEthernet.Start();
                        break;

                    case Target.MultiSwd:
                        // The external command-line tool path comes from settings; it is set
                        // through the locate-executable menu item.
                        var commandLineTool = Settings.Default.CommandLineTool;
                        if (!CheckFile(commandLineTool, "Command line tool"))
                        {
                            return;
                        }
                        var port = (string) ComboBoxSerialPort.SelectedItem;
                        // An empty filter shows all files; the single chosen file is passed as a
                        // one-element array.
                        var dialog = new OpenFileDialog
                        {
                            Title = "Select programming file",
                            Filter = "",
                            FileName = string.Empty
                        };
                        if (!dialog.ShowDialog().GetValueOrDefault())
                        {
                            return;
                        }
                        var hexFiles = new[] { dialog.FileName };
                        var eraseFlash = CheckboxEraseFlash.IsChecked ?? false;
                        var threadMultiSwd = new Thread(() => UpdateMultiSwd(commandLineTool, port, min, max, eraseFlash, hexFiles));
                        threadMultiSwd.Start();
                        break;

                    case Target.SpiClassic:
                        flashImage = SelectFlashImage("TINYIMG|*.tinyimg");
                        if (flashImage == null)
                        {
                            return;
                        }
                        var threadSpiClassic = new Thread(() => UpdateSpiClassic(ip, flashImage, min, max));
                        threadSpiClassic.Start();
                        break;

                    case Target.SpiFd:
                        flashImage = SelectFlashImage("TINYIMG2|*.tinyimg2");
                        if (flashImage == null)
                        {
                            return;
                        }
                        // readInfo was already declared in the Tcp case, so it is reassigned here
                        // and read fresh from the checkbox.
                        readInfo = CheckboxReadInfo.IsChecked ?? false;
                        var threadSpiFd = new Thread(() => UpdateSpiFd(ip, flashImage, min, max, readInfo));
                        threadSpiFd.Start();
                        break;

                    case Target.Udp:
                        flashImage = SelectFlashImage("TINYIMG V1|*.tinyimg; *.tinyimg1");
                        if (flashImage == null)
                        {
                            return;
                        }
                        var threadEthernetCanBridge = new Thread(() => UpdateEthernetCanBridge(ip, flashImage));
                        threadEthernetCanBridge.Start();
                        break;

                    default:
                        // Reached only if GetTarget returns a member without a case here; the
                        // exception is shown by the catch below.
                        throw new NotImplementedException("Target not implemented.");
                }
            }
            catch (Exception exception)
            {
                MessageBoxTools.ShowException(exception);
            }
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed text is written as one line, so the saved file has no leading or trailing
            // blank lines.
            var text = TextBoxLog.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                MessageBoxTools.ShowWarning("Save log file", "Log empty.");
                return;
            } 
            var browser = new SaveFileDialog
            {
                Title = "Save log file",
                Filter = "Text files|*.txt",
                FileName = string.Empty
            };
            if (!browser.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            try
            {
                File.WriteAllLines(browser.FileName, new[] { text });
            }
            catch (Exception exception)
            {
                MessageBoxTools.ShowException(exception);
            }
        }

        /// <summary>
        /// Every transport radio button runs the same refresh; the newly checked one is found
        /// through GetTarget.
        /// </summary>
        private void RadioButtonEthernet_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControlsSettings();
        }

        private void RadioButtonSwd_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControlsSettings();
        }

        private void RadioButtonSpi_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControlsSettings();
        }

        private void RadioButtonEcb_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControlsSettings();
        }

        private void RadioButtonSpiFd_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControlsSettings();
        }

        /// <summary>
        /// Sends one ICMP echo request with a fixed ASCII payload, a 100 ms timeout and
        /// DontFragment set. The call is synchronous, so the UI waits at most about that timeout.
        /// </summary>
        private void ButtonPing_Click(object sender, RoutedEventArgs e)
        {
            var pingSender = new Ping();

            var options = new PingOptions
            {
                DontFragment = true,
            };

            var buffer = Encoding.ASCII.GetBytes("Quod erat demonstrandum.");
            var timeout = 100;

            try
            {
                // Send throws for malformed or unresolvable host text; those errors go to the
                // catch, while a reachable-but-failed reply only shows a warning.
                var reply = pingSender.Send(TextboxIp.Text, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                {
                    MessageBoxTools.ShowInformation("Ping", "Success (RTT={0}ms).", reply.RoundtripTime);
                }
                else
                {
                    MessageBoxTools.ShowWarning("Ping", "Failed.");
                }
            }
            catch (Exception exception)
            {
                MessageBoxTools.ShowException(exception);
            }            
        }

        /// <summary>
        /// The connection string format depends on the info mode; the IP comes from the text box in
        /// both cases.
        /// </summary>
        private void ButtonSysInfo_Click(object sender, RoutedEventArgs e)
        {
            var message = $"System information {InfoMode}";
            var communication = (ICommunication) null;
            var address = string.Empty;
            var ip = TextboxIp.Text;
            try
            {                           
                if (InfoMode == SysInfoMode.CANny)
                {
                    communication = new CommunicationCANny();
                    address = $"{ip} 1000";
                }
                else if (InfoMode == SysInfoMode.MesSy2Fd)
                {
                    communication = new CommunicationMesSy();
                    address = $"{ip} -1 1 0 FALSE";
                }
                else
                {
                    // With InfoMode None the button is hidden, so this branch is reached only
                    // through an unexpected state; communication stays null.
                    throw new NotImplementedException("SysInfoMode not implemented.");
                }                
         
                communication.Connect(address);

                // The result is read into a SystemInformation struct whose fields are formatted
                // below; the version, status (8 hex digits) and revision are shown in one dialog.
                CommandsMicrocontroller.ReadSystemInfo(communication, 1, false, out SystemInformation info);

                // Show result 
                var output = $"Firmware version: V{info.FirmwareMajor}.{info.FirmwareMinor}";
                output += $"{Environment.NewLine}Compatibility level: {info.Compatibility}";
                output += $"{Environment.NewLine}Status: 0x{info.Status:X8}";
                output += $"{Environment.NewLine}Hardware revision: {info.HardwareRevision}";
                MessageBoxTools.ShowInformation(message, output);
            }
            catch(Exception exception)
            {
                MessageBoxTools.ShowException(exception);
            }
            finally
            {
                // The null-conditional call covers the case where no communication object was
                // created; Disconnect runs even if Connect or the read threw.
                communication?.Disconnect();
            }
        }

        #endregion

        #region Update

        /// <summary>
        /// Runs on a worker thread. All five Update* methods share one pattern: disable the UI,
        /// route Notifier status into the log, call the library update, log any exception message,
        /// then re-enable the UI and unsubscribe in finally.
        /// </summary>
        private void UpdateMultiSwd(string commandLineTool, string port, byte min, byte max, bool eraseFlash, string[] hexFiles)
        {
            try
            {
                EnableControls(false);
                Notifier.StatusUpdated += OnStatusUpdated;
                MultiSwd.Update(commandLineTool, port, min, max, eraseFlash, hexFiles);
            }
            catch (Exception exception)
            {
                // Errors go to the log instead of a message box, because this code runs off the UI
                // thread and UpdateLog marshals through the Dispatcher.
                UpdateLog(exception.Message);
            }
            finally
            {
                EnableControls(true);
                Notifier.StatusUpdated -= OnStatusUpdated;
            }
        }

        private void UpdateSpiClassic(string ip, byte[] flashImage, byte min, byte max)
        {
            try
            {
                EnableControls(false);
                Notifier.StatusUpdated += OnStatusUpdated;
                // The Legacy flag from the command line changes how the classic SPI update runs.
                SpiMesSyClassic.Update(ip, flashImage, min, max, Legacy);
            }
            catch (Exception exception)
            {
                UpdateLog(exception.Message);
            }
            finally
            {
                EnableControls(true);
                Notifier.StatusUpdated -= OnStatusUpdated;
            }
        }

        private void UpdateSpiFd(string ip, byte[] flashImage, byte min, byte max, bool readInfo)
        {
            try
            {
                EnableControls(false);
                Notifier.StatusUpdated += OnStatusUpdated;
                // readInfo comes from the same checkbox that TCP uses, which is enabled only for
                // SPI FD and TCP.
                SpiMesSyFd.Update(ip, flashImage, min, max, readInfo);
            }
            catch (Exception exception)
            {
                UpdateLog(exception.Message);
            }
            finally
            {
                EnableControls(true);
                Notifier.StatusUpdated -= OnStatusUpdated;
            }
        }

        private void UpdateEthernet(string ip, TargetConfiguration targetConfiguration, byte[] flashImage)
        {
            try
            {
                EnableControls(false);
                Notifier.StatusUpdated += OnStatusUpdated;
                // targetConfiguration carries the device, port, start address and image format
                // chosen in the combo. flashImage is null when read-info was checked.
                Tcp.Update(ip, targetConfiguration, flashImage, Legacy);
            }
            catch (Exception exception)
            {
                UpdateLog(exception.Message);
            }
            finally
            {
                EnableControls(true);
                Notifier.StatusUpdated -= OnStatusUpdated;
            }
        }

        private void UpdateEthernetCanBridge(string ip, byte[] flashImage)
        {
            try
            {
                EnableControls(false);
                Notifier.StatusUpdated += OnStatusUpdated;
                Udp.Update(ip, flashImage);
            }
            catch (Exception exception)
            {
                UpdateLog(exception.Message);
            }
            finally
            {
                EnableControls(true);
                Notifier.StatusUpdated -= OnStatusUpdated;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// File.Exists is false for null, empty or missing paths. The empty case gets a separate
        /// message that points to the menu where the path is set.
        /// </summary>
        private bool CheckFile(string file, string description)
        {
            if (!File.Exists(file))
            {
                if (string.IsNullOrEmpty(file))
                {
                    MessageBoxTools.ShowWarning("Check file", "{0}: file path not set (see BOOTLOADER menu).", description);
                }
                else
                {
                    MessageBoxTools.ShowWarning("Check file", "{0}: file path not found.", description);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Setting each SelectedItem raises SelectionChanged, which calls UpdateStyle(). On the
        /// first call the theme is still null, so the accent change is skipped and the style is
        /// applied once the theme is set.
        /// </summary>
        private void UpdateStyle(string accent, string theme)
        {
            ComboBoxAccent.SelectedItem = accent;
            ComboBoxTheme.SelectedItem = theme;
            UpdateStyle();
        }

        private void UpdateStyle()
        {
            // Guards against the moment during startup when only one combo has a selection.
            if (ComboBoxAccent.SelectedItem == null || ComboBoxTheme.SelectedItem == null)
            {
                return;
            }
            ThemeManager.Current.ChangeTheme(this, GetTheme());
        }

        private string GetTheme()
        {
            // Builds the ControlzEx theme name, for example "Dark" and "Cobalt" give
            // "Dark.Cobalt". The same string is passed to SelectWindow so dialogs match.
            return (string) ComboBoxTheme.SelectedItem + "." + (string) ComboBoxAccent.SelectedItem;
        }

        /// <summary>
        /// Throws for any value outside the enum, such as a corrupt stored TargetIndex.
        /// </summary>
        private void SetRadioButton(Target target)
        {
            switch (target)
            {
                case Target.Tcp:
                    RadioButtonEthernet.IsChecked = true;
                    break;

                case Target.MultiSwd:
                    RadioButtonSwd.IsChecked = true;
                    break;

                case Target.SpiClassic:
                    RadioButtonSpi.IsChecked = true;
                    break;

                case Target.SpiFd:
                    RadioButtonSpiFd.IsChecked = true;
                    break;

                case Target.Udp:
                    RadioButtonEcb.IsChecked = true;
                    break;

                default:
                    throw new NotImplementedException("Invalid target.");
            }
        }

        /// <summary>
        /// Checks the buttons in enum order and returns the first checked one; it throws when none
        /// is checked.
        /// </summary>
        private Target GetTarget()
        {
            if (RadioButtonEthernet.IsChecked.GetValueOrDefault())
            {
                return Target.Tcp;
            }
            if (RadioButtonSwd.IsChecked.GetValueOrDefault())
            {
                return Target.MultiSwd;
            }
            if (RadioButtonSpi.IsChecked.GetValueOrDefault())
            {
                return Target.SpiClassic;
            }
            if (RadioButtonSpiFd.IsChecked.GetValueOrDefault())
            {
                return Target.SpiFd;
            }
            if (RadioButtonEcb.IsChecked.GetValueOrDefault())
            {
                return Target.Udp;
            }
            throw new NotImplementedException("Target not found.");
        }

        /// <summary>
        /// Used by command-line target arguments: only the chosen radio button stays enabled. A
        /// valid index also selects that target configuration; the default -1 leaves the selection
        /// unchanged.
        /// </summary>
        private void EnableOneTarget(Target enabledTarget, int index = -1)
        {
            RadioButtonEthernet.IsEnabled = enabledTarget == Target.Tcp;
            RadioButtonSwd.IsEnabled = enabledTarget == Target.MultiSwd;
            RadioButtonSpi.IsEnabled = enabledTarget == Target.SpiClassic;
            RadioButtonSpiFd.IsEnabled = enabledTarget == Target.SpiFd;
            RadioButtonEcb.IsEnabled = enabledTarget == Target.Udp;
            // Out-of-range indices are ignored. For example, "netboot" (index 2) has no effect on
            // the configuration selection if fewer than three configurations exist.
            if (index > -1 && index < ComboBoxTargetConfiguration.Items.Count)
            {
                ComboBoxTargetConfiguration.SelectedIndex = index;
            }
            SetRadioButton(enabledTarget);
        }

        /// <summary>
        /// Enables controls by transport: SPI, TCP and UDP use the IP and ping. SPI and multi-SWD
        /// pick a controller. Only multi-SWD uses the serial port and the debug menu. Read-info
        /// applies to SPI FD and TCP.
        /// </summary>
        private void UpdateControlsSettings()
        {
            var target = GetTarget();
            var spi = target == Target.SpiFd || target == Target.SpiClassic;
            var usb = target == Target.MultiSwd;
            var ethernet = target == Target.Tcp;
            var ecb = target == Target.Udp;
            var fd = target == Target.SpiFd;
            TextboxIp.IsEnabled = spi || ethernet || ecb;
            ButtonPing.IsEnabled = spi || ethernet || ecb;
            ComboBoxMicrocontroller.IsEnabled = spi || usb;
            ComboBoxSerialPort.IsEnabled = usb;
            CheckboxReadInfo.IsEnabled = fd || ethernet;
            MenuItemDebug.IsEnabled = usb;
        }

        /// <summary>
        /// The defaults 1 and 5 apply when the label does not parse, as with "All". For "uC 4",
        /// removing "uC" and trimming leaves "4", so min and max are both 4.
        /// </summary>
        private void GetMinMax(out byte min, out byte max)
        {
            min = 1;
            max = 5;
            // A null SelectedItem makes the cast give null, and the Replace call would then throw.
            if (byte.TryParse(((string) ComboBoxMicrocontroller.SelectedItem).Replace("uC", string.Empty).Trim(), out byte ucIndex))
            {
                min = ucIndex;
                max = ucIndex;
            }                  
        }

        /// <summary>
        /// Runs synchronously on the UI thread with status routed to the log. The serial port is
        /// taken from the current combo selection.
        /// </summary>
        private void ActivateController(byte controller)
        {
            TextBoxLog.Clear();
            Notifier.StatusUpdated += OnStatusUpdated;
            try
            {
                MultiSwd.ActivateController((string) ComboBoxSerialPort.SelectedItem, controller);
            }
            catch (Exception exception)
            {
                MessageBoxTools.ShowException(exception);
            }
            Notifier.StatusUpdated -= OnStatusUpdated;
        }

        private byte[] SelectFlashImage(string filter)
        {
            // A WAD category is always added last. This lets the selected category be compared
            // with the final filter index to detect a WAD file.
            filter += "|WAD|*.wad";
            // A filter has one pair of entries per category. For example,
            // "TINYIMG|*.tinyimg|WAD|*.wad" has 3 pipes, so (3+1)/2 = 2 categories; FilterIndex is
            // 1-based, so 2 means WAD.
            var numCategories = (filter.Count(f => f == '|') + 1) / 2;
            var browser = new OpenFileDialog
            {
                Title = "Select flash image",
                Filter = filter,
                FileName = string.Empty
            };
            if (!browser.ShowDialog().GetValueOrDefault())
            {
                return null;
            }
            var file = browser.FileName;
            // FilterIndex reflects the category shown when the dialog closed, not the file's
            // extension.
            if (browser.FilterIndex == numCategories)
            {
                // WAD
                var lumps = Wad.GetLumpNames(file);
                // The user picks one lump name from the WAD in a themed dialog; an empty or
                // whitespace selection cancels and returns null, as a dialog cancel does.
                var window = new SelectWindow(GetTheme(), lumps);
                window.ShowDialog();
                if (string.IsNullOrWhiteSpace(window.SelectedLump))
                {
                    return null;
                }
                return Wad.ExtractLump(file, window.SelectedLump);
            }
            return File.ReadAllBytes(file);
        }

        /// <summary>
        /// The timestamp is taken when the message arrives, not when the UI thread shows it.
        /// Dispatcher.Invoke blocks the calling worker until the text is appended, so lines keep
        /// their order.
        /// </summary>
        private void UpdateLog(string text, params object[] arguments)
        {
            var time = $"[{DateTime.Now:HH:mm:ss.fff}] ";
            // string.Format is used only when arguments are given, so plain status text containing
            // braces is appended unchanged.
            Dispatcher.Invoke(() => TextBoxLog.Text += (time + (arguments.Length > 0 ? string.Format(text, arguments) : text) + Environment.NewLine));
            Dispatcher.Invoke(() => TextBoxLog.ScrollToEnd());
        }

        /// <summary>
        /// Called from worker threads, so every change goes through Dispatcher.Invoke. false sets
        /// the wait cursor and disables the settings, target, menus and save button; true restores
        /// them.
        /// </summary>
        private void EnableControls(bool value)
        {
            Dispatcher.Invoke(() => Mouse.OverrideCursor = value ? null : Cursors.Wait);
            Dispatcher.Invoke(() => GroupBoxSettings.IsEnabled = value);
            Dispatcher.Invoke(() => GroupBoxTarget.IsEnabled = value);
            Dispatcher.Invoke(() => MenuItemTools.IsEnabled = value);
            // Re-enabling sets the debug menu to true for every transport, not only multi-SWD;
            // UpdateControlsSettings limits it again only when a radio button is next checked.
            Dispatcher.Invoke(() => MenuItemDebug.IsEnabled = value);
            Dispatcher.Invoke(() => ButtonSave.IsEnabled = value);
        }

        /// <summary>
        /// Subscribed to Notifier.StatusUpdated only while an operation runs; each status text
        /// becomes one timestamped log line.
        /// </summary>
        private void OnStatusUpdated(object sender, StatusEventArgs e)
        {
            UpdateLog(e.Text);
        }

        #endregion
    }
}
