/*
 * Holds the settings of one export run in public fields set once by the constructor.
 * Exporter.Start reads them to choose the input, averaging, channels, log and trigger handling.
 */
using System;
using RENDANOR.CmmIV.Shared.Base;

namespace RENDANOR.CmmIV.Shared.Export
{
    public class ExportOptions
    {
        public String InputBinary;
        public DownSampleRate DownSampleRate;
        public Boolean WriteAllChannels;
        public Boolean WriteLog;
        public Boolean IgnoreTriggerEvent;
        /// <summary>
        /// Appended to every progress message.
        /// </summary>
        public String AdditionalText;

        public ExportOptions(String inputBinary, DownSampleRate downSampleRate, Boolean writeLog, Boolean writeAllChannels, Boolean ignoreTriggerEvent, String additionalText)
        {
            this.InputBinary = inputBinary;
            this.DownSampleRate = downSampleRate;
            this.WriteLog = writeLog;
            this.WriteAllChannels = writeAllChannels;
            this.IgnoreTriggerEvent = ignoreTriggerEvent;
            this.AdditionalText = additionalText;
        }
    }
}
