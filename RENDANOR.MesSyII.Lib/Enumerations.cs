/*
 * Defines the option codes for CAN, LIN, serial, SPI, I/O pin, LED and SSV settings. Every member
 * has an explicit hexadecimal value, so casting a member to an integer gives that value rather
 * than its position, and some sequences skip values.
 */
using System.Collections.Generic;

////////////////////////////////////////////////////////////////////////////////////////////////////
//! \file Enumerations.cs
//!
//! \brief      General Enumerations.
////////////////////////////////////////////////////////////////////////////////////////////////////

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Both baud-rate enums use the same code for the same rate; this one continues past 1000 kbit
    /// with 0x09 and 0x0A, which the nominal enum lacks.
    /// </summary>
    public enum CanBaudrateData
    {
        KBit100 = 0x01,
        KBit125 = 0x02,
        KBit200 = 0x03,
        KBit250 = 0x04,
        KBit400 = 0x05,
        KBit500 = 0x06,
        KBit800 = 0x07,
        KBit1000 = 0x08,
        KBit2000 = 0x09,
        KBit4000 = 0x0A
    }

    public enum CanBaudrateNominal
    {
        KBit100 = 0x01,
        KBit125 = 0x02,
        KBit200 = 0x03,
        KBit250 = 0x04,
        KBit400 = 0x05,
        KBit500 = 0x06,
        KBit800 = 0x07,
        KBit1000 = 0x08
    }

    /// <summary>
    /// Controller numbering here starts at 0x00, while SerialController starts at 0x01, so the two
    /// can't be mapped with the same offset.
    /// </summary>
    public enum CanController
    {
        Can1External = 0x00,
        Can2Onboard = 0x01
    }

    public enum CanFdSoftwareFilterMode
    {
        Reject = 0x00,
        Accept = 0x01
    }

    public enum CanFilterMode
    {
        Mask = 0x00,
        List = 0x01
    }

    public enum CanFilterScale
    {
        StandardIdentifier = 0x00,
        ExtendedIdentifier = 0x01
    }

    public enum CanMessageManipulationMode
    {
        Counter = 0x00,
        Crc = 0x01
    }

    public enum GreenLedFunction
    {
        DontChange = 0x00,
        BootComplete = 0x01,
        Flash = 0x02,
        SystemUsage = 0x03
    }

    public enum Host2UcFunction
    {
        None = 0x00,
        TriggerErrorOut = 0x01
    }

    /// <summary>
    /// Input modes use 0x00 to 0x02 and output modes use 0x10 and 0x11, so any value of 0x10 or
    /// above is an output mode.
    /// </summary>
    public enum IoMode
    {
        InputFloating = 0x00,
        InputPullDown = 0x01,
        InputPullUp = 0x02,
        OutputOpenDrain = 0x10,
        OutputPushPull = 0x11
    }

    /// <summary>
    /// The GPIO pins run from 0x00 to 0x03 and the debug pins jump to 0x0A, so pin codes can't be
    /// found by counting up from Gpio0.
    /// </summary>
    public enum IoPin
    {
        Gpio0=0x00,
        Gpio1=0x01,
        Gpio2=0x02,
        Gpio3=0x03,
        Debug0 = 0x0A,
        Debug1 = 0x0B
    }

    public enum LinChecksumMode
    {
        LinV13 = 0x00,
        LinV20 = 0x01
    }

    public enum LinMode
    {
        Slave = 0x00,
        Master = 0x01,
        Raw = 0x02
    }

    public enum OrangeLedFunction
    {
        DontChange = 0x00,
        ErrorOnly = 0x01,
        SpiRx = 0x02,
        CanRx = 0x03,
        SerialRx = 0x04,
        Flash = 0x05,
        LampTest = 0x06
    }

    public enum SerialController
    {
        Serial1 = 0x01,
        Serial2 = 0x02,
        Serial3 = 0x03,
        Serial4 = 0x04,
        Serial5 = 0x05
    }

    public enum SerialParity
    {
        None = 0x00,
        Even = 0x01,
        Odd = 0x02
    }

    /// <summary>
    /// These three codes are not consecutive, so a value must match one of them exactly.
    /// </summary>
    public enum SerialSchedulerState
    {
        StartAfterCompleted = 0x22,
        StopAfterComplete = 0xAA,
        StopImmediately = 0xAB
    }

    public enum SerialStopbit
    {
        Bit05 = 0x00,
        Bit1 = 0x01,
        Bit15 = 0x02,
        Bit2 = 0x03
    }

    public enum SerialWordLength
    {
        Bit8 = 0x00,
        Bit9 = 0x01
    }

    /// <summary>
    /// Each value equals its divider, for example Prescaler16 is 0x10 = 16. Prescaler256 is 0x100,
    /// the only value that needs more than one byte.
    /// </summary>
    public enum SpiPrescaler
    {
        Prescaler2 = 0x02,
        Prescaler4 = 0x04,
        Prescaler8 = 0x08,
        Prescaler16 = 0x10,
        Prescaler32 = 0x20,
        Prescaler64 = 0x40,
        Prescaler128 = 0x80,
        Prescaler256 = 0x100
    }

    public enum SsvBitOrder
    {
        MsbFirst = 0x00,
        LsbFirst = 0x01
    }

    public enum SsvComparisonMode
    {
        InWindowClosedInterval = 0x00,
        OutOfWindowClosedInterval = 0x01,
        InWindowOpenInterval = 0x02,
        OutOfWindowOpenInterval = 0x03
    }

    /// <summary>
    /// 0x07 lies between these codes but is not a member.
    /// </summary>
    public enum SsvDataType
    {
        SignedInteger = 0x04,
        UnsignedInteger = 0x05,
        SinglePrecision = 0x06,
        DoublePrecision = 0x08
    }

    public enum SsvFrameManipulation
    {
        Delete = 0x00,
        Reset = 0x01
    }

    public enum TerminationResistorValue
    {
        Open = 0x00,
        Ohm60 = 0x01,
        Ohm120 = 0x02
    }

    public enum Uc2HostFunction
    {
        None = 0x00,
        ErrorDetected = 0x01,
        NumberCanMessagesHit = 0x02
    }
}
