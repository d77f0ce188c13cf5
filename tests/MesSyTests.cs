/*
 * Checks the system, error, GPIO, scratchpad, configuration, file and bootloader commands of
 * CommandsMicrocontroller. It also checks the connection strings and port handling of
 * CommunicationMesSy and CommunicationCANny. Commands run against in-process MesSyDevice and
 * CannyDevice objects, whose fields the tests read to confirm that each command arrived.
 * MesSyFixture holds one pair of devices per test class. The tests in MesSyTests that change
 * controller state use controllers 2, 3 and 4, one each. MesSySystemPortTests runs without the
 * fixture and builds its own listeners on the system port.
 */
using System.Net;
using System.Net.Sockets;
using RENDANOR.masp1.Shared;
using RENDANOR.MesSyII.Lib;
using Rendanor.Stubs.Devices;
using Xunit;

namespace RENDANOR.Tests;

/// <summary>
/// Every class tagged "Fixed device ports" in these files joins this collection,
/// EthernetCanBridgeTests and MesSySerialTests included. DisableParallelization also keeps the
/// collection from running beside any other.
/// </summary>
[CollectionDefinition("Fixed device ports", DisableParallelization = true)]
public class FixedDevicePorts { }

/// <summary>
/// xUnit creates this once for each test class that declares IClassFixture&lt;MesSyFixture&gt; and
/// disposes it after that class's last test. MesSyTests and MesSySerialTests therefore get their
/// own devices, and the serialized collection never holds both at once.
/// </summary>
public sealed class MesSyFixture : IDisposable
{
    public readonly MesSyDevice MesSy = new();
    public readonly CannyDevice Canny = new();
    public void Dispose() { MesSy.Dispose(); Canny.Dispose(); }
}

[Collection("Fixed device ports")]
public class MesSyTests : IClassFixture<MesSyFixture>, IDisposable
{
    readonly MesSyFixture devices;
    readonly CommunicationMesSy comm = new();

    public MesSyTests(MesSyFixture devices)
    {
        this.devices = devices;
        // Every test opens its own connection here and closes it in Dispose. The fourth value sets
        // the device's RtTimeout, as ConnectionStringsAndErrors shows with 2000.
        comm.Connect("127.0.0.1 -1 1 0 FALSE");
    }

    public void Dispose() => comm.Disconnect();

    [Fact]
    public void SystemInfoThroughMesSyAndCanny()
    {
        // Controller 1 in the command is Controllers[0] in the device.
        CommandsMicrocontroller.ReadSystemInfo(comm, 1, false, out SystemInformation info);
        Assert.Equal(devices.MesSy.Controllers[0].FirmwareMajor, info.FirmwareMajor);
        Assert.Equal(devices.MesSy.Controllers[0].HardwareRevision, info.HardwareRevision);

        // The same command goes through the two-value CANny connection string to CannyDevice,
        // whose state is read through Controller.
        var canny = new CommunicationCANny();
        canny.Connect("127.0.0.1 1000");
        CommandsMicrocontroller.ReadSystemInfo(canny, 1, false, out SystemInformation cannyInfo);
        canny.Disconnect();
        Assert.Equal(devices.Canny.Controller.FirmwareMinor, cannyInfo.FirmwareMinor);

        // Both 6 and 0 are expected to be refused, and the message is checked for 6.
        var e = Assert.Throws<Exception>(() => CommandsMicrocontroller.ReadSystemInfo(comm, 6, false, out SystemInformation _));
        Assert.Contains("Microcontroller index out of range", e.Message);
        Assert.Throws<Exception>(() => CommandsMicrocontroller.ReadSystemInfo(comm, 0, false, out SystemInformation _));
    }

    [Fact]
    public void ConnectionStringsAndErrors()
    {
        var second = new CommunicationMesSy();
        // A second connection is accepted while comm is open. Its fourth value, 2000, lands in the
        // device's RtTimeout, and the lowercase "false" is accepted like "FALSE".
        second.Connect("127.0.0.1 -1 1 2000 false");
        Assert.Equal(2000u, devices.MesSy.RtTimeout);
        second.Disconnect();

        // Three values fail for CommunicationMesSy, which needs five; one value fails for
        // CommunicationCANny, which needs two.
        var e = Assert.Throws<Exception>(() => new CommunicationMesSy().Connect("127.0.0.1 -1 1"));
        Assert.Contains("Connection string must contain 5 values", e.Message);
        e = Assert.Throws<Exception>(() => new CommunicationCANny().Connect("127.0.0.1"));
        Assert.Contains("Connection string must contain 2 values", e.Message);
        // Nothing listens on 127.0.0.2: the connection is refused.
        Assert.ThrowsAny<Exception>(() => new CommunicationMesSy().Connect("127.0.0.2 -1 1 0 false"));
        var canny = new CommunicationCANny();
        Assert.ThrowsAny<Exception>(() => canny.Connect("127.0.0.2 1000"));
        canny.Connect("127.0.0.1 1000"); // the refused attempt is not taken as a connection
        CommandsMicrocontroller.ReadSystemInfo(canny, 1, false, out SystemInformation _);
        canny.Disconnect();
    }

    [Fact]
    public void SystemCommands()
    {
        // SetTimeout returns the value it replaced: 100 before the first call and 250 after it.
        // The second call puts 100 back, so controller 2 leaves this test as it entered.
        CommandsMicrocontroller.SetTimeout(comm, 2, 250, out ushort previous);
        CommandsMicrocontroller.SetTimeout(comm, 2, 100, out ushort back);
        Assert.Equal(100, previous);
        Assert.Equal(250, back);

        // Controller 2 is expected to report 14 buffer entries and a CPU load of 10 percent.
        CommandsMicrocontroller.ReadBufferSizes(comm, 2, out List<BufferSize> buffers);
        Assert.Equal(14, buffers.Count);
        CommandsMicrocontroller.GetCpuLoad(comm, 2, out int counter, out int percent, out decimal duration);
        Assert.Equal(10, percent);
        CommandsMicrocontroller.Mirror(comm, 2, 32, true);
        CommandsMicrocontroller.WriteRegister(comm, 2, 7, 0x12345678);
        CommandsMicrocontroller.ReadRegister(comm, 2, 7, out uint register);
        Assert.Equal(0x12345678u, register);
        CommandsMicrocontroller.ChangeSpiSpeed(comm, 2, SpiPrescaler.Prescaler16);
        // Prescaler16 reaches the device as the byte 0x10.
        Assert.Equal(0x10, devices.MesSy.Controllers[1].SpiPrescaler);
        CommandsMicrocontroller.SetLedFunction(comm, 2, GreenLedFunction.Flash, OrangeLedFunction.DontChange);
        Assert.Equal((byte)GreenLedFunction.Flash, devices.MesSy.Controllers[1].LedGreen);
        CommandsMicrocontroller.LogToCan(comm, 2);
        CommandsMicrocontroller.SetInterruptLineHost2Uc(comm, 2, Host2UcFunction.TriggerErrorOut);
        CommandsMicrocontroller.SetInterruptLineUc2HostNone(comm, 2);
        CommandsMicrocontroller.SetInterruptLineUc2HostErrorDetected(comm, 2);
        // Uc2Host is expected to read 1 after the error-detected setting and 2 after the
        // CAN-message-count setting.
        Assert.Equal(1, devices.MesSy.Controllers[1].Uc2Host);
        CommandsMicrocontroller.SetInterruptLineUc2HostNumberCanMessagesHit(comm, 2, CanController.Can1External, true, false, 0x100, 4);
        Assert.Equal(2, devices.MesSy.Controllers[1].Uc2Host);

        // ResetCount is read first because the count carries over within the shared fixture. A
        // reset with only the first flag set raises it by one, while setting the first two flags
        // is expected to throw.
        int resets = devices.MesSy.Controllers[1].ResetCount;
        CommandsMicrocontroller.Reset(comm, 2, true, false, false, false, false, false, false, false);
        Assert.Equal(resets + 1, devices.MesSy.Controllers[1].ResetCount);
        Assert.Throws<Exception>(() => CommandsMicrocontroller.Reset(comm, 2, true, true, false, false, false, false, false, false));
    }

    [Fact]
    public void ErrorStatusAndLog()
    {
        // 0xD0 is no command of the microcontroller: it answers 0xF2, which the library explains.
        var e = Assert.Throws<Exception>(() => CommandsMicrocontroller.Debug(comm, 3, 0x42));
        Assert.Contains("Microcontroller reported error 0xF2 (COMMAND: unknown)", e.Message);
        // No other test in this class uses controller 3, so the status and log read here hold only
        // the error just caused. The status is expected to be exactly 1u << 9, that is 512.
        CommandsMicrocontroller.ReadSystemInfo(comm, 3, true, out SystemInformation info);
        Assert.Equal(1u << 9, info.Status);
        // The last log entry is expected to be the generic communication error, and a following
        // read with the flag false comes back empty.
        CommandsMicrocontroller.ReadLog(comm, 3, true, out bool full, out List<Log> log);
        Assert.False(full);
        Assert.Equal("Generic communication error", log.Last().StatusText);
        CommandsMicrocontroller.ReadLog(comm, 3, false, out _, out log);
        Assert.Empty(log);
    }

    [Fact]
    public void GpioScratchpadConfigurationAndFiles()
    {
        // Gpio1, set as a push-pull output and written high, reads back high through the input
        // command.
        CommandsMicrocontroller.ConfigureGpio(comm, 4, IoPin.Gpio1, IoMode.OutputPushPull);
        CommandsMicrocontroller.WriteGpioOutputBit(comm, 4, IoPin.Gpio1, true);
        CommandsMicrocontroller.ReadGpioInputBit(comm, 4, IoPin.Gpio1, out bool level);
        Assert.True(level);

        // The data is 64 bytes: 0, 3, 6 and so on up to 189. The read with 16 returns the whole
        // 64-byte array, so 16 is no byte count. A 3-byte write is expected to throw.
        byte[] data = Enumerable.Range(0, 64).Select(i => (byte)(i * 3)).ToArray();
        CommandsMicrocontroller.WriteScratchpad(comm, 4, data);
        CommandsMicrocontroller.ReadScratchpad(comm, 4, 16, out byte[] back);
        Assert.Equal(data, back);
        Assert.Throws<Exception>(() => CommandsMicrocontroller.WriteScratchpad(comm, 4, new byte[3]));

        var configuration = new ConfigurationData
        {
            BaseCommHwVersion = [1, 2, 3, 4], DigitalOutHwVersion = [0, 0, 1, 0], AnalogInHwVersion = [0, 0, 2, 0],
            BaseCommSerialNumber = "BC-1", DigitalOutSerialNumber = "DO-2", AnalogInSerialNumber = "AI-3",
            MesSySerialNumber = "MS-4", CalibrationDate = [20, 26, 12, 10], UserText = "rig 7",
        };
        // The read strings are compared after Trim, so any padding in the stored fields does not
        // fail the test. The four CalibrationDate bytes come back unchanged.
        CommandsMicrocontroller.WriteConfiguration(comm, 4, configuration);
        CommandsMicrocontroller.ReadConfiguration(comm, 4, out ConfigurationData read);
        Assert.Equal("MS-4", read.MesSySerialNumber.Trim());
        Assert.Equal("rig 7", read.UserText.Trim());
        Assert.Equal(new byte[] { 20, 26, 12, 10 }, read.CalibrationDate);

        // The read returns what SfsUpdateFile wrote. A name never written throws
        // FileNotFoundException, which Assert.Throws demands exactly.
        CommandsMicrocontroller.SfsUpdateFile(comm, 4, "cal.bin", [9, 8, 7]);
        CommandsMicrocontroller.SfsReadFile(comm, 4, "cal.bin", out byte[] content);
        Assert.Equal(new byte[] { 9, 8, 7 }, content);
        Assert.Throws<FileNotFoundException>(() => CommandsMicrocontroller.SfsReadFile(comm, 4, "none.bin", out _));
    }

    [Fact]
    public void BootloaderCommandsNeedTheKey()
    {
        // Each bootloader command is expected to throw with the key "guess"; only the clear
        // command's message is checked in full.
        var e = Assert.Throws<Exception>(() => CommandsMicrocontroller.BootloaderClearFlash(comm, 1, "guess"));
        Assert.Equal("[CommandsMicrocontroller] Invalid key.", e.Message);
        Assert.Throws<Exception>(() => CommandsMicrocontroller.BootloaderWriteFlash(comm, 1, 0, new byte[4], "guess"));
        Assert.Throws<Exception>(() => CommandsMicrocontroller.BootloaderReadFlash(comm, 1, 1, 0, "guess", out _));
        Assert.Throws<Exception>(() => CommandsMicrocontroller.BootloaderReset(comm, 1, "guess"));
    }
}

// Without the MesSy fixture: these tests serve the system port themselves.
[Collection("Fixed device ports")]
public class MesSySystemPortTests
{
    [Fact]
    public void SecondSystemPortAndRefusedDataPort()
    {
        using (var fallback = new MesSyDevice(MesSyDevice.SystemPort + 1)) // the first system port refuses
        {
            var comm = new CommunicationMesSy();
            comm.Connect("127.0.0.1 -1 1 0 FALSE");
            // Only the device on the next port listens, yet Connect and the command succeed, so
            // the library goes on to that port.
            CommandsMicrocontroller.ReadSystemInfo(comm, 1, false, out SystemInformation _);
            comm.Disconnect();
        }

        // A system port that hands out a data port where nothing listens.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, and stopping the probe leaves that port with no
        // listener.
        probe.Start();
        int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var system = new TcpListener(IPAddress.Loopback, MesSyDevice.SystemPort);
        // ReuseAddress lets the listener bind SystemPort again right after earlier sockets on it
        // were closed.
        system.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        system.Start();
        Task.Run(() =>
        {
            // Serves two clients, one for each Connect attempt below.
            for (int i = 0; i < 2; i++)
            {
                using var client = system.AcceptTcpClient();
                // The reply is 29 bytes: 8 zero bytes, the closed port as a big-endian ushort, 1
                // as a big-endian uint and 15 zero bytes.
                client.GetStream().Write(new byte[8].Concat(BigEndianBitConverter.GetBytes((ushort)closed)).Concat(BigEndianBitConverter.GetBytes(1u)).Concat(new byte[15]).ToArray());
                // Blocks until the client sends a byte or closes, so the connection stays open
                // while the client acts on the reply.
                client.GetStream().ReadByte();
            }
        });
        var refused = new CommunicationMesSy();
        Assert.ThrowsAny<Exception>(() => refused.Connect("127.0.0.1 -1 1 0 FALSE"));
        Assert.ThrowsAny<Exception>(() => refused.Connect("127.0.0.1 -1 1 0 FALSE")); // tried again, not taken as connected
        system.Stop();
    }
}
