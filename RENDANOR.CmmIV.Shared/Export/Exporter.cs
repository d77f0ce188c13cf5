/*
 * Converts a recorded binary file into another format through an IExport writer. Start reads the
 * file header and can skip to the trigger position. It then reads the samples in chunks, converts
 * each chunk to currents and the other channels, counts status flags, and either averages the
 * currents down to a lower rate or passes them on unchanged. The writer is opened with the
 * resulting rate, written chunk by chunk and closed, and an optional text log with the counts
 * follows. The sample-rate helpers turn enum names into hertz and derive the averaging window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.masp1.Shared;

namespace RENDANOR.CmmIV.Shared.Export
{
    public class Exporter
    {
        /// <summary>
        /// Shortcut for a TDMS export at the full rate, with the trigger index ignored and no log.
        /// </summary>
        public static void Start(String binFile, Boolean writeAllChannels)
        {
            Start(export: new TdmsExport(), exportOptions: new ExportOptions(
                inputBinary: binFile, downSampleRate: DownSampleRate.NoDownsampling, writeLog: false,
                writeAllChannels: writeAllChannels, ignoreTriggerEvent: true, additionalText: String.Empty));
        }

        public static void Start(IExport export, ExportOptions exportOptions)
        {
            // Averaging produces only currents, so it cannot be combined with the four-channel
            // output.
            if (exportOptions.DownSampleRate != DownSampleRate.NoDownsampling && exportOptions.WriteAllChannels)
            {
                throw new ArgumentException("Averaging caluclation not supported when writing all channels.");
            }

            using (var binaryReader = new BinaryReader(File.Open(exportOptions.InputBinary, FileMode.Open)))
            {
                Int64 numberSamples, remainder, triggerIndex;
                StreamingInformation streamingInformation;
                Cmm4Binary.ReadHeader(binaryReader: binaryReader, numberSamples: out numberSamples, remainder: out remainder, triggerIndex: out triggerIndex,
                    streamingInformation: out streamingInformation);

                // With a zero index the trigger branch is skipped and export starts at the first
                // stored sample.
                if (exportOptions.IgnoreTriggerEvent)
                {
                    triggerIndex = 0;
                }

                if (triggerIndex > 0)
                {
                    // Moves the reader to the first sample at the trigger and may change
                    // numberSamples, which bounds the loop below.
                    Cmm4Binary.GotoFirstSampleTriggerMode(binaryReader: binaryReader, numberSamples: ref numberSamples, triggerIndex: triggerIndex,
                        streamingInformation: streamingInformation);
                }

                Int32 numberSamplesAveraging, selectedSampleRate;
                var averagingCalculationRequested = DetermineNumberOfSamplesForAveraging(sampleRate: streamingInformation.SampleRate, downSampleRate: exportOptions.DownSampleRate,
                    numberSamplesAveraging: out numberSamplesAveraging, selectedSampleRate: out selectedSampleRate);

                // The chunk size is the averaging window times a power of ten, at least 100000
                // samples. For example, a window of 3 grows 3, 30, ..., 300000, and a window of 1
                // gives 100000.
                var chunkSize = numberSamplesAveraging;
                while (chunkSize < 100000)
                {
                    chunkSize *= 10;
                }

                export.Open(exportOptions.InputBinary, exportOptions.WriteAllChannels, sampleRate_Hz: selectedSampleRate);

                Int64 controlOffCounter = 0, bufferFullCounter = 0, dropTooHighCounter = 0, negativeCurrentCounter = 0;
                Int64 counterSamples = 0;
                Int32 progress = -1;
                var averagedCurrents = new List<Double>(chunkSize);
                // sum and sumCounter carry a partial averaging window from one chunk into the
                // next.
                var sum = 0.0;var sumCounter = 0;
                while (counterSamples < numberSamples)
                {
                    // Progress is a whole percentage, and a message is published only when it
                    // changes. With numberSamples at zero the loop never runs, so this never
                    // divides by zero.
                    var currentProgress = (Int32)((100 * counterSamples) / numberSamples);
                    if (currentProgress != progress)
                    {
                        Notifier.PublishMessage($"{counterSamples:n0}/{numberSamples:n0} ({currentProgress} %){exportOptions.AdditionalText}");
                        progress = currentProgress;
                    }

                    var remaining = numberSamples - counterSamples;
                    // The last chunk may be shorter than chunkSize.
                    if (remaining > chunkSize)
                    {
                        remaining = chunkSize;
                    }

                    var data = binaryReader.ReadBytes(Cmm4Binary.BytesPerSample * (Int32)remaining);

                    Double[] currents;
                    Byte[] ranges, flags;
                    Double[] voltageDrops;
                    Conversion.ProcessRecords(hardwareRevision: streamingInformation.HardwareRevision, data: data, gains: streamingInformation.Gains, offsets: streamingInformation.Offsets,
                                              currents: out currents, voltageDrops: out voltageDrops, ranges: out ranges, flags: out flags);

                    // One flag byte can have several bits set, so one sample may raise more than
                    // one counter.
                    foreach (var flag in flags)
                    {
                        if ((flag & (Byte)CurrentFlags.ControlOff) > 0)
                        {
                            controlOffCounter++;
                        }

                        if ((flag & (Byte)CurrentFlags.BufferFull) > 0)
                        {
                            bufferFullCounter++;
                        }

                        if ((flag & (Byte)CurrentFlags.DropTooHigh) > 0)
                        {
                            dropTooHighCounter++;
                        }

                        if ((flag & (Byte)CurrentFlags.NegativeCurrent) > 0)
                        {
                            negativeCurrentCounter++;
                        }
                    }

                    if (averagingCalculationRequested)
                    {
                        foreach (var current in currents)
                        {
                            sum += current;
                            // Each full window emits its mean. With a window of 100, samples 1 to
                            // 100 give one value and the count starts again.
                            if (++sumCounter >= numberSamplesAveraging)
                            {
                                averagedCurrents.Add(sum / sumCounter);
                                sumCounter = 0;
                                sum = 0;
                            }
                        }

                        // Only the means completed in this chunk are written, and there may be
                        // none. The list is then cleared for the next chunk.
                        export.Write(currents: averagedCurrents.ToArray());
                        averagedCurrents.Clear();
                    }
                    else if (exportOptions.WriteAllChannels)
                    {
                        export.Write(currents: currents, voltageDrops: voltageDrops, ranges: ranges, flags: flags);
                    }
                    else
                    {
                        export.Write(currents: currents);
                    }

                    counterSamples += remaining;
                }

                // A partial window left after the last chunk is written as the mean of the samples
                // it holds, e.g. 40 samples in a window of 100 give one value averaged over 40.
                if (sumCounter > 0)
                {
                    export.Write(currents: new[] { sum / sumCounter });
                }

                // The writer is closed before the log is written.
                export.Close();

                if (exportOptions.WriteLog)
                {
                    // The log sits beside the input with the extension txt. The remainder and
                    // averaging lines appear only when they apply.
                    using (var textWriter = new StreamWriter(Path.ChangeExtension(exportOptions.InputBinary, "txt")))
                    {
                        textWriter.WriteLine($"Number samples:           {numberSamples:n0}");

                        if (remainder != 0)
                        {
                            textWriter.WriteLine($"Remainder:                {remainder:n0}");
                        }

                        if (numberSamplesAveraging > 1)
                        {
                            textWriter.WriteLine($"Number samples averaging: {numberSamplesAveraging:n0}");
                        }

                        textWriter.WriteLine($"CMM off counter:          {controlOffCounter:n0}");
                        textWriter.WriteLine($"Buffer full counter:      {bufferFullCounter:n0}");
                        textWriter.WriteLine($"Drop too high counter:    {dropTooHighCounter:n0}");
                        textWriter.WriteLine($"Negative current counter: {negativeCurrentCounter:n0}");
                    }
                }

                Notifier.PublishMessage("Completed.");
            }
        }

        public static Int32 GetSampleRate(SampleRate sampleRate)
        {
            return GetSampleRate(sampleRate.ToString());
        }

        /// <summary>
        /// When no downsampling is asked, returns false with a window of 1 and the device rate.
        /// Otherwise the window is the device rate divided by the target rate, e.g. 10000 Hz down
        /// to 100 Hz gives a window of 100 and a rate of 100. A target that does not divide the
        /// device rate evenly throws ArgumentException.
        /// </summary>
        public static Boolean DetermineNumberOfSamplesForAveraging(SampleRate sampleRate, DownSampleRate downSampleRate, out Int32 numberSamplesAveraging, out Int32 selectedSampleRate)
        {
            var informationSampleRate = GetSampleRate(sampleRate);

            numberSamplesAveraging = 1;
            selectedSampleRate = informationSampleRate;
            if (downSampleRate == DownSampleRate.NoDownsampling)
            {
                return false;
            }

            var calculateSampleRate = GetSampleRate(downSampleRate);
            if (informationSampleRate % calculateSampleRate != 0)
            {
                throw new ArgumentException("Failed to calculate number of samples for averaging.");
            }

            numberSamplesAveraging = informationSampleRate / calculateSampleRate;
            selectedSampleRate = calculateSampleRate;
            return true;
        }

        private static Int32 GetSampleRate(DownSampleRate downSampleRate)
        {
            return GetSampleRate(downSampleRate.ToString());
        }

        /// <summary>
        /// Turns a rate name into hertz. kHz is tested first because it also contains Hz,
        /// underscores become decimal points, and the number is parsed with the invariant culture
        /// and scaled. For example, 2_5kHz gives 2.5 times 1000, which is 2500. The cast drops any
        /// fraction.
        /// </summary>
        private static Int32 GetSampleRate(String sampleRate)
        {
            Int32 factor = 1;
            if (sampleRate.Contains("kHz"))
            {
                factor = 1000;
                sampleRate = sampleRate.Replace("kHz", String.Empty);
            }
            else
            {
                sampleRate = sampleRate.Replace("Hz", String.Empty);
            }

            sampleRate = sampleRate.Replace("_", ".");
            var value = Decimal.Parse(sampleRate, CultureInfo.InvariantCulture);

            return (Int32)(factor * value);
        }
    }
}
