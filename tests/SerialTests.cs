/*
 * Runs the Multi-SWD programming calls and the serial command layer against a MultiSwdAdapter
 * object that answers on one end of a socat pseudo-terminal pair. It also runs a UDP image update
 * against an in-process EthernetCanBridge. Each MultiSwdTests test builds a fresh terminal pair
 * and adapter and disposes both, and the library's calls go to the Program end. Results are
 * checked on the adapter's recorded state, on exception texts and on the messages collected by
 * TestImages.Messages.
 */
using System.Diagnostics;
using System.Text;
using PririNor;
using RENDANOR.masp1.Shared;
using RENDANOR.MultiProgrammer.Lib;
using Rendanor.Stubs.Devices;
using Xunit;

namespace RENDANOR.Tests;

/// <summary>A pseudo-terminal pair made by socat: the program opens Program, the stand-in opens Device.</summary>
public sealed class PseudoTerminalPair : IDisposable
{
    public readonly string Program, Device;
    readonly Process socat;

    public PseudoTerminalPair()
    {
        string dir = Directory.CreateTempSubdirectory("pty").FullName;
        Program = Path.Combine(dir, "ttyProgram");
        Device = Path.Combine(dir, "ttyDevice");
        // raw,echo=0 on both ends passes bytes unchanged and sends nothing back to the writer.
        // link= gives each end a fixed path in the temporary folder.
        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Program} pty,raw,echo=0,link={Device}") { RedirectStandardError = true });
        // Polls every 50 ms, up to 100 times or about 5 s, until socat has made both links.
        for (int i = 0; i < 100 && !(File.Exists(Program) && File.Exists(Device)); i++) Thread.Sleep(50);
    }

    public void Dispose()
    {
        socat.Kill();
        // WaitForExit after Kill makes sure the pseudo-terminals are gone before the next test
        // builds a new pair.
        socat.WaitForExit();
    }

    public static string RepositoryFile(string relative)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RENDANOR.sln"))) dir = dir.Parent;
        // Walks up from the test binaries' folder to the first folder holding the solution file
        // and resolves the relative path from there.
        return Path.Combine(dir.FullName, relative);
    }
}

// The Multi-SWD library keeps one static serial port: its tests run one at a time.
[CollectionDefinition("Multi-SWD adapter", DisableParallelization = true)]
public class MultiSwdAdapterCollection { }

[Collection("Multi-SWD adapter")]
public class MultiSwdTests : IDisposable
{
    readonly PseudoTerminalPair pty = new();
    readonly MultiSwdAdapter adapter;
    static readonly string Tool = PseudoTerminalPair.RepositoryFile("stubs/st-link/ST-LINK_CLI");

    /// <summary>
    /// Field initializers run before the constructor body, so pty already exists when the adapter
    /// opens its Device end.
    /// </summary>
    public MultiSwdTests() => adapter = new MultiSwdAdapter(pty.Device);

    public void Dispose()
    {
        // The adapter closes its end before socat is killed.
        adapter.Dispose();
        pty.Dispose();
    }

    static string HexFile(string content)
    {
        // Every call gets a fresh folder while the name stays app.hex, the name the programming
        // message reports.
        string file = Path.Combine(Directory.CreateTempSubdirectory("hex").FullName, "app.hex");
        File.WriteAllText(file, content);
        return file;
    }

    [Fact]
    public void UpdateProgramsEachController()
    {
        using var messages = new TestImages.Messages();
        MultiSwd.Update(Tool, pty.Program, 2, 2, true, [HexFile(":020000040800F2\n:0400000001020304F2\n:00000001FF\n")]);
        // The adapter recorded one selection: controller 2.
        Assert.Equal([2], adapter.Selections);
        Assert.True(messages.Any("Adapter Firmware-Version: V1.3"));
        Assert.True(messages.Any("Erase flash..."));
        Assert.True(messages.Any("Program file (app.hex)..."));

        var e = Assert.Throws<Exception>(() => MultiSwd.Update(Tool, pty.Program, 1, 1, false, [HexFile(":0400000001020304F3\n")]));
        Assert.StartsWith("STDOUT", e.Message);
        Assert.Contains("Checksum error in line 1", e.Message);
    }

    [Fact]
    public void VerboseToolRunsToItsEnd()
    {
        string tool = Path.Combine(Directory.CreateTempSubdirectory("tool").FullName, "verbose");
        // The script writes 300,000 bytes to each of stdout and stderr before the success line.
        // That is more than a usual pipe buffer holds, so the call can only end within 30 s if
        // both streams are read while the tool runs.
        File.WriteAllText(tool, "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' .\nhead -c 300000 /dev/zero | tr '\\0' . >&2\necho\necho Option bytes updated successfully.\n");
        // Makes the script executable for its owner.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Assert.True(Task.Run(() => MultiSwd.ClearOptionBytesOfActiveController(tool)).Wait(30000));
    }

    [Fact]
    public void ActivateControllerAndClearOptionBytes()
    {
        // The adapter accepts and records address 5, while 6 and 0 fail with the same text.
        MultiSwd.ActivateController(pty.Program, 5);
        Assert.Equal(5, adapter.SelectedController);
        MultiSwd.ClearOptionBytesOfActiveController(Tool);
        Assert.Equal("Address out of range.", Assert.Throws<Exception>(() => MultiSwd.ActivateController(pty.Program, 6)).Message);
        Assert.Equal("Address out of range.", Assert.Throws<Exception>(() => MultiSwd.ActivateController(pty.Program, 0)).Message);
    }

    [Fact]
    public void CommandsOverTheAdapter()
    {
        // Communication is static, so the finally block closes it whatever happens and leaves the
        // port free for the next test.
        Communication.Open(pty.Program, 9600);
        try
        {
            Commands.ReadVersion(out string version);
            Assert.Equal("V1.3", version);
            Commands.SetAddress(3);
            Assert.Equal(3, adapter.SelectedController);
            adapter.Version = "V1.30"; // one character too many for the reply layout
            Assert.StartsWith("Receive length mismatch", Assert.Throws<Exception>(() => Commands.ReadVersion(out _)).Message);
        }
        finally
        {
            Communication.Close();
        }
    }

    [Fact]
    public void ReplyWithoutAckIsAnError()
    {
        // A busy adapter answers with status BSY instead of ACK, and the library turns that into
        // the exception text below.
        adapter.Busy = true;
        Communication.Open(pty.Program, 9600);
        try
        {
            Assert.Equal("No ACK received (status code: BSY).", Assert.Throws<Exception>(() => Commands.ReadVersion(out _)).Message);
        }
        finally
        {
            Communication.Close();
        }
    }

    [Fact]
    public void SerialRawCommunication()
    {
        var serial = new SerialRawCommunication();
        // The connection string must be path|baud. Without the baud part it throws
        // ArgumentException, and with a path that does not exist it throws some other exception.
        Assert.Throws<ArgumentException>(() => serial.Connect(pty.Program));
        Assert.ThrowsAny<Exception>(() => serial.Connect(pty.Program + ".missing|9600"));
        serial.Connect(pty.Program + "|9600");
        // Sends "ver" with a carriage return and waits up to 1000 for 8 bytes: "ACKV1.3" plus "\r"
        // is exactly 8.
        serial.SendReceive(Encoding.ASCII.GetBytes("ver\r"), 8, 1000, out byte[] rx);
        Assert.Equal("ACKV1.3\r", Encoding.ASCII.GetString(rx));
        serial.Disconnect();
    }
}

[Collection("Fixed device ports")]
public class EthernetCanBridgeTests
{
    [Fact]
    public void UpdateStoresTheImage()
    {
        // The bridge is created before the update and disposed at the end of the test.
        using var bridge = new EthernetCanBridge();
        using var messages = new TestImages.Messages();
        byte[] image = TestImages.TinyImg("ECB1", 3000);
        Udp.Update("127.0.0.1", image);
        Assert.Equal(image, bridge.Flash.Take(image.Length));
        Assert.Equal(image.Length, bridge.Stored);
        // The start message reports 120 pages of 2 KiB, the same count FlashPages is set back to
        // below. The progress line formats both byte counts with the "n0" format.
        Assert.True(messages.Any("Start address: 0x08010800, available flash pages: 120, page size: 2 KiB"));
        Assert.True(messages.Any($"{image.Length:n0}/{image.Length:n0}"));
        Assert.True(messages.Any("Update completed."));

        bridge.FlashPages = 1; // the next image does not fit
        var e = Assert.Throws<Exception>(() => Udp.Update("127.0.0.1", TestImages.TinyImg("ECB1", 3000)));
        Assert.Equal("Microcontroller error, write failed.", e.Message);
        bridge.FlashPages = 120; // the ports of the failed update are free again
        // With the original page count restored, the same image updates again.
        Udp.Update("127.0.0.1", image);
    }
}
