/*
 * Tests Tcp.Update and FlashImageTools against TinyBootServer, a stub TCP bootloader whose Engine
 * records clears, resets and flash contents. Target copies the start address, bank and format of a
 * named entry in TargetConfigurations but points it at the stub's own port.
 * TcpBootloaderFixedPortTests instead uses the configured port, and so joins the "Fixed device
 * ports" collection. The checks cover erase by range or by sector, module ID matching and its
 * override, several addresses in one call, the information file, verify failure and connect
 * timeout.
 */
using System.Net;
using System.Net.Sockets;
using PririNor;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using Rendanor.Stubs.Devices;
using Xunit;

namespace RENDANOR.Tests;

public class TcpBootloaderTests
{
    static TargetConfiguration Target(string device, int port)
    {
        var fixedTarget = TargetConfigurations.Get(device);
        return new TargetConfiguration(device, port, fixedTarget.StartAddress, fixedTarget.Bank, fixedTarget.Format);
    }

    [Fact]
    public void ProgramsTinyImgToAllOtherDevices()
    {
        using var device = new TinyBootServer("CM4X");
        using var messages = new TestImages.Messages();
        byte[] image = TestImages.TinyImg("CM4X", 5000);
        // With false the module ID must match. A 5000-byte image gets one address+length clear,
        // one reset and status lines including the legacy erase message.
        Tcp.Update("127.0.0.1", Target("All other devices", device.Port), image, false);
        Assert.Equal(image, device.Engine.Read(0x08120000, image.Length));
        Assert.Equal(new[] { $"0x08120000+{image.Length}" }, device.Engine.Clears);
        Assert.Equal(1, device.Engine.ResetCount);
        Assert.True(messages.Any("Bootloader firmware version: V2.4"));
        Assert.True(messages.Any("Using legacy erase method"));
        Assert.True(messages.Any("Update completed."));
    }

    [Fact]
    public void LargeImagesAndBank1EraseSectorBySector()
    {
        using var device = new TinyBootServer("CM4X");
        byte[] image = TestImages.TinyImg("CM4X", 200 * 1024);
        Tcp.Update("127.0.0.1", Target("All other devices", device.Port), image, false);
        // At 200 KiB the bank 2 image is cleared as sectors 1 and 2 instead of one address range.
        Assert.Equal(new[] { "bank 2 sector 1", "bank 2 sector 2" }, device.Engine.Clears);
        Assert.Equal(image, device.Engine.Read(0x08120000, image.Length));

        using var h7 = new TinyBootServer("H7NB");
        byte[] raw = new byte[4096];
        "BN7H"u8.ToArray().CopyTo(raw, 100); // module id stored reversed inside the binary
        // The raw H7 target has no TINYIMG header: the module ID is found inside the binary
        // (offset 100 here), bank 1 sector 1 is cleared and the data lands at 0x08020000.
        Tcp.Update("127.0.0.1", Target("H7NetBoot (raw binary)", h7.Port), raw, false);
        Assert.Equal(new[] { "bank 1 sector 1" }, h7.Engine.Clears);
        Assert.Equal(raw, h7.Engine.Read(0x08020000, raw.Length));

        // A raw binary with no module ID anywhere in it is refused.
        var e = Assert.Throws<ArgumentException>(() => Tcp.Update("127.0.0.1", Target("H7NetBoot (raw binary)", h7.Port), new byte[4096], false));
        Assert.Equal("Failed to read module ID from raw binary.", e.Message);
    }

    [Fact]
    public void TwoAddressesOneAfterTheOther()
    {
        using var device = new TinyBootServer("CM4X");
        using var messages = new TestImages.Messages();
        // Addresses separated by '/' (spaces allowed) are updated one after the other; both reach
        // the same stub, which is therefore reset twice.
        Tcp.Update("127.0.0.1/ 127.0.0.1", Target("All other devices", device.Port), TestImages.TinyImg("CM4X", 100), false);
        Assert.Equal(2, device.Engine.ResetCount);
        Assert.True(messages.Any("[IP 2/2] Connecting to 127.0.0.1"));
    }

    [Fact]
    public void ReadBootloaderInfoWritesTextFile()
    {
        using var device = new TinyBootServer("CM4X");
        // The file name carries the IP with its dots turned into dashes.
        string file = Path.Combine(Path.GetTempPath(), "BootloaderInformation_127-0-0-1.txt");
        File.Delete(file);
        // The program then opens the file with the system's viewer; this machine has none for it.
        Record.Exception(() => Tcp.Update("127.0.0.1", Target("All other devices", device.Port), null, false));
        string[] lines = File.ReadAllLines(file);
        Assert.Contains("Bootloader version: V2.4", lines);
        Assert.Contains("Module ID: CM4X", lines);
    }

    [Fact]
    public void ModuleIdLegacyConnectAndVerifyErrors()
    {
        using var device = new TinyBootServer("CM4X");
        var target = Target("All other devices", device.Port);
        var e = Assert.Throws<ArgumentException>(() => Tcp.Update("127.0.0.1", target, TestImages.TinyImg("OTHR", 64), false));
        Assert.Equal("Module ID in image file not matching.", e.Message);
        // Nothing was cleared, so the mismatch is found before erasing.
        Assert.Equal(0, device.Engine.ClearCount);

        // With true the mismatching module ID is accepted and the update runs through to the
        // reset.
        Tcp.Update("127.0.0.1", target, TestImages.TinyImg("OTHR", 64), true);
        Assert.Equal(1, device.Engine.ResetCount);

        // Old code in a write-protected range: erase leaves it, so what is read back differs.
        device.Engine.ProtectedStart = 0x08120000;
        device.Engine.ProtectedEnd = 0x08120100;
        // Zeroes the flash at 0x08120000 (offset 0x120000 in the array), inside the protected
        // range. The erase leaves these bytes, so the read-back differs.
        device.Engine.Flash.AsSpan(0x120000, 0x100).Clear();
        var verify = Assert.Throws<Exception>(() => Tcp.Update("127.0.0.1", target, TestImages.TinyImg("CM4X", 64), false));
        Assert.Equal("Verify failed.", verify.Message);

        // A listener that accepts nothing and whose backlog is full: connecting times out.
        var full = new TcpListener(IPAddress.Loopback, 0);
        // A backlog of 1 plus four pending connects leaves no room, so Update's connect never
        // completes and ends in TimeoutException.
        full.Start(1);
        int port = ((IPEndPoint)full.LocalEndpoint).Port;
        var waiting = Enumerable.Range(0, 4).Select(_ => { var c = new TcpClient(); c.ConnectAsync(IPAddress.Loopback, port); return c; }).ToList();
        Thread.Sleep(200);
        Assert.Throws<TimeoutException>(() => Tcp.Update("127.0.0.1", Target("All other devices", port), TestImages.TinyImg("CM4X", 64), false));
        waiting.ForEach(c => c.Dispose());
        full.Stop();
    }

    [Fact]
    public void ModuleInformationOfImages()
    {
        FlashImageTools.ReadModuleInformation(TestImages.TinyImg("FDCN", 8), out FlashImageInformation info);
        Assert.Equal(FlashImageType.TinyImg, info.ImageType);
        Assert.Equal("FDCN", info.ModuleId);
        FlashImageTools.ReadModuleInformation(TestImages.TinyImg(null, 8), out info);
        Assert.Equal(string.Empty, info.ModuleId);
        // Sixty-four zero bytes lack the TINYIMG tag, so the image type is Unknown.
        FlashImageTools.ReadModuleInformation(new byte[64], out info);
        Assert.Equal(FlashImageType.Unknown, info.ImageType);
    }
}

[Collection("Fixed device ports")]
public class TcpBootloaderFixedPortTests
{
    [Fact]
    public void UpdateCmm4FromFile()
    {
        // Update_CMM4 takes a file path and uses the configured port of "All other devices", so
        // the stub must listen on that fixed port.
        using var device = new TinyBootServer("CMM4", TargetConfigurations.Get("All other devices").Port);
        string file = Path.GetTempFileName();
        byte[] image = TestImages.TinyImg("CMM4", 3000);
        File.WriteAllBytes(file, image);
        Tcp.Update_CMM4("127.0.0.1", file, true);
        Assert.Equal(image, device.Engine.Read(0x08120000, image.Length));
    }
}
