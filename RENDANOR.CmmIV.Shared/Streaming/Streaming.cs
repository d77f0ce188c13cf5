/*
 * Receives sample records from a device over UDP on top of UdpComm and keeps them in one of two
 * ways: as raw 20-bit values in a bounded in-memory queue, or as raw bytes in a binary file whose
 * header holds the serialized streaming information. Before streaming starts, the device is
 * queried on its command port for identity, sample rate, on/off mode and calibration. In file mode
 * a software trigger can be searched for on converted currents. Once it is found, streaming stops
 * after a post-trigger sample count and the trigger index is written into the file header. Callers
 * start once, poll ReadCurrent or ReadRaw, and finish with a Stop overload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.CmmIV.Shared.Commands;
using RENDANOR.CmmIV.Shared.Export;
using RENDANOR.masp1.Shared;

namespace RENDANOR.CmmIV.Shared.Streaming
{
    public class Streaming : UdpComm
    {
        /// <summary>
        /// Holds raw 20-bit current values in memory mode, capped at 100000 entries by Start.
        /// Values that do not fit are dropped and flagged in Status.
        /// </summary>
        private BlockingCollection<Int32> MemoryBuffer;
        /// <summary>
        /// Non-null only while file streaming is active, and its presence is what selects file mode
        /// in RxDataHandler and TickHandler.
        /// </summary>
        private BinaryWriter RawDataWriter;
        /// <summary>
        /// Set by Shutdown and returned by Stop. ReadCurrent reports its message in Status.Error.
        /// </summary>
        private Exception LastException;
        private StreamingInformation StreamingInformation;
        private StreamingStatus Status;
        private SoftwareTriggerStatus TriggerStatus;

        public void StartMemoryBuffer(String remoteIp, Int32 portStreaming, Int32 portCommand, TriggerSettings triggerSettings, Boolean debug = false)
        {
            Start(StreamingMode.MemoryBuffer, String.Empty, remoteIp, portStreaming, portCommand, triggerSettings, debug);
        }

        public void StartBinaryFile(String binaryFile, String remoteIp, Int32 portStreaming, Int32 portCommand, TriggerSettings triggerSettings, Boolean debug = false)
        {
            Start(StreamingMode.BinaryFile, binaryFile, remoteIp, portStreaming, portCommand, triggerSettings, debug);
        }

        public new Boolean IsRunning()
        {
            return base.IsRunning();
        }

        /// <summary>
        /// Averages over the window that turns the device rate into downSampleRate, e.g. 10000 Hz
        /// to 100 Hz takes 100 raw values per result. This needs StreamingInformation from Start.
        /// </summary>
        public void ReadCurrentAveraged(DownSampleRate downSampleRate, out StreamingStatus info, out Double[] data)
        {
            Int32 numberSamplesAveraging, selectedSampleRate;
            Exporter.DetermineNumberOfSamplesForAveraging(sampleRate: StreamingInformation.SampleRate, downSampleRate: downSampleRate, numberSamplesAveraging: out numberSamplesAveraging, selectedSampleRate: out selectedSampleRate);

            ReadCurrent(numberSamplesAveraging: numberSamplesAveraging, info: out info, data: out data);
        }

        public void ReadCurrent(out StreamingStatus info, out Double[] data)
        {
            ReadCurrent(numberSamplesAveraging: 1, info: out info, data: out data);
        }

        /// <summary>
        /// Refreshes the status with the running state and the last error message, then drains full
        /// windows only, so a partial window stays queued for the next call.
        /// </summary>
        private void ReadCurrent(Int32 numberSamplesAveraging, out StreamingStatus info, out Double[] data)
        {
            Status.Running = IsRunning();
            Status.Error = LastException == null ? String.Empty : LastException.Message;
            info = Status;

            data = ReadAndConvertBuffer(numberSamplesAveraging: numberSamplesAveraging, remainder: false);
        }

        /// <summary>
        /// Takes every queued value without conversion, and an empty queue gives an empty array.
        /// </summary>
        public void ReadRaw(out Int32[] data)
        {
            var tmp = new List<Int32>(MemoryBuffer.Count);

            while (true)
            {
                Int32 element;
                if (!MemoryBuffer.TryTake(out element))
                {
                    break;
                }
                tmp.Add(element);
            }
            data = tmp.ToArray();
        }

        public void StopAveraged(DownSampleRate downSampleRate, out Exception exception, out Double[] data)
        {
            Int32 numberSamplesAveraging, selectedSampleRate;
            Exporter.DetermineNumberOfSamplesForAveraging(sampleRate: StreamingInformation.SampleRate, downSampleRate: downSampleRate, numberSamplesAveraging: out numberSamplesAveraging, selectedSampleRate: out selectedSampleRate);

            Stop(numberSamplesAveraging: numberSamplesAveraging, exception: out exception, data: out data);
        }

        public void Stop(out Exception exception, out Double[] data)
        {
            Stop(numberSamplesAveraging: 1, exception: out exception, data: out data);
        }

        /// <summary>
        /// Stops first so no more records arrive, then drains the queue including any partial
        /// window.
        /// </summary>
        private void Stop(Int32 numberSamplesAveraging, out Exception exception, out Double[] data)
        {
            StopInternal();

            exception = LastException;
            data = ReadAndConvertBuffer(numberSamplesAveraging: numberSamplesAveraging, remainder: true);
        }

        /// <summary>
        /// Stops without reading the memory buffer, so queued values stay in it.
        /// </summary>
        public void Stop(out Exception exception)
        {
            StopInternal();
            exception = LastException;
        }

        /// <summary>
        /// The buffer, status and trigger state are fresh for every start. Any failure below is
        /// passed to Shutdown rather than thrown, so the caller learns of it from the exception
        /// returned by Stop.
        /// </summary>
        private void Start(StreamingMode streamingMode, String binaryFile, String remoteIp, Int32 portStreaming, Int32 portCommand, TriggerSettings triggerSettings, Boolean debug)
        {
            MemoryBuffer = new BlockingCollection<Int32>(100000);
            Status = new StreamingStatus();
            TriggerStatus = new SoftwareTriggerStatus();
            LastException = null;

            try
            {
                StreamingInformation = CompileStreamingInformation(remoteIp: remoteIp, portCommand: portCommand, triggerSettings: triggerSettings, debug: debug);
                // The device is queried before these checks because the hardware trigger check
                // needs its on/off mode.
                CheckPreconditions(streamingMode: streamingMode, triggerSettings: triggerSettings, onOffMode: StreamingInformation.OnOffMode);

                Thread.Sleep(10);

                if (streamingMode == StreamingMode.BinaryFile)
                {
                    // The file header is written before the device is told to start, so records
                    // are appended after it.
                    RawDataWriter = WriteStreamingHeader(binaryFile: binaryFile, remoteIp: remoteIp, binaryStreamingInformation: StreamingInformation);
                }

                // Exactly one start command is sent: dbug in debug mode, rawt for the hardware
                // trigger, and raws otherwise.
                var startCommands = new List<String>();
                if (debug)
                {
                    startCommands.Add("dbug");
                }
                else if (IsHardwareTrigger(triggerSettings.Mode))
                {
                    startCommands.Add("rawt");
                }
                else
                {
                    startCommands.Add("raws");
                }

                ConfigureAndConnect(remoteIp: remoteIp, portStreaming: portStreaming, startCommands: startCommands.ToArray());
            }
            catch (Exception e)
            {
                Shutdown(e);
            }
        }

        private void CheckPreconditions(StreamingMode streamingMode, TriggerSettings triggerSettings, OnOffMode onOffMode)
        {
            // Software triggering runs only in file mode, because CheckSoftwareTrigger is reached
            // only while RawDataWriter is set.
            if (streamingMode == StreamingMode.MemoryBuffer && IsSoftwareTrigger(triggerSettings.Mode))
            {
                throw new MicrocontrollerException("Software trigger not supported for memory buffer streaming.");
            }

            if (IsHardwareTrigger(triggerSettings.Mode) && (onOffMode != OnOffMode.AlwaysOn && onOffMode != OnOffMode.Int))
            {
                throw new MicrocontrollerException("OnOffMode must be set to ALWAYS ON or INT in order to use hardware trigger.");
            }
        }

        /// <summary>
        /// Opens a separate command connection, reads identity, sample rate, on/off mode and
        /// calibration, and closes it before streaming. The calibration bytes yield the gains and
        /// offsets used for conversion.
        /// </summary>
        private StreamingInformation CompileStreamingInformation(String remoteIp, Int32 portCommand, TriggerSettings triggerSettings, Boolean debug)
        {
            var cmmCommandsExtended = new CmmCommandsExtended();
            cmmCommandsExtended.Connect(remoteIp: remoteIp, portCmd: portCommand);
            var systemInformation = cmmCommandsExtended.Identify();
            SampleRate sampleRate;
            cmmCommandsExtended.GetSampleRate(out sampleRate);
            OnOffMode onOffMode;
            cmmCommandsExtended.GetOnOffMode(out onOffMode);
            Byte[] calibrationData;
            cmmCommandsExtended.ReadCalibration(out calibrationData);
            cmmCommandsExtended.Close();

            Double[] gains, offsets;
            String calibrationDate;
            Calibration.Deserialize(data: calibrationData, calibrationDate: out calibrationDate, gains: out gains, offsets: out offsets);
            var softwareRevision = $"AssemblyVersion={System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}, FirmwareVersion={systemInformation.FirmwareMajor}.{systemInformation.FirmwareMinor}";

            return new StreamingInformation(softwareRevision: softwareRevision, hardwareRevision: systemInformation.HardwareRevision, debug: debug, sampleRate: sampleRate, onOffMode: onOffMode,
                                            offTime: 12500, triggerSettings: triggerSettings, gains: gains, offsets: offsets);

        }

        private BinaryWriter WriteStreamingHeader(String binaryFile, String remoteIp, StreamingInformation binaryStreamingInformation)
        {
            // The temporary name contains the remote IP with dots replaced by dashes, so streams
            // from different devices use different files.
            var tmpXml = Path.Combine(Path.GetTempPath(), "BinaryStreamingInformation_" + remoteIp.Replace('.', '-') + ".xml");
            XmlSerializer<StreamingInformation>.SerializeToFile(data: binaryStreamingInformation, filePath: tmpXml);
            var xmlByteArray = File.ReadAllBytes(tmpXml);
            // FileMode.Create truncates an existing file. The returned writer is flushed and
            // closed by StopInternal.
            var binaryWriter = new BinaryWriter(File.Open(binaryFile, FileMode.Create));
            Cmm4Binary.WriteHeader(binaryWriter: binaryWriter, informationXmlByteArray: xmlByteArray);
            return binaryWriter;
        }

        /// <summary>
        /// Converts the block just written and scans it for an edge, using the last sample of the
        /// previous block so that an edge spanning two blocks is found. Status.SampleCounter still
        /// counts only earlier blocks here, so IndexSample is an absolute index; e.g. a hit at i =
        /// 5 after 2000 samples gives 2005.
        /// </summary>
        private void CheckSoftwareTrigger(Byte[] data)
        {
            if (!IsSoftwareTrigger(StreamingInformation.TriggerSettings.Mode) || TriggerStatus.Found)
            {
                return;
            }

            Double[] currents;
            Double[] voltageDrops;
            Byte[] ranges, flags;
            Conversion.ProcessRecords(hardwareRevision: StreamingInformation.HardwareRevision, data: data, gains: StreamingInformation.Gains, offsets: StreamingInformation.Offsets,
                                      currents: out currents, voltageDrops: out voltageDrops, ranges: out ranges, flags: out flags);
            var numberOfElements = currents.Length;

            for (var i = 0; i < numberOfElements; i++)
            {
                Boolean detected;
                if (i == 0)
                {
                    detected = DetectEdge(lastValue: TriggerStatus.LastSample, currentValue: currents[i]);
                }
                else
                {
                    detected = DetectEdge(lastValue: currents[i - 1], currentValue: currents[i]);
                }

                if (detected)
                {
                    TriggerStatus.Found = true;
                    TriggerStatus.IndexSample = Status.SampleCounter + i;
                    // Starts the post-trigger countdown that RxDataHandler decrements for later
                    // blocks.
                    TriggerStatus.SamplesRequiredForPostBuffer = StreamingInformation.PrePostBufferSize;
                    break;
                }
            }

            TriggerStatus.LastSample = currents[numberOfElements - 1];
        }

        /// <summary>
        /// No edge is reported without a previous sample, so the very first sample never triggers.
        /// A rising edge needs a value at or above the level and higher than the one before, and a
        /// falling edge mirrors this. The previous value need not be on the other side of the
        /// level: with a level of 1.0 A, 1.2 followed by 1.5 counts as rising.
        /// </summary>
        private Boolean DetectEdge(Nullable<Double> lastValue, Double currentValue)
        {
            if (lastValue == null)
            {
                return false;
            }

            if (StreamingInformation.TriggerSettings.Mode == TriggerMode.SoftwareRisingEdge)
            {
                if (currentValue >= StreamingInformation.TriggerSettings.LevelSoftwareTrigger_A && currentValue > lastValue)
                {
                    return true;
                }
            }
            else if (StreamingInformation.TriggerSettings.Mode == TriggerMode.SoftwareFallingEdge)
            {
                if (currentValue <= StreamingInformation.TriggerSettings.LevelSoftwareTrigger_A && currentValue < lastValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// In averaging mode the number of windows comes from a snapshot of the queue count, e.g.
        /// 250 values with a window of 100 give two means and leave 50 queued. With remainder set,
        /// whatever is left becomes one more mean. Without averaging, the queue is drained until it
        /// is empty.
        /// </summary>
        private Double[] ReadAndConvertBuffer(Int32 numberSamplesAveraging, Boolean remainder)
        {
            var tmp = new List<Double>(MemoryBuffer.Count);

            if (numberSamplesAveraging > 1)
            {
                var numberFullAverages = MemoryBuffer.Count / numberSamplesAveraging;

                for (var fullCounter = 0; fullCounter < numberFullAverages; fullCounter++)
                {
                    var sum = 0.0;
                    for (var averageCounter = 0; averageCounter < numberSamplesAveraging; averageCounter++)
                    {
                        Int32 rawValue;
                        MemoryBuffer.TryTake(out rawValue);
                        sum += Conversion.CalculateCurrent(streamingInformation: this.StreamingInformation, rawCurrentInt32: rawValue);
                    }

                    tmp.Add(sum / numberSamplesAveraging);
                }

                if (remainder)
                {
                    var sum = 0.0;
                    var remainderCounter = 0;
                    while (true)
                    {
                        Int32 rawValue;
                        if (!MemoryBuffer.TryTake(out rawValue))
                        {
                            break;
                        }
                        sum += Conversion.CalculateCurrent(streamingInformation: StreamingInformation, rawCurrentInt32: rawValue);
                        remainderCounter++;
                    }

                    if (remainderCounter > 0)
                    {
                        tmp.Add(sum / remainderCounter);
                    }
                }
            }
            else
            {
                while (true)
                {
                    Int32 rawValue;
                    if (!MemoryBuffer.TryTake(out rawValue))
                    {
                        break;
                    }
                    tmp.Add(Conversion.CalculateCurrent(streamingInformation: this.StreamingInformation, rawCurrentInt32: rawValue));
                }
            }

            return tmp.ToArray();
        }

        /// <summary>
        /// Closing the link can hand remaining records to RxDataHandler and so still into the file.
        /// Only then is the file flushed, given the trigger index for software triggers, and
        /// closed. RawDataWriter is cleared so that a later call skips the file steps.
        /// </summary>
        private void StopInternal()
        {
            Close();
            if (RawDataWriter != null)
            {
                RawDataWriter.Flush();
                if (IsSoftwareTrigger(StreamingInformation.TriggerSettings.Mode))
                {
                    Cmm4Binary.UpdateTriggerIndex(binaryWriter: RawDataWriter, triggerIndex: TriggerStatus.IndexSample);
                }

                RawDataWriter.Close();
                RawDataWriter = null;
            }
        }

        private Boolean IsHardwareTrigger(TriggerMode triggerMode)
        {
            return triggerMode == TriggerMode.HardwareRisingEdge;
        }

        private Boolean IsSoftwareTrigger(TriggerMode triggerMode)
        {
            return triggerMode == TriggerMode.SoftwareRisingEdge || triggerMode == TriggerMode.SoftwareFallingEdge;
        }

        /// <summary>
        /// Records the error for Stop and ReadCurrent and stops. It is called from the receive,
        /// timer and start paths.
        /// </summary>
        protected override void Shutdown(Exception e)
        {
            Notifier.PublishMessage($"[{ConnectionString}] [Exception: {e.Message}].");
            LastException = e;
            StopInternal();
        }

        /// <summary>
        /// Runs for each block handed on by UdpComm. In file mode the bytes are written and flushed
        /// at once. The post-trigger countdown runs before the trigger search, so the block holding
        /// the trigger does not count toward it, and streaming stops when the countdown reaches
        /// zero.
        /// </summary>
        protected override void RxDataHandler(Byte[] data)
        {
            var numberOfElements = data.Length / Cmm4Binary.BytesPerSample;

            try
            {
                if (RawDataWriter != null)
                {
                    RawDataWriter.Write(data);
                    RawDataWriter.Flush();

                    if (TriggerStatus.Found)
                    {
                        TriggerStatus.SamplesRequiredForPostBuffer -= numberOfElements;

                        if (TriggerStatus.SamplesRequiredForPostBuffer <= 0)
                        {
                            Notifier.PublishMessage("Trigger detected.");
                            StopInternal();
                        }
                    }

                    CheckSoftwareTrigger(data: data);
                }
                else
                {
                    for (var counter = 0; counter < numberOfElements; counter++)
                    {
                        var index = Cmm4Binary.BytesPerSample * counter;
                        // Keeps the low four bits of the first byte plus the next two bytes as a
                        // 20-bit value, e.g. bytes 0xA1, 0x23, 0x45 give 0x12345.
                        var currentInt32 = ((data[index] & 0x0F) << 16) | data[index + 1] << 8 | data[index + 2];

                        // TryAdd fails at once when the queue already holds 100000 values. The
                        // sample is then lost, and only the overflow flag records it.
                        if (!MemoryBuffer.TryAdd(currentInt32))
                        {
                            Status.MemoryBufferOverflow = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Shutdown(e);
            }

            // This is counted even after an exception, so the counter follows the bytes received
            // rather than the bytes stored.
            Status.SampleCounter += numberOfElements;
        }

        protected override void TickHandler()
        {
            // Progress messages stop once an error has been recorded.
            if (LastException != null)
            {
                return;
            }

            if (RawDataWriter != null)
            {
                Notifier.PublishMessage($"[{ConnectionString}] [{RawDataWriter.BaseStream.Length:n0} bytes written]");
            }
            else
            {
                Notifier.PublishMessage($"[{ConnectionString}] [{MemoryBuffer.Count:n0} elements in buffer]");
            }
        }

        private enum StreamingMode
        {
            BinaryFile = 0,
            MemoryBuffer = 1
        }

    }
}
