/*
 * Runs CmmCommandsExtended against a Cmm4Device hosted in the same process and reached over a
 * loopback TCP command connection. xUnit builds a new instance for every test, so each test gets
 * its own device and connection, and Dispose tears both down afterwards. The tests write settings
 * and read them back, edit calibration data through .cal text files, and take current readings.
 * They also save all settings to XML and restore them, and check how device errors and a refused
 * connection are reported. Where a command has no answer to read back, the assertion checks the
 * device object's own state, such as CanInitialised or ResetCount.
 */
using RENDANOR.CmmIV.Shared;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.CmmIV.Shared.Commands;
using Rendanor.Stubs.Devices;
using Xunit;

namespace RENDANOR.Tests;

public class CmmCommandsTests : IDisposable
{
    /// <summary>
    /// The device is created before the client so that its CommandPort is known when the
    /// constructor connects.
    /// </summary>
    readonly Cmm4Device device = new();
    readonly CmmCommandsExtended commands = new();

    /// <summary>
    /// Connect runs once per test, because xUnit constructs the class again for each [Fact].
    /// </summary>
    public CmmCommandsTests() => commands.Connect("127.0.0.1", device.CommandPort);

    public void Dispose()
    {
        // The client is closed before the device it is connected to is disposed.
        commands.Close();
        device.Dispose();
    }

    [Fact]
    public void IdentifyAndStatistics()
    {
        // Identify has two forms: one returns a SystemInformation whose ToString text contains the
        // firmware version, the other splits the same data into hardware revision, major, minor
        // and serial outputs.
        SystemInformation info = commands.Identify();
        Assert.Equal(2, info.HardwareRevision);
        Assert.Contains("Firmware version: V1.7", info.ToString());
        // The tuple compares all four outputs in one assertion; hardware 2 agrees with the
        // revision checked through the object form.
        commands.Identify(out int hardware, out int major, out int minor, out string serial);
        Assert.Equal((2, 1, 7, "CMM4-000123"), (hardware, major, minor, serial));

        commands.GetTemperature(out int temperature);
        // ReadStatistics returns the raw key=value text as well as the parsed CmmStatistics; the
        // maximum temperature is expected to equal the reading taken just before.
        string raw = commands.ReadStatistics(out CmmStatistics statistics);
        Assert.StartsWith("OperatingSecondsCounter=", raw);
        Assert.Equal(temperature, statistics.MaximumTemperature);
    }

    [Fact]
    public void TestPanelSetThenGet()
    {
        // Each setting is written, read back and compared on one line, so a failing assertion
        // points straight at the setting involved.
        commands.SetOnOff(false); commands.GetOnOff(out bool onOff); Assert.False(onOff);
        commands.SetOnOffMode(OnOffMode.Can); commands.GetOnOffMode(out OnOffMode mode); Assert.Equal(OnOffMode.Can, mode);
        commands.SetCanTermination(true); commands.GetCanTermination(out bool termination); Assert.True(termination);
        commands.SetCanBaudrates(NominalBaudrate.kBit1000, DataBaudrate.MBit5);
        commands.GetCanBaudrates(out NominalBaudrate nominal, out DataBaudrate data);
        Assert.Equal((NominalBaudrate.kBit1000, DataBaudrate.MBit5), (nominal, data));
        commands.SetTxFrameFormat(TxFrameFormat.FdBrs); commands.GetTxFrameFormat(out TxFrameFormat format); Assert.Equal(TxFrameFormat.FdBrs, format);
        // ParseCanId reads the 0x-prefixed text as hex; the extended flag is passed separately.
        commands.SetCanCyclicId(true, CommandTools.ParseCanId("0x18FF0001")); commands.GetCanCyclicId(out bool extended, out int id);
        Assert.Equal((true, 0x18FF0001), (extended, id));
        commands.SetCanCyclicInterval(250); commands.GetCanCyclicInterval(out int interval); Assert.Equal(250, interval);
        commands.SetCanIsoTpLocalId(false, 0x701); commands.GetCanIsoTpLocalId(out _, out int local); Assert.Equal(0x701, local);
        // Without a prefix, ParseCanId reads "1800" as decimal, since the read-back is compared
        // with 1800 and not 0x1800.
        commands.SetCanIsoTpRemoteId(false, CommandTools.ParseCanId("1800")); commands.GetCanIsoTpRemoteId(out _, out int remote); Assert.Equal(1800, remote);
        // Restoring the CAN defaults turns termination off again, although it was switched on
        // earlier in this test.
        commands.RestoreDefaultCanSettings();
        commands.GetCanTermination(out termination); Assert.False(termination);
        // InitCan is checked through the device's CanInitialised flag.
        commands.InitCan();
        Assert.True(device.CanInitialised);
        commands.GetMacAddress(out byte[] mac);
        Assert.Equal("00:50:C2:8E:41:07", CommandTools.BuildMacString(mac));
        // The device starts with its default-IP flag set; writing explicit addresses clears it.
        commands.GetIpSettings(out _, out _, out _, out bool defaultIp); Assert.True(defaultIp);
        // ParseIpAddress yields byte arrays, and BuildIpString turns the read-back arrays into
        // dotted text for comparison.
        commands.SetIpSettings(CommandTools.ParseIpAddress("10.1.2.3"), CommandTools.ParseIpAddress("255.255.0.0"), CommandTools.ParseIpAddress("10.1.0.1"));
        commands.GetIpSettings(out byte[] ip, out byte[] subnet, out byte[] gateway, out defaultIp);
        Assert.Equal(("10.1.2.3", "255.255.0.0", "10.1.0.1", false), (CommandTools.BuildIpString(ip), CommandTools.BuildIpString(subnet), CommandTools.BuildIpString(gateway), defaultIp));
        // The three ports go in the order command, echo, streaming for both Set and Get.
        commands.SetTcpPorts(6000, 6001, 6002); commands.GetTcpPorts(out int portCommand, out int portEcho, out int portStreaming);
        Assert.Equal((6000, 6001, 6002), (portCommand, portEcho, portStreaming));
        commands.SetMinimumRange(2); commands.GetMinimumRange(out int range); Assert.Equal(2, range);
        commands.SetSampleRate(SampleRate.kHz10); commands.GetSampleRate(out SampleRate rate); Assert.Equal(SampleRate.kHz10, rate);
        commands.SetUserText("bench 4, left"); commands.GetUserText(out string text); Assert.Equal("bench 4, left", text);
    }

    [Fact]
    public void CalibrationThroughCalFiles()
    {
        string dir = Directory.CreateTempSubdirectory("cal").FullName;
        commands.ReadCalibration(out byte[] bytes);
        // This Deserialize overload writes the device calibration as text lines to device.cal and
        // returns true on success.
        Assert.True(Calibration.Deserialize(bytes, Path.Combine(dir, "device.cal")));
        string changed = Path.Combine(dir, "changed.cal");
        // Only the line starting with Gain[3] is replaced and every other line is copied
        // unchanged, so the uploaded calibration differs from the device's in that one gain.
        File.WriteAllLines(changed, File.ReadAllLines(Path.Combine(dir, "device.cal")).Select(l => l.StartsWith("Gain[3]") ? "Gain[3] = 1.25" : l));
        // Serialize turns the edited text file back into bytes for WriteCalibration.
        commands.WriteCalibration(Calibration.Serialize(changed));
        commands.ReadCalibration(out bytes);
        // The out overload parses the bytes directly without a file; the date is expected to
        // survive, because only a gain was edited.
        Calibration.Deserialize(bytes, out string date, out double[] gains, out _);
        Assert.Equal("2026-01-15", date);
        Assert.Equal(1.25, gains[3]);
    }

    [Fact]
    public void CurrentReads()
    {
        // InitCurrent returns the number of samples it set up: 200 asked, 200 granted. With a
        // software trigger, fetching before TriggerCurrent throws.
        Assert.Equal(200, commands.InitCurrent(200, TriggerSource.Software));
        Assert.Throws<MicrocontrollerException>(() => commands.FetchCurrent(out _));
        commands.TriggerCurrent();
        commands.FetchCurrent(out double[] values);
        Assert.Equal(200, values.Length);
        Assert.All(values, v => Assert.InRange(v, 0.0099, 0.0901));
        // With an immediate trigger, ReadCurrent sets up, triggers and fetches in one call,
        // returning both the count and the 50 values.
        Assert.Equal(50, commands.ReadCurrent(50, TriggerSource.Immediate, out values));
        Assert.Equal(50, values.Length);

        // number is the sample count behind the statistics, here 1000, not the 50 values just
        // read.
        commands.ReadMinimumAverageMaximum(out double minimum, out double mean, out double maximum, out long number);
        Assert.True(minimum <= mean && mean <= maximum);
        Assert.Equal(1000, number);
        commands.ReadMinimumAverageMaximumAndRange(out _, out _, out _, out _, out int minimumRange, out int maximumRange);
        Assert.Equal((2, 3), (minimumRange, maximumRange));
        commands.GetDropVoltage(out double drop);
        Assert.InRange(drop, 0.00099, 0.00901);
    }

    [Fact]
    public void SettingsSavedToXmlAndWrittenBack()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("settings").FullName, "settings.xml");
        commands.SetUserText("saved");
        commands.SetSampleRate(SampleRate.kHz50);
        // This overload saves the device's current settings, including the two values just set,
        // into the XML file.
        commands.ReadAllSettings(file);
        commands.SetUserText("changed");
        commands.SetSampleRate(SampleRate.kHz1);
        // Writing the file back undoes both changes; the out overload then reads the settings
        // without a file to prove it.
        commands.WriteAllSettings(file);
        commands.ReadAllSettings(out CmmSettings settings);
        Assert.Equal("saved", settings.UserText);
        Assert.Equal(SampleRate.kHz50, settings.SampleRate);
    }

    [Fact]
    public void ResetAndErrors()
    {
        // The device counts resets; each test starts with a fresh device, so one Reset gives a
        // count of 1.
        commands.Reset();
        Assert.Equal(1, device.ResetCount);
        // 0x800 does not fit a standard 11-bit identifier, whose largest value is 0x7FF. The
        // device's refusal comes back as a MicrocontrollerException whose message names the
        // command 'cyid' and the device's reason.
        var e = Assert.Throws<MicrocontrollerException>(() => commands.SetCanCyclicId(false, 0x800));
        Assert.Equal("Device error on 'cyid': invalid value", e.Message);
        commands.Identify(); // the connection stays usable

        // The port is saved before the device is disposed, so that a new client can try the closed
        // port and get a MicrocontrollerException.
        int closedPort = device.CommandPort;
        device.Dispose();
        var other = new CmmCommandsExtended();
        Assert.Throws<MicrocontrollerException>(() => other.Connect("127.0.0.1", closedPort));
    }
}
