// Stand-in, CAN side of a simulated MesSy microcontroller: what is sent on a CAN controller is received back on it
// (loopback) through its acceptance filter; residual bus objects send cyclically, counters count what is received,
// repeaters answer matching messages, manipulation objects change residual bus messages, an ISO-TP or EOL request
// gets a positive response built from its data (first byte + 0x40, the rest echoed), SSV signals are evaluated on
// received frames, the message packer keeps one slot per identifier. Layouts follow CommandsMicrocontroller.
namespace Rendanor.Stubs.Devices;

public partial class Microcontroller
{
    public record CanFrame(bool Extended, bool Fd, bool Brs, bool Rtr, uint Id, byte[] Data, uint Timestamp = 0);

    public sealed class CanChannel
    {
        public byte Termination, Baudrate, DataBaudrate, TxDelay;
        public bool TransceiverEnabled = true, Streaming;
        public (ushort Prescaler, ushort Sjw, ushort Ts1, ushort Ts2) NominalTiming, DataTiming;
        public readonly List<CanFrame> Rx = [];
        public int Overflow;
        public uint? FifoId; // extended FIFO mode: only this identifier is kept
        public readonly List<uint> ListIds = [];
        public readonly List<(uint Id, uint Mask)> MaskIds = [];
    }

    sealed class BusObject
    {
        public bool Enabled, Extended, Extended2;
        public int Controller;
        public uint Id, Id2, Cycle, Offset, Counter;
        public CanFrame Frame, LastFrame;
        public long EnabledAt, Sent;
        public byte[] Mask = [], Expected = [], Echo = [];
        public byte Mode, FieldLength, StartByte, StartBit, ResidualIndex;
    }

    sealed class SsvSignal
    {
        public uint SignalId, Received, Violations, FirstViolationFrame = uint.MaxValue, MinimumFrame = uint.MaxValue, MaximumFrame = uint.MaxValue;
        public byte DataType, Comparison, LengthBits, BitOrder;
        public ushort StartBit;
        public byte[] A = new byte[8], B = new byte[8], FirstViolation = new byte[8], Minimum = new byte[8], Maximum = new byte[8];
        public double MinimumValue = double.MaxValue, MaximumValue = double.MinValue;
    }

    public const int FifoSize = 256;
    public readonly CanChannel[] Can = [new(), new()];
    readonly Dictionary<(int, byte), BusObject> residual = [], counters = [], repeaters = [], manipulations = [];
    readonly Dictionary<(int, bool, uint), List<SsvSignal>> ssv = [];
    int ssvReadIndex;
    public readonly Dictionary<int, CanFrame> IsoTpRequests = [], EolRequests = [];
    public ushort IsoTpTimeout = 1000, EolTimeout = 1000;
    public readonly Dictionary<int, (bool Enabled, uint Cycle)> TesterPresent = [];
    public bool PackerAcceptAll = true, PackerEnabled;
    public byte PackerExtension;
    public readonly byte[] PackerScratchpad = new byte[64 * 64];
    public readonly ushort[] PackerCounters = new ushort[64];

    static readonly byte[] DlcToBytes = [0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64];
    static int Ctrl(byte options) => (options >> 4) & 1;

    /// <summary>Reads a message as CanFdMessage.Serialize writes it (no timestamp).</summary>
    static CanFrame ReadFrame(byte[] r, ref int i, out int controller)
    {
        byte first = r[i];
        controller = Ctrl(first);
        int dlc = first & 0x0F, length = DlcToBytes[dlc];
        uint id = Be.ToU32(r, i + 1);
        var data = r.Skip(i + 5).Take(length).ToArray();
        i += 5 + Math.Max(8, length);
        return new CanFrame((first & 0x80) != 0, (id & 0x80000000) != 0, (id & 0x40000000) != 0, (id & 0x20000000) != 0, id & 0x1FFFFFFF, data);
    }

    /// <summary>Writes a message as CanFdMessage.Deserialize reads it (with timestamp).</summary>
    static IEnumerable<byte> WriteFrame(CanFrame f, int controller)
    {
        int dlc = Array.IndexOf(DlcToBytes, (byte)f.Data.Length);
        uint id = f.Id | (f.Fd ? 0x80000000 : 0) | (f.Brs ? 0x40000000u : 0) | (f.Rtr ? 0x20000000u : 0);
        var data = f.Data.Concat(new byte[Math.Max(0, 8 - f.Data.Length)]);
        return new[] { (byte)((f.Extended ? 0x80 : 0) | (controller << 4) | dlc) }.Concat(Be.U32(id)).Concat(data).Concat(Be.U32(f.Timestamp));
    }

    bool Accepts(CanChannel channel, CanFrame f)
    {
        if (!channel.TransceiverEnabled || (channel.FifoId != null && channel.FifoId != f.Id)) return false;
        if (channel.ListIds.Count == 0 && channel.MaskIds.Count == 0) return true;
        return channel.ListIds.Contains(f.Id) || channel.MaskIds.Any(m => (f.Id & m.Mask) == (m.Id & m.Mask));
    }

    /// <summary>A frame on the bus of a controller: it is received back, counted, repeated and evaluated.</summary>
    void Transmit(int controller, CanFrame frame, int depth = 0)
    {
        var channel = Can[controller];
        if (!Accepts(channel, frame)) return;
        frame = frame with { Timestamp = SysTick };
        if (channel.Rx.Count >= FifoSize) channel.Overflow++;
        else channel.Rx.Add(frame);
        foreach (var counter in counters.Where(c => c.Key.Item1 == controller && c.Value.Enabled && c.Value.Id == frame.Id).Select(c => c.Value))
        {
            counter.Counter++;
            counter.LastFrame = frame;
        }
        if (ssv.TryGetValue((controller, frame.Extended, frame.Id), out var signals)) signals.ForEach(s => Evaluate(s, frame));
        if (PackerEnabled)
        {
            int slot = (int)(frame.Id % 64);
            PackerCounters[slot]++;
            Array.Copy(frame.Data, 0, PackerScratchpad, slot * 64, Math.Min(64, frame.Data.Length));
        }
        if (depth > 0) return;
        foreach (var repeater in repeaters.Where(r => r.Key.Item1 == controller && r.Value.Enabled && r.Value.Id == frame.Id).Select(r => r.Value).ToList())
        {
            bool match = repeater.Mask.Select((m, i) => i < frame.Data.Length && (frame.Data[i] & m) == (repeater.Expected[i] & m)).All(x => x);
            if (match) Transmit(controller, new CanFrame(repeater.Extended2, false, false, false, repeater.Id2, repeater.Echo), depth + 1);
        }
    }

    /// <summary>Sends what the enabled residual bus objects have due since they were enabled.</summary>
    void RunResidualBus()
    {
        long now = Environment.TickCount64;
        foreach (var ((controller, index), o) in residual.Where(r => r.Value.Enabled))
        {
            long due = now - o.EnabledAt < o.Offset ? 0 : 1 + (now - o.EnabledAt - o.Offset) / Math.Max(1, o.Cycle);
            for (int n = 0; o.Sent < due && n < 32; n++, o.Sent++)
            {
                var frame = o.Frame;
                var manipulation = manipulations.Values.FirstOrDefault(m => m.Controller == controller && m.ResidualIndex == index);
                if (manipulation != null)
                {
                    var data = frame.Data.ToArray();
                    if (manipulation.Mode == 'C' && manipulation.StartByte < data.Length)
                        data[manipulation.StartByte] = (byte)((data[manipulation.StartByte] + (o.Sent << manipulation.StartBit)) & 0xFF);
                    else if (manipulation.Mode == 'c' && manipulation.StartByte < data.Length)
                        data[manipulation.StartByte] = (byte)data.Where((_, i) => i != manipulation.StartByte).Sum(b => b);
                    frame = frame with { Data = data };
                }
                Transmit(controller, frame);
            }
        }
    }

    void SetRunStates(Dictionary<(int, byte), BusObject> objects, byte[] r)
    {
        byte applyTo = r[1];
        foreach (var ((controller, _), o) in objects)
        {
            bool reset = (applyTo & (controller == 0 ? 0x80 : 0x40)) != 0;
            bool enable = (applyTo & (controller == 0 ? 0x08 : 0x02)) != 0, disable = (applyTo & (controller == 0 ? 0x04 : 0x01)) != 0;
            if (reset) { o.Counter = 0; o.Sent = 0; o.EnabledAt = Environment.TickCount64; }
            if (enable && !o.Enabled) { o.EnabledAt = Environment.TickCount64; o.Sent = 0; }
            if (enable) o.Enabled = true;
            if (disable) o.Enabled = false;
        }
        for (int i = 0; i < r[2]; i++)
        {
            byte index = r[3 + 2 * i], options = r[4 + 2 * i];
            if (!objects.TryGetValue((Ctrl(options), index), out var o)) throw new ArgumentException("unknown object");
            if ((options & 0x40) != 0) { o.Counter = 0; o.Sent = 0; }
            if ((options & 0x20) != 0 && !o.Enabled) { o.EnabledAt = Environment.TickCount64; o.Sent = 0; }
            o.Enabled = (options & 0x20) != 0;
        }
    }

    static byte[] PositiveResponse(byte[] request) => request.Length == 0 ? [] : new[] { (byte)(request[0] + 0x40) }.Concat(request.Skip(1)).ToArray();

    /// <summary>Decodes the signal from a received frame and keeps count, limit violations, minimum and maximum.</summary>
    void Evaluate(SsvSignal s, CanFrame frame)
    {
        double value, a, b;
        byte[] encoded;
        if (s.DataType == 0x06 || s.DataType == 0x08)
        {
            int start = s.StartBit / 8, size = s.DataType == 0x06 ? 4 : 8;
            if (start + size > frame.Data.Length) return;
            encoded = frame.Data.Skip(start).Take(size).Concat(new byte[8 - size]).ToArray();
            value = size == 4 ? BitConverter.ToSingle(encoded, 0) : BitConverter.ToDouble(encoded, 0);
            a = size == 4 ? BitConverter.ToSingle(s.A, 0) : BitConverter.ToDouble(s.A, 0);
            b = size == 4 ? BitConverter.ToSingle(s.B, 0) : BitConverter.ToDouble(s.B, 0);
        }
        else
        {
            ulong raw = 0;
            for (int bit = 0; bit < s.LengthBits; bit++)
            {
                int position = s.StartBit + bit, byteIndex = position / 8;
                if (byteIndex >= frame.Data.Length) return;
                int bitInByte = s.BitOrder == 1 ? position % 8 : 7 - position % 8;
                if ((frame.Data[byteIndex] >> bitInByte & 1) != 0) raw |= s.BitOrder == 1 ? 1UL << bit : 1UL << (s.LengthBits - 1 - bit);
            }
            long number = s.DataType == 0x04 && s.LengthBits > 0 && (raw >> (s.LengthBits - 1) & 1) != 0 ? (long)raw - (1L << s.LengthBits) : (long)raw;
            value = number;
            encoded = Be.U32((uint)number).Concat(new byte[4]).ToArray();
            a = s.DataType == 0x04 ? (int)Be.ToU32(s.A, 0) : Be.ToU32(s.A, 0);
            b = s.DataType == 0x04 ? (int)Be.ToU32(s.B, 0) : Be.ToU32(s.B, 0);
        }
        bool allowed = s.Comparison switch
        {
            0 => a <= value && value <= b,
            1 => value < a || value > b,
            2 => a < value && value < b,
            _ => value <= a || value >= b,
        };
        uint frameNumber = s.Received++;
        if (!allowed && s.Violations++ == 0) { s.FirstViolationFrame = frameNumber; s.FirstViolation = encoded; }
        if (value < s.MinimumValue) { s.MinimumValue = value; s.MinimumFrame = frameNumber; s.Minimum = encoded; }
        if (value > s.MaximumValue) { s.MaximumValue = value; s.MaximumFrame = frameNumber; s.Maximum = encoded; }
    }

    byte[] DispatchCan(byte[] r)
    {
        // Residual bus frames go out only here, when a command reaches this CAN dispatch. Each
        // enabled object then catches up on the frames that became due since it was enabled, at
        // most 32 per object per call. A real controller sends each frame on its own cycle timer
        // instead.
        RunResidualBus();
        switch (r[0])
        {
            case 0x01: Can[Ctrl(r[1])].Termination = (byte)(r[1] & 0x0F); return Ok();
            case 0x02:
                {
                    var channel = Can[Ctrl(r[1])];
                    if ((r[1] & 0x80) == 0)
                    {
                        channel.Baudrate = (byte)(r[1] & 0x4F);
                        if (r.Length > 2) channel.DataBaudrate = r[2];
                        return Ok();
                    }
                    (ushort, ushort, ushort, ushort) Timing(int i) => (Be.ToU16(r, i), Be.ToU16(r, i + 2), Be.ToU16(r, i + 4), Be.ToU16(r, i + 6));
                    channel.NominalTiming = Timing(2);
                    channel.DataTiming = Timing(10);
                    uint clock = Be.ToU32(r, 18);
                    IEnumerable<byte> Result((ushort Prescaler, ushort Sjw, ushort Ts1, ushort Ts2) t)
                    {
                        int quanta = 1 + t.Ts1 + t.Ts2;
                        return Be.U32((uint)(clock / Math.Max(1, t.Prescaler * quanta))).Concat(Be.U16((int)Math.Round(10000.0 * (1 + t.Ts1) / quanta)));
                    }
                    return Ok(Result(channel.NominalTiming), Result(channel.DataTiming));
                }
            case 0x03: Can[Ctrl(r[1])].TransceiverEnabled = (r[1] & 1) != 0; return Ok();
            case 0x05:
                {
                    int index = 10;
                    for (int controller = 0; controller < 2; controller++)
                    {
                        var channel = Can[controller];
                        if ((r[1] & (controller == 0 ? 0x20 : 0x40)) != 0 || r.Skip(2 + 4 * controller).Take(4).Any(c => c != 0))
                        {
                            channel.ListIds.Clear();
                            channel.MaskIds.Clear();
                        }
                        int ext32Mask = r[2 + 4 * controller], ext32List = r[3 + 4 * controller], std16Mask = r[4 + 4 * controller], std16List = r[5 + 4 * controller];
                        for (int i = 0; i < ext32Mask; i++, index += 8) channel.MaskIds.Add((Be.ToU32(r, index), Be.ToU32(r, index + 4)));
                        for (int i = 0; i < ext32List; i++, index += 4) channel.ListIds.Add(Be.ToU32(r, index));
                        for (int i = 0; i < std16Mask; i++, index += 4) channel.MaskIds.Add((Be.ToU16(r, index), Be.ToU16(r, index + 2)));
                        for (int i = 0; i < std16List; i++, index += 2) channel.ListIds.Add(Be.ToU16(r, index));
                    }
                    return Ok();
                }
            case 0x06:
                {
                    int index = 3;
                    if ((r[1] & 0x80) != 0)
                    {
                        byte general = r[3];
                        int controller = Ctrl(general);
                        if ((r[1] & 0x01) != 0 || (r[1] & 0x02) != 0) Can[0].Rx.Clear();
                        if ((r[1] & 0x04) != 0 || (r[1] & 0x08) != 0) Can[1].Rx.Clear();
                        if ((general & 0x02) != 0) Can[controller].FifoId = null;
                        else if (r[2] > 0) Can[controller].FifoId = Be.ToU32(r, 4);
                        index = 8;
                    }
                    for (int i = 0; i < r[2]; i++)
                    {
                        var frame = ReadFrame(r, ref index, out int controller);
                        Transmit(controller, frame);
                    }
                    return Ok();
                }
            case 0x07:
                {
                    var channel = Can[Ctrl(r[1])];
                    uint? only = (r[2] & 0x80) != 0 ? Be.ToU32(r, 5) : null;
                    var selected = channel.Rx.Where(f => only == null || f.Id == only).Take(r[3]).ToList();
                    selected.ForEach(f => channel.Rx.Remove(f));
                    byte overflow = (byte)Math.Min(255, channel.Overflow);
                    channel.Overflow = 0;
                    int remaining = channel.Rx.Count(f => only == null || f.Id == only);
                    return Ok([overflow, 1], Be.U16(r[3]), Be.U16(selected.Count), Be.U16(remaining), selected.SelectMany(f => WriteFrame(f, Ctrl(r[1]))));
                }
            case 0x11: Can[Ctrl(r[1])].Streaming = (r[1] & 0x80) != 0; return Ok();
            case 0x12:
                switch (r[1])
                {
                    case 0x00:
                        {
                            int length = (int)Be.ToU32(r, 20);
                            IsoTpRequests[(r[2] & 0x03) | (Ctrl(r[2]) << 2)] = new CanFrame((r[3] & 0x80) != 0, (r[3] & 0x40) != 0, (r[3] & 0x20) != 0, false, Be.ToU32(r, 16), r.Skip(24).Take(length).ToArray());
                            return Ok();
                        }
                    case 0x01:
                        TesterPresent[(r[2] & 0x03) | (Ctrl(r[2]) << 2)] = ((r[2] & 0x80) != 0, Be.ToU32(r, 3));
                        return Ok();
                    case 0x04: IsoTpTimeout = Be.ToU16(r, 3); return Ok();
                }
                return null;
            case 0x13:
                {
                    int key = (r[1] & 0x03) | (Ctrl(r[1]) << 2);
                    if (!IsoTpRequests.Remove(key, out var request)) return Ok([0xE0], Be.U32(0));
                    byte[] response = PositiveResponse(request.Data);
                    return Ok([Success], Be.U32((uint)response.Length), response);
                }
            case 0x14:
                {
                    int index = 10;
                    var frame = ReadFrame(r, ref index, out int controller);
                    residual[(controller, r[1])] = new BusObject { Controller = controller, Cycle = Be.ToU32(r, 2), Offset = Be.ToU32(r, 6), Frame = frame };
                    return Ok();
                }
            case 0x15: SetRunStates(residual, r); return Ok();
            case 0x16:
                counters[(Ctrl(r[2]), r[1])] = new BusObject { Controller = Ctrl(r[2]), Extended = (r[2] & 0x80) != 0, Id = Be.ToU32(r, 3) };
                return Ok();
            case 0x17: SetRunStates(counters, r); return Ok();
            case 0x18:
                {
                    int controller = Ctrl(r[1]);
                    var counter = (r[1] & 0x40) != 0
                        ? counters.Where(c => c.Key.Item1 == controller && c.Value.Id == Be.ToU32(r, 2)).Select(c => c.Value).FirstOrDefault()
                        : counters.GetValueOrDefault((controller, r[5]));
                    if (counter == null) return Error(OutOfRange);
                    var last = counter.LastFrame ?? new CanFrame(counter.Extended, false, false, false, counter.Id, []);
                    return Ok([(byte)(counter.Enabled ? 1 : 0)], Be.U32(counter.Counter), WriteFrame(last, controller));
                }
            case 0x19:
                {
                    int maskLength = DlcToBytes[r[11]], echoLength = DlcToBytes[r[12]];
                    int maskField = Math.Max(8, maskLength), echoField = Math.Max(8, echoLength);
                    repeaters[(Ctrl(r[2]), r[1])] = new BusObject
                    {
                        Controller = Ctrl(r[2]), Extended = (r[2] & 0x80) != 0, Extended2 = (r[2] & 0x40) != 0,
                        Id = Be.ToU32(r, 3), Id2 = Be.ToU32(r, 7) & 0x1FFFFFFF,
                        Mask = r.Skip(13).Take(maskLength).ToArray(), Expected = r.Skip(13 + maskField).Take(maskLength).ToArray(),
                        Echo = r.Skip(13 + 2 * maskField).Take(echoLength).ToArray(),
                    };
                    return Ok();
                }
            case 0x20: SetRunStates(repeaters, r); return Ok();
            case 0x21:
                manipulations[(Ctrl(r[3]), r[1])] = new BusObject { Controller = Ctrl(r[3]), ResidualIndex = r[2], Mode = r[4], FieldLength = r[5], StartByte = r[6], StartBit = r[7] };
                return Ok();
            case 0x2B: Can[Ctrl(r[1])].TxDelay = (byte)(r[1] & 0x0F); return Ok();
            case 0x2C: return Ssv(r);
            case 0xEB:
                switch (r[1])
                {
                    case 0x00:
                        {
                            int length = Be.ToU16(r, 14);
                            EolRequests[r[2] | (Ctrl(r[3]) << 8)] = new CanFrame((r[3] & 0x80) != 0, (r[3] & 0x40) != 0, (r[3] & 0x20) != 0, false, Be.ToU32(r, 6), r.Skip(16).Take(length).ToArray());
                            return Ok();
                        }
                    case 0x01:
                        {
                            if (!EolRequests.Remove(r[2] | (Ctrl(r[3]) << 8), out var request)) return Ok([0xE0]);
                            byte[] response = PositiveResponse(request.Data);
                            return Ok([Success], Be.U16(response.Length), response);
                        }
                    case 0x03:
                        {
                            ushort previous = EolTimeout;
                            EolTimeout = Be.ToU16(r, 4);
                            return Ok(Be.U16(previous));
                        }
                }
                return null;
            default:
                return DispatchSerial(r);
        }
    }

    byte[] Ssv(byte[] r)
    {
        var key = (Ctrl(r[2]), (r[2] & 0x80) != 0, Be.ToU32(r, 3));
        switch (r[1])
        {
            case 0:
                {
                    var signal = new SsvSignal
                    {
                        SignalId = Be.ToU32(r, 7), DataType = r[11], Comparison = r[12], StartBit = Be.ToU16(r, 13),
                        LengthBits = r[15], BitOrder = r[16], A = r.Skip(17).Take(8).ToArray(), B = r.Skip(25).Take(8).ToArray(),
                    };
                    if (signal.DataType is not (0x04 or 0x05 or 0x06 or 0x08)) return Error(OutOfRange);
                    if (!ssv.TryGetValue(key, out var list)) ssv[key] = list = [];
                    list.Add(signal);
                    return Ok();
                }
            case 1:
                {
                    var list = ssv.GetValueOrDefault(key) ?? [];
                    int affected = list.Count;
                    if (r[7] == 0) ssv.Remove(key);
                    else
                        for (int i = 0; i < list.Count; i++)
                            list[i] = new SsvSignal { SignalId = list[i].SignalId, DataType = list[i].DataType, Comparison = list[i].Comparison, StartBit = list[i].StartBit, LengthBits = list[i].LengthBits, BitOrder = list[i].BitOrder, A = list[i].A, B = list[i].B };
                    return Ok([(byte)affected]);
                }
            case 2:
                {
                    var list = ssv.GetValueOrDefault(key) ?? [];
                    ssvReadIndex = r[7] == 0 ? 0 : ssvReadIndex + 1;
                    if (list.Count == 0) return Ok([r[2]], Be.U32(key.Item3), [0, 0], new byte[57]);
                    var s = list[ssvReadIndex % list.Count];
                    return Ok([r[2]], Be.U32(key.Item3), [0, (byte)list.Count], Be.U32(s.SignalId), [s.DataType], Be.U32(s.Received), Be.U32(s.Violations),
                        Be.U32(s.FirstViolationFrame), Be.U32(s.MinimumFrame), Be.U32(s.MaximumFrame), s.FirstViolation, s.Minimum, s.Maximum, new byte[8]);
                }
        }
        return null;
    }

    byte[] DebugCan(byte command, byte[] data)
    {
        if (command == 0xE2) { PackerAcceptAll = data[0] == 3; return Ok(); }
        if (command != 0xFF) return null;
        switch (data[0])
        {
            case 176:
                PackerEnabled = data[1] != 0;
                PackerExtension = data[2];
                return Ok(Be.U16(4), Be.U16(16), Be.U16(PackerScratchpad.Length), [0, 0]);
            case 177:
                {
                    int start = Be.ToU16(data, 1), slots = Be.ToU16(data, 3), bytesPerSlot = Be.ToU16(data, 5);
                    return Ok(Enumerable.Range(start, slots).SelectMany(slot => PackerScratchpad.Skip(slot * 64).Take(bytesPerSlot).Concat(new byte[Math.Max(0, bytesPerSlot - 64)])));
                }
            case 178: return Ok(PackerCounters.SelectMany(c => Be.U16(c)));
            case 179:
                {
                    int start = Be.ToU16(data, 1), slots = Be.ToU16(data, 3), offset = Be.ToU16(data, 5), bytesPerSlot = Be.ToU16(data, 7);
                    for (int slot = start; slot < start + slots && slot < 64; slot++)
                    {
                        Array.Clear(PackerScratchpad, slot * 64 + offset, Math.Min(bytesPerSlot, 64 - offset));
                        PackerCounters[slot] = 0;
                    }
                    return Ok();
                }
        }
        return null;
    }
}
