/*
 * Holds plain data classes used while streaming and decoding: trigger settings, the streaming
 * header, running status, software-trigger state, calibration data and one decoded sample record.
 * It also defines the exception type that CmmCommandsExtended throws for connection, protocol and
 * device errors. Fields are public, and StreamingInformation has a parameterless constructor, so
 * XmlSerializer can write and read the header.
 */
using System;

namespace RENDANOR.CmmIV.Shared.Base
{
    public class TriggerSettings
    {
        public TriggerMode Mode;
        public double LevelSoftwareTrigger_A;
    }

    /// <summary>Written as XML into the header of each .cmm4 file.</summary>
    public class StreamingInformation
    {
        public string SoftwareRevision;
        public int HardwareRevision;
        public bool Debug;
        public SampleRate SampleRate;
        public OnOffMode OnOffMode;
        public int OffTime;
        public TriggerSettings TriggerSettings;
        public double[] Gains;
        public double[] Offsets;
        /// <summary>Samples kept before and after a trigger event: 100 ms at the sample rate.</summary>
        public int PrePostBufferSize;

        /// <summary>
        /// XmlSerializer needs this constructor. It creates a TriggerSettings so that a header
        /// without a trigger element still has one (mode NoTrigger, level 0), while
        /// PrePostBufferSize stays 0 unless the XML sets it.
        /// </summary>
        public StreamingInformation()
        {
            TriggerSettings = new TriggerSettings();
        }

        public StreamingInformation(string softwareRevision, int hardwareRevision, bool debug, SampleRate sampleRate, OnOffMode onOffMode, int offTime,
            TriggerSettings triggerSettings, double[] gains, double[] offsets)
        {
            SoftwareRevision = softwareRevision;
            HardwareRevision = hardwareRevision;
            Debug = debug;
            SampleRate = sampleRate;
            OnOffMode = onOffMode;
            OffTime = offTime;
            TriggerSettings = triggerSettings;
            Gains = gains;
            Offsets = offsets;
            // Dividing by 10 gives 100 ms worth of samples using integer division; for example,
            // 500,000 samples per second gives 50,000.
            PrePostBufferSize = Export.Exporter.GetSampleRate(sampleRate) / 10;
        }
    }

    public class StreamingStatus
    {
        public bool Running;
        /// <summary>
        /// Starts as an empty string rather than null, so it can be shown or compared without a
        /// null check.
        /// </summary>
        public string Error = string.Empty;
        public bool MemoryBufferOverflow;
        public long SampleCounter;
    }

    public class SoftwareTriggerStatus
    {
        public bool Found;
        public long IndexSample;
        public long SamplesRequiredForPostBuffer;
        /// <summary>
        /// Nullable, so having no value is distinct from a sample of 0.0.
        /// </summary>
        public double? LastSample;
    }

    public class CalibrationData
    {
        public string CalibrationDate;
        public double[] Gain;
        public double[] Offset;
        public uint GainScaling;
        public uint OffsetScaling;
    }

    /// <summary>
    /// Keeps both the raw ADC readings and the converted current and voltage drop of one sample;
    /// Flags holds the byte whose upper nibble CurrentFlags describes.
    /// </summary>
    public class Record
    {
        public byte Flags;
        public byte Range;
        public ushort AdcCurrent;
        public ushort AdcVoltages;
        public double Current;
        public double VoltageDrop;

        public Record(byte flags, byte range, ushort adcCurrent, ushort adcVoltages, double current, double voltageDrop)
        {
            Flags = flags;
            Range = range;
            AdcCurrent = adcCurrent;
            AdcVoltages = adcVoltages;
            Current = current;
            VoltageDrop = voltageDrop;
        }
    }

    /// <summary>
    /// CmmCommandsExtended throws this for connection, protocol and device errors. Number parse
    /// failures from its helpers surface as FormatException instead, so callers that catch only
    /// this type miss those.
    /// </summary>
    public class MicrocontrollerException : Exception
    {
        public MicrocontrollerException(string message) : base(message)
        {
        }
    }
}
