/*
 * Contract for exporters that take currents alone, or currents with voltage drops, ranges and
 * flags, per call.
 */
using System;

namespace RENDANOR.CmmIV.Shared.Export
{
    public interface IExport
    {
        void Open(String binaryFile, Boolean writeAllChannels, Int32 sampleRate_Hz);
        void Write(Double[] currents);
        void Write(Double[] currents, Double[] voltageDrops, Byte[] ranges, Byte[] flags);
        void Close();
    }
}
