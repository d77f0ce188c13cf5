/*
 * Defines the enumerations shared by the CMM-IV code. Most members have explicit numbers because
 * CmmCommandsExtended sends and parses several of these types as their int values, so changing a
 * number changes what the device is told or how its answer is read. CurrentFlags is a bit set over
 * a single byte rather than a list of choices.
 */
using System;

namespace RENDANOR.CmmIV.Shared.Base
{
    /// <summary>Sample rates of the module; Exporter.GetSampleRate parses the names ('_' stands for the decimal point).</summary>
    public enum SampleRate
    {
        kHz500 = 0,
        kHz250 = 1,
        kHz100 = 2,
        kHz50 = 3,
        kHz10 = 4,
        kHz1 = 5
    }

    /// <summary>
    /// Only the first member has an explicit number; the rest follow by declaration order (kHz100 =
    /// 1 up to Hz1 = 7), so inserting a member shifts every later value.
    /// </summary>
    public enum DownSampleRate
    {
        NoDownsampling = 0,
        kHz100,
        kHz50,
        kHz10,
        kHz1,
        Hz100,
        Hz10,
        Hz1
    }

    public enum TriggerMode
    {
        NoTrigger = 0,
        SoftwareRisingEdge = 1,
        SoftwareFallingEdge = 2,
        HardwareRisingEdge = 3
    }

    public enum OnOffMode
    {
        AlwaysOn = 0,
        AlwaysOff = 1,
        Int = 2,
        Ext = 3,
        Can = 4
    }

    /// <summary>Flags in the upper nibble of a record's first byte.</summary>
    [Flags]
    public enum CurrentFlags : byte
    {
        /// <summary>
        /// Each flag is a single bit of the upper nibble, so flags combine: for example 0x90 is
        /// NegativeCurrent | ControlOff. The lower nibble is left for other data.
        /// </summary>
        ControlOff = 0x10,
        BufferFull = 0x20,
        DropTooHigh = 0x40,
        NegativeCurrent = 0x80
    }

    public enum NominalBaudrate
    {
        kBit125 = 0,
        kBit250 = 1,
        kBit500 = 2,
        kBit1000 = 3
    }

    public enum DataBaudrate
    {
        MBit1 = 0,
        MBit2 = 1,
        MBit4 = 2,
        MBit5 = 3,
        MBit8 = 4
    }

    public enum TxFrameFormat
    {
        Classic = 0,
        Fd = 1,
        FdBrs = 2
    }

    /// <summary>
    /// ChartWindow reads with Immediate; CmmCommandsExtended sends the member as its int, for
    /// example 0 for Immediate.
    /// </summary>
    public enum TriggerSource
    {
        Immediate = 0,
        Software = 1,
        Hardware = 2
    }
}
