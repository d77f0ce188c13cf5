// Stand-in for a MesSy II behind its sbRIO (TCP 0xC650, fallback 0xC651) and for a CANny (TCP 65000),
// each with simulated microcontrollers. It follows the framings of communication-messy2.cs and
// communication-canny.cs:
//   system port: request u32 14, u32 1, u16 1, i32 tcpReadTimeout, i32 connectionId;
//                answer (29 bytes) 8 bytes, u16 data port, u32 connectionId, u32 path length, path, i32 compatibility level.
//   data port:   i32 length | u32 transmission id | LV string command | LV string data  (LV string = i32 length + bytes)
//                answer: i32 length | u32 transmission id | error cluster (u8 status, i32 code, LV string source)
//                        | 8 bytes start time | 8 bytes finish time | LV string command | LV string data
//   CANny:       "FD" u16 length user data  ->  "fd" u16 length answer
using System.Net.Sockets;
using System.Text;

namespace Rendanor.Stubs.Devices;

public sealed class MesSyDevice : IDisposable
{
    public const int SystemPort = 0xC650;
    public const int CompatibilityLevel = 0;
    public readonly Microcontroller[] Controllers = Enumerable.Range(1, 5).Select(i => new Microcontroller((byte)i)).ToArray();
    public uint RtTimeout = 200;
    public bool ResetLine;
    readonly Server system, data;

    public MesSyDevice(int systemPort = SystemPort)
    {
        data = new Server(0, ServeData);
        system = new Server(systemPort, ServeSystem);
    }

    void ServeSystem(NetworkStream stream)
    {
        byte[] request = Server.ReadExactly(stream, 18);
        uint connectionId = Be.ToU32(request, 14);
        var answer = new List<byte>(new byte[8]);
        answer.AddRange(Be.U16(data.Port));
        answer.AddRange(Be.U32(connectionId));
        byte[] path = Encoding.ASCII.GetBytes("rt.vi");
        answer.AddRange(Be.U32((uint)path.Length));
        answer.AddRange(path);
        answer.AddRange(Be.U32(CompatibilityLevel));
        while (answer.Count < 29) answer.Add(0);
        stream.Write(answer.ToArray());
        stream.ReadByte(); // until the client closes
    }

    void ServeData(NetworkStream stream)
    {
        while (true)
        {
            int length = (int)Be.ToU32(Server.ReadExactly(stream, 4), 0);
            byte[] frame = Server.ReadExactly(stream, length);
            uint transmissionId = Be.ToU32(frame, 0);
            int commandLength = (int)Be.ToU32(frame, 4);
            string command = Encoding.ASCII.GetString(frame, 8, commandLength);
            int index = 8 + commandLength;
            int dataLength = (int)Be.ToU32(frame, index);
            byte[] payload = frame.Skip(index + 4).Take(dataLength).ToArray();

            byte[] result;
            switch (command)
            {
                case "SPI_SendReceive":
                    byte controller = payload[0];
                    int userLength = (int)Be.ToU32(payload, 1);
                    byte[] answer = Controllers[controller - 1].Handle(payload.Skip(5).Take(userLength).ToArray());
                    result = Be.U32((uint)answer.Length).Concat(answer).ToArray();
                    break;
                case "SPI_RtTimeout":
                    result = Be.U32(RtTimeout);
                    RtTimeout = Be.ToU32(payload, 0);
                    break;
                case "SYS_ResetUc":
                    ResetLine = payload[0] != 0;
                    result = [];
                    break;
                default:
                    result = null;
                    break;
            }

            var reply = new List<byte>();
            reply.AddRange(Be.U32(transmissionId));
            reply.Add(result == null ? (byte)1 : (byte)0);
            reply.AddRange(Be.U32(result == null ? 5000u : 0u));
            reply.AddRange(LvString(Encoding.ASCII.GetBytes(result == null ? "unknown command " + command : "")));
            reply.AddRange(new byte[16]);
            reply.AddRange(LvString(Encoding.ASCII.GetBytes(command)));
            reply.AddRange(LvString(result ?? []));
            stream.Write(Be.U32((uint)reply.Count).Concat(reply).ToArray());
        }
    }

    static byte[] LvString(byte[] data) => Be.U32((uint)data.Length).Concat(data).ToArray();

    public void Dispose()
    {
        system.Dispose();
        data.Dispose();
    }
}

public sealed class CannyDevice : IDisposable
{
    public const int Port = 65000, SegmentSize = 1448;
    public readonly Microcontroller Controller = new Microcontroller(1);
    readonly Server server;

    public CannyDevice(int port = Port) => server = new Server(port, Serve);

    void Serve(NetworkStream stream)
    {
        while (true)
        {
            byte[] header = Server.ReadExactly(stream, 4);
            if (header[0] != 'F' || header[1] != 'D') return;
            byte[] answer = Controller.Handle(Server.ReadExactly(stream, Be.ToU16(header, 2)));
            byte[] reply = Encoding.ASCII.GetBytes("fd").Concat(Be.U16(answer.Length)).Concat(answer).ToArray();
            for (int sent = 0; sent < reply.Length; sent += SegmentSize) // a long answer comes in several TCP segments
            {
                if (sent > 0) Thread.Sleep(10);
                stream.Write(reply, sent, Math.Min(SegmentSize, reply.Length - sent));
            }
        }
    }

    public void Dispose() => server.Dispose();
}
