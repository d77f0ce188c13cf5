// Stand-in, serial/LIN side of a simulated MesSy microcontroller: data sent on a serial controller is received back
// on it (loopback) while its transceiver is enabled; enabled repeaters answer received data that matches their
// pattern; scheduler tables keep their messages and, while running, report each message as sent with its LIN
// checksum. Layouts follow CommandsMicrocontroller.
namespace Rendanor.Stubs.Devices;

public partial class Microcontroller
{
    public sealed class SerialChannel
    {
        public bool TransceiverEnabled, Streaming;
        public uint Baudrate = 19200;
        public byte WordLength = 8, Parity = (byte)'n', StopBits = 10, Mode;
        public readonly List<byte> Rx = [];
        public int Overflow;
        public readonly Dictionary<byte, (bool Enabled, byte[] Mask, byte[] Expected, byte[] Echo)> Repeaters = [];
        public readonly Dictionary<byte, List<SchedulerMessage>> Tables = [];
        public readonly Dictionary<byte, byte> TableStates = [];
    }

    public sealed class SchedulerMessage
    {
        public byte Options, Identifier;
        public ushort Delay;
        public byte[] Data;
        public bool Sent;
    }

    public const int SerialBufferSize = 512;
    public readonly SerialChannel[] Serial = Enumerable.Range(0, 5).Select(_ => new SerialChannel()).ToArray();

    static int SerialIndex(byte value) => ((value >> 4) & 0x0F) - 1;

    void ClearBuffers(ushort flags)
    {
        if ((flags & 0x01) != 0) Can[0].Rx.Clear();
        if ((flags & 0x02) != 0) Can[1].Rx.Clear();
        for (int i = 0; i < 5; i++)
            if ((flags & (0x04 << i)) != 0) Serial[i].Rx.Clear();
    }

    void Receive(SerialChannel channel, byte[] data, bool repeat = true)
    {
        if (!channel.TransceiverEnabled) return;
        foreach (byte b in data)
        {
            if (channel.Rx.Count >= SerialBufferSize) channel.Overflow++;
            else channel.Rx.Add(b);
        }
        if (!repeat) return;
        foreach (var repeater in channel.Repeaters.Values.Where(x => x.Enabled && x.Expected.Length <= data.Length))
        {
            bool match = repeater.Expected.Select((e, i) => (data[i] & repeater.Mask[i]) == (e & repeater.Mask[i])).All(x => x);
            if (match) Receive(channel, repeater.Echo, false);
        }
    }

    /// <summary>LIN checksum: classic over the data, enhanced (LIN 2.0) over the protected identifier and the data.</summary>
    static byte LinChecksum(SchedulerMessage message)
    {
        int sum = (message.Options & 0x20) != 0 ? message.Identifier : 0;
        foreach (byte b in message.Data)
        {
            sum += b;
            if (sum > 0xFF) sum -= 0xFF;
        }
        return (byte)~sum;
    }

    byte[] DispatchSerial(byte[] r)
    {
        switch (r[0])
        {
            case 0x40: Serial[SerialIndex(r[1])].TransceiverEnabled = (r[1] & 1) != 0; return Ok();
            case 0x41:
                {
                    var channel = Serial[SerialIndex(r[1])];
                    channel.Baudrate = Be.ToU32(r, 2);
                    (channel.WordLength, channel.Parity, channel.StopBits, channel.Mode) = (r[6], r[7], r[8], r[9]);
                    return channel.WordLength is 8 or 9 && channel.Parity is (byte)'n' or (byte)'o' or (byte)'e' ? Ok() : Error(OutOfRange);
                }
            case 0x42:
                {
                    int length = Be.ToU16(r, 2);
                    if (r.Length != 4 + length) return Error(WrongLength);
                    Receive(Serial[SerialIndex(r[1])], r.Skip(4).ToArray());
                    return Ok();
                }
            case 0x43:
                {
                    var channel = Serial[SerialIndex(r[1])];
                    int requested = Be.ToU16(r, 2);
                    var data = channel.Rx.Take(requested).ToArray();
                    channel.Rx.RemoveRange(0, data.Length);
                    byte overflow = (byte)Math.Min(255, channel.Overflow);
                    channel.Overflow = 0;
                    return Ok([overflow, channel.Mode], Be.U16(requested), Be.U16(data.Length), Be.U16(channel.Rx.Count), data);
                }
            case 0x44:
                {
                    var channel = Serial[SerialIndex(r[2])];
                    int patternLength = r[3], echoLength = r[4];
                    channel.Repeaters[r[1]] = ((r[2] & 1) != 0, r.Skip(9).Take(patternLength).ToArray(), r.Skip(9 + patternLength).Take(patternLength).ToArray(),
                                               r.Skip(9 + 2 * patternLength).Take(echoLength).ToArray());
                    return Ok();
                }
            case 0x45:
                {
                    for (int i = 0; i < 5; i++)
                        foreach (var key in Serial[i].Repeaters.Keys.ToList())
                        {
                            var repeater = Serial[i].Repeaters[key];
                            if ((r[1] & (1 << i)) != 0) repeater.Enabled = true;
                            if ((r[2] & (1 << i)) != 0) repeater.Enabled = false;
                            Serial[i].Repeaters[key] = repeater;
                        }
                    for (int n = 0; n < r[3]; n++)
                    {
                        byte index = r[4 + 2 * n], options = r[5 + 2 * n];
                        var channel = Serial[SerialIndex(options)];
                        if (!channel.Repeaters.TryGetValue(index, out var repeater)) return Error(OutOfRange);
                        repeater.Enabled = (options & 1) != 0;
                        channel.Repeaters[index] = repeater;
                    }
                    return Ok();
                }
            case 0x46:
                {
                    var channel = Serial[SerialIndex(r[1])];
                    var messages = new List<SchedulerMessage>();
                    int index = 3;
                    for (int n = 0; n < r[2]; n++) messages.Add(ReadSchedulerMessage(r, ref index));
                    channel.Tables[(byte)(r[1] & 0x0F)] = messages;
                    return Ok();
                }
            case 0x47:
                {
                    var channel = Serial[SerialIndex(r[1])];
                    byte table = (byte)(r[1] & 0x0F);
                    if (!channel.Tables.TryGetValue(table, out var messages)) return Error(OutOfRange);
                    channel.TableStates[table] = r[2];
                    if (r[2] == 0x22) messages.ForEach(m => m.Sent = true);
                    return Ok();
                }
            case 0x48:
                {
                    var channel = Serial[SerialIndex(r[1])];
                    if (!channel.Tables.TryGetValue((byte)(r[1] & 0x0F), out var messages) || r[2] >= messages.Count) return Error(OutOfRange);
                    int index = 3;
                    var message = ReadSchedulerMessage(r, ref index);
                    message.Sent = channel.TableStates.GetValueOrDefault((byte)(r[1] & 0x0F)) == 0x22;
                    messages[r[2]] = message;
                    return Ok();
                }
            case 0x49:
                {
                    var channel = Serial[SerialIndex(r[1])];
                    byte table = (byte)(r[1] & 0x0F);
                    if (!channel.Tables.TryGetValue(table, out var messages) || r[2] >= messages.Count) return Error(OutOfRange);
                    var message = messages[r[2]];
                    bool ran = channel.TableStates.ContainsKey(table);
                    byte flags = (byte)((message.Sent ? 0x02 : 0) | (ran && message.Data.Length > 0 ? 0x04 : 0) | 0x08);
                    message.Sent = false;
                    return Ok([flags, (byte)message.Data.Length, message.Identifier], message.Data, [LinChecksum(message)]);
                }
            case 0x4C: Serial[SerialIndex(r[1])].Streaming = (r[2] & 0x80) != 0; return Ok();
        }
        return null;
    }

    static SchedulerMessage ReadSchedulerMessage(byte[] r, ref int index)
    {
        var message = new SchedulerMessage { Options = r[index], Delay = Be.ToU16(r, index + 1), Identifier = r[index + 4], Data = r.Skip(index + 5).Take(r[index + 3]).ToArray() };
        index += 5 + r[index + 3];
        return message;
    }
}
