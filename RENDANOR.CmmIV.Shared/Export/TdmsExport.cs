/*
 * Writes exported samples to a TDMS file beside the binary input through the wrapper's native
 * calls, and every returned status goes through CheckResult. Open deletes any existing file, then
 * creates the file, one channel group, and either one current channel or four channels, each
 * stamped with a start time and sample spacing. Write appends arrays to the channels, and Close
 * saves and then closes the file, so calls must run Open, Write, Close.
 */
using System;
using System.IO;

namespace RENDANOR.CmmIV.Shared.Export
{
    public class TdmsExport : IExport
    {
        /// <summary>
        /// These are handles returned by the native library. Channel1 to Channel3 stay zero unless
        /// all channels were requested.
        /// </summary>
        private IntPtr File, Channel0, Channel1, Channel2, Channel3;

        public void Open(String binaryFile, Boolean writeAllChannels, Int32 sampleRate_Hz)
        {
            var tdmsFile = Path.ChangeExtension(binaryFile, "tdms");
            // Time between samples in seconds, e.g. 1000 Hz gives 0.001.
            var wfIncrement = 1.0 / sampleRate_Hz;
            CreateHeader(tdmsFile: tdmsFile, wfIncrement: wfIncrement, writeAllChannels: writeAllChannels, file: out File, channel0: out Channel0, channel1: out Channel1, channel2: out Channel2, channel3: out Channel3);
        }

        public void Write(Double[] currents)
        {
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_AppendDataValues(Channel0, currents, currents.Length));
        }

        /// <summary>
        /// Expects Open with writeAllChannels set, since otherwise Channel1 to Channel3 hold
        /// IntPtr.Zero. Each array goes to its own channel, so equal lengths keep the channels
        /// aligned.
        /// </summary>
        public void Write(Double[] currents, double[] voltageDrops, Byte[] ranges, Byte[] flags)
        {
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_AppendDataValues(Channel0, currents, currents.Length));
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_AppendDataValues(Channel1, voltageDrops, voltageDrops.Length));
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_AppendDataValues(Channel2, ranges, ranges.Length));
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_AppendDataValues(Channel3, flags, flags.Length));
        }

        public void Close()
        {
            // The file is saved before its handle is closed.
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_SaveFile(File));
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_CloseFile(File));
        }

        private static void CreateHeader(String tdmsFile, Double wfIncrement, Boolean writeAllChannels,
                                         out IntPtr file, out IntPtr channel0, out IntPtr channel1, out IntPtr channel2, out IntPtr channel3)
        {
            // Zero handles mark the extra channels as absent when only the current is written, and
            // out parameters must be assigned on every path.
            channel1 = IntPtr.Zero;
            channel2 = IntPtr.Zero;
            channel3 = IntPtr.Zero;

            // This is fully qualified because the field named File hides System.IO.File inside
            // this class. Any earlier output is removed before the file is created.
            System.IO.File.Delete(tdmsFile);
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateFile(file: tdmsFile, documentTypeDescriptor: "TDMS", application: "CMM IV", version: "CMM IV TDMS streaming",
                                                               title: "Streaming data", author: "Example Instruments Ltd", theFile: out file));

            // Channel groups
            IntPtr channelGroup;
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_AddChannelGroup(theFile: file, name: "CMM IV data", description: "DUT current/voltage drop", theGroup: out channelGroup));

            // Current is always channel 0 and holds doubles. Voltage drop holds doubles, while
            // range and flags hold unsigned bytes, matching the array types passed to Write.
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_AddChannel(group: channelGroup, type: TdmsWrapper.TdmsType.kTdmsDataTypeDouble, name: "Current", description: "Ch0", units: "A", theChannel: out channel0));
            if (writeAllChannels)
            {
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_AddChannel(group: channelGroup, type: TdmsWrapper.TdmsType.kTdmsDataTypeDouble, name: "Voltage drop", description: "Ch1", units: "V", theChannel: out channel1));
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_AddChannel(group: channelGroup, type: TdmsWrapper.TdmsType.kTdmsDataTypeU8, name: "Range", description: "Ch2", units: "1", theChannel: out channel2));
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_AddChannel(group: channelGroup, type: TdmsWrapper.TdmsType.kTdmsDataTypeU8, name: "Flags", description: "Ch3", units: "1", theChannel: out channel3));
            }

            // timestamps
            var now = DateTime.Now;
            // wf_start_time and wf_increment give each channel a waveform time base: the local
            // time of this call and the sample spacing. A single DateTime.Now value is used, so
            // all channels share the same start.
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateChannelPropertyTimestampComponents(channel: channel0, name: "wf_start_time", year: (UInt32)now.Year, month: (UInt32)now.Month,
                                                                                             day: (UInt32)now.Day, hour: (UInt32)now.Hour, minute: (UInt32)now.Minute, second: (UInt32)now.Second, milliSecond: now.Millisecond));
            TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateChannelPropertyDouble(channel: channel0, name: "wf_increment", value: wfIncrement));

            if (writeAllChannels)
            {
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateChannelPropertyTimestampComponents(channel: channel1, name: "wf_start_time", year: (UInt32)now.Year, month: (UInt32)now.Month,
                                                                                                 day: (UInt32)now.Day, hour: (UInt32)now.Hour, minute: (UInt32)now.Minute, second: (UInt32)now.Second, milliSecond: now.Millisecond));
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateChannelPropertyDouble(channel: channel1, name: "wf_increment", value: wfIncrement));
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateChannelPropertyTimestampComponents(channel: channel2, name: "wf_start_time", year: (UInt32)now.Year, month: (UInt32)now.Month,
                                                                                                 day: (UInt32)now.Day, hour: (UInt32)now.Hour, minute: (UInt32)now.Minute, second: (UInt32)now.Second, milliSecond: now.Millisecond));
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateChannelPropertyDouble(channel: channel2, name: "wf_increment", value: wfIncrement));
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateChannelPropertyTimestampComponents(channel: channel3, name: "wf_start_time", year: (UInt32)now.Year, month: (UInt32)now.Month,
                                                                                                 day: (UInt32)now.Day, hour: (UInt32)now.Hour, minute: (UInt32)now.Minute, second: (UInt32)now.Second, milliSecond: now.Millisecond));
                TdmsWrapper.CheckResult(TdmsWrapper.DDC_CreateChannelPropertyDouble(channel: channel3, name: "wf_increment", value: wfIncrement));
            }
        }
    }
}
