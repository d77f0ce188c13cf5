/*
 * Writes exported samples to a semicolon-separated text file beside the binary input, with the
 * extension changed to csv. Open creates the file and writes the header, each Write call appends
 * one line per sample, and Close ends the file, so Open must come before any Write.
 */
using System;
using System.Globalization;
using System.IO;

namespace RENDANOR.CmmIV.Shared.Export
{
    public class CsvExport : IExport
    {
        private StreamWriter TextWriter;
        private const Char Delimiter = ';';

        public void Open(String binaryFile, Boolean writeAllChannels, Int32 sampleRate_Hz)
        {
            TextWriter = File.CreateText(Path.ChangeExtension(binaryFile, "csv"));
            var header = $"Current [A] (sample rate {sampleRate_Hz:n0} Hz)";

            if (writeAllChannels)
            {
                // The three extra header columns match the four-value lines of the four-array
                // Write, so use that overload only after opening with writeAllChannels set.
                header += $"{Delimiter} Voltage drop [V]{Delimiter} Range{Delimiter} Flags";
            }

            TextWriter.WriteLine(header);
        }

        public void Write(Double[] currents)
        {
            foreach (var item in currents)
            {
                TextWriter.WriteLine(item.ToString(CultureInfo.InvariantCulture));
            }
        }

        public void Write(Double[] currents, Double[] voltageDrops, Byte[] ranges, Byte[] flags)
        {
            for (var i = 0; i < currents.Length; i++)
            {
                var current = currents[i].ToString(CultureInfo.InvariantCulture);
                var voltageDrop = voltageDrops[i].ToString(CultureInfo.InvariantCulture);
                var range = ranges[i].ToString();
                // Flags become two hex digits, e.g. 10 is written as 0x0A.
                var flag = $"0x{flags[i]:X2}";

                TextWriter.WriteLine($"{current}{Delimiter} {voltageDrop}{Delimiter} {range}{Delimiter} {flag}");
            }
        }

        public void Close()
        {
            TextWriter.Close();
        }
    }
}
