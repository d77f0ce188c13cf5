/*
 * Reads and writes the header of a binary sample file, and cuts a trigger window out of one. The
 * header holds "CMM4", a two-byte version (2.0), a reserved area whose bytes 12–19 carry the
 * trigger index, a 4-byte length, and that many bytes of serialized StreamingInformation XML;
 * five-byte samples follow to the end of the file. WriteHeader leaves the trigger index at zero
 * and UpdateTriggerIndex patches it in place later. Extract chains ReadHeader,
 * GotoFirstSampleTriggerMode and WriteHeader to copy only the samples around the trigger.
 */
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.masp1.Shared;
using System;
using System.IO;
using System.Text;

namespace RENDANOR.CmmIV.Shared
{

    public class Cmm4Binary
    {
        /// <summary>
        /// Size of one sample record; Conversion decodes records of this size.
        /// </summary>
        public const int BytesPerSample = 5;

        public static void WriteHeader(BinaryWriter binaryWriter, byte[] informationXmlByteArray)
        {
            binaryWriter.Write(Encoding.ASCII.GetBytes("CMM4"));
            binaryWriter.Write(new byte[] { 2, 0 }); // version 2.0
            binaryWriter.Write(new byte[14]); // reserved
            binaryWriter.Write(BigEndianBitConverter.GetBytes(informationXmlByteArray.Length));
            binaryWriter.Write(informationXmlByteArray);
            binaryWriter.Flush();
        }

        public static byte[] ReadHeader(BinaryReader binaryReader, out long numberSamples, out long remainder, out long triggerIndex, out StreamingInformation streamingInformation)
        {
            // 24 bytes is the header with no XML: 4 signature, 2 version, 6 reserved, 8 trigger
            // index and 4 length bytes.
            if (binaryReader.BaseStream.Length < 24)
            {
                throw new FormatException("Invalid input file.");
            }

            if (Encoding.ASCII.GetString(binaryReader.ReadBytes(4)) != "CMM4")
            {
                throw new FormatException("Invalid file signature.");
            }

            int major = binaryReader.ReadByte();
            int minor = binaryReader.ReadByte();
            // After this mapping, a version-0 file is reported as V1.0 by the check below, which
            // accepts only 2.0.
            if (major == 0)
            {
                // first version did not have a proper version header, defaulting to 1.0
                major = 1;
                minor = 0;
            }

            if (major != 2 || minor != 0)
            {
                throw new FormatException(string.Format("Binary file format (V{0}.{1}) not supported.", major, minor));
            }

            // Skips the rest of the reserved area up to offset 12, where UpdateTriggerIndex writes
            // the trigger index.
            binaryReader.BaseStream.Position += 6; // reserved bytes
            triggerIndex = BigEndianBitConverter.ToInt64(binaryReader.ReadBytes(8), 0);

            // The XML bytes are written to a fixed-name file in the temp directory and
            // deserialized from there; the raw bytes are also returned, so Extract can copy them
            // unchanged.
            string tempFile = Path.Combine(Path.GetTempPath(), "BinaryStreamingInformation.xml");
            int serializedLength = BigEndianBitConverter.ToInt32(binaryReader.ReadBytes(4), 0);
            byte[] serializedStreamingInformation = binaryReader.ReadBytes(serializedLength);
            File.WriteAllBytes(tempFile, serializedStreamingInformation);
            streamingInformation = XmlSerializer<StreamingInformation>.DeserializeFromFile(tempFile);

            // Everything after the XML counts as samples; e.g. 1003 remaining bytes give 200
            // samples with a remainder of 3 bytes.
            numberSamples = (binaryReader.BaseStream.Length - binaryReader.BaseStream.Position) / BytesPerSample;
            remainder = (binaryReader.BaseStream.Length - binaryReader.BaseStream.Position) % BytesPerSample;

            return serializedStreamingInformation;
        }


        /// <summary>
        /// Must run with the stream at the first sample, where ReadHeader leaves it, because it
        /// seeks relative to the current position. Example: trigger 100, PrePostBufferSize 30 and
        /// 120 samples give first 70 and last 119, so numberSamples becomes 50 and 350 bytes are
        /// skipped.
        /// </summary>
        public static void GotoFirstSampleTriggerMode(BinaryReader binaryReader, ref long numberSamples, long triggerIndex, StreamingInformation streamingInformation)
        {
            long first = triggerIndex - streamingInformation.PrePostBufferSize;
            long last = triggerIndex + streamingInformation.PrePostBufferSize;

            if (first < 0)
            {
                first = 0;
            }
            if (last >= numberSamples)
            {
                last = numberSamples - 1;
            }

            numberSamples = last - first + 1;

            binaryReader.BaseStream.Position += BytesPerSample * first;
        }

        public static void UpdateTriggerIndex(BinaryWriter binaryWriter, long triggerIndex)
        {
            // Restores the previous position so that sample writing can continue after the patch;
            // the stream must be seekable.
            long position = binaryWriter.BaseStream.Position;
            binaryWriter.BaseStream.Position = 12;
            binaryWriter.Write(BigEndianBitConverter.GetBytes(triggerIndex));
            binaryWriter.BaseStream.Position = position;
        }

        public static bool Extract(string inputFile, string outputFile)
        {
            using (BinaryReader binaryReader = new BinaryReader(File.Open(inputFile, FileMode.Open)))
            {
                byte[] serializedStreamingInfo = ReadHeader(binaryReader, out long numberSamples, out _, out long indexTriggerEvent, out StreamingInformation streamingInfo);
                                
                // nothing to do if we are not in trigger mode
                if(indexTriggerEvent == 0)
                {
                    return false;
                }

                GotoFirstSampleTriggerMode(binaryReader, ref numberSamples, indexTriggerEvent, streamingInfo);

                using (BinaryWriter binaryWriter = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
                {
                    // The copied header carries the same XML but a zero trigger index, because
                    // WriteHeader fills the reserved area with zeros; Extract on the output file
                    // therefore returns false.
                    WriteHeader(binaryWriter, serializedStreamingInfo);
                    binaryWriter.Write(binaryReader.ReadBytes((int)numberSamples * BytesPerSample));
                }

            }
            return true;
        }
    }
}
