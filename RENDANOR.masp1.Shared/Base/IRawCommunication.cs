/*
 * Declares a byte-level link with three steps: connect using a connection string, exchange one
 * request and reply, then disconnect.
 */
namespace RENDANOR.masp1.Shared.Base
{
    public interface IRawCommunication
    {
        void Connect(string connectionString);
        void SendReceive(byte[] txData, int numberBytesToReceive, int rxTimeout, out byte[] rxData);
        void Disconnect();
    }
}
