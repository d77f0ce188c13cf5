/*
 * Tests Streaming against a stub Cmm4Device on the loopback address. Each test starts streaming
 * into a binary file or a memory buffer. It lets it run for a set time or until IsRunning turns
 * false, then calls Stop, whose out parameter carries any exception the background streaming hit.
 * Files are checked through Cmm4FileTests.Header, whose first value these tests treat as the
 * sample count and whose third as the trigger index. Each test gets a new device, Streaming object
 * and temporary folder from the fields, and Dispose releases the device. Errors come from the
 * stub's LosePacket and OnOff switches, from a hand-made UDP port and from a port nobody listens
 * on.
 */
using System.Net;
using System.Net.Sockets;
using RENDANOR.CmmIV.Shared;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.CmmIV.Shared.Streaming;
using RENDANOR.masp1.Shared;
using Rendanor.Stubs.Devices;
using Xunit;

namespace RENDANOR.Tests;

[Collection("Cmm4 files")]
public class StreamingTests : IDisposable
{
    readonly Cmm4Device device = new() { SampleRateIndex = (int)SampleRate.kHz50 };
    readonly Streaming streaming = new();
    readonly string dir = Directory.CreateTempSubdirectory("stream").FullName;

    public void Dispose() => device.Dispose();

    /// <summary>
    /// Polls every 50 ms and simply returns when time runs out, so callers assert the condition
    /// again afterwards.
    /// </summary>
    static void WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end) Thread.Sleep(50);
    }

    static TriggerSettings Trigger(TriggerMode mode, double level = 0) => new() { Mode = mode, LevelSoftwareTrigger_A = level };

    static long[] Header(string file, out StreamingInformation information) => Cmm4FileTests.Header(file, out information);

    [Fact]
    public void BinaryFileHasHeaderAndRecords()
    {
        string file = Path.Combine(dir, "plain.cmm4");
        streaming.StartBinaryFile(file, "127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        Thread.Sleep(1000);
        Assert.True(streaming.IsRunning());
        streaming.Stop(out Exception exception);
        Assert.Null(exception);
        long[] header = Header(file, out StreamingInformation information);
        // At 50 kHz one second yields about 50,000 samples; the wide range allows for start-up
        // time and load.
        Assert.InRange(header[0], 20000, 200000);
        Assert.Equal(0, header[1]);
        Assert.Equal(SampleRate.kHz50, information.SampleRate);
        Assert.Equal(2, information.HardwareRevision);
        Assert.Equal(1.0, information.Gains[3]);
    }

    [Fact]
    public void BinaryFileKeepsTheTailOfTheStream()
    {
        device.SampleRateIndex = (int)SampleRate.kHz1; // 1,000 samples a second stay below UdpComm's hand-on size until Stop
        string file = Path.Combine(dir, "tail.cmm4");
        streaming.StartBinaryFile(file, "127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        // Started right after StartBinaryFile, so at 1 kHz the elapsed milliseconds approximate
        // the samples sent. After about 1500 ms the header count must lie between 750 and roughly
        // 1700.
        var streamed = System.Diagnostics.Stopwatch.StartNew();
        Thread.Sleep(1500);
        streaming.Stop(out Exception exception);
        Assert.Null(exception);
        Assert.InRange(Header(file, out _)[0], streamed.ElapsedMilliseconds / 2, streamed.ElapsedMilliseconds + 200); // wide: under load, what the socket still holds at Stop is not received
    }

    [Theory]
    [InlineData(TriggerMode.SoftwareRisingEdge, 0.07)]
    [InlineData(TriggerMode.SoftwareFallingEdge, 0.03)]
    public void SoftwareTriggerStopsAfterPostBuffer(TriggerMode mode, double level)
    {
        string file = Path.Combine(dir, mode + ".cmm4");
        streaming.StartBinaryFile(file, "127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(mode, level));
        Thread.Sleep(200);
        // With a software trigger, streaming ends by itself once the post buffer is full;
        // WaitUntil allows up to 15 s for that.
        WaitUntil(() => !streaming.IsRunning());
        Assert.False(streaming.IsRunning());
        streaming.Stop(out Exception exception);
        Assert.Null(exception);

        long trigger = Header(file, out StreamingInformation information)[2];
        Assert.True(trigger > 0);
        Assert.Equal(5000, information.PrePostBufferSize);
        string extracted = Path.Combine(dir, mode + "_extracted.cmm4");
        Assert.True(Cmm4Binary.Extract(file, extracted));
        long before = Math.Min(trigger, 5000); // the window starts at the file's first sample at the latest
        // The extracted window holds up to 5000 samples before the trigger, the trigger sample and
        // 5000 after. A trigger at 12000 gives 5000 + 5001 = 10001 samples; a trigger at 3000
        // gives 3000 + 5001 = 8001.
        Assert.Equal(before + 5001, Header(extracted, out _)[0]);

        // The sample at the trigger index passed the level in the direction of the edge.
        byte[] data = File.ReadAllBytes(extracted);
        // Records are 5 bytes each and fill the end of the file, so the window starts at the file
        // length minus count × 5.
        long first = data.Length - (before + 5001) * 5;
        // Ten bytes from window index before−1 decode two records: currents[0] is the sample just
        // before the trigger and currents[1] is the trigger sample itself.
        Conversion.ProcessRecords(information.HardwareRevision, data.Skip((int)(first + (before - 1) * 5)).Take(10).ToArray(), information.Gains, information.Offsets, out double[] currents, out _, out _, out _);
        Assert.True(mode == TriggerMode.SoftwareRisingEdge ? currents[1] >= level && currents[1] > currents[0] : currents[1] <= level && currents[1] < currents[0]);
    }

    [Fact]
    public void MemoryBufferReturnsCurrents()
    {
        streaming.StartMemoryBuffer("127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        // Waits until raw samples have arrived, so the timed reads that follow start from a
        // running stream.
        WaitUntil(() => { streaming.ReadRaw(out int[] raw); return raw.Length > 0; });
        Thread.Sleep(900);
        streaming.ReadCurrent(out StreamingStatus status, out double[] currents);
        Assert.True(status.Running);
        Assert.NotEmpty(currents);
        Assert.All(currents, c => Assert.InRange(c, 0.0099, 0.0901));
        Thread.Sleep(900);
        streaming.ReadCurrentAveraged(DownSampleRate.kHz1, out status, out double[] averaged);
        Assert.NotEmpty(averaged);
        Assert.True(status.SampleCounter > 0);
        streaming.StopAveraged(DownSampleRate.kHz1, out Exception exception, out double[] rest);
        Assert.Null(exception);
        Assert.False(streaming.IsRunning());

        // The same Streaming object starts again after StopAveraged. This overload of Stop also
        // returns currents, which must be non-empty after 300 ms.
        streaming.StartMemoryBuffer("127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        Thread.Sleep(300);
        streaming.Stop(out exception, out double[] remaining);
        Assert.Null(exception);
        Assert.NotEmpty(remaining);
        var information = Cmm4FileTests.Information();
        Assert.Equal(Conversion.CalculateCurrent(information, 0x03_0007), Conversion.CalculateCurrent(information, 0x93_0007)); // flags above the range
    }

    [Fact]
    public void BadDatagramOrUnreachablePortEndsStreaming()
    {
        using (var port = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // A streaming port that answers with a datagram whose record is incomplete.
            streaming.StartMemoryBuffer("127.0.0.1", ((IPEndPoint)port.Client.LocalEndPoint).Port, device.CommandPort, Trigger(TriggerMode.NoTrigger));
            IPEndPoint client = null;
            // Blocks until Streaming sends its first datagram here; that also gives the endpoint
            // to answer to.
            port.Receive(ref client);
            port.Send(new byte[] { 0, 0, 0, 0, 1, 2 }, 6, client);
            WaitUntil(() => !streaming.IsRunning());
            // IsRunning can turn false before the receive has finished reporting the error, hence
            // the extra wait before Stop.
            Thread.Sleep(300); // until the receive has shut streaming down
            streaming.Stop(out Exception exception);
            Assert.Equal("Incomplete record detected.", exception.Message);
        }

        int closed;
        // Binding and then disposing a UdpClient leaves a loopback port nobody listens on; sending
        // to it surfaces as a SocketException.
        using (var port = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            closed = ((IPEndPoint)port.Client.LocalEndPoint).Port;
        streaming.StartMemoryBuffer("127.0.0.1", closed, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        WaitUntil(() => !streaming.IsRunning());
        Thread.Sleep(300);
        streaming.Stop(out Exception refused);
        Assert.IsType<SocketException>(refused);
    }

    [Fact]
    public void SoftwareTriggerRefusedForMemoryBuffer()
    {
        streaming.StartMemoryBuffer("127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.SoftwareRisingEdge, 0.05));
        Thread.Sleep(300);
        streaming.Stop(out Exception exception, out double[] currents);
        // A refused start still gives an empty currents array rather than null.
        Assert.Empty(currents);
        Assert.IsType<MicrocontrollerException>(exception);
        Assert.Equal("Software trigger not supported for memory buffer streaming.", exception.Message);
    }

    [Fact]
    public void CounterGapRunsAndErrorEndStreaming()
    {
        // With LosePacket set, the stub's stream breaks the byte counter, and streaming ends with
        // an error starting "Byte counter mismatch".
        device.LosePacket = 5;
        streaming.StartMemoryBuffer("127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        WaitUntil(() => !streaming.IsRunning());
        streaming.Stop(out Exception exception);
        Assert.StartsWith("Byte counter mismatch", exception.Message);
        device.LosePacket = 0;
        // Probes with throwaway Streaming objects until one runs 100 ms without error, so the
        // device is usable again before the next part. A probe that throws counts as not ready.
        WaitUntil(() => { try { var probe = new Streaming(); probe.StartMemoryBuffer("127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger)); Thread.Sleep(100); probe.Stop(out Exception e); return e == null; } catch { return false; } });

        var first = new Streaming();
        first.StartMemoryBuffer("127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        Thread.Sleep(200);
        // A second start while the first Streaming is active ends with "UDP streaming already
        // active.", and the first one stops without error.
        streaming.StartMemoryBuffer("127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        WaitUntil(() => !streaming.IsRunning());
        streaming.Stop(out exception);
        Assert.Equal("UDP streaming already active.", exception.Message);
        first.Stop(out Exception firstException);
        Assert.Null(firstException);

        // With OnOff false, the start ends with the device's error reported as "UDP streaming
        // error 'erro'.".
        device.OnOff = false;
        Thread.Sleep(100);
        streaming.StartMemoryBuffer("127.0.0.1", device.StreamingPort, device.CommandPort, Trigger(TriggerMode.NoTrigger));
        WaitUntil(() => !streaming.IsRunning());
        streaming.Stop(out exception);
        Assert.Equal("UDP streaming error 'erro'.", exception.Message);
    }
}

[Collection("Fixed device ports")]
public class ModuleIdentificationTests
{
    [Fact]
    public async Task ReceivesTheIdentificationOrTimesOut()
    {
        using var device = new Cmm4Device();
        var receive = Task.Run(() =>
        {
            bool found = ModuleIdentification.ReceiveBlocking(null, 65111, 5, out string ip, out string product, out int major, out int minor);
            return (found, ip, product, major, minor);
        });
        while (!receive.IsCompleted)
        {
            // The identification is resent every 100 ms until the receive task finishes, because a
            // datagram sent before the receiver is bound to 65111 would be lost.
            device.SendIdentification(65111);
            Thread.Sleep(100);
        }
        Assert.Equal((true, "127.0.0.1", "CMM IV", 1, 7), await receive);

        // With no sender, the call returns false once its shorter limit of 1 runs out.
        Assert.False(ModuleIdentification.ReceiveBlocking(null, 65111, 1, out _, out _, out _, out _));
    }
}
