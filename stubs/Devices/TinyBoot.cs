// Stand-in for a TINYBOOT bootloader: the engine answers the frames that PririNor.TcpBootloaderCommands
// defines (see the top of that class) from a flash image kept in memory. TinyBootServer puts the engine on
// a TCP port of 127.0.0.1; the simulated MesSy microcontrollers hand it the frames behind the 0xDD SPI wrapper.
using System.Net.Sockets;
using System.Text;

namespace Rendanor.Stubs.Devices;

public class TinyBootEngine
{
    public const uint FlashBase = 0x08000000, Bank2Base = 0x08100000, BankIdBank2 = 0x53435452, BankIdBank1 = 0x73637472;
    public readonly byte[] Flash = new byte[2 * 1024 * 1024];
    public byte VersionMajor = 2, VersionMinor = 4;
    public uint SectorSize = 128 * 1024;
    public ushort WordSize = 32, TcpMss = 1460;
    public string ModuleId;
    public uint ProtectedStart, ProtectedEnd; // write-protected range: clear and write leave it as it is
    public int ResetCount, ClearCount;
    public List<string> Clears = [];
    readonly object sync = new();

    public TinyBootEngine(string moduleId)
    {
        ModuleId = moduleId;
        Array.Fill(Flash, (byte)0xFF);
    }

    public byte[] Read(uint address, int length) => Flash.AsSpan((int)(address - FlashBase), length).ToArray();

    /// <summary>Answers one request frame ("TB", u16 length, message) with a response frame.</summary>
    public byte[] Handle(byte[] frame)
    {
        lock (sync)
        {
            byte[] message = frame.Skip(4).Take(Be.ToU16(frame, 2)).ToArray();
            byte command = message.Length > 0 ? message[0] : (byte)0;
            byte status = 0;
            byte[] result = [];
            switch (command)
            {
                case 0x01:
                    result = new[] { VersionMajor, VersionMinor }.Concat(Be.U32(SectorSize)).Concat(Be.U16(WordSize)).Concat(Be.U16(TcpMss))
                        .Concat(Encoding.ASCII.GetBytes($"TINYBOOT\nModule ID: {ModuleId}\n")).ToArray();
                    break;
                case 0x02: result = Encoding.ASCII.GetBytes(ModuleId); break;
                case 0x03: status = Clear(Be.ToU32(message, 1), Be.ToU32(message, 5)); break;
                case 0x04: result = [1]; break; // clears complete at once
                case 0x05:
                    {
                        uint address = Be.ToU32(message, 1);
                        byte[] data = message.Skip(5).ToArray();
                        if (!InFlash(address, data.Length)) { status = 0x02; break; }
                        for (int i = 0; i < data.Length; i++)
                            if (!Protected(address + (uint)i)) Flash[address - FlashBase + i] &= data[i]; // flash only clears bits
                        result = Read(address, data.Length);
                        break;
                    }
                case 0x06: ResetCount++; break;
                default: status = 0xFF; break;
            }
            byte[] answer = new[] { command, status }.Concat(result).ToArray();
            return Encoding.ASCII.GetBytes("tb").Concat(Be.U16(answer.Length)).Concat(answer).ToArray();
        }
    }

    byte Clear(uint startOrBank, uint lengthOrSector)
    {
        uint start = startOrBank, length = lengthOrSector;
        if (startOrBank == BankIdBank2 || startOrBank == BankIdBank1)
        {
            start = (startOrBank == BankIdBank2 ? Bank2Base : FlashBase) + lengthOrSector * SectorSize;
            length = SectorSize;
        }
        if (!InFlash(start, (int)length)) return 0x01;
        ClearCount++;
        Clears.Add(startOrBank == BankIdBank2 ? $"bank 2 sector {lengthOrSector}" : startOrBank == BankIdBank1 ? $"bank 1 sector {lengthOrSector}" : $"0x{start:X8}+{length}");
        for (uint a = start; a < start + length; a++)
            if (!Protected(a)) Flash[a - FlashBase] = 0xFF;
        return 0;
    }

    bool InFlash(uint address, int length) => address >= FlashBase && address - FlashBase + (ulong)length <= (ulong)Flash.Length;
    bool Protected(uint address) => address >= ProtectedStart && address < ProtectedEnd;
}

public sealed class TinyBootServer : IDisposable
{
    public readonly TinyBootEngine Engine;
    readonly Server server;
    public int Port => server.Port;

    public TinyBootServer(string moduleId, int port = 0)
    {
        Engine = new TinyBootEngine(moduleId);
        server = new Server(port, Serve);
    }

    void Serve(NetworkStream stream)
    {
        while (true)
        {
            byte[] header = Server.ReadExactly(stream, 4);
            byte[] frame = header.Concat(Server.ReadExactly(stream, Be.ToU16(header, 2))).ToArray();
            stream.Write(Engine.Handle(frame));
            if (frame.Length > 4 && frame[4] == 0x06) return; // the bootloader starts the application
        }
    }

    public void Dispose() => server.Dispose();
}
