/*
 * Converts the Modbus TCP server block: server IP, TCP port, then a run of 4-byte client entries,
 * one per PriorityClients slot. Each client entry is parsed and built by
 * ClientConnectionModbusTCP. The number of slots comes from the PriorityClients array length, so
 * parsing and building always cover the same count.
 */
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Server IP (4), TCP port (2), then 4 bytes per priority client; an empty slot is written as
    /// zeros.
    /// </summary>
    public partial class ModbusTCPParameters
    {
        public void FromByteArray(byte[] bytes, int offset)
        {
            ServerIPAddress = ModbusConvert.ToUInt32(bytes, offset);
            TCPPort = ModbusConvert.ToUInt16(bytes, offset + 4);
            for (int i = 0; i < PriorityClients.Length; i++)
            {
                // Each slot is replaced by a new object, so references to earlier client objects
                // are not updated.
                PriorityClients[i] = new ClientConnectionModbusTCP();
                PriorityClients[i].FromByteArray(bytes, offset + 6 + i * 4);
            }
        }

        public byte[] ToByteArray()
        {
            // Size is 6 + 4 × slots; for example, three slots give 18 bytes, with the clients at
            // 6, 10 and 14.
            byte[] bytes = new byte[6 + PriorityClients.Length * 4];
            ModbusConvert.PutBytes(bytes, 0, ServerIPAddress);
            ModbusConvert.PutBytes(bytes, 4, TCPPort);
            for (int i = 0; i < PriorityClients.Length; i++)
                PriorityClients[i]?.ToByteArray().CopyTo(bytes, 6 + i * 4);
            return bytes;
        }
    }
}
