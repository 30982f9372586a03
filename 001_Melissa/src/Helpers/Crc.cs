namespace Melissa.Helpers
{
    /// <summary>
    /// CRC-16/MODBUS (полином 0xA001, начальное значение 0xFFFF) конфигурации и записей журнала прибора
    /// </summary>
    public class Crc
    {
        public ushort crc16(byte[] buff, uint len)
        {
            return crc16(buff, 0, len);
        }

        /// <summary>
        /// CRC len байт буфера, начиная с offset
        /// </summary>
        public ushort crc16(byte[] buff, int offset, uint len)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + len; i++)
            {
                crc ^= buff[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
