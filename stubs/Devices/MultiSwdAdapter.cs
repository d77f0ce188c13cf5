// Stand-in for the Multi-SWD adapter on one end of a pseudo-terminal pair (socat): it answers the commands of
// RENDANOR.MultiProgrammer.Lib.Commands, each ended by CR:
//   "ver"  -> "ACK" and four version characters
//   "setXYZ" (X, Y, Z = '0'/'1', the bits 2..0 of the address) -> "ACK", the addressed controller is selected
// Anything else answers "NAK"; while the adapter is busy every command answers "BSY".
using System.Text;

namespace Rendanor.Stubs.Devices;

public sealed class MultiSwdAdapter : IDisposable
{
    public string Version = "V1.3";
    public int SelectedController;
    public bool Busy;
    public readonly List<int> Selections = [];
    readonly FileStream port;

    public MultiSwdAdapter(string pseudoTerminal)
    {
        port = new FileStream(pseudoTerminal, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        var command = new StringBuilder();
        var buffer = new byte[64];
        while (true)
        {
            int read;
            try { read = port.Read(buffer, 0, buffer.Length); }
            catch (Exception) { return; }
            if (read == 0) return;
            foreach (char c in Encoding.ASCII.GetString(buffer, 0, read))
            {
                if (c != '\r') { command.Append(c); continue; }
                string answer = Answer(command.ToString());
                command.Clear();
                try
                {
                    port.Write(Encoding.ASCII.GetBytes(answer + "\r"));
                    port.Flush();
                }
                catch (Exception) { return; }
            }
        }
    }

    string Answer(string command)
    {
        if (Busy) return "BSY";
        if (command == "ver") return "ACK" + Version;
        if (command.Length == 6 && command.StartsWith("set") && command.Skip(3).All(c => c == '0' || c == '1'))
        {
            SelectedController = (command[3] - '0') << 2 | (command[4] - '0') << 1 | (command[5] - '0');
            Selections.Add(SelectedController);
            return "ACK";
        }
        return "NAK";
    }

    public void Dispose() => port.Dispose();
}
