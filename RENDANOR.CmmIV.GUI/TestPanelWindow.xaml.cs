/*
 * Interactive test panel for a measurement device, reached over a network command connection. The
 * window connects when it loads, reads the device identity and all settings into its controls, and
 * closes the connection when the window closes. Each Get button reads one setting into its
 * control, and each Set button sends the control's current value back. Every handler catches its
 * own exceptions and reports them through Message, so one failed command leaves the window usable.
 * The advanced flag enables port and calibration writes and shows the statistics, EMC and tools
 * sections. A one-second timer polls running minimum/mean/maximum values while the EMC checkbox is
 * checked.
 */
using RENDANOR.CmmIV.Shared;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.CmmIV.Shared.Commands;
using RENDANOR.masp1.Shared;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ControlzEx.Theming;

namespace RENDANOR.CmmIV.GUI
{
	public partial class TestPanelWindow : MahApps.Metro.Controls.MetroWindow
	{
		/// <summary>
		/// Host and command port from the constructor; they are used only when the window loads and
		/// opens the connection.
		/// </summary>
		private readonly string Server;
		private readonly int Port;

		/// <summary>
		/// The one command client shared by every handler. It is connected in the Loaded handler
		/// and closed in the Closed handler, or straight away if loading fails with a general
		/// exception.
		/// </summary>
		private readonly CmmCommandsExtended CommandsExtended = new CmmCommandsExtended();

		/// <summary>
		/// DispatcherTimer raises Tick on the UI thread, so Emc_Tick can update LabelStatus and
		/// CheckBoxActivate directly without marshalling.
		/// </summary>
		private readonly DispatcherTimer EmcTimer = new DispatcherTimer();

		/// <summary>
		/// The theme string is handed to ThemeManager. The advanced flag only changes which
		/// controls are enabled or visible; it does not change the commands themselves.
		/// </summary>
		public TestPanelWindow(string theme, string remoteIp, int commandPort, bool advanced)
		{
			InitializeComponent();

			ThemeManager.Current.ChangeTheme(this, theme, false);

			Title = $"Test panel ({remoteIp}:{commandPort})";

			// The combo boxes hold boxed enum values, so the Set handlers cast SelectedItem
			// straight back to the enum type. If nothing is selected, that cast throws, and the
			// handler's catch reports it.
			ComboBoxBaudrateNominal.ItemsSource = Enum.GetValues(typeof(NominalBaudrate));
			ComboBoxBaudrateData.ItemsSource = Enum.GetValues(typeof(DataBaudrate));
			ComboBoxOnOffMode.ItemsSource = Enum.GetValues(typeof(OnOffMode));
			ComboBoxTxFrameFormat.ItemsSource = Enum.GetValues(typeof(TxFrameFormat));
			ComboBoxTriggerSource.ItemsSource = Enum.GetValues(typeof(TriggerSource));
			// Only the trigger source gets a default here, because it is not part of the device
			// settings. The other enum combos get their selection from ReadCurrentSettings during
			// loading.
			ComboBoxTriggerSource.SelectedIndex = 0;
			ComboBoxSamplerate.ItemsSource = Enum.GetValues(typeof(SampleRate));

			Server = remoteIp;
			Port = commandPort;

			ButtonPortsSet.IsEnabled = advanced;
			ButtonCalibrationSet.IsEnabled = advanced;
			// Hidden keeps the group boxes' layout space so the window does not reflow. Collapsed
			// removes the menu item entirely.
			GroupBoxStatistics.Visibility = advanced ? Visibility.Visible : Visibility.Hidden;
			GroupBoxEmc.Visibility = advanced ? Visibility.Visible : Visibility.Hidden;
			MenuItemTools.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;

			// The handler is attached once and the interval is set to one second, but the timer is
			// not started here; only CheckBoxActivate_CheckedOrUnchecked starts it.
			EmcTimer.Tick += this.Emc_Tick;
			EmcTimer.Interval = new TimeSpan(0, 0, 1);
		}

		private void TestPanelWindowLoaded(object sender, RoutedEventArgs e)
		{
			// Placeholder identity with a failure text, so the firmware warning still has
			// something to show if Identify itself throws.
			SystemInformation systemInformation = new SystemInformation(0, 0, 0, "IDENTIFY FAILED!");

			try
			{
				// The steps run in order: connect, identify, then fill the controls. A
				// MicrocontrollerException only produces a warning and leaves the window and
				// connection open. Any other exception closes both.
				CommandsExtended.Connect(Server, Port);

				systemInformation = CommandsExtended.Identify();

				ReadCurrentSettings();
			}
			catch (MicrocontrollerException exception)
			{
				// Blank lines separate the identity block from the warning sentence and from the
				// exception message.
				string text = $"{Environment.NewLine}{Environment.NewLine}{systemInformation}{Environment.NewLine}{Environment.NewLine}";

				Message.ShowWarning("Connect/read current settings", "Ensure that microcontroller firmware is up-to-date! Test panel may not work as expected!" + text + exception.Message);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);

				// The connection is closed before Close(). Closing the window then runs
				// TestPanelWindowClosed, which stops the timer and calls Close on the client
				// again.
				CommandsExtended.Close();

				Close();
			}
		}

		private void TestPanelWindowClosed(object sender, EventArgs e)
		{
			try
			{
				// The timer is stopped before the connection is closed, so no later tick tries to
				// issue a command.
				EmcTimer.Stop();
				CommandsExtended.Close();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void UpdateStatus(string text)
		{
			// The pattern "HH:mm.ss" gives hours:minutes.seconds; a call at 14:05:09 with "Init
			// CAN" shows "14:05.09 Init CAN".
			LabelStatus.Content = string.Format("{0:HH:mm.ss} {1}", DateTime.Now, text);
		}

		/// <summary>
		/// Fetches every setting in one call and overwrites all bound controls. It is used on load,
		/// from the menu, and after writing a configuration file, so the controls reflect the
		/// device.
		/// </summary>
		private void ReadCurrentSettings()
		{
			CommandsExtended.ReadAllSettings(out CmmSettings settings);

			CheckBoxOnOff.IsChecked = settings.OnOff;
			ComboBoxOnOffMode.SelectedItem = settings.Mode;
			CheckBoxTermination.IsChecked = settings.Termination;
			ComboBoxBaudrateNominal.SelectedItem = settings.Nominal;
			ComboBoxBaudrateData.SelectedItem = settings.Data;
			ComboBoxTxFrameFormat.SelectedItem = settings.FrameFormat;
			CheckBoxCyclic.IsChecked = settings.ExtendedCyclic;
			// CAN IDs are shown in hex padded to at least two digits: 26 becomes 0x1A, and larger
			// IDs keep all their digits. The Set handlers read this text back through
			// CommandTools.ParseCanId.
			TextBoxCyclicId.Text = $"0x{settings.IdCyclic:X2}";
			CheckBoxTpLocal.IsChecked = settings.ExtendedLocal;
			TextBoxTpLocalId.Text = $"0x{settings.IdLocal:X2}";
			CheckBoxTpRemote.IsChecked = settings.ExtendedRemote;
			TextBoxTpRemoteId.Text = $"0x{settings.IdRemote:X2}";
			TextBoxCyclicInterval.Text = settings.Interval.ToString();
			TextBoxMac.Text = CommandTools.BuildMacString(settings.Mac);
			TextBoxIpv4.Text = CommandTools.BuildIpString(settings.Ip);
			TextBoxSubnet.Text = CommandTools.BuildIpString(settings.Subnet);
			TextBoxGateway.Text = CommandTools.BuildIpString(settings.Gateway);
			TextBoxCommands.Text = settings.PortCommand.ToString();
			TextBoxEcho.Text = settings.PortEcho.ToString();
			TextBoxStreaming.Text = settings.PortStreaming.ToString();
			TextBoxMinimumRange.Text = settings.MinimumRange.ToString();
			ComboBoxSamplerate.SelectedItem = settings.SampleRate;
			TextBoxUserText.Text = settings.UserText;

			// The warning comes after all fields are filled, so the dialog appears over the
			// configured values it refers to.
			CheckForDefaultIpAddress(settings.DefaultIpActive);
		}

		private void CheckForDefaultIpAddress(bool defaultIpActive)
		{
			if (defaultIpActive)
			{
				Message.ShowWarning("Get IP settings", "Default IP configuration is active. Note that test panel shows configured IP address.");
			}
		}

		/// <summary>
		/// Starting min at Double.MaxValue and max at Double.MinValue lets the first value replace
		/// both. For {1, 3, 2} the sum is 6, the average 2, the min 1 and the max 3. An empty array
		/// gives an average of 0/0, which is NaN, and leaves min and max at their start values.
		/// </summary>
		private void Calculate(double[] values, out double min, out double average, out double max)
		{
			double sum = 0.0;
			min = Double.MaxValue;
			max = Double.MinValue;

			foreach (var value in values)
			{
				sum += value;

				if (value < min)
				{
					min = value;
				}

				if (value > max)
				{
					max = value;
				}
			}

			average = sum / values.Length;
		}

		/// <summary>
		/// Reads the device's running minimum, mean, maximum and sample count once per timer tick
		/// and shows them in the status label rather than in a dialog.
		/// </summary>
		private void Emc_Tick(object sender, EventArgs e)
		{
			try
			{
				CommandsExtended.ReadMinimumAverageMaximum(out double minimum, out double mean, out double maximum, out long number);

				// n0 adds digit grouping to the sample count, and F9 shows currents in amperes
				// with nine decimals.
				UpdateStatus($"EMC test running [samples: {number:n0}] [minimum: {minimum:F9}A] [mean: {mean:F9}A] [maximum: {maximum:F9}A]");
			}
			catch (Exception exception)
			{
				// On failure the checkbox is cleared and the timer stopped, so a broken connection
				// does not raise a new warning dialog every second.
				CheckBoxActivate.IsChecked = false;
				EmcTimer.Stop();

				string text = "EMC test failed!";

				UpdateStatus(text);

				Message.ShowWarning("EMC test", text + Environment.NewLine + Environment.NewLine + exception.Message);
			}
		}

		private void MenuItemReadAllSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				ReadCurrentSettings();
				UpdateStatus("Read all settings");
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void MenuItemSaveConfiguration_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog fd = new SaveFileDialog
			{
				Title = "Save configuration to file",
				FileName = "CMM-IV-Configuration.xml",
				Filter = "XML|*.xml"
			};

			try
			{
				// ShowDialog returns bool?, and ?? false treats a null result like Cancel.
				if (fd.ShowDialog() ?? false)
				{
					// The file-name overload of ReadAllSettings is given the chosen path; the
					// status is updated only if that call returns without throwing.
					CommandsExtended.ReadAllSettings(fd.FileName);

					UpdateStatus("Save configuration to file");
				}
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void MenuItemLoadConfiguration_Click(object sender, RoutedEventArgs e)
		{
			// Confirmation comes before the file dialog, so cancelling either one sends nothing to
			// the device.
			if (MessageBoxTools.ShowQuestion("Write configuration to device", "All settings in CMM IV FRAM will be overwritten.", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
			{
				return;
			}

			OpenFileDialog fd = new OpenFileDialog
			{
				Title = "Write configuration to device",
				FileName = String.Empty,
				Filter = "XML|*.xml"
			};

			try
			{
				if (fd.ShowDialog() ?? false)
				{
					CommandsExtended.WriteAllSettings(fd.FileName);
					// Settings are re-read after the write, so the controls show what the device
					// now holds instead of stale values.
					ReadCurrentSettings();

					UpdateStatus("Write configuration to device");
				}
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void MenuItemExit_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void ButtonIdentify_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Read device identification");

				// This Identify overload returns the fields separately through out parameters,
				// unlike the SystemInformation overload used on load.
				CommandsExtended.Identify(out int hardwareVersion, out int firmwareVersionMajor, out int firmwareVersionMinor, out string serial);

				string text = $"Hardware revision: {hardwareVersion}{Environment.NewLine}Firmware version: V{firmwareVersionMajor}.{firmwareVersionMinor}{Environment.NewLine}Serial number: {serial}";

				Message.ShowInformation("Identify", text);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonReset_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Reset microcontroller");

				// The wait cursor is cleared in finally, so it is reset on success, on failure,
				// and after the window is closed.
				Mouse.OverrideCursor = Cursors.Wait;

				CommandsExtended.Reset();

				Message.ShowInformation("Reset", "Microcontroller has been reset. Note that a microcontroller reset takes up to 8 seconds. Test panel will be closed.");

				// The window closes after the reset command, in line with the message shown to the
				// user.
				Close();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}

		private void ButtonTemperature_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Read microcontroller temperature");

				CommandsExtended.GetTemperature(out int temperature);

				Message.ShowInformation("Temperature", $"{temperature}°C");
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonVoltage_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Read voltage drop");

				CommandsExtended.GetDropVoltage(out double voltageDrop);

				// The drop is multiplied by 1000 and shown with three decimals; 0.0123456 is
				// displayed as 12.346mV.
				Message.ShowInformation("Voltage drop", $"{voltageDrop * 1000:F3}mV");
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonDefault_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Reset CAN default configuration");
				// Only the command is sent; the controls are not refreshed, so Get or Read all
				// settings is needed to see the restored values.
				CommandsExtended.RestoreDefaultCanSettings();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonInit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Init CAN");
				CommandsExtended.InitCan();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonGetTermination_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get CAN termination");
				CommandsExtended.GetCanTermination(out bool termination);
				CheckBoxTermination.IsChecked = termination;
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonSetTermination_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set CAN termination");
				// GetValueOrDefault sends an indeterminate (null) checkbox state as false.
				CommandsExtended.SetCanTermination(CheckBoxTermination.IsChecked.GetValueOrDefault());
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonGetBaudrate_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get CAN baudrates");
				CommandsExtended.GetCanBaudrates(out NominalBaudrate nominal, out DataBaudrate data);
				ComboBoxBaudrateNominal.SelectedItem = nominal;
				ComboBoxBaudrateData.SelectedItem = data;
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonSetBaudrate_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set CAN baudrates");

				// Both casts run before the command is sent, so an empty selection in either combo
				// sends nothing.
				CommandsExtended.SetCanBaudrates((NominalBaudrate)ComboBoxBaudrateNominal.SelectedItem, (DataBaudrate)ComboBoxBaudrateData.SelectedItem);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonGetTxFrameFormat_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get TX frame format");
				CommandsExtended.GetTxFrameFormat(out TxFrameFormat format);
				ComboBoxTxFrameFormat.SelectedItem = format;
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonSetTxFrameFormat_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set TX frame format");
				CommandsExtended.SetTxFrameFormat((TxFrameFormat)ComboBoxTxFrameFormat.SelectedItem);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonGetOnOff_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get On/Off");
				CommandsExtended.GetOnOff(out bool onOff);
				CheckBoxOnOff.IsChecked = onOff;
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonSetOnOff_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set On/Off");
				CommandsExtended.SetOnOff(CheckBoxOnOff.IsChecked.GetValueOrDefault());
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonGetOnOffMode_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get On/Off mode");
				CommandsExtended.GetOnOffMode(out OnOffMode mode);
				ComboBoxOnOffMode.SelectedItem = mode;
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonSetOnOffMode_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set On/Off mode");
				CommandsExtended.SetOnOffMode((OnOffMode)ComboBoxOnOffMode.SelectedItem);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonCyclicGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get cyclic ID");
				CommandsExtended.GetCanCyclicId(out bool extended, out int id);

				CheckBoxCyclic.IsChecked = extended;
				TextBoxCyclicId.Text = $"0x{id:X2}";
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonCyclicSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set cyclic ID");
				// ParseCanId runs before the command is issued; if it throws on bad text, nothing
				// is sent and the error is shown.
				CommandsExtended.SetCanCyclicId(CheckBoxCyclic.IsChecked.GetValueOrDefault(), CommandTools.ParseCanId(TextBoxCyclicId.Text));
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonCyclicIntervalGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get CAN cyclic interval");
				CommandsExtended.GetCanCyclicInterval(out int milliseconds);
				TextBoxCyclicInterval.Text = milliseconds.ToString();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonCyclicIntervalSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set CAN cyclic interval");
				// Int32.Parse throws on non-numeric or out-of-range text before anything is sent;
				// the catch reports it.
				CommandsExtended.SetCanCyclicInterval(Int32.Parse(TextBoxCyclicInterval.Text));
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonTpLocalGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get TP local ID");
				CommandsExtended.GetCanIsoTpLocalId(out bool extended, out int id);
				CheckBoxTpLocal.IsChecked = extended;
				TextBoxTpLocalId.Text = $"0x{id:X2}";
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonTpLocalSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set TP local ID");
				CommandsExtended.SetCanIsoTpLocalId(CheckBoxTpLocal.IsChecked.GetValueOrDefault(), CommandTools.ParseCanId(TextBoxTpLocalId.Text));
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonTpRemoteGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get TP remote ID");
				CommandsExtended.GetCanIsoTpRemoteId(out bool extended, out int id);
				CheckBoxTpRemote.IsChecked = extended;
				TextBoxTpRemoteId.Text = $"0x{id:X2}";
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonTpRemoteSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set TP remote ID");
				CommandsExtended.SetCanIsoTpRemoteId(CheckBoxTpRemote.IsChecked.GetValueOrDefault(), CommandTools.ParseCanId(TextBoxTpRemoteId.Text));
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonMacGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get MAC address");
				CommandsExtended.GetMacAddress(out byte[] mac);
				TextBoxMac.Text = CommandTools.BuildMacString(mac);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonIpGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get network address");
				// The default-IP flag is returned with the addresses and passed to the same
				// warning used on load.
				CommandsExtended.GetIpSettings(out byte[] ip, out byte[] subnet, out byte[] gateway, out bool defaultIpActive);

				TextBoxIpv4.Text = CommandTools.BuildIpString(ip);
				TextBoxSubnet.Text = CommandTools.BuildIpString(subnet);
				TextBoxGateway.Text = CommandTools.BuildIpString(gateway);

				CheckForDefaultIpAddress(defaultIpActive);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonIpSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set network address");
				// All three addresses are parsed before the call, so one invalid entry leaves the
				// device's network settings unchanged.
				CommandsExtended.SetIpSettings(CommandTools.ParseIpAddress(TextBoxIpv4.Text), CommandTools.ParseIpAddress(TextBoxSubnet.Text), CommandTools.ParseIpAddress(TextBoxGateway.Text));

				Message.ShowInformation("Set network address", "Microcontroller network settings have been changed. A manual power cycle is required. Test panel will be closed.");

				// The window closes after a successful write, in line with the message saying the
				// new settings need a power cycle.
				Close();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonPortsGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get port settings");
				CommandsExtended.GetTcpPorts(out int portCommand, out int portEcho, out int portStreaming);

				TextBoxCommands.Text = portCommand.ToString();
				TextBoxEcho.Text = portEcho.ToString();
				TextBoxStreaming.Text = portStreaming.ToString();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonPortsSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set port settings");
				// All three port numbers are parsed first; the command is sent only if every box
				// holds a valid Int32.
				CommandsExtended.SetTcpPorts(Int32.Parse(TextBoxCommands.Text), Int32.Parse(TextBoxEcho.Text), Int32.Parse(TextBoxStreaming.Text));

				Message.ShowInformation("Set port settings", "Microcontroller TCP port settings have been changed. A manual power cycle is required. Test panel will be closed.");

				Close();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}
		private void ButtonCalibrationGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get calibration data");
				// Calibration bytes are read from the device before the file dialog opens, so
				// cancelling still costs one read.
				CommandsExtended.ReadCalibration(out byte[] bytes);

				SaveFileDialog fd = new SaveFileDialog
				{
					Title = "Select output file",
					Filter = "Text files|*.cal",
					FileName = "CMM-IV-Calibration.cal"
				};

				if (fd.ShowDialog() == false)
				{
					return;
				}

				// Deserialize writes the bytes to the chosen file and reports whether calibration
				// data was present. Only on true is the file opened with its associated program.
				if (Calibration.Deserialize(bytes, fd.FileName))
				{
					Process.Start(fd.FileName);
				}
				else
				{
					Message.ShowWarning("Get calibration data", "Calibration data not set.");
				}
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonCalibrationSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set calibration data");

				OpenFileDialog fd = new OpenFileDialog
				{
					Title = "Select input file",
					Filter = "Text files|*.cal",
					FileName = "CMM-IV-Calibration.cal"
				};

				if (fd.ShowDialog() == false)
				{
					return;
				}

				// The file is converted to bytes before anything is sent, so an unreadable file
				// leaves the device untouched.
				byte[] bytes = Calibration.Serialize(fd.FileName);

				CommandsExtended.WriteCalibration(bytes);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonInitCurrent_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Init current measurement");

				// The device may accept fewer samples than requested. The count it returns
				// replaces the text, so later Read current calls use the accepted count.
				int samples = Int32.Parse(TextBoxNumberSamples.Text);

				int numberSamples = CommandsExtended.InitCurrent(samples, ((TriggerSource)ComboBoxTriggerSource.SelectedItem));

				if (samples != numberSamples)
				{
					TextBoxNumberSamples.Text = numberSamples.ToString();
					Message.ShowInformation("Init current measurement", $"Number of samples limited to {numberSamples}.");
				}
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonReadCurrent_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Read current");

				Mouse.OverrideCursor = Cursors.Wait;

				int samples = Int32.Parse(TextBoxNumberSamples.Text);

				// The device returns the sample count it used and the raw values. Minimum, average
				// and maximum are then computed locally by Calculate.
				int numberSamples = CommandsExtended.ReadCurrent(samples, (TriggerSource)ComboBoxTriggerSource.SelectedItem, out double[] values);

				if (samples != numberSamples)
				{
					TextBoxNumberSamples.Text = numberSamples.ToString();
					Message.ShowInformation("Read current", $"Number of samples limited to {numberSamples}.");
				}

				Calculate(values, out double min, out double average, out double max);

				// The message reports values.Length, the number of values actually received,
				// rather than the requested count.
				Message.ShowInformation("Read current", "Number samples: {0}{1}Minimum: {2:F9}A{1}Average: {3:F9}A{1}Maximum: {4:F9}A", values.Length, Environment.NewLine, min, average, max);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}

		private void ButtonTriggerCurrent_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Software trigger");
				// Sends a software trigger only; results are retrieved separately with Fetch
				// current.
				CommandsExtended.TriggerCurrent();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonFetchCurrent_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Fetch current");
				CommandsExtended.FetchCurrent(out double[] values);
				Calculate(values, out double min, out double average, out double max);

				// "Average (calculated)" marks this value as computed locally by Calculate, unlike
				// the mean the device reports in Read min/mean/max.
				Message.ShowInformation("Fetch current", "Number samples: {0:n0}{1}Minimum: {2:F9}A{1}Average (calculated): {3:F9}A{1}Maximum: {4:F9}A", values.Length, Environment.NewLine, min, average, max);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonMinMeanMax_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Read minimum/mean/maximum");

				string text = String.Empty;
				double minimum, mean, maximum;
				long number;

				// The checkbox chooses between the command that also returns the minimum and
				// maximum range and the plain command. Both fill the same minimum, mean, maximum
				// and number variables.
				if (CheckBoxRange.IsChecked.GetValueOrDefault())
				{
					CommandsExtended.ReadMinimumAverageMaximumAndRange(out minimum, out mean, out maximum, out number, out int minimumRange, out int maximumRange);

					// The range values are interpolated before this text is appended to the format
					// string, so they end up as literal text in the message.
					text = $"{Environment.NewLine}Minimum range: {minimumRange}{Environment.NewLine}Maximum range: {maximumRange}";
				}
				else
				{
					CommandsExtended.ReadMinimumAverageMaximum(out minimum, out mean, out maximum, out number);
				}

				// The sample count comes from the device's number output, not from a local array.
				Message.ShowInformation("Read min/mean/max", "Number samples: {0:n0}{1}Minimum: {2:F9}A{1}Mean: {3:F9}A{1}Maximum: {4:F9}A" + text, number, Environment.NewLine, minimum, mean, maximum);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonStatistics_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				SaveFileDialog fd = new SaveFileDialog
				{
					Title = "Select output file",
					Filter = "XML|*.xml",
					FileName = "CMM-IV-Statistics.xml"
				};

				// The file is chosen before the device is queried, so cancelling sends no command.
				if (fd.ShowDialog() == false)
				{
					return;
				}

				string file = fd.FileName;

				CommandsExtended.ReadStatistics(out CmmStatistics statistics);

				// Statistics are written as XML to the chosen path and then opened. The status
				// text is set only after all of these steps succeed.
				XmlSerializer<CmmStatistics>.SerializeToFile(statistics, file);

				Process.Start(file);

				UpdateStatus("Get statistics");
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonMinimumRangeGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get minimum range");
				CommandsExtended.GetMinimumRange(out int range);
				TextBoxMinimumRange.Text = range.ToString();
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonMinimumRangeSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set minimum range");
				// The entered value is parsed as an integer; invalid text is reported and nothing
				// is sent.
				CommandsExtended.SetMinimumRange(Int32.Parse(TextBoxMinimumRange.Text));
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonSamplerateGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get sample rate");
				CommandsExtended.GetSampleRate(out SampleRate rate);
				ComboBoxSamplerate.SelectedItem = rate;
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonSamplerateSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set sample rate");
				CommandsExtended.SetSampleRate((SampleRate)ComboBoxSamplerate.SelectedItem);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonUserTextGet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Get user text");
				CommandsExtended.GetUserText(out string userText);
				TextBoxUserText.Text = userText;
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void ButtonUserTextSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateStatus("Set user text");
				// The text box content is sent as-is, with no length check here.
				CommandsExtended.SetUserText(TextBoxUserText.Text);
			}
			catch (Exception exception)
			{
				Message.ShowException(exception);
			}
		}

		private void CheckBoxActivate_CheckedOrUnchecked(object sender, RoutedEventArgs e)
		{
			// The timer is always stopped first, so an unchecked or indeterminate box leaves it
			// stopped, and checking it restarts the one-second countdown from zero.
			EmcTimer.Stop();

			if (CheckBoxActivate.IsChecked.GetValueOrDefault())
			{
				EmcTimer.Start();
			}
		}

	}
}
