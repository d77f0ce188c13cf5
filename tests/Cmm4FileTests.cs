using System.Globalization;
using RENDANOR.CmmIV.Shared;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.CmmIV.Shared.Export;
using RENDANOR.masp1.Shared;
using Xunit;

namespace RENDANOR.Tests;

// Cmm4Binary.ReadHeader goes through one temporary XML file: tests reading .cmm4 files run one at a time.
[CollectionDefinition("Cmm4 files", DisableParallelization = true)]
public class Cmm4Files { }

[Collection("Cmm4 files")]
public class Cmm4FileTests
{
    /// <summary>
    /// One folder for the whole class, so every test must pass its own file name to Write; a shared
    /// name would overwrite another test's files.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("cmm4").FullName;
    /// <summary>
    /// Only index 3 differs from the identity: gain 2 and offset 0.001. Current(adc) reproduces
    /// this.
    /// </summary>
    static readonly double[] Gains = [1, 1, 1, 2, 1, 1, 1];
    static readonly double[] Offsets = [0, 0, 0, 0.001, 0, 0, 0];

    /// <summary>
    /// prePost sets the trigger window: 10 samples before and 10 after the trigger, 21 in all, as
    /// Extract and the CSV export show.
    /// </summary>
    public static StreamingInformation Information(int prePost = 10) => new()
    {
        SoftwareRevision = "test", HardwareRevision = 1, SampleRate = SampleRate.kHz1, OnOffMode = OnOffMode.AlwaysOn,
        TriggerSettings = new TriggerSettings { Mode = TriggerMode.SoftwareRisingEdge, LevelSoftwareTrigger_A = 0.1 },
        Gains = Gains, Offsets = Offsets, PrePostBufferSize = prePost,
    };

    /// <summary>A .cmm4 file: header through Cmm4Binary.WriteHeader, records of range 3 with ADC value = index.</summary>
    public static string Write(string name, int samples, long triggerIndex = 0, byte flags = 0, int extraBytes = 0, StreamingInformation information = null)
    {
        // The XML copy stays next to the .cmm4 file. Its bytes become the header.
        string xml = Path.Combine(Dir, name + ".xml"), file = Path.Combine(Dir, name + ".cmm4");
        XmlSerializer<StreamingInformation>.SerializeToFile(information ?? Information(), xml);
        using (var writer = new BinaryWriter(File.Open(file, FileMode.Create)))
        {
            Cmm4Binary.WriteHeader(writer, File.ReadAllBytes(xml));
            for (int i = 0; i < samples; i++)
                writer.Write(new byte[] { (byte)(flags | 3), (byte)(i >> 8), (byte)i, 0x10, 0x00 });
            // Trailing bytes shorter than a record. ReadHeader reports them as the remainder.
            writer.Write(new byte[extraBytes]);
            // The trigger index goes in after the records. A trigger of 0 writes nothing, and the
            // file then has no trigger for Extract.
            if (triggerIndex != 0) Cmm4Binary.UpdateTriggerIndex(writer, triggerIndex);
        }
        return file;
    }

    /// <summary>
    /// Expected current for an ADC value in range 3 with channel 3's gain and offset. Current(7) =
    /// 7 / 65535 * 3.3 / 20 * 2 + 0.001 ≈ 0.00103525.
    /// </summary>
    public static double Current(int adc) => adc / 65535.0 * 3.3 / 20 * 2 + 0.001;

    /// <summary>
    /// Returns sample count, leftover bytes and trigger index, in that order.
    /// </summary>
    public static long[] Header(string file, out StreamingInformation information)
    {
        using var reader = new BinaryReader(File.OpenRead(file));
        Cmm4Binary.ReadHeader(reader, out long samples, out long remainder, out long trigger, out information);
        return [samples, remainder, trigger];
    }

    [Fact]
    public void FileInfoAndHeaderErrors()
    {
        string file = Write("info", 100, triggerIndex: 42, extraBytes: 2);
        // 100 records, the 2 extra bytes and trigger 42 as written.
        Assert.Equal(new long[] { 100, 2, 42 }, Header(file, out StreamingInformation information));
        Assert.Equal(10, information.PrePostBufferSize);
        Assert.Equal(1000, Exporter.GetSampleRate(information.SampleRate));

        string bad = Path.Combine(Dir, "bad.cmm4");
        // Ten bytes fail the length check before the signature is read. The next two files get
        // past each earlier check in turn.
        File.WriteAllBytes(bad, new byte[10]);
        Assert.Equal("Invalid input file.", Assert.Throws<FormatException>(() => Header(bad, out _)).Message);
        File.WriteAllBytes(bad, "CMM5"u8.ToArray().Concat(new byte[30]).ToArray());
        Assert.Equal("Invalid file signature.", Assert.Throws<FormatException>(() => Header(bad, out _)).Message);
        // The two bytes after the signature are reported as the version, here V3.1.
        File.WriteAllBytes(bad, "CMM4"u8.ToArray().Concat(new byte[] { 3, 1 }).Concat(new byte[30]).ToArray());
        Assert.Equal("Binary file format (V3.1) not supported.", Assert.Throws<FormatException>(() => Header(bad, out _)).Message);
    }

    [Fact]
    public void ExtractCutsTheTriggerWindow()
    {
        string output = Path.Combine(Dir, "extracted.cmm4");
        // No trigger index means nothing to cut, so Extract returns false.
        Assert.False(Cmm4Binary.Extract(Write("notrigger", 50), output));
        Assert.True(Cmm4Binary.Extract(Write("trigger", 200, triggerIndex: 50), output));
        Assert.Equal(21, Header(output, out _)[0]);
        // The kept records are the last 21 * 5 bytes. Byte 2 of a record is the low index byte,
        // which equals the index below 256.
        byte[] data = File.ReadAllBytes(output);
        Assert.Equal(40, data[data.Length - 21 * 5 + 2]); // first sample kept: index 50 - 10
    }

    static string[] Csv(string file) => File.ReadAllLines(Path.ChangeExtension(file, "csv"));

    [Fact]
    public void CsvExportConvertsAndAverages()
    {
        // Every record carries both flags. The log counters are checked below.
        string file = Write("csv", 2000, triggerIndex: 1000, flags: (byte)(CurrentFlags.ControlOff | CurrentFlags.NegativeCurrent));
        Exporter.Start(new CsvExport(), new ExportOptions(file, DownSampleRate.NoDownsampling, true, false, true, ""));
        string[] lines = Csv(file);
        // Replacing '.' makes the thousands separator in "1,000" match in any culture.
        Assert.Equal("Current [A] (sample rate 1,000 Hz)", lines[0].Replace('.', ','));
        // Header line plus 2000 samples.
        Assert.Equal(2001, lines.Length);
        Assert.Equal(Current(7), double.Parse(lines[8], CultureInfo.InvariantCulture), 12);
        string log = File.ReadAllText(Path.ChangeExtension(file, "txt"));
        // Separators are stripped so the counters compare the same in any culture.
        Assert.Contains("CMM off counter:          2", log.Replace(",", "").Replace(".", ""));
        Assert.Contains("Negative current counter: 2", log.Replace(",", "").Replace(".", ""));
        Assert.Contains("Buffer full counter:      0", log);

        Exporter.Start(new CsvExport(), new ExportOptions(file, DownSampleRate.NoDownsampling, false, true, false, ""));
        lines = Csv(file);
        // 21 trigger-window samples plus the header.
        Assert.Equal(22, lines.Length); // trigger window: 10 before, 10 after
        Assert.Equal(4, lines[1].Split(';').Length);
        // With all channels on, each line ends with the range and flags columns.
        Assert.EndsWith("; 3; 0x90", lines[1]);

        Exporter.Start(new CsvExport(), new ExportOptions(file, DownSampleRate.Hz100, false, false, true, ""));
        lines = Csv(file);
        Assert.Equal("Current [A] (sample rate 100 Hz)", lines[0]);
        // 2000 samples at 1000 Hz down to 100 Hz means 10 samples per line: 200 lines plus the
        // header.
        Assert.Equal(201, lines.Length);
        // The first downsampled value is the mean of samples 0 to 9.
        Assert.Equal(Enumerable.Range(0, 10).Average(i => Current(i)), double.Parse(lines[1], CultureInfo.InvariantCulture), 12);

        // Downsampling is refused together with all channels.
        var e = Assert.Throws<ArgumentException>(() => Exporter.Start(new CsvExport(), new ExportOptions(file, DownSampleRate.Hz10, false, true, true, "")));
        Assert.Contains("not supported when writing all channels", e.Message);
    }

    [Fact]
    public void TdmsExportWritesChannels()
    {
        string file = Write("tdms", 30);
        Exporter.Start(new TdmsExport(), new ExportOptions(file, DownSampleRate.NoDownsampling, false, true, true, ""));
        string[] lines = File.ReadAllLines(Path.ChangeExtension(file, "tdms"));
        Assert.Equal("TDMS-STUB 1", lines[0]);
        Assert.Contains("group 0|CMM IV data|DUT current/voltage drop", lines);
        Assert.Contains("channel 0|0|Current|Ch0|A|10", lines);
        Assert.Contains("channel 0|3|Flags|Ch3|1|5", lines);
        Assert.Contains("property 0|wf_increment=0.001", lines);
        string[] currents = lines.First(l => l.StartsWith("values 0|")).Split(':')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(30, currents.Length);
        Assert.Equal(Current(29), double.Parse(currents[29], CultureInfo.InvariantCulture), 12);
        // 30 values, each the 3 written into every record's first byte.
        Assert.StartsWith("values 2|30: 3 3", lines.First(l => l.StartsWith("values 2|")));

        // Without the all-channels flag only the current channel is written. With it, all four are
        // written.
        Exporter.Start(file, false);
        lines = File.ReadAllLines(Path.ChangeExtension(file, "tdms"));
        Assert.Single(lines, l => l.StartsWith("channel "));
        Exporter.Start(file, true);
        Assert.Equal(4, File.ReadAllLines(Path.ChangeExtension(file, "tdms")).Count(l => l.StartsWith("channel ")));
    }

    [Fact]
    public void CalibrationRoundTripAndParseErrors()
    {
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // the file is written and read in the invariant culture all the same
        string calFile = Path.Combine(Dir, "in.cal"), outFile = Path.Combine(Dir, "out.cal");
        var lines = new List<string> { "CalibrationDate = 2026-11-30" };
        // de-DE formats 1.06 as "1,06", so the comma is turned back into a point.
        for (int i = 0; i < 7; i++) { lines.Add($"Gain[{i}] = {1 + i / 100.0:0.00}".Replace(',', '.')); lines.Add($"Offset[{i}] = -0.00{i}"); }
        File.WriteAllLines(calFile, lines);
        byte[] bytes = Calibration.Serialize(calFile);
        Assert.True(Calibration.Deserialize(bytes, outFile));
        string[] written = File.ReadAllLines(outFile);
        // The date comes back without spaces around '=', but the gain lines keep theirs.
        Assert.Equal("CalibrationDate=2026-11-30", written[0]);
        Assert.Contains("Gain[6] = 1.06", written);
        // Serializing the written file again gives the same bytes, so the round trip loses
        // nothing.
        Assert.Equal(bytes, Calibration.Serialize(outFile));

        void Fails(string message, Func<List<string>, List<string>> change)
        {
            File.WriteAllLines(calFile, change(new List<string>(lines)));
            Assert.Equal(message, Assert.Throws<FormatException>(() => Calibration.Serialize(calFile)).Message);
        }
        Fails("No key for gain 3 found.", l => l.Where(x => !x.StartsWith("Gain[3]")).ToList());
        Fails("Failed to parse line 16: Offset 6 already set..", l => l.Append("Offset[6] = 0").ToList());
        Fails("Failed to parse line 16: Index out of range..", l => l.Append("Gain[7] = 1").ToList());
        Fails("Failed to parse line 1: Invalid format for calibration date..", l => l.Skip(1).Prepend("CalibrationDate = 30.11.2026").ToList());
    }

    [Fact]
    public void UnitFormatterPicksPrefix()
    {
        // The interpolated 2.5 uses the current culture's decimal separator, which may be de-DE
        // from the calibration test.
        Assert.Equal($"{2.5} µA", UnitFormatter.Format(0.0000025, "A"));
        Assert.Equal($"{12.5} mA", UnitFormatter.Format(0.0125, "A"));
        Assert.Equal("3 A", UnitFormatter.Format(3, "A"));
    }
}
