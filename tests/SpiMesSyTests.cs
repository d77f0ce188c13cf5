/*
 * Checks the SPI update paths against a device fixture shared by the whole class. Each test builds
 * a TINYIMG image with TestImages.TinyImg and passes it to SpiMesSyFd.Update or
 * SpiMesSyClassic.Update for the loopback address. It then checks what the fixture's controllers
 * recorded (flash read back, clears, timeout) or which exception came back. Because the class
 * belongs to the "Fixed device ports" collection, xUnit does not run these tests in parallel with
 * others in that collection.
 */
using PririNor;
using Xunit;

namespace RENDANOR.Tests;

[Collection("Fixed device ports")]
public class SpiMesSyTests : IClassFixture<MesSyFixture>
{
    /// <summary>
    /// Given once per class by IClassFixture, so clears pile up across tests; the assertions look
    /// only at the last entries for that reason.
    /// </summary>
    readonly MesSyFixture devices;
    public SpiMesSyTests(MesSyFixture devices) => this.devices = devices;

    [Fact]
    public void SpiFdProgramsEachController()
    {
        byte[] image = TestImages.TinyImg("FDCN", 3000);
        // Every controller the fixture has must end up holding the image at 0x08120000, with a
        // last clear naming exactly that range, e.g. "0x08120000+3000".
        SpiMesSyFd.Update("127.0.0.1", image, 1, 5, false);
        foreach (var controller in devices.MesSy.Controllers)
        {
            Assert.Equal(image, controller.Bootloader.Read(0x08120000, image.Length));
            Assert.Equal($"0x08120000+{image.Length}", controller.Bootloader.Clears.Last());
        }
    }

    [Fact]
    public void SpiFdLargeImageSectorsAndInfoFile()
    {
        string infoFile = Path.Combine(Path.GetTempPath(), "BootloaderInfo_3.txt");
        // File.Delete does not throw when the file is absent; deleting first means the later
        // Contains only sees what this update wrote.
        File.Delete(infoFile);
        // At 130 KiB the last two clears are named sectors of bank 2, not one address+length entry
        // as with the 3000-byte image.
        byte[] image = TestImages.TinyImg("FDCN", 130 * 1024);
        SpiMesSyFd.Update("127.0.0.1", image, 3, 3, true);
        var bootloader = devices.MesSy.Controllers[2].Bootloader;
        Assert.Equal(new[] { "bank 2 sector 1", "bank 2 sector 2" }, bootloader.Clears.TakeLast(2));
        Assert.Equal(image, bootloader.Read(0x08120000, image.Length));
        Assert.Contains("Bootloader version: V2.4", File.ReadAllLines(infoFile));

        var e = Assert.Throws<ArgumentException>(() => SpiMesSyFd.Update("127.0.0.1", TestImages.TinyImg("IIcl", 64), 1, 1, false));
        Assert.Equal("Module ID in image file not matching (expected: 'FDCN').", e.Message);
    }

    [Fact]
    public void SpiClassicStopsAtTheBootloaderKey()
    {
        using var messages = new TestImages.Messages();
        byte[] image = TestImages.TinyImg("IIcl", 64);
        // The classic path clears flash on controller 2 and then fails on the key.
        var e = Assert.Throws<Exception>(() => SpiMesSyClassic.Update("127.0.0.1", image, 2, 2, false));
        Assert.Equal("[CommandsMicrocontroller] Invalid key.", e.Message);
        Assert.True(messages.Any("Clear flash (controller 2)..."));
        Assert.Equal(2000, devices.MesSy.Controllers[1].Timeout); // raised before the key check

        var refused = Assert.Throws<ArgumentException>(() => SpiMesSyClassic.Update("127.0.0.1", TestImages.TinyImg("FDCN", 64), 2, 2, false));
        Assert.Equal("Module ID in image file not matching.", refused.Message);
        // The same FDCN image that is refused with false gets past the module check with true and
        // fails only at the key, so the flag decides the module ID comparison.
        e = Assert.Throws<Exception>(() => SpiMesSyClassic.Update("127.0.0.1", TestImages.TinyImg("FDCN", 64), 2, 2, true));
        Assert.Equal("[CommandsMicrocontroller] Invalid key.", e.Message);
        // A 60-byte payload is refused as an invalid image where a 64-byte one was not.
        refused = Assert.Throws<ArgumentException>(() => SpiMesSyClassic.Update("127.0.0.1", TestImages.TinyImg("IIcl", 60), 2, 2, false));
        Assert.Equal("Invalid image file.", refused.Message);
    }
}
