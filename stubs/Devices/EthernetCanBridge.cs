// Stand-in for the Ethernet CAN bridge's UDP bootloader (PririNor.Udp): requests on 127.0.0.1:55111, answers to the
// sender's address on port 55112.
//   "PREPARE?"                                -> "PREPARE!" u32 start address, u16 flash pages, u16 page size (flash erased)
//   "WRITE?" u16 words, u32 offset, data      -> "WRITE!"  ("WRITE-" when the data does not fit the flash)
//   "VERIFY?"                                 -> "VERIFY!" u32 bytes stored, u32 sum of the stored bytes
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Rendanor.Stubs.Devices;

public sealed class EthernetCanBridge : IDisposable
{
    public const int RequestPort = 55111, AnswerPort = 55112;
    public uint StartAddress = 0x08010800;
    public ushort FlashPages = 120, PageSize = 2048;
    public byte[] Flash;
    public int Stored;
    readonly UdpClient udp;

    public EthernetCanBridge(int port = RequestPort)
    {
        Flash = new byte[FlashPages * PageSize];
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] request;
            try { request = udp.Receive(ref from); }
            catch (SocketException) { continue; }
            catch (Exception) { return; } // closed
            string text = Encoding.ASCII.GetString(request);
            byte[] answer;
            if (text.StartsWith("PREPARE?"))
            {
                Flash = Enumerable.Repeat((byte)0xFF, FlashPages * PageSize).ToArray();
                Stored = 0;
                answer = Encoding.ASCII.GetBytes("PREPARE!").Concat(Be.U32(StartAddress)).Concat(Be.U16(FlashPages)).Concat(Be.U16(PageSize)).ToArray();
            }
            else if (text.StartsWith("WRITE?") && request.Length >= 12)
            {
                int offset = (int)Be.ToU32(request, 8);
                int length = request.Length - 12;
                bool fits = offset >= 0 && offset + length <= Flash.Length;
                if (fits)
                {
                    Array.Copy(request, 12, Flash, offset, length);
                    Stored = Math.Max(Stored, offset + length);
                }
                answer = Encoding.ASCII.GetBytes(fits ? "WRITE!" : "WRITE-");
            }
            else if (text.StartsWith("VERIFY?"))
            {
                uint sum = 0;
                for (int i = 0; i < Stored; i++) sum += Flash[i];
                answer = Encoding.ASCII.GetBytes("VERIFY!").Concat(Be.U32((uint)Stored)).Concat(Be.U32(sum)).ToArray();
            }
            else
            {
                answer = Encoding.ASCII.GetBytes("UNKNOWN!");
            }
            try { udp.Send(answer, answer.Length, new IPEndPoint(from.Address, AnswerPort)); }
            catch (SocketException) { } // nobody listens for the answer any more
            catch (ObjectDisposedException) { return; }
        }
    }

    public void Dispose() => udp.Close();
}
