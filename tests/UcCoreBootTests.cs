/*
 * Tests the UcCoreBoot file library. Readers (bin, Intel HEX, S-record, ELF) turn files into a
 * ProgrammingFile of sections plus metadata, and writers (hex, srec, bin, BOOTIMG) turn one back
 * into a file. Options go in as "key=value" text, comma-separated when there are several. Round
 * trips use Sample, a single 40-byte section at 0x08000000, and all files go to one temporary
 * folder shared by the class. Two tests produce their input with the external objcopy and gcc
 * tools.
 */
using System.Diagnostics;
using System.Text;
using RENDANOR.UcCoreBoot.Lib;
using Xunit;

namespace RENDANOR.Tests;

public class UcCoreBootTests
{
    static readonly string Dir = Directory.CreateTempSubdirectory("uccore").FullName;
    static string TempFile(string name) => Path.Combine(Dir, name);

    static ProgrammingFile Sample()
    {
        var file = new ProgrammingFile();
        file.Sections.Add(new Section(0x08000000, Enumerable.Range(0, 40).Select(i => (byte)i).ToList()));
        return file;
    }

    [Fact]
    public void BinReaderNeedsStartAddressAndPadsToWords()
    {
        string bin = TempFile("in.bin");
        File.WriteAllBytes(bin, new byte[] { 1, 2, 3, 4, 5 });
        // A bin file carries no address, so StartAddress must be given. The 5 bytes are padded
        // with 0xFF to 8, and the metadata notes Padded=True.
        ProgrammingFile file = new BinReader().Read(new[] { bin }, "StartAddress=0x08000000");
        Assert.Equal(0x08000000u, file.Sections[0].StartAddress);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xFF, 0xFF, 0xFF }, file.Sections[0].Data);
        Assert.Contains("Padded=True", file.Metadata);
        // Without the StartAddress option the bin reader throws.
        Assert.Throws<ArgumentException>(() => new BinReader().Read(new[] { bin }));
    }

    [Theory]
    [InlineData("hex")]
    [InlineData("srec")]
    [InlineData("bin")]
    public void WrittenFileReadsBack(string kind)
    {
        string path = TempFile("out." + kind);
        IOutputWriter writer = kind == "hex" ? new HexWriter() : kind == "srec" ? new SrecWriter() : new BinWriter();
        IProgrammingFileReader reader = kind == "hex" ? new HexReader() : kind == "srec" ? new SrecReader() : new BinReader();
        // Only the srec writer gets an option (its S0 record), and only the bin reader needs the
        // start address back.
        writer.Write(path, Sample(), kind == "srec" ? "S0Record=test" : "");
        ProgrammingFile read = reader.Read(new[] { path }, kind == "bin" ? "StartAddress=0x08000000" : "");
        Assert.Single(read.Sections);
        Assert.Equal(0x08000000u, read.Sections[0].StartAddress);
        // A fresh Sample() is the reference, so the 40 bytes must survive writing and reading
        // unchanged.
        Assert.Equal(Sample().Sections[0].Data, read.Sections[0].Data);
    }

    [Fact]
    public void HexFromObjcopyStartsASectionAtAGapOnly()
    {
        static Section Block(uint address, int length) => new(address, Enumerable.Range(0, length).Select(i => (byte)i).ToList());
        // Writes the sections as S-records, has objcopy convert them to Intel HEX, reads that back
        // with HexReader and returns each section's start and length.
        static (uint, int)[] ReadThroughObjcopy(string name, params Section[] sections)
        {
            var file = new ProgrammingFile();
            file.Sections.AddRange(sections);
            string srec = TempFile(name + ".srec"), hex = TempFile(name + ".hex");
            new SrecWriter().Write(srec, file, "S0Record=test");
            Process.Start("/usr/bin/objcopy", $"-I srec -O ihex \"{srec}\" \"{hex}\"").WaitForExit();
            return new HexReader().Read(new[] { hex }).Sections.Select(s => (s.StartAddress, s.Data.Count)).ToArray();
        }

        // A gap up to the next 64 KiB segment, and data running on across one.
        Assert.Equal(new[] { (0x08000000u, 256), (0x08010000u, 64) }, ReadThroughObjcopy("gap", Block(0x08000000, 256), Block(0x08010000, 64)));
        // A block crossing 0x08010000 stays one 512-byte section, though Intel HEX needs a new
        // upper-address record there; only a real gap starts a section.
        Assert.Equal(new[] { (0x0800FF00u, 512) }, ReadThroughObjcopy("across", Block(0x0800FF00, 512)));
    }

    [Fact]
    public void ElfIsReadThroughObjcopy()
    {
        string source = TempFile("app.c");
        // A constant table and an endless _start make a program that links without any C library.
        File.WriteAllText(source, "const unsigned int table[8] = {1,2,3,4,5,6,7,8}; void _start(void) { for (;;) {} }\n");
        string Elf(string folder, uint address)
        {
            string elf = Path.Combine(Directory.CreateDirectory(TempFile(folder)).FullName, "app.elf");
            // -Ttext places the code at the given address; the build-id note and unwind tables are
            // left out of the ELF.
            var gcc = Process.Start("gcc", $"-nostdlib -static -fno-asynchronous-unwind-tables -Wl,--build-id=none -Wl,-Ttext=0x{address:X8} -o \"{elf}\" \"{source}\"");
            gcc.WaitForExit();
            Assert.Equal(0, gcc.ExitCode);
            return elf;
        }
        string elf = Elf("boot", 0x08000000);
        // ElfReader needs the objcopy path in its options and is given an alignment of 4.
        ProgrammingFile file = new ElfReader().Read(new[] { elf }, "objcopy=/usr/bin/objcopy,alignment=4");
        Assert.NotEmpty(file.Sections);
        Assert.Equal(0x08000000u, file.Sections[0].StartAddress);
        Assert.Contains("StartAddress=0x08000000", file.Metadata);
        // Without the objcopy option the ELF reader throws.
        Assert.Throws<ArgumentException>(() => new ElfReader().Read(new[] { elf }));

        // Two files of the same name in two folders.
        file = new ElfReader().Read(new[] { elf, Elf("app", 0x08010000) }, "objcopy=/usr/bin/objcopy,alignment=4");
        // Both inputs are named app.elf in different folders, and the one linked at 0x08010000
        // must still appear.
        Assert.Contains(file.Sections, s => s.StartAddress == 0x08010000u);
    }

    [Fact]
    public void BootImgHeaderSwapUserTextAndXtea()
    {
        string plain = TempFile("plain.img"), swapped = TempFile("swap.img"), text = TempFile("text.img"), enc = TempFile("enc.img"), key = TempFile("key.txt");
        // The header is 24 bytes: "BOOTIMG", a flag at byte 7 (0x10 plain, 0x11 with user text),
        // byte 11 set to 1 when encrypted, the start address big-endian at 12..15, user text at
        // 16..19, then 20..23. Data follows from 24.
        new BootImgWriter().Write(plain, Sample());
        byte[] p = File.ReadAllBytes(plain);
        Assert.Equal("BOOTIMG", Encoding.ASCII.GetString(p, 0, 7));
        Assert.Equal(0x10, p[7]);
        Assert.Equal(new byte[] { 0x08, 0, 0, 0 }, p[12..16]);
        Assert.Equal(Sample().Sections[0].Data, p[24..]);

        new BootImgWriter().Write(swapped, Sample(), "SwapData=true");
        // SwapData reverses each 4-byte word: 0,1,2,3 becomes 3,2,1,0.
        Assert.Equal(new byte[] { 3, 2, 1, 0, 7, 6, 5, 4 }, File.ReadAllBytes(swapped)[24..32]);

        new BootImgWriter().Write(text, Sample(), "UserText=AB");
        byte[] t = File.ReadAllBytes(text);
        Assert.Equal(0x11, t[7]);
        // The two characters of user text are padded with spaces to 4 bytes.
        Assert.Equal("AB  ", Encoding.ASCII.GetString(t, 16, 4));

        File.WriteAllText(key, "00112233 44556677 8899AABB CCDDEEFF");
        new BootImgWriter().Write(enc, Sample(), "Xtea=" + key);
        byte[] e = File.ReadAllBytes(enc);
        Assert.Equal(1, e[11]);
        // Encryption keeps the length: 24 header bytes plus 40 data bytes, which are five 8-byte
        // blocks.
        Assert.Equal(24 + 40, e.Length);
        Assert.NotEqual(p[24..32], e[24..32]);
        Assert.NotEqual(p[20..24], e[20..24]);
        // A key file that does not exist is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new BootImgWriter().Write(enc, Sample(), "Xtea=missing.key"));
    }

    [Fact]
    public void XteaMatchesReferenceVector()
    {
        // XTEA, 32 rounds, key 000102030405060708090A0B0C0D0E0F, plaintext 4142434445464748 -> 497DF3D072612CB5
        string key = TempFile("vector.key");
        File.WriteAllText(key, "000102030405060708090A0B0C0D0E0F");
        var file = new ProgrammingFile();
        file.Sections.Add(new Section(0, new List<byte>(Encoding.ASCII.GetBytes("ABCDEFGH"))));
        string output = TempFile("vector.img");
        new BootImgWriter().Write(output, file, "Xtea=" + key);
        // The first 8 data bytes after the 24-byte header must equal the reference ciphertext,
        // which fixes the byte order of both key and block.
        Assert.Equal(Convert.FromHexString("497DF3D072612CB5"), File.ReadAllBytes(output)[24..32]);
    }

    [Theory]
    [InlineData("hex", ":0001\n", "Minimum line length underrun detected (line 1).")]
    [InlineData("hex", ":020000040800F1\n:00000001FF\n", "Invalid checksum detected (line 1).")]
    [InlineData("srec", "S30908000000010203040F\nS70508000000F2\n", "Invalid checksum detected (line 1).")]
    [InlineData("hex", "X020000040800F2\n", "Invalid start code detected (line 1).")]
    public void MalformedLinesGiveParserErrors(string kind, string content, string message)
    {
        string path = TempFile("bad." + kind);
        File.WriteAllText(path, content);
        IProgrammingFileReader reader = kind == "hex" ? new HexReader() : new SrecReader();
        // Each case names the line at fault with a 1-based number.
        var error = Assert.Throws<ParserException>(() => reader.Read(new[] { path }));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void DataFromAddressZeroAndAdjacentFiles()
    {
        // Records from address 0 on (a type-04 record sets the upper address to 0), then a second file right behind the first.
        string hex = TempFile("zero.hex"), srec = TempFile("zero.srec"), next = TempFile("next.hex");
        File.WriteAllText(hex, ":020000040000FA\n:0400000001020304F2\n:0400040005060708DE\n:00000001FF\n");
        File.WriteAllText(srec, "S3090000000001020304EC\nS3090000000405060708D8\nS70500000000FA\n");
        File.WriteAllText(next, ":020000040000FA\n:040008000A0B0C0DC6\n:00000001FF\n");
        // Only the first section is checked; it must start at 0 and hold exactly the eight bytes
        // of the first file, for HEX and S-record alike.
        foreach (var file in new[] { new HexReader().Read(new[] { hex, next }, "alignment=4"), new SrecReader().Read(new[] { srec }) })
        {
            Assert.Equal(0u, file.Sections[0].StartAddress);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, file.Sections[0].Data);
        }
    }

    [Fact]
    public void OverlappingSectionsAreRefused()
    {
        string first = TempFile("a.hex"), second = TempFile("b.hex");
        var file = Sample();
        new HexWriter().Write(first, file);
        new HexWriter().Write(second, file);
        // Both files hold the same 40 bytes at the same address, so reading them together fails
        // with a message about overlap.
        var error = Assert.Throws<ArgumentException>(() => new HexReader().Read(new[] { first, second }));
        Assert.Contains("overlap", error.Message);
    }
}
