// Stand-in for one microcontroller of a MesSy II or CANny: answers the bytes that
// RENDANOR.MesSyII.Lib.CommandsMicrocontroller sends with a status byte (0xA0 = success) and the layout
// its parsers read, from state it keeps. An unknown command answers 0xF2.
using System.Text;

namespace Rendanor.Stubs.Devices;

public partial class Microcontroller
{
    public const byte Success = 0xA0, WrongLength = 0xF0, OutOfRange = 0xF1, Unknown = 0xF2;
    public readonly byte Index;
    public byte FirmwareMajor = 1, FirmwareMinor = 62, Compatibility = 3, HardwareRevision = 2;
    public uint Status;
    public ushort Timeout = 100;
    public ushort SpiPrescaler = 8;
    public byte LedGreen, LedOrange, Host2Uc, Uc2Host;
    public byte[] Scratchpad = new byte[2048];
    public byte[] Configuration = new byte[180];
    public readonly Dictionary<byte, byte> GpioMode = [];
    public readonly Dictionary<byte, bool> GpioLevel = [];
    public readonly Dictionary<byte, uint> Registers = [];
    public readonly Dictionary<string, byte[]> Files = [];
    public readonly List<(uint Tick, byte Code)> Log = [];
    public int ResetCount;
    public readonly TinyBootEngine Bootloader = new("FDCN"); // TINYBOOT behind the 0xDD SPI wrapper
    readonly long started = Environment.TickCount64;
    readonly object sync = new();

    public Microcontroller(byte index) => Index = index;

    uint SysTick => (uint)(Environment.TickCount64 - started);

    public byte[] Handle(byte[] request)
    {
        lock (sync)
        {
            try
            {
                return Dispatch(request) ?? Error(Unknown);
            }
            catch (IndexOutOfRangeException)
            {
                return Error(WrongLength);
            }
            catch (ArgumentException)
            {
                return Error(WrongLength);
            }
            catch (Exception)
            {
                return Error(0xF3); // generic processing error
            }
        }
    }

    byte[] Error(byte status)
    {
        Status |= 1u << 9; // generic communication error
        Log.Add((SysTick, 9));
        return [status];
    }

    static byte[] Ok(params IEnumerable<byte>[] parts) => new[] { Success }.Concat(parts.SelectMany(p => p)).ToArray();

    byte[] Dispatch(byte[] r)
    {
        switch (r[0])
        {
            case 0xC0: // write scratchpad
                {
                    int length = 4 * Be.ToU16(r, 1);
                    if (r.Length != 3 + length) return Error(WrongLength);
                    Array.Copy(r, 3, Scratchpad, 0, length);
                    return Ok();
                }
            case 0xC1: return Ok(Scratchpad.Take(4 * Be.ToU16(r, 1)));
            case 0xC3: Host2Uc = r[1]; return Ok();
            case 0xC4: Uc2Host = r[1]; return Ok();
            case 0xCD: // CPU load: last loop counter, counter maximum, timer value, timer maximum
                // The CPU load figures are fixed, so every call reports the same loop counter and
                // timer values, while a real controller reports what it has measured.
                return Ok(Be.U16(900), Be.U32(1000), Be.U32(0x00400000), Be.U32(0x10000000));
            case 0xCF:
                if (r[1] == 1) Registers[r[2]] = Be.ToU32(r, 3);
                return Ok([r[2]], Be.U32(Registers.GetValueOrDefault(r[2])));
            case 0xD1: return Ok(r.Skip(1).Select(b => (byte)(255 - b)));
            case 0xD2:
                {
                    byte[] answer = Ok(Be.U32(SysTick), Be.U32(Status), [FirmwareMajor, FirmwareMinor, Compatibility, HardwareRevision]);
                    if (r[1] != 0) Status = 0;
                    return answer;
                }
            case 0xD3: // buffer sizes
                return Ok(new[] { 2048, 32, 64, 256, 256, 16, 16, 16, 16, 512, 8, 4, 16, 64 }.SelectMany(size => Be.U16(size)));
            case 0xD4: SpiPrescaler = Be.ToU16(r, 1); return Ok();
            case 0xD5:
                {
                    var entries = Log.TakeLast(32).ToList();
                    byte[] answer = Ok([(byte)(Log.Count > 32 ? 1 : 0), (byte)entries.Count], entries.SelectMany(e => new byte[] { 1 }.Concat(Be.U32(e.Tick)).Append(e.Code)));
                    if (r[1] != 0) Log.Clear();
                    return answer;
                }
            case 0xD6:
                {
                    ushort flags = Be.ToU16(r, 1);
                    if ((flags & 0x8000) != 0) ResetController();
                    else ClearBuffers(flags);
                    return Ok();
                }
            case 0xD7: LedGreen = r[1]; LedOrange = r[2]; return Ok();
            case 0xD8: return Ok();
            case 0xD9:
                {
                    ushort previous = Timeout;
                    Timeout = Be.ToU16(r, 1);
                    return Ok(Be.U16(previous));
                }
            case 0xDA:
                if (r.Length != 181) return Error(WrongLength);
                Configuration = r.Skip(1).ToArray();
                return Ok();
            case 0xDB: return Ok(Configuration);
            case 0xDD: // one byte: clear flash (classic bootloader); else 0xDD, dummy, listen only, length MSB, TINYBOOT frame
                if (r.Length == 1)
                {
                    Array.Fill(Bootloader.Flash, (byte)0xFF);
                    return Ok();
                }
                return Ok(Bootloader.Handle(r.Skip(4).ToArray()));
            case 0xF0: return HandleDebug(r[1], r.Skip(2).ToArray());
            case 0x80: GpioMode[r[1]] = r[2]; return Ok();
            case 0x81:
                if (GpioMode.GetValueOrDefault(r[1]) < 0x10) return Error(OutOfRange); // not an output
                GpioLevel[r[1]] = r[2] != 0;
                return Ok();
            case 0x82: // inputs read the level driven on the pin (loopback wiring)
                return Ok([(byte)(GpioLevel.GetValueOrDefault(r[1]) ? 1 : 0)]);
            default:
                return DispatchCan(r);
        }
    }

    byte[] HandleDebug(byte command, byte[] data)
    {
        switch (command)
        {
            case 0xBB: // SFS read: file name, answer content (empty when missing)
                return Ok(Files.GetValueOrDefault(FileName(data, out _)) ?? []);
            case 0xBC: // SFS update: file name, u32 length, content
                {
                    string name = FileName(data, out int index);
                    int length = (int)Be.ToU32(data, index);
                    Files[name] = data.Skip(index + 4).Take(length).ToArray();
                    return Ok();
                }
            default:
                return DebugCan(command, data);
        }
    }

    static string FileName(byte[] data, out int next)
    {
        next = 1 + data[0];
        return Encoding.ASCII.GetString(data, 1, data[0] - 1);
    }

    void ResetController()
    {
        ResetCount++;
        Status = 0;
        Timeout = 100;
        Log.Clear();
        ClearBuffers(0x7F);
    }
}
