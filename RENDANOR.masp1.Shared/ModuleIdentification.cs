/*
 * Listens for UDP identification messages and parses them into IdentificationMessage objects.
 * ReceiveBlocking polls UdpBroadcast until a deadline and runs each received datagram through
 * Parse. It returns the first message whose Product is the CMM IV, copying its address, product
 * name and firmware version into out parameters.
 */
using RENDANOR.masp1.Shared.Base;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Identification message that modules send by UDP (the CMM IV to port 65111): ASCII text,
    /// "RENDANOR-ID" followed by key=value pairs, all separated by ';'. The keys are the fields of
    /// IdentificationMessage: Mac, Ipv4, ModuleId, FirmwareVersionMajor, FirmwareVersionMinor, SerialNumber,
    /// Product, HardwareVersionMajor, HardwareVersionMinor, SubnetMask.
    /// Example: RENDANOR-ID;Mac=00:50:C2:8E:41:07;Ipv4=192.168.0.200;ModuleId=CMM4;FirmwareVersionMajor=1;...;Product=CMM IV
    /// </summary>
    public class ModuleIdentification
    {
        public const string Signature = "RENDANOR-ID";
        public const string ProductCmmIv = "CMM IV";

        public static bool ReceiveBlocking(string host, int port, int timeoutSeconds, out string ipV4, out string productName, out int versionMajor, out int versionMinor)
        {
            ipV4 = string.Empty;
            productName = string.Empty;
            versionMajor = 0;
            versionMinor = 0;

            // The deadline is fixed once, so the total wait stays near timeoutSeconds however many
            // receive calls are needed. Each call gets only the time left, for example 2500 ms
            // when 2.5 s remain.
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < end)
            {
                UdpBroadcast.ReceiveOneMessage(host, port, (int)end.Subtract(DateTime.Now).TotalMilliseconds, out List<byte[]> messages);
                foreach (byte[] message in messages)
                {
                    IdentificationMessage identification = Parse(message);
                    // Datagrams from other products or without the signature are skipped, and
                    // listening continues.
                    if (identification != null && identification.Product == ProductCmmIv)
                    {
                        ipV4 = identification.Ipv4;
                        productName = identification.Product;
                        versionMajor = identification.FirmwareVersionMajor;
                        versionMinor = identification.FirmwareVersionMinor;
                        return true;
                    }
                }
            }
            // On false, the out parameters keep the empty and zero values set above.
            return false;
        }

        public static IdentificationMessage Parse(byte[] data)
        {
            string[] fields = Encoding.ASCII.GetString(data).Split(';');
            // The signature must be the whole first field, so a first field such as "RENDANOR-ID2"
            // is rejected.
            if (fields[0] != Signature)
            {
                return null;
            }
            IdentificationMessage message = new IdentificationMessage();
            foreach (string field in fields)
            {
                // Fields without '=' are skipped, the signature field included. The value is
                // everything after the first '=', so it may itself contain '=' characters.
                int split = field.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                string value = field.Substring(split + 1);
                // Unknown keys are ignored, and a repeated key overwrites the earlier value. A
                // non-numeric version value makes int.Parse throw out of Parse.
                switch (field.Substring(0, split))
                {
                    case "Mac": message.Mac = value; break;
                    case "Ipv4": message.Ipv4 = value; break;
                    case "ModuleId": message.ModuleId = value; break;
                    case "FirmwareVersionMajor": message.FirmwareVersionMajor = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "FirmwareVersionMinor": message.FirmwareVersionMinor = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "SerialNumber": message.SerialNumber = value; break;
                    case "Product": message.Product = value; break;
                    case "HardwareVersionMajor": message.HardwareVersionMajor = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "HardwareVersionMinor": message.HardwareVersionMinor = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "SubnetMask": message.SubnetMask = value; break;
                }
            }
            return message;
        }
    }
}
