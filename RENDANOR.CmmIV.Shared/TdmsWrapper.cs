/*
 * Declares P/Invoke entry points into a native TDMS library so that managed code can create, fill,
 * save and read back TDMS files. Handles are opaque IntPtr values returned through out parameters
 * and passed back unchanged: a file handle yields groups, and a group handle yields channels,
 * which then take properties and data. Reading opens a file with DDC_OpenFileEx and uses
 * count-then-fill getter pairs for groups, channels, properties and values. Each function returns
 * an int status that CheckResult turns into an exception when it is negative, and strings are
 * marshaled as ANSI.
 */
using System;
using System.Runtime.InteropServices;
using RENDANOR.CmmIV.Shared.Base;

namespace RENDANOR.CmmIV.Shared
{
    public class TdmsWrapper
    {
        // Data types of the TDM C DLL (DDCDataType).
        public enum TdmsType
        {
            /// <summary>
            /// These numbers are the codes the native library receives, not a sequence; changing
            /// one changes the channel type actually created.
            /// </summary>
            kTdmsDataTypeU8 = 5,
            kTdmsDataTypeI16 = 2,
            kTdmsDataTypeI32 = 3,
            kTdmsDataTypeFloat = 9,
            kTdmsDataTypeDouble = 10,
            kTdmsDataTypeString = 23,
            kTdmsDataTypeTimestamp = 30
        }

        // Create a file for writing

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CreateFile (
            string file,
            string documentTypeDescriptor, // must be "TDMS"
            string application,
            string version,
            string title,
            string author,
            out IntPtr theFile);


        // Create a channel group

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_AddChannelGroup (
           IntPtr theFile,
           string name,
           string description,
           out IntPtr theGroup);

        // Create a channel

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_AddChannel (
           IntPtr group,
           TdmsType type,
           string name,
           string description,
           string units,
           out IntPtr theChannel);

        // Add property to a channel

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CreateChannelPropertyDouble (
           IntPtr channel,
           string name,
           double value);

        /// <summary>
        /// Property calls take a channel handle from DDC_AddChannel and attach one named value of
        /// the matching type.
        /// </summary>
        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CreateChannelPropertyString (
           IntPtr channel,
           string property,
           string value);

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CreateChannelPropertyInt32 (
           IntPtr channel,
           string property,
           int value);

        /// <summary>
        /// The timestamp is passed as separate calendar fields, with fractional seconds carried in
        /// milliSecond as a double.
        /// </summary>
        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CreateChannelPropertyTimestampComponents (
           IntPtr channel,
           string name,
           uint year,
           uint month,
           uint day,
           uint hour,
           uint minute,
           uint second,
           double milliSecond);


        // Write data to a channel

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_AppendDataValues (
           IntPtr channel,
           double[] values,
           int numValues);

        /// <summary>
        /// These overloads marshal short[] and byte[] arrays; numValues tells the native side how
        /// many elements to read, so it must not exceed the array length.
        /// </summary>
        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_AppendDataValues(
           IntPtr channel,
           short[] values,
           int numValues);

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_AppendDataValues(
           IntPtr channel,
           byte[] values,
           int numValues);

        // Save all data to file

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_SaveFile (
           IntPtr file);

        // Close file
        // The file is available for opening in TDM Excel Add-In, LabVIEW, DIAdem or Python

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CloseFile (
           IntPtr file);

        // Get Library Error Description

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr DDC_GetLibraryErrorDescription (
           int  errorCode);

        // Open File

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_OpenFileEx (
           string filePath,
           string fileType,
           int readOnly,
           out IntPtr file);

        // Getters

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetNumChannelGroups (
           IntPtr file,
           out uint numChannelGroups);

        /// <summary>
        /// The caller allocates channelGroups using the count from DDC_GetNumChannelGroups; [In,
        /// Out] lets the native side write the handles into that array.
        /// </summary>
        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetChannelGroups (
           IntPtr file,
           [In, Out] IntPtr[] channelGroups,
           uint numChannelGroups);

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetNumChannels (
           IntPtr channelGroup,
           out uint numChannels);

        /// <summary>
        /// Same count-then-fill pattern as for groups, sized by DDC_GetNumChannels for one group
        /// handle.
        /// </summary>
        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetChannels(
           IntPtr channelGroup,
           [In, Out] IntPtr[] channels,
           uint numChannels);

        /// <summary>
        /// Supplies the size of the byte buffer that DDC_GetChannelProperty then fills in place.
        /// </summary>
        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetChannelStringPropertyLength(
           IntPtr channel,
           string property,
           out uint length);

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetChannelProperty(
           IntPtr channel,
           string property,
           [In, Out] byte[] value,
           uint length);

        /// <summary>
        /// The count is a long, while DDC_GetDataValuesDouble takes a uint start and count, so one
        /// read covers at most uint.MaxValue values.
        /// </summary>
        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetNumDataValues(
           IntPtr channel,
           out long numValues);

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetDataValuesDouble(
           IntPtr channel,
           uint indexOfFirstValueToGet,
           uint numValuesToGet,
           [In, Out] double[] values);


        // check errors
        public static void CheckResult(int errorCode)
        {
            // Only negative codes count as errors; zero and positive return values pass silently.
            if (errorCode < 0)
            {
                var ptr = TdmsWrapper.DDC_GetLibraryErrorDescription(errorCode);
                // The description pointer is read as an ANSI string, and the exception message
                // takes the form "code: description".
                string text = Marshal.PtrToStringAnsi(ptr);
                throw new Exception(string.Format("{0}: {1}", errorCode, text));
            }
        }
    }
}
