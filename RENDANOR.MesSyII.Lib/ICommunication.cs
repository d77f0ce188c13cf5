/*
 * Declares the operations that both TCP transports provide: connect from one space-separated
 * string, send and receive byte payloads, and disconnect.
 */
using System.Collections.Generic;

////////////////////////////////////////////////////////////////////////////////////////////////////
//! \file ICommunication.cs
//!
//! \brief      Interface - Communication.
//!
//!             This class defines a communication interface.
////////////////////////////////////////////////////////////////////////////////////////////////////

namespace RENDANOR.MesSyII.Lib
{
    //! \brief      Interface - Communication.
    public interface ICommunication
    {
        void Connect(string connectionString);
        void Disconnect();
        void Send(List<byte> txData, string command = "");
        void Receive(out byte[] rxData, string commandSent = "");
        /// <summary>
        /// The MesSy implementation places controller before the payload; the CANny one ignores it.
        /// </summary>
        void SendReceive(List<byte> txData, out byte[] rxData, byte controller=1);
    }
}
