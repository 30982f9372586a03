using ModbusLib.Utility;

// В пространстве Melissa, чтобы расширения были видны из всех Melissa.* без using
namespace Melissa
{
    /// <summary>
    /// Числа из буфера прибора 2.0, старший байт первым (как в заголовке и записях журнала)
    /// </summary>
    public static class ByteArrayExtensions
    {
        public static ushort ToUInt16(this byte[] buff, int offset)
        {
            return ModbusConvert.ToUInt16(buff, offset);
        }

        public static uint ToUInt32(this byte[] buff, int offset)
        {
            return ModbusConvert.ToUInt32(buff, offset);
        }

        public static ulong ToUInt64(this byte[] buff, int offset)
        {
            return ModbusConvert.ToUInt64(buff, offset);
        }
    }
}
