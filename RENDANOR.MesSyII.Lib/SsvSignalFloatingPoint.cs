/*
 * Holds the settings for one floating-point signal comparison: data type, signal id, comparison
 * mode, start bit and two compare values. The fields are public and only set in the constructors,
 * with no checks.
 */
using System;


namespace RENDANOR.MesSyII.Lib
{
    // ReSharper disable once InconsistentNaming
    public class SsvSignalFloatingPoint
    {
        public SsvDataType DataType;
        public uint SignalId;
        public SsvComparisonMode ComparisonMode;
        public UInt16 StartBit;
        public double CompareValueA;
        public double CompareValueB;

        /// <summary>
        /// The parameterless constructor sets only DataType to SinglePrecision, so every other
        /// field keeps its default of zero.
        /// </summary>
        public SsvSignalFloatingPoint()
        {
            DataType = SsvDataType.SinglePrecision;
        }
        /// <summary>
        /// The float values widen exactly to double, so 0.1f is stored as about 0.10000000149, not
        /// 0.1.
        /// </summary>
        public SsvSignalFloatingPoint(SsvDataType dataType, uint signalId, SsvComparisonMode comparisonMode, UInt16 startBit, float compareValueA, float compareValueB)
        {
            DataType = dataType;
            SignalId = signalId;
            ComparisonMode = comparisonMode;
            StartBit = startBit;
            CompareValueA = compareValueA;
            CompareValueB = compareValueB;
        }
        public SsvSignalFloatingPoint(SsvDataType dataType, uint signalId, SsvComparisonMode comparisonMode, UInt16 startBit, double compareValueA, double compareValueB)
        {
            DataType = dataType;
            SignalId = signalId;
            ComparisonMode = comparisonMode;
            StartBit = startBit;
            CompareValueA = compareValueA;
            CompareValueB = compareValueB;
        }
    }
}
