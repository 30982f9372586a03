/*
 * Reads and writes the 17-byte IP protocol block: four 32-bit addresses through ModbusConvert at
 * offsets 0, 4, 8 and 12, then a DHCP flag byte at 16.
 */
using ModbusLib.Utility;
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Параметры протокола IP (17 байт): IP-адрес (4), маска (4), шлюз (4), DNS (4), флаг DHCP (1).
    /// </summary>
    public class IPParameters : IParam
    {
        public UInt32 IPAddress { get; set; }
        public UInt32 SubnetMask { get; set; }
        public UInt32 Gateway { get; set; }
        public UInt32 DNSServer { get; set; }
        public bool FlagDHCP { get; set; }

        public void FromByteArray(byte[] bytes, int offset)
        {
            IPAddress = ModbusConvert.ToUInt32(bytes, offset);
            SubnetMask = ModbusConvert.ToUInt32(bytes, offset + 4);
            Gateway = ModbusConvert.ToUInt32(bytes, offset + 8);
            DNSServer = ModbusConvert.ToUInt32(bytes, offset + 12);
            // Any non-zero flag byte means DHCP is on. ToByteArray writes only 0 or 1, so a device
            // value such as 2 is written back as 1.
            FlagDHCP = bytes[offset + 16] != 0;
        }

        /// <summary>
        /// 4 × 4 address bytes + 1 flag byte = 17.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[17];
            ModbusConvert.PutBytes(bytes, 0, IPAddress);
            ModbusConvert.PutBytes(bytes, 4, SubnetMask);
            ModbusConvert.PutBytes(bytes, 8, Gateway);
            ModbusConvert.PutBytes(bytes, 12, DNSServer);
            bytes[16] = (byte)(FlagDHCP ? 1 : 0);
            return bytes;
        }
    }
}
