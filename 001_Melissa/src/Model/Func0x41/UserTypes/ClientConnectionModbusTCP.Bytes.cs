/*
 * Converts one priority Modbus TCP client to and from its 4-byte form: the client IP address as
 * one 32-bit value handled by ModbusConvert.
 */
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
    public partial class ClientConnectionModbusTCP
    {
        public void FromByteArray(byte[] bytes, int offset)
        {
            ClientIPAddress = ModbusConvert.ToUInt32(bytes, offset);
        }

        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[4];
            ModbusConvert.PutBytes(bytes, 0, ClientIPAddress);
            return bytes;
        }
    }
}
