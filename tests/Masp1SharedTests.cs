/*
 * Tests the masp1 shared helpers one by one. They cover building, listing and extracting WAD
 * archives, Updater lookups over HTTP, zip and XML file helpers, TextParser number parsing and
 * BigEndianBitConverter. Dir is one temporary folder shared by tests that need no workspace of
 * their own. The updater test serves a fixed key=value body from a minimal HTTP/1.0 server, which
 * runs on a background thread over a loopback TcpListener.
 */
using System.Net;
using System.Text;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using Xunit;

namespace RENDANOR.Tests;

public class Masp1SharedTests
{
    /// <summary>
    /// Static, so the folder is created once and shared by every test that uses it.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("masp1").FullName;

    [Fact]
    public void WadCreateListExtract()
    {
        string work = Directory.CreateTempSubdirectory("wad").FullName;
        File.WriteAllBytes(Path.Combine(work, "a.bin"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(work, "b.bin"), new byte[] { 4, 5 });
        string list = Path.Combine(work, "image.txt");
        // Each list line has the form "NAME: path". The lowercase cfg_1 comes back as CFG_1, so
        // lump names are upper-cased, and Create writes image.wad next to the list file.
        File.WriteAllLines(list, new[] { "APP: " + Path.Combine(work, "a.bin"), "cfg_1: " + Path.Combine(work, "b.bin") });
        Wad.Create(list);
        string wad = Path.Combine(work, "image.wad");
        Assert.Equal(new[] { "APP", "CFG_1" }, Wad.GetLumpNames(wad));
        Assert.Equal(new byte[] { 4, 5 }, Wad.ExtractLump(wad, "CFG_1"));
        // ExtractAllLumps returns how many lumps it wrote, each as NAME.bin in the WAD's own
        // folder.
        Assert.Equal(2, Wad.ExtractAllLumps(wad));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(work, "APP.bin")));
        // Asking for a lump name the archive does not hold throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Wad.ExtractLump(wad, "NONE"));
        using (File.OpenRead(wad)) // another reader has the file open: listing and extracting only read it
            Assert.Equal(new byte[] { 4, 5 }, Wad.ExtractLump(wad, Wad.GetLumpNames(wad)[1]));
    }

    [Fact]
    public void WadFromAnotherToolExtractsEveryLumpInsideItsFolder()
    {
        // A map WAD repeats lump names; a name may hold a path separator.
        var lumps = new (string Name, byte[] Data)[] { ("MAP01", [1]), ("THINGS", [2]), ("MAP02", [3]), ("THINGS", [4]), ("../OUT", [5]) };
        // The WAD sits in parent/maps so the last assertion can check that the lump named ../OUT
        // did not produce a file in parent.
        string parent = Directory.CreateTempSubdirectory("wad").FullName, work = Directory.CreateDirectory(Path.Combine(parent, "maps")).FullName;
        string wad = Path.Combine(work, "maps.wad");
        using (var writer = new BinaryWriter(File.Create(wad)))
        {
            // The header is the four-byte "PWAD" tag, the lump count and the directory offset.
            // Every lump here holds one byte, so the directory starts after the 12-byte header
            // plus 5 bytes, at 17.
            writer.Write("PWAD"u8);
            writer.Write(lumps.Length);
            writer.Write(12 + lumps.Length);
            foreach (var lump in lumps) writer.Write(lump.Data);
            for (int i = 0; i < lumps.Length; i++)
            {
                // Each directory entry holds the data offset (12 + i), the size 1 and the name
                // padded with NUL bytes to 8.
                writer.Write(12 + i);
                writer.Write(1);
                writer.Write(Encoding.ASCII.GetBytes(lumps[i].Name.PadRight(8, '\0')));
            }
        }
        // All five lumps are written. The second THINGS gets the suffix .1, and the separator in
        // ../OUT becomes an underscore, giving .._OUT.bin inside the WAD folder.
        Assert.Equal(5, Wad.ExtractAllLumps(wad));
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(work, "THINGS.bin")));
        Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(Path.Combine(work, "THINGS.1.bin")));
        Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(Path.Combine(work, ".._OUT.bin")));
        Assert.False(File.Exists(Path.Combine(parent, "OUT.bin")));
    }

    [Fact]
    public void WadRefusesBadLumpNameAndMissingFile()
    {
        string wad = Path.Combine(Dir, "bad.wad");
        // A dot in a lump name is refused with the message shown, without the source path being
        // opened.
        var e = Assert.Throws<ArgumentException>(() => Wad.Create(new Dictionary<string, string> { { "A.B", "x" } }, wad));
        Assert.Equal("'A.B' contains invalid characters.", e.Message);
        // A valid name whose source file does not exist throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => Wad.Create(new Dictionary<string, string> { { "AB", Path.Combine(Dir, "missing.bin") } }, wad));
    }

    [Fact]
    public void UpdaterReadsValuesFromServer()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = new Thread(() =>
        {
            while (true)
            {
                System.Net.Sockets.TcpClient client;
                // Once listener.Stop is called at the end of the test, AcceptTcpClient throws and
                // the thread returns.
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                using (client)
                {
                    var stream = client.GetStream();
                    var request = new StringBuilder();
                    var buffer = new byte[1024];
                    int read = 1;
                    // Reading stops at the blank line ending the headers or at end of stream; the
                    // request is not otherwise examined.
                    while (read > 0 && !request.ToString().Contains("\r\n\r\n"))
                        request.Append(Encoding.ASCII.GetString(buffer, 0, read = stream.Read(buffer)));
                    // The body holds three key=value pairs on two lines, one ending in CRLF and
                    // one in LF. Being ASCII, its Length equals the byte count sent as
                    // Content-Length.
                    string body = "CMM4: version=1.4, file=cmm4.zip\r\nMSB: version=2.0\n";
                    // A client that has already gone away makes Write throw IOException, which is
                    // ignored so the loop keeps serving.
                    try { stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.0 200 OK\r\nContent-Length: {body.Length}\r\n\r\n{body}")); } catch (IOException) { }
                }
            }
        }) { IsBackground = true };
        server.Start();
        string url = $"http://127.0.0.1:{port}/update.txt";
        // The updater allows one second; the first request of a process may need more while the HTTP stack starts.
        List<UpdateQuery> all = null;
        // At most four attempts: WebException is swallowed only while attempt is below 3, so the
        // fourth failure ends the test.
        for (int attempt = 0; all == null; attempt++)
        {
            try { all = Updater.GetAllEntries(url); } catch (WebException) when (attempt < 3) { }
        }
        // Each key=value pair becomes one entry, so the CMM4 line yields two and the MSB line
        // gives the third.
        Assert.Equal(3, all.Count);
        Assert.Equal("MSB", all[2].RequestModule);
        var version = new UpdateQuery("CMM4", "version");
        var missing = new UpdateQuery("MSB", "url");
        // GetValues fills each query in place. CMM4 version is found and gets its value. MSB has
        // no url key, so that query stays invalid.
        Updater.GetValues(url, version, missing);
        Assert.True(version.ResponseValid);
        Assert.Equal("1.4", version.ResponseValue);
        Assert.False(missing.ResponseValid);
        listener.Stop();
    }

    [Fact]
    public void ZipCreateListExtract()
    {
        string source = Directory.CreateTempSubdirectory("zipsrc").FullName;
        File.WriteAllText(Path.Combine(source, "one.txt"), "1");
        string zip = Path.Combine(Dir, "z.zip"), target = Path.Combine(Dir, "zipout");
        // Entries are named relative to the source folder, so the single file lists as "one.txt".
        ZipTools.CreateFromDirectory(source, zip);
        Assert.Equal(new[] { "one.txt" }, ZipTools.GetFullNames(zip));
        ZipTools.ExtractToDirectory(zip, target);
        Assert.Equal("1", File.ReadAllText(Path.Combine(target, "one.txt")));
    }

    [Fact]
    public void XmlRoundTrip()
    {
        string file = Path.Combine(Dir, "q.xml");
        XmlSerializer<UpdateQueryHolder>.SerializeToFile(new UpdateQueryHolder { Name = "x", Value = 5 }, file);
        var back = XmlSerializer<UpdateQueryHolder>.DeserializeFromFile(file);
        Assert.Equal("x", back.Name);
        Assert.Equal(5, back.Value);
        // Assert.Throws needs the exact type, so serializing null must throw System.Exception
        // itself, not a subclass.
        Assert.Throws<Exception>(() => XmlSerializer<UpdateQueryHolder>.SerializeToFile(null, file));
    }

    public class UpdateQueryHolder { public string Name; public int Value; }

    [Fact]
    public void TextParserHexDecimalAndRejectedCharacter()
    {
        // The 0x prefix selects hex: 0x1F is 31.
        Assert.True(TextParser.ToUint("0x1F", out uint hex));
        Assert.Equal(31u, hex);
        Assert.True(TextParser.ToByte("200", out byte dec));
        Assert.Equal(200, dec);
        // 300 is above the byte maximum of 255, so ToByte returns false.
        Assert.False(TextParser.ToByte("300", out _));
        string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        Assert.True(TextParser.ToDouble("-1" + separator + "5", out double value));
        Assert.Equal(-1.5, value);
        // ToDecimal rejects exponent notation such as 1e3.
        Assert.False(TextParser.ToDecimal("1e3", out _));
    }

    [Fact]
    public void BigEndianConversions()
    {
        // The most significant byte comes first.
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, BigEndianBitConverter.GetBytes(0x12345678u));
        // Reading starts at index 1, so 0x56 and 0x78 give 0x5678 and the leading 0 is skipped.
        Assert.Equal(0x5678, BigEndianBitConverter.ToUInt16(new byte[] { 0, 0x56, 0x78 }, 1));
        // -2 survives the round trip, so the sign is kept through the byte form.
        Assert.Equal(-2, BigEndianBitConverter.ToInt32(BigEndianBitConverter.GetBytes(-2), 0));
    }
}
