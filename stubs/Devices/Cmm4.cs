// Stand-in for a CMM IV current measurement module on 127.0.0.1:
//  - the TCP command port of RENDANOR.CmmIV.Shared.Commands.CmmCommandsExtended (protocol at the top of that class),
//    keeping every setting, the calibration bytes and statistics counters;
//  - the UDP streaming port of UdpComm/Streaming: raws, rawt, dbug start streaming to the sender, stop ends it,
//    wdog keeps it alive; packets are a 4-byte running byte counter and 5-byte records
//    (flags|range, u16 ADC current, u16 ADC voltage drop); "runs" while already streaming, "erro" when the output is off;
//  - its identification message (see ModuleIdentification) sent to a UDP port of 127.0.0.1 when asked to;
//    started by hand, once a second to IdentificationPort, where the GUI's Module identification listens.
// Currents come from a simulated source: 50 mA + 40 mA * sin(2 pi 5 Hz t).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Rendanor.Stubs.Devices;

public sealed class Cmm4Device : IDisposable
{
    public const int DefaultCommandPort = 55200, DefaultStreamingPort = 55201, IdentificationPort = 65111;
    static readonly double[] FullScale = [19960, 1996, 199.6, 20, 2, 0.2, 0.017];
    static readonly int[] SampleRates = [500000, 250000, 100000, 50000, 10000, 1000];
    static readonly byte[] DefaultIp = [192, 168, 0, 200];

    public int HardwareRevision = 2, FirmwareMajor = 1, FirmwareMinor = 7;
    public string Serial = "CMM4-000123";
    public bool OnOff = true, Termination, CanInitialised, ExtendedCyclic, ExtendedLocal, ExtendedRemote;
    public int Mode, Nominal = 2, Data = 1, FrameFormat, IdCyclic = 0x100, Interval = 100, IdLocal = 0x7E0, IdRemote = 0x7E8;
    public int MinimumRange, SampleRateIndex = 2, ResetCount, PortEcho = 55202;
    public byte[] Mac = [0x00, 0x50, 0xC2, 0x8E, 0x41, 0x07];
    public byte[] Ip = DefaultIp, Subnet = [255, 255, 255, 0], Gateway = [192, 168, 0, 1];
    public string UserText = "";
    public byte[] Calibration = DefaultCalibration();
    public long AboveRange0Counter, InRange6Counter;
    public int MaximumTemperature;
    /// <summary>Number of a streaming packet that gets lost on the way (0: none).</summary>
    public int LosePacket;

    readonly Server commands;
    readonly UdpClient streaming;
    readonly long started = Environment.TickCount64;
    readonly object sync = new();
    double[] captured;
    int captureSamples;
    bool captureWaitsForTrigger;
    volatile IPEndPoint streamingClient;
    long lastWatchdog;

    public int CommandPort => commands.Port;
    public int StreamingPort => ((IPEndPoint)streaming.Client.LocalEndPoint).Port;
    int commandPortSetting, streamingPortSetting; // the ports set by command, taken after a restart
    public int CommandPortSetting => commandPortSetting == 0 ? CommandPort : commandPortSetting;
    public int StreamingPortSetting => streamingPortSetting == 0 ? StreamingPort : streamingPortSetting;

    public Cmm4Device(int commandPort = 0, int streamingPort = 0)
    {
        commands = new Server(commandPort, ServeCommands);
        streaming = new UdpClient(new IPEndPoint(IPAddress.Loopback, streamingPort));
        new Thread(ServeStreaming) { IsBackground = true }.Start();
    }

    static byte[] DefaultCalibration()
    {
        var data = new List<byte>(Encoding.ASCII.GetBytes("2026-01-15"));
        data.AddRange(Be.U32(0x80000000));
        data.AddRange(Be.U32(0x01000000));
        for (int i = 0; i < 7; i++) data.AddRange(Be.U32(0x80000000)); // gain 1.0
        for (int i = 0; i < 7; i++) data.AddRange(Be.U32(0)); // offset 0
        return data.ToArray();
    }

    double Seconds => (Environment.TickCount64 - started) / 1000.0;
    public static double SourceCurrent(double t) => 0.05 + 0.04 * Math.Sin(2 * Math.PI * 5 * t);
    public int SampleRateHz => SampleRates[SampleRateIndex];

    /// <summary>Measures one current: the range chosen, the ADC value and the current the ADC value stands for.</summary>
    (int Range, int Adc, double Current) Measure(double current)
    {
        int range = MinimumRange;
        while (range < 6 && Math.Abs(current) > 0.9 * 3.3 / FullScale[range]) range++;
        int adc = (int)Math.Round(Math.Min(Math.Abs(current) * FullScale[range] / 3.3, 1.0) * 65535);
        if (range > 0) AboveRange0Counter++;
        if (range == 6) InRange6Counter++;
        return (range, adc, adc / 65535.0 * 3.3 / FullScale[range]);
    }

    double[] Sample(int count)
    {
        double t = Seconds;
        return Enumerable.Range(0, count).Select(i => Measure(SourceCurrent(t + (double)i / SampleRateHz)).Current).ToArray();
    }

    int Temperature()
    {
        int temperature = 25 + (int)(SourceCurrent(Seconds) * 100);
        MaximumTemperature = Math.Max(MaximumTemperature, temperature);
        return temperature;
    }

    void ServeCommands(NetworkStream stream)
    {
        var reader = new StreamReader(stream, Encoding.ASCII);
        while (reader.ReadLine() is string line)
        {
            string answer;
            lock (sync)
            {
                try { answer = Execute(line); }
                catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException or ArgumentException) { answer = "err invalid value"; }
            }
            stream.Write(Encoding.ASCII.GetBytes(answer + "\n"));
        }
    }

    static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    static string Hex(byte[] data) => data.Length == 0 ? "-" : Convert.ToHexString(data);
    static byte[] FromHex(string text) => text == "-" ? [] : Convert.FromHexString(text);
    static string Bit(bool value) => value ? "1" : "0";

    string Execute(string line)
    {
        string command = line.Split(' ')[0];
        string[] v = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
        bool set = v.Length > 0;
        int I(int index) => int.Parse(v[index], CultureInfo.InvariantCulture);
        int Enum(int index, int count) => I(index) is int value && value >= 0 && value < count ? value : throw new ArgumentException();
        switch (command)
        {
            case "idn": return $"ok {HardwareRevision} {FirmwareMajor} {FirmwareMinor} {Serial}";
            case "rset": ResetCount++; return "ok";
            case "stat":
                return $"ok OperatingSecondsCounter={(long)Seconds};MaximumTemperature={MaximumTemperature};Above70DegreesCounter={(MaximumTemperature > 70 ? 1 : 0)};AboveRange0Counter={AboveRange0Counter};InRange6Counter={InRange6Counter}";
            case "temp": return $"ok {Temperature()}";
            case "drop": return $"ok {F(Sample(1)[0] * 0.1)}"; // 100 mOhm shunt
            case "cdef": Termination = false; Nominal = 2; Data = 1; FrameFormat = 0; IdCyclic = 0x100; Interval = 100; IdLocal = 0x7E0; IdRemote = 0x7E8; ExtendedCyclic = ExtendedLocal = ExtendedRemote = false; return "ok";
            case "cini": CanInitialised = true; return "ok";
            case "term": if (set) Termination = I(0) != 0; return $"ok {Bit(Termination)}";
            case "baud": if (set) { Nominal = Enum(0, 4); Data = Enum(1, 5); } return $"ok {Nominal} {Data}";
            case "ffmt": if (set) FrameFormat = Enum(0, 3); return $"ok {FrameFormat}";
            case "onof": if (set) OnOff = I(0) != 0; return $"ok {Bit(OnOff)}";
            case "mode": if (set) Mode = Enum(0, 5); return $"ok {Mode}";
            case "cyid": if (set) { ExtendedCyclic = I(0) != 0; IdCyclic = CanId(I(1), ExtendedCyclic); } return $"ok {Bit(ExtendedCyclic)} {IdCyclic}";
            case "cyin": if (set) Interval = I(0) >= 0 ? I(0) : throw new ArgumentException(); return $"ok {Interval}";
            case "tplo": if (set) { ExtendedLocal = I(0) != 0; IdLocal = CanId(I(1), ExtendedLocal); } return $"ok {Bit(ExtendedLocal)} {IdLocal}";
            case "tpre": if (set) { ExtendedRemote = I(0) != 0; IdRemote = CanId(I(1), ExtendedRemote); } return $"ok {Bit(ExtendedRemote)} {IdRemote}";
            case "mac": return $"ok {Hex(Mac)}";
            case "ipcf":
                if (set) { Ip = FromHex(v[0]); Subnet = FromHex(v[1]); Gateway = FromHex(v[2]); }
                return $"ok {Hex(Ip)} {Hex(Subnet)} {Hex(Gateway)} {Bit(Ip.SequenceEqual(DefaultIp))}";
            case "port": if (set) { commandPortSetting = I(0); PortEcho = I(1); streamingPortSetting = I(2); } return $"ok {CommandPortSetting} {PortEcho} {StreamingPortSetting}";
            case "cal":
                if (set) Calibration = FromHex(v[0]).Length == 74 ? FromHex(v[0]) : throw new ArgumentException();
                return $"ok {Hex(Calibration)}";
            case "icur":
                captureSamples = Math.Clamp(I(0), 1, 10000);
                captureWaitsForTrigger = Enum(1, 3) == 1;
                captured = captureWaitsForTrigger ? null : Sample(captureSamples);
                return $"ok {captureSamples}";
            case "rcur":
                {
                    double[] values = Sample(Math.Clamp(I(0), 1, 10000));
                    Enum(1, 3);
                    return $"ok {values.Length} {string.Join(' ', values.Select(F))}";
                }
            case "trig":
                if (!captureWaitsForTrigger) return "err no capture waits for a trigger";
                captured = Sample(captureSamples);
                captureWaitsForTrigger = false;
                return "ok";
            case "fcur": return captured == null ? "err no current captured" : $"ok {string.Join(' ', captured.Select(F))}";
            case "mam":
            case "mamr":
                {
                    double t = Seconds;
                    var samples = Enumerable.Range(0, 1000).Select(i => Measure(SourceCurrent(t - i / 1000.0))).ToList();
                    string result = $"ok {F(samples.Min(s => s.Current))} {F(samples.Average(s => s.Current))} {F(samples.Max(s => s.Current))} {samples.Count}";
                    return command == "mam" ? result : $"{result} {samples.Min(s => s.Range)} {samples.Max(s => s.Range)}";
                }
            case "mrng": if (set) MinimumRange = Enum(0, 7); return $"ok {MinimumRange}";
            case "rate": if (set) SampleRateIndex = Enum(0, SampleRates.Length); return $"ok {SampleRateIndex}";
            case "utxt":
                if (line.Length > 4) UserText = line.Substring(5).Length <= 32 ? line.Substring(5) : throw new ArgumentException();
                return $"ok {UserText}";
            default: return "err unknown command";
        }
    }

    static int CanId(int id, bool extended) => id >= 0 && id <= (extended ? 0x1FFFFFFF : 0x7FF) ? id : throw new ArgumentException();

    void ServeStreaming()
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try { data = streaming.Receive(ref from); }
            catch (SocketException) { continue; }
            catch (Exception) { return; } // closed
            string message = Encoding.ASCII.GetString(data);
            switch (message)
            {
                case "raws":
                case "rawt":
                case "dbug":
                    if (streamingClient != null) { Send(from, "runs"); break; }
                    if (!OnOff) { Send(from, "erro"); break; }
                    lastWatchdog = Environment.TickCount64;
                    streamingClient = from;
                    new Thread(() => Stream(from)) { IsBackground = true }.Start();
                    break;
                case "wdog": lastWatchdog = Environment.TickCount64; break;
                case "stop": if (from.Equals(streamingClient)) streamingClient = null; break;
            }
        }
    }

    void Send(IPEndPoint to, string text)
    {
        try { streaming.Send(Encoding.ASCII.GetBytes(text), 4, to); } catch (Exception) { }
    }

    void Stream(IPEndPoint client)
    {
        int rate = SampleRateHz;
        long sent = 0, start = Environment.TickCount64;
        uint byteCounter = 0;
        int packet = 0;
        while (client.Equals(streamingClient) && Environment.TickCount64 - lastWatchdog < 3000)
        {
            long due = (Environment.TickCount64 - start) * rate / 1000;
            while (sent < due && client.Equals(streamingClient))
            {
                int count = (int)Math.Min(280, due - sent);
                var payload = new byte[4 + 5 * count];
                for (int i = 0; i < count; i++)
                {
                    double current = SourceCurrent((sent + i) / (double)rate);
                    var (range, adc, _) = Measure(current);
                    int drop = (int)Math.Min(65535, current * 0.1 / 3.3 * 13.5 * 65535);
                    payload[4 + 5 * i] = (byte)range;
                    payload[5 + 5 * i] = (byte)(adc >> 8);
                    payload[6 + 5 * i] = (byte)adc;
                    payload[7 + 5 * i] = (byte)(drop >> 8);
                    payload[8 + 5 * i] = (byte)drop;
                }
                byteCounter += (uint)(5 * count);
                Be.U32(byteCounter).CopyTo(payload, 0);
                if (++packet != LosePacket)
                {
                    try { streaming.Send(payload, payload.Length, client); } catch (Exception) { return; }
                }
                sent += count;
            }
            Thread.Sleep(2);
        }
        if (client.Equals(streamingClient)) streamingClient = null;
    }

    /// <summary>Sends the identification message (ModuleIdentification's layout) to a UDP port of 127.0.0.1.</summary>
    public void SendIdentification(int port)
    {
        string message = $"RENDANOR-ID;Mac={BitConverter.ToString(Mac).Replace('-', ':')};Ipv4=127.0.0.1;ModuleId=CMM4;FirmwareVersionMajor={FirmwareMajor};FirmwareVersionMinor={FirmwareMinor};" +
                         $"SerialNumber={Serial};Product=CMM IV;HardwareVersionMajor={HardwareRevision};HardwareVersionMinor=0;SubnetMask={string.Join('.', Subnet)}";
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        byte[] data = Encoding.ASCII.GetBytes(message);
        udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    public void Dispose()
    {
        streamingClient = null;
        commands.Dispose();
        streaming.Close();
    }
}
