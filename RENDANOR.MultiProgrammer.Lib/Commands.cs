namespace RENDANOR.MultiProgrammer.Lib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// This class handles all commands send to the programmer.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// Reply timeout in milliseconds.
        /// </summary>
        private static int Timeout = 200;

        /// <summary>
        /// Read software version from programmer.
        /// </summary>
        public static void ReadVersion(out string version)
        {
            List<byte> send = new List<byte>();

            // The command is "ver" followed by a carriage return (13), which the programmer also
            // uses to end its reply.
            send.AddRange(Encoding.ASCII.GetBytes("ver"));
            send.Add(13);

            List<byte> received;
            Communication.SendReceive(send, Commands.Timeout, out received);
            // The terminator is stripped on reception, so the 7 bytes are the 3-byte "ACK" header
            // plus 4 version characters.
            CheckAckAndLength(received, 7);

            // Takes the 4 characters that follow the header.
            version = Encoding.ASCII.GetString(received.ToArray(), 3, 4);
        }

        /// <summary>
        /// Set a new programming address.
        /// </summary>
        /// <param name="address">Address bit field. Each bit will be translated into an output line (first bit is LSB line). To programm a board with address 2, bit 1 must be set.</param>
        public static void SetAddress(byte address)
        {
            // Only values 1 to 5 pass; zero would select no output line.
            if (address == 0 || address > 5)
            {
                ErrorHandling.Throw("Address out of range.");
            }

            List<byte> send = new List<byte>();

            send.AddRange(Encoding.ASCII.GetBytes("set"));
            // Sends three ASCII digits, highest bit first. For example, address 5 (binary 101)
            // sends "set101".
            send.Add(GetValue(address, 2));
            send.Add(GetValue(address, 1));
            send.Add(GetValue(address, 0));
            send.Add(13);

            List<byte> received;
            Communication.SendReceive(send, Commands.Timeout, out received);
            // Length 0 turns off the length check, so only the ACK header is verified.
            CheckAckAndLength(received, 0);
        }

        /// <summary>
        /// Internal function for SET comand.
        /// </summary>
        private static byte GetValue(byte address, byte bit)
        {
            if ((address & (1 << bit)) > 0)
            {
                return Convert.ToByte('1');
            }
            else
            {
                return Convert.ToByte('0');
            }
        }

        /// <summary>
        /// Throws unless the reply starts with "ACK". An expectedLength of 0 or less skips the
        /// exact-length comparison.
        /// </summary>
        private static void CheckAckAndLength(List<byte> received, int expectedLength)
        {
            int length = received.Count;

            if (length < 3)
            {
                ErrorHandling.Throw("Header not received.");
            }

            string header = Encoding.ASCII.GetString(received.ToArray(), 0, 3);

            if (header != "ACK")
            {
                ErrorHandling.Throw("No ACK received (status code: {0}).", header);
            }

            if (expectedLength > 0 && expectedLength != received.Count())
            {
                ErrorHandling.Throw("Receive length mismatch (expected: {0}, received: {1}).", expectedLength, length);
            }
        }
    }
}
