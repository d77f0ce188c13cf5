/*
 * Holds one 16-bit timeout that defaults to 1000.
 */
using System;

namespace RENDANOR.MesSyII.Lib
{
    public class IsoTpRxTimeout
    {
        public UInt16 Timeout;

        public IsoTpRxTimeout() { this.Timeout = 1000; }
    }
}
