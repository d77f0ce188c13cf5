/*
 * Bundles the settings for reaching one microcontroller over CAN into a single object. The
 * constructor copies each argument into the matching public field without checking it.
 */
using RENDANOR.UcCoreBoot.Lib;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;

namespace PririNor
{
    class CanParameter
    {
        public byte Microcontroller;
        public RENDANOR.MesSyII.Lib.CanController CanCtrl;
        public uint Id;
        public bool IsExtended;
        public bool FdMode;
        public bool Brs;

        public CanParameter(byte microcontroller, RENDANOR.MesSyII.Lib.CanController canCtrl, uint id, bool isExtended, bool fdMode, bool brs)
        {
            Microcontroller = microcontroller;
            CanCtrl = canCtrl;
            Id = id;
            IsExtended = isExtended;
            FdMode = fdMode;
            Brs = brs;
        }
    }
}
