namespace ModbusLib.Utility
{
    /// <summary>
    /// CRC-16/MODBUS (полином 0xA001, начальное значение 0xFFFF), в кадре младший байт первым
    /// </summary>
    internal static class Crc
    {
        /// <summary>
        /// Расчет CRC по первым length байтам буфера
        /// </summary>
        public static ushort Crc16(byte[] buffer, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Проверка CRC кадра длиной length: последние два байта - CRC остальных
        /// </summary>
        public static bool CrcCheck(byte[] buffer, int length)
        {
            if (buffer == null || length < 3 || length > buffer.Length)
                return false;
            ushort crc = Crc16(buffer, length - 2);
            return buffer[length - 2] == (byte)(crc & 0xFF) && buffer[length - 1] == (byte)(crc >> 8);
        }
    }
}
