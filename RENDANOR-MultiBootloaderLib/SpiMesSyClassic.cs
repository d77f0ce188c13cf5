/*
 * Programs a TINYIMG image into a range of controllers reached through a MesSy connection, using
 * the bootloader commands of CommandsMicrocontroller. Update checks the module ID unless legacy is
 * set, validates the image header and connects. It then clears, writes and reads back each
 * controller in turn, and resets them in a second pass only after all are programmed. The
 * connection lives in the static Comm field: CheckImageAndConnect sets it, and ProgramController,
 * ResetController and Close use it, so the connect step has to come first.
 */
using RENDANOR.MesSyII.Lib;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System;
using System.Linq;
using System.Text;

namespace PririNor
{
    public class SpiMesSyClassic : Notifier
    {
        /// <summary>
        /// Passed with every clear, write, read and reset command sent to the bootloader.
        /// </summary>
        private const string BootloaderKey = "<bootloader-key>";

        private static ICommunication Comm;

        public static void Update(string ip, byte[] flashImage, byte minController, byte maxController, bool legacy)
        {
            if (legacy)
            {
                PublishMessage("Legacy mode active, module ID not verified.");
            }
            else
            {
                // FlashImageTools fills in a module ID only for header version 0x11, so this check
                // needs such a header carrying "IIcl".
                if (!Tools.CheckModuleId(flashImage, "IIcl"))
                {
                    throw new ArgumentException("Module ID in image file not matching.");
                }
            }

            string connectionString = Tools.BuildConnectionString(ip);

            PublishMessage("Connection string:      {0}", connectionString);
            PublishMessage("TINYIMG1 size:          {0:n0} bytes", flashImage.Length);
            PublishMessage("Controllers to program: {0}", maxController - minController + 1);

            CheckImageAndConnect(connectionString, flashImage);

            for (byte controller = minController; controller <= maxController; controller++)
            {
                ProgramController(controller, flashImage);
            }

            PublishMessage("A manual reset is required if automatic reset fails.");

            for (byte controller = minController; controller <= maxController; controller++)
            {
                ResetController(controller);
            }

            PublishMessage("Update completed.");

            Close();
        }

        static void CheckImageAndConnect(string connectionString, byte[] data)
        {
            // The header is checked before any connection is made, so a bad file fails without
            // touching a controller.
            if (!CheckImage(data))
            {
                throw new ArgumentException("Invalid image file.");
            }
            Comm = new CommunicationMesSy();
            Comm.Connect(connectionString);
        }

        static void Close()
        {
            if (Comm != null)
            {
                Comm.Disconnect();
            }
        }

        static void ProgramController(byte controller, byte[] data)
        {
            // Temporarily increase communication timeout to 2000 ms for bootloading
            ushort oldTimeout;
            CommandsMicrocontroller.SetTimeout(Comm, controller, 2000, out oldTimeout);

            PublishMessage("Clear flash (controller {0})...", controller);
            CommandsMicrocontroller.BootloaderClearFlash(Comm, controller, BootloaderKey);

            PublishMessage("Write and verify (controller {0})...", controller);

            // Counted in 4-byte elements, so each packet carries at most 400 bytes.
            int packetSize = 100;

            int elements = data.Length / 4;
            int offset = 0;

            // Example: a 1000-byte image has 250 elements and is sent as 100, 100 and 50 elements
            // at byte addresses 0, 400 and 800. CheckImage requires a length that is a multiple of
            // 8, so dividing by 4 leaves no bytes over.
            while (offset < elements)
            {
                int packetElementCount = (elements - offset);

                if (packetElementCount > packetSize)
                {
                    packetElementCount = packetSize;
                }

                byte[] packet = data.Skip(4 * offset).Take(4 * packetElementCount).ToArray();
                // The address is the byte offset into the image, cast to 16 bits.
                UInt16 startAddress = (ushort) (4 * offset);

                CommandsMicrocontroller.BootloaderWriteFlash(Comm, controller, startAddress, packet, BootloaderKey);
                // The read-back length is given in elements, while the comparison below runs byte
                // by byte over four times that count.
                CommandsMicrocontroller.BootloaderReadFlash(Comm, controller, (UInt16)packetElementCount, startAddress, BootloaderKey, out byte[] rx);

                for (int element = 0; element < packetElementCount * 4; element++)
                {
                    if (packet[element] != rx[element])
                    {
                        throw new Exception("Verify failed.");
                    }
                }

                offset += packetElementCount;
            }

            // Restore previous timeout
            CommandsMicrocontroller.SetTimeout(Comm, controller, oldTimeout, out ushort _);
        }

        static void ResetController(byte controller)
        {
            PublishMessage("Reset controller {0}...", controller);
            CommandsMicrocontroller.BootloaderReset(Comm, controller, BootloaderKey);
        }

        static bool CheckImage(byte[] data)
        {
            // Accepts only an image that starts with "TINYIMG", has header version 0x10 or 0x11 in
            // byte 7, and has a length that is a multiple of 8. An image shorter than 8 bytes
            // throws from the string or index access instead of returning false.
            if ((Encoding.ASCII.GetString(data, 0, 7) != "TINYIMG") || (data[7] != 0x10 && data[7] != 0x11) || ((data.Length % 8) != 0)) // Image contains multiple of 64 bits only
            {
                return false;
            }

            return true;
        }
    }
}
