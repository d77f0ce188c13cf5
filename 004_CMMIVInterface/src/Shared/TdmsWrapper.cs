using System;
using System.Runtime.InteropServices;
using RENDANOR.CmmIV.Shared.Base;

namespace RENDANOR.CmmIV.Shared
{
    public class TdmsWrapper
    {
        // Create a file for writing

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CreateFile (
            string filePath,
            string fileType, // must be "TDMS"
            string name,
            string description,
            string title,
            string author,
            out IntPtr file);


        // Create a channel group

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_AddChannelGroup (
           IntPtr file,
           string name,
           string description,
           out IntPtr channelGroup);

        // Create a channel

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_AddChannel (
           IntPtr channelGroup,
           int dataType,
           string name,
           string description,
           string unitString,
           out IntPtr channel);

        // Add property to a channel

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CreateChannelPropertyDouble (
           IntPtr channel,
           string property,
           double value);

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

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_CreateChannelPropertyTimestampComponents (
           IntPtr channel,
           string property,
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

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetChannelGroups (
           IntPtr file,
           [In, Out] IntPtr[] channelGroups,
           uint numChannelGroups);

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetNumChannels (
           IntPtr channelGroup,
           out uint numChannels);

        [DllImport("TDM C DLL\\dev\\bin\\32-bit\\nilibddc.dll", CharSet = CharSet.Ansi)]
        public static extern int DDC_GetChannels(
           IntPtr channelGroup,
           [In, Out] IntPtr[] channels,
           uint numChannels);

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
            if (errorCode < 0)
            {
                var ptr = TdmsWrapper.DDC_GetLibraryErrorDescription(errorCode);
                string text = Marshal.PtrToStringAnsi(ptr);
                throw new Exception(string.Format("{0}: {1}", errorCode, text));
            }
        }
    }
}
