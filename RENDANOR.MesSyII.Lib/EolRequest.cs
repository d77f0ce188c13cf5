/*
 * Parameter set for an EOL exchange: transmit and receive ids with their extended flags, FD and
 * BRS options, a maximum DLC, a payload and an optional receive timeout. Defaults are Can1External
 * and a 16-byte zero payload.
 */
using System;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class EolRequest
    {
        public byte ObjectIndex;
        public CanController Controller;
        public bool TxPadding;
        public bool ExtendedTx;
        public uint IdTx;
        public bool ExtendedRx;
        public uint IdRx;
        public bool UseFdMode;
        public bool UseBrs;
        public byte MaxDlc;
        public byte[] Data;
        public bool SetRxTimeout;
        public UInt16 RxTimeout;

        public EolRequest()
        {
            Controller = CanController.Can1External;
            Data = new byte[16];
        }
    }
}
