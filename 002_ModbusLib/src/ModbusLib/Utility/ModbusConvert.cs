/*
 * Reads and writes integers in Modbus buffers. Every reader goes through Read, which takes the
 * bytes at positions remapped by SwapFormat and builds the value most significant first; every
 * writer goes through Write, which always stores big endian. Neither checks bounds, so offset plus
 * size must lie inside the buffer or indexing throws.
 */
namespace ModbusLib.Utility
{
    /// <summary>
    /// Чтение и запись чисел в буфер Modbus, по умолчанию Big Endian
    /// </summary>
    public static class ModbusConvert
    {
        /// <summary>
        /// Значение из size байт буфера с учетом порядка байт
        /// </summary>
        private static ulong Read(byte[] buf, int offset, int size, SwapFormat format)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                // For size 4, LittleEndian maps positions 0..3 to 3,2,1,0, BigEndianByteSwap XORs
                // with 1 to get 1,0,3,2, and LittleEndianByteSwap gives 2,3,0,1; bytes 01 02 03 04
                // read as BigEndianByteSwap give 0x02010403.
                int index = i;
                if (format == SwapFormat.LittleEndian || format == SwapFormat.LittleEndianByteSwap)
                    index = size - 1 - index;
                if (format == SwapFormat.BigEndianByteSwap || format == SwapFormat.LittleEndianByteSwap)
                    index ^= 1;
                // Each step shifts in the next byte as the lowest one, so the first byte taken
                // ends up most significant.
                value = (value << 8) | buf[offset + index];
            }
            return value;
        }

        public static ushort ToUInt16(byte[] buf, int offset, SwapFormat format = SwapFormat.BigEndian)
        {
            return (ushort)Read(buf, offset, 2, format);
        }

        public static uint ToUInt32(byte[] buf, int offset, SwapFormat format = SwapFormat.BigEndian)
        {
            return (uint)Read(buf, offset, 4, format);
        }

        public static int ToInt32(byte[] buf, int offset, SwapFormat format = SwapFormat.BigEndian)
        {
            // The cast keeps the bits, so bytes FF FF FF FE read as -2.
            return (int)Read(buf, offset, 4, format);
        }

        public static ulong ToUInt64(byte[] buf, int offset, SwapFormat format = SwapFormat.BigEndian)
        {
            return Read(buf, offset, 8, format);
        }

        public static long ToInt64(byte[] buf, int offset, SwapFormat format = SwapFormat.BigEndian)
        {
            return (long)Read(buf, offset, 8, format);
        }

        /// <summary>
        /// Запись size младших байт значения в буфер, старший байт первым
        /// </summary>
        private static void Write(byte[] buf, int offset, ulong value, int size)
        {
            // Fills from the last byte backwards: 0x1234 with size 2 stores 0x12 at offset and
            // 0x34 at offset+1.
            for (int i = size - 1; i >= 0; i--)
            {
                buf[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        public static void PutBytes(byte[] buf, int offset, byte value)
        {
            buf[offset] = value;
        }

        public static void PutBytes(byte[] buf, int offset, ushort value)
        {
            Write(buf, offset, value, 2);
        }

        public static void PutBytes(byte[] buf, int offset, uint value)
        {
            Write(buf, offset, value, 4);
        }

        public static void PutBytes(byte[] buf, int offset, int value)
        {
            // The uint cast keeps the bits, so -2 is written as FF FF FF FE.
            Write(buf, offset, (uint)value, 4);
        }
    }
}
