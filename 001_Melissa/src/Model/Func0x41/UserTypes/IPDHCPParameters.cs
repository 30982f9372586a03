/*
 * Reads and writes the 12-byte block of addresses obtained over DHCP: three 32-bit values (IP
 * address, mask, gateway) at offsets 0, 4 and 8, each converted by ModbusConvert.
 */
using ModbusLib.Utility;
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Адреса, полученные по DHCP (12 байт): IP-адрес (4), маска (4), шлюз (4).
    /// </summary>
    public class IPDHCPParameters : IParam
    {
        public UInt32 IPAddress { get; set; }
        public UInt32 SubnetMask { get; set; }
        public UInt32 Gateway { get; set; }

        /// <summary>
        /// Reads 12 bytes from offset on; the positions match the PutBytes offsets in ToByteArray.
        /// </summary>
        public void FromByteArray(byte[] bytes, int offset)
        {
            IPAddress = ModbusConvert.ToUInt32(bytes, offset);
            SubnetMask = ModbusConvert.ToUInt32(bytes, offset + 4);
            Gateway = ModbusConvert.ToUInt32(bytes, offset + 8);
        }

        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[12];
            ModbusConvert.PutBytes(bytes, 0, IPAddress);
            ModbusConvert.PutBytes(bytes, 4, SubnetMask);
            ModbusConvert.PutBytes(bytes, 8, Gateway);
            return bytes;
        }
    }
}
