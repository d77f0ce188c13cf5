/*
 * Converts calibration data (a yyyy-mm-dd date plus seven gains and seven offsets) between a
 * key-value text file and a binary block. On the text path, ParseFile checks every line and
 * requires each key exactly once, and Serialize then stores each value as a 32-bit fixed-point
 * integer next to the scaling factor it used. Deserialize reads the block back by dividing each
 * integer by its stored scaling factor, and its file overload writes text in the form ParseFile
 * accepts again. CheckCalibrationDate is the shared date-format check used by parsing, serializing
 * and deserializing.
 */
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.masp1.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RENDANOR.CmmIV.Shared
{
    public class Calibration
    {
        /// <summary>
        /// Every gain and offset array must have exactly this many entries; it also fixes how many
        /// values the binary block holds and which indexes (0–6) ParseFile accepts.
        /// </summary>
        private const int NumberRanges = 7;
        /// <summary>
        /// Length of a yyyy-mm-dd date; the binary block starts with this many ASCII bytes, so the
        /// scaling factors begin at offset 10.
        /// </summary>
        private const int CalibrationDateLength = 10;
        /// <summary>
        /// Returned by Deserialize when the stored bytes fail the date check; it has the right
        /// length but fails CheckCalibrationDate itself, so Serialize rejects it if it is passed
        /// back in.
        /// </summary>
        private const string InvalidCalibrationDate = "????-??-??";

        /// <summary>
        /// Malformed or incomplete text files raise FormatException from ParseFile; after a
        /// successful parse, the ArgumentException checks in the next overload cannot fire, because
        /// ParseFile has already checked the date and built seven-entry arrays.
        /// </summary>
        public static byte[] Serialize(string calFile)
        {
            ParseFile(calFile, out string calibrationDate, out double[] gains, out double[] offsets);
            return Serialize(calibrationDate, gains, offsets);
        }

        /// <summary>
        /// The scalings are fixed at 2^31 for gains and 2^24 for offsets. A gain of 1.0 is stored
        /// as 2147483648, and the unsigned field holds gains from 0 up to just under 2.0; an offset
        /// of 0.5 is stored as 8388608, and the signed field covers -128 up to just under 128.
        /// </summary>
        public static byte[] Serialize(string calibrationDate, double[] gains, double[] offsets)
        {
            if (!CheckCalibrationDate(calibrationDate))
            {
                throw new ArgumentException("Invalid format for calibration date.");
            }

            if (gains.Length != NumberRanges || offsets.Length != NumberRanges)
            {
                throw new ArgumentException("Invalid array size for gain/offset.");
            }

            var c = new CalibrationData()
            {
                CalibrationDate = calibrationDate,
                Gain = gains,
                Offset = offsets,
                GainScaling = 0x8000_0000,
                OffsetScaling = 0x0100_0000
            };

            return Serialize(c);
        }

        /// <summary>
        /// The text file is written only when the stored date passes the check; with a bad date it
        /// returns false and leaves calFile untouched, even though the gains and offsets were
        /// decoded.
        /// </summary>
        public static bool Deserialize(byte[] rawData, string calFile)
        {
            if (Deserialize(rawData, out string calibrationDate, out double[] gains, out double[] offsets))
            {
                // The NewLine inside this entry, plus the line break WriteAllLines adds, leaves an
                // empty line after the date; ParseFile skips blank lines, so the output still
                // parses.
                var lines = new List<string> { "CalibrationDate=" + calibrationDate + Environment.NewLine };
                for (int i = 0; i < gains.Length; i++)
                {
                    // Values are rounded to six decimals and written with the invariant culture,
                    // matching the invariant parse in ParseFile; "Gain[0]" still matches there
                    // because ParseFile lowercases keys.
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "Gain[{0}] = {1}", i, Math.Round(gains[i], 6)));
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "Offset[{0}] = {1}", i, Math.Round(offsets[i], 6)));
                }
                File.WriteAllLines(calFile, lines.ToArray());

                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the layout the private Serialize writes: 10 date bytes, gain scaling at offset 10,
        /// offset scaling at 14, seven gains from 18 and seven offsets from 46, 74 bytes in all.
        /// The out arrays are filled even when the date is invalid; only the return value reports
        /// the bad date.
        /// </summary>
        public static bool Deserialize(byte[] data, out string calibrationDate, out double[] gains, out double[] offsets)
        {
            string s = Encoding.ASCII.GetString(data, 0, CalibrationDateLength);
            bool validDate = CheckCalibrationDate(s);
            calibrationDate = validDate ? s : InvalidCalibrationDate;

            gains = new double[NumberRanges];
            offsets = new double[NumberRanges];

            int j = CalibrationDateLength;

            uint gainScaling = BigEndianBitConverter.ToUInt32(data, j);
            j += 4;

            uint offsetScaling = BigEndianBitConverter.ToUInt32(data, j);
            j += 4;

            for (int i = 0; i < NumberRanges; i++)
            {
                uint u = BigEndianBitConverter.ToUInt32(data, j);
                j += 4;

                // Divides by the scaling stored in the block rather than by a constant, e.g.
                // 2147483648 / 2^31 gives 1.0.
                gains[i] = (double)u / gainScaling;
            }

            for (int i = 0; i < NumberRanges; i++)
            {
                // Offsets are read as signed integers so that negative offsets survive the round
                // trip, e.g. -8388608 / 2^24 gives -0.5.
                int u = BigEndianBitConverter.ToInt32(data, j);
                j += 4;

                offsets[i] = (double)u / offsetScaling;
            }

            return validDate;
        }

        /// <summary>
        /// Every non-blank line must be "CalibrationDate=yyyy-mm-dd", "Gain[n]=x" or "Offset[n]=x",
        /// with n from 0 to 6 and keys case-insensitive. A duplicate, an unknown key, a bad index
        /// or a bad number throws FormatException with the 1-based line number; once the loop ends,
        /// any missing key throws without a line number.
        /// </summary>
        private static void ParseFile(string file, out string calibrationDate, out double[] gains, out double[] offsets)
        {
            calibrationDate = InvalidCalibrationDate;
            gains = new double[NumberRanges];
            offsets = new double[NumberRanges];

            var lines = File.ReadAllLines(file);
            bool dateSet = false;
            var gainSet = new bool[NumberRanges];
            var offsetSet = new bool[NumberRanges];

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();

                if (!string.IsNullOrWhiteSpace(line))
                {
                    // split line at equal sign
                    var stripped = line.Split('=');
                    // A line with no '=' is rejected, and so is a value that itself contains '=',
                    // because it splits into more than two parts.
                    if (stripped.Length != 2)
                    {
                        ThrowError(i, "Key-value pair expected.");
                    }

                    string key = stripped[0].Trim().ToLower();
                    string value = stripped[1].Trim();

                    if (key == "calibrationdate")
                    {
                        if (dateSet)
                        {
                            ThrowError(i, "Calibration date already set.");
                        }
                        dateSet = true;

                        if (!CheckCalibrationDate(value))
                        {
                            ThrowError(i, "Invalid format for calibration date.");
                        }

                        calibrationDate = value;
                    }
                    else
                    {
                        int i1 = key.IndexOf('[');
                        int i2 = key.IndexOf(']');
                        // A '[' must come before a ']', so keys such as "gain3" or "gain]3[" are
                        // rejected.
                        if (i1 < 0 || i2 < 0 || i2 < i1)
                        {
                            ThrowError(i, "Unknown key, array delimiter not found.");
                        }

                        // The text between the brackets is parsed with the current culture's
                        // integer rules, so surrounding spaces, as in "gain[ 2 ]", are allowed.
                        if (!int.TryParse(key.Substring(i1 + 1, i2 - i1 - 1), out int index))
                        {
                            ThrowError(i, "Cannot parse index.");
                        }

                        if (index < 0 || index >= NumberRanges)
                        {
                            ThrowError(i, "Index out of range.");
                        }

                        if (key.Contains(","))
                        {
                            ThrowError(i, "Invalid decimal separator.");
                        }

                        // NumberStyles.Float with the invariant culture accepts forms like
                        // "-1.5e-3", but not thousands separators or a ',' decimal separator.
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                        {
                            ThrowError(i, "Cannot parse value.");
                        }

                        // Only the name before '[' decides between gain and offset; text after ']'
                        // is ignored, so "gain[1]x" still counts as gain 1.
                        key = key.Substring(0, i1).Trim();

                        if (key == "gain")
                        {
                            if (gainSet[index])
                            {
                                ThrowError(i, string.Format("Gain {0} already set.", index));
                            }
                            gainSet[index] = true;
                            gains[index] = val;
                        }
                        else if (key == "offset")
                        {
                            if (offsetSet[index])
                            {
                                ThrowError(i, string.Format("Offset {0} already set.", index));
                            }
                            offsetSet[index] = true;
                            offsets[index] = val;
                        }
                        else
                        {
                            ThrowError(i, "Unkown key.");
                        }
                    }
                }
            }

            // Completeness is checked only after every line is read, so keys may appear in any
            // order.
            if (!dateSet)
            {
                ThrowError(-1, "No key for calibration date found.");
            }

            for (int i = 0; i < gainSet.Length; i++)
            {
                if (!gainSet[i])
                {
                    ThrowError(-1, string.Format("No key for gain {0} found.", i));
                }
            }

            for (int i = 0; i < offsetSet.Length; i++)
            {
                if (!offsetSet[i])
                {
                    ThrowError(-1, string.Format("No key for offset {0} found.", i));
                }
            }
        }

        /// <summary>
        /// Checks only the shape dddd-dd-dd, so "9999-99-99" passes; char.IsDigit also accepts
        /// non-ASCII Unicode decimal digits.
        /// </summary>
        private static bool CheckCalibrationDate(string text)
        {
            if (text.Length != CalibrationDateLength)
            {
                return false;
            }
            // true marks a position that must hold a digit, false a position that must hold '-'
            // (indexes 4 and 7).
            bool[] digit = new bool[]
            {
                true, true, true, true, false,
                true, true, false,
                true, true
            };
            for (int i = 0; i < CalibrationDateLength; i++)
            {
                if (digit[i])
                {
                    if (!char.IsDigit(text[i]))
                    {
                        return false;
                    }
                }
                else
                {
                    if (text[i] != '-')
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// i is the zero-based line index and is shown 1-based; a negative i drops the line prefix
        /// for errors that concern the whole file. This method always throws.
        /// </summary>
        private static void ThrowError(int i, string text)
        {
            if (i >= 0)
            {
                throw new FormatException(string.Format("Failed to parse line {0}: {1}.", i + 1, text));
            }
            else
            {
                throw new FormatException(text);
            }
        }

        /// <summary>
        /// Writes the date bytes, then both scaling factors, then all gains, then all offsets,
        /// which is the order Deserialize reads them in; it does not check array lengths itself and
        /// depends on the public overload for that.
        /// </summary>
        private static byte[] Serialize(CalibrationData calibrationData)
        {
            var list = new List<byte>();

            // fixed date format yyyy-mm-dd 
            list.AddRange(Encoding.ASCII.GetBytes(calibrationData.CalibrationDate));

            list.AddRange(BigEndianBitConverter.GetBytes(calibrationData.GainScaling));
            list.AddRange(BigEndianBitConverter.GetBytes(calibrationData.OffsetScaling));

            // gains (unsigned integers)
            for (int i = 0; i < NumberRanges; i++)
            {
                // Each gain is rounded to the nearest step of 2^-31 (about 4.7e-10) using
                // Math.Round's default half-to-even rule.
                uint scaled = (uint)Math.Round(calibrationData.Gain[i] * calibrationData.GainScaling);
                list.AddRange(BigEndianBitConverter.GetBytes(scaled));
            }

            // offsets (signed integers)
            for (int i = 0; i < NumberRanges; i++)
            {
                // Offset steps are 2^-24 (about 6e-8); the signed cast keeps negative offsets.
                int scaled = (int)Math.Round(calibrationData.Offset[i] * calibrationData.OffsetScaling);
                list.AddRange(BigEndianBitConverter.GetBytes(scaled));
            }

            return list.ToArray();
        }
    }
}
