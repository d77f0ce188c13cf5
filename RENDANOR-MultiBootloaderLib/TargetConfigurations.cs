/*
 * Lists the targets the TCP updater knows, each with a device name, TCP port, flash start address,
 * flash bank and image format, and finds one by name. Get() builds a new list on every call, so
 * changing a returned object does not affect later lookups.
 */
using RENDANOR.UcCoreBoot.Lib;
using System;
using System.Collections.Generic;

namespace PririNor
{
    public enum FlashBank
    {
        Bank1,
        Bank2
    }

    public enum ImageFormat
    {
        RawBinary,
        TinyImg
    }

    public class TargetConfiguration
    {
        public string Device;
        public int Port;
        public uint StartAddress;
        public FlashBank Bank;
        public ImageFormat Format;

        public TargetConfiguration(string device, int port, uint startAddress, FlashBank bank, ImageFormat format)
        {
            Device = device;
            Port = port;
            StartAddress = startAddress;
            Bank = bank;
            Format = format;
        }
    }

    public class TargetConfigurations
    {
        public static TargetConfiguration Get(string device)
        {
            foreach (TargetConfiguration targetConfiguration in TargetConfigurations.Get())
            {
                // The match ignores case and surrounding spaces, so " ecb stm32f107" finds the
                // second entry.
                if (device.Trim().ToLower() == targetConfiguration.Device.Trim().ToLower())
                {
                    return targetConfiguration;
                }
            }

            // A name that matches no entry throws instead of returning null.
            throw new ArgumentException("Device '" + device + "' not found in configuration list.");
        }

        public static List<TargetConfiguration> Get()
        {
            return new List<TargetConfiguration>()
            {
                new TargetConfiguration("All other devices", 55111, 0x08120000, FlashBank.Bank2, ImageFormat.TinyImg),
                new TargetConfiguration("ECB STM32F107", 65000, 0x08010800, FlashBank.Bank2, ImageFormat.TinyImg),
                new TargetConfiguration("H7NetBoot (raw binary)", 55111, 0x08020000, FlashBank.Bank1, ImageFormat.RawBinary)
            };
        }
    }
}
