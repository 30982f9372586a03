/*
 * Reads and writes the 8-byte Ethernet interface block. The six MAC bytes are copied unchanged,
 * then come one data-rate code byte and one protocol-mask byte; no byte-order conversion is
 * involved.
 */
using System;
using System.Linq;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Параметры интерфейса Ethernet (8 байт): MAC-адрес (6), код DataRate (1), маска протоколов (1).
    /// </summary>
    public class EthernetParameters : IParam
    {
        public byte[] MACAddress { get; set; } = new byte[6];
        public byte DataRateCode { get; set; }
        public byte Protocols { get; set; }

        public void FromByteArray(byte[] bytes, int offset)
        {
            // A new array is allocated on each parse, so an array returned earlier from MACAddress
            // keeps its old contents.
            MACAddress = new byte[6];
            Array.Copy(bytes, offset, MACAddress, 0, 6);
            DataRateCode = bytes[offset + 6];
            Protocols = bytes[offset + 7];
        }

        public byte[] ToByteArray()
        {
            // The output length follows the MACAddress array: with the six-byte array from the
            // initializer or from FromByteArray it is 8 bytes, matching what FromByteArray reads.
            return MACAddress.Concat(new byte[] { DataRateCode, Protocols }).ToArray();
        }
    }
}
