/*
 * Holds the settings for one integer signal comparison: data type, signal id, comparison mode,
 * start bit, bit length, bit order and two compare values. The fields are public and are set only
 * in the constructors, with no checks.
 */
using System;


namespace RENDANOR.MesSyII.Lib
{
    // ReSharper disable once InconsistentNaming
    public class SsvSignalInteger
    {
        public SsvDataType DataType;
        public uint SignalId;
        public SsvComparisonMode ComparisonMode;
        public UInt16 StartBit;
        public byte LengthBits;
        public SsvBitOrder BitOrder;
        public Int32 CompareValueA;
        public Int32 CompareValueB;

        /// <summary>
        /// Only DataType is set here, to SignedInteger, so LengthBits stays 0 until it is assigned.
        /// </summary>
        public SsvSignalInteger()
        {
            DataType = SsvDataType.SignedInteger;
        }
        /// <summary>
        /// In an unchecked context, the uint values are cast to Int32 and keep their bit pattern,
        /// so 4294967295 is stored as -1.
        /// </summary>
        public SsvSignalInteger(SsvDataType dataType, uint signalId, SsvComparisonMode comparisonMode, UInt16 startBit, byte lengthBits, SsvBitOrder bitOrder, uint compareValueA, uint compareValueB)
        {
            DataType = dataType;
            SignalId = signalId;
            ComparisonMode = comparisonMode;
            StartBit = startBit;
            LengthBits = lengthBits;
            BitOrder = bitOrder;
            CompareValueA = (Int32)compareValueA;
            CompareValueB = (Int32)compareValueB;
        }

        public SsvSignalInteger(SsvDataType dataType, uint signalId, SsvComparisonMode comparisonMode, UInt16 startBit, byte lengthBits, SsvBitOrder bitOrder, Int32 compareValueA, Int32 compareValueB)
        {
            DataType = dataType;
            SignalId = signalId;
            ComparisonMode = comparisonMode;
            StartBit = startBit;
            LengthBits = lengthBits;
            BitOrder = bitOrder;
            CompareValueA = compareValueA;
            CompareValueB = compareValueB;
        }  
    }
}
