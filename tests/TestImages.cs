using System.Text;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;

namespace RENDANOR.Tests;

static class TestImages
{
    /// <summary>A TINYIMG image (header as FlashImageTools reads it) with a payload of the given size.</summary>
    public static byte[] TinyImg(string moduleId, int payloadLength, uint startAddress = 0x08120000)
    {
        // Header is 24 bytes: 7-byte magic, a format byte (0x10 without, 0x11 with module id), 4
        // zero bytes, the big-endian start address, a 4-byte module id and 4 zero bytes.
        var image = new List<byte>(Encoding.ASCII.GetBytes("TINYIMG"));
        image.Add(moduleId == null ? (byte)0x10 : (byte)0x11);
        image.AddRange(new byte[4]);
        image.AddRange(BigEndianBitConverter.GetBytes(startAddress));
        image.AddRange(moduleId == null ? new byte[4] : Encoding.ASCII.GetBytes(moduleId));
        image.AddRange(new byte[4]);
        // The i / 251 term shifts the 256-byte cycle of i * 7, so misplaced blocks do not compare
        // equal; i = 251 gives (1757 + 1) & 0xFF = 222.
        image.AddRange(Enumerable.Range(0, payloadLength).Select(i => (byte)(i * 7 + i / 251)));
        return image.ToArray();
    }

    /// <summary>Collects what the update classes publish while it is alive.</summary>
    public sealed class Messages : IDisposable
    {
        public readonly List<string> Lines = [];
        public Messages() => Notifier.StatusUpdated += OnStatus;
        /// <summary>
        /// The event may be raised from other threads, so Lines is only touched under its lock.
        /// </summary>
        void OnStatus(object sender, StatusEventArgs e) { lock (Lines) Lines.Add(e.Text); }
        /// <summary>
        /// The event is static; without unsubscribing, instances would keep collecting from later
        /// tests.
        /// </summary>
        public void Dispose() => Notifier.StatusUpdated -= OnStatus;
        public bool Any(string part) { lock (Lines) return Lines.Any(l => l.Contains(part)); }
    }
}
