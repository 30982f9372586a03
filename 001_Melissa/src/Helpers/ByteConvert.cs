using System;
using System.Text;
using ModbusLib.Utility;

namespace Melissa.Helpers
{
    /// <summary>
    /// Чтение и запись чисел и строк в буферах обмена с прибором: без суффикса - старший байт
    /// первым (как в регистрах Modbus), _Reverse - младший байт первым
    /// </summary>
    public static class ByteConvert
    {
        public static ushort ReadUInt16FromBuff(byte[] buff, int offset)
        {
            return ModbusConvert.ToUInt16(buff, offset);
        }

        public static short ReadInt16FromBuff(byte[] buff, int offset)
        {
            return (short)ModbusConvert.ToUInt16(buff, offset);
        }

        public static uint ReadUInt32FromBuff(byte[] buff, int offset)
        {
            return ModbusConvert.ToUInt32(buff, offset);
        }

        public static int ReadInt32FromBuff(byte[] buff, int offset = 0)
        {
            return ModbusConvert.ToInt32(buff, offset);
        }

        public static ulong ReadUInt64FromBuff(byte[] buff, int offset)
        {
            return ModbusConvert.ToUInt64(buff, offset);
        }

        public static void WriteInt32ToBuff(ref byte[] buff, int offset, int value)
        {
            ModbusConvert.PutBytes(buff, offset, value);
        }

        public static void WriteUint32ToBuff(ref byte[] buff, int offset, uint value)
        {
            ModbusConvert.PutBytes(buff, offset, value);
        }

        public static ushort ReadUInt16FromBuff_Reverse(byte[] buff, int offset)
        {
            return ModbusConvert.ToUInt16(buff, offset, SwapFormat.LittleEndian);
        }

        public static ulong ReadUInt64FromBuff_Reverse(byte[] buff, int offset)
        {
            return ModbusConvert.ToUInt64(buff, offset, SwapFormat.LittleEndian);
        }

        /// <summary>
        /// CRC в конце конфигурации записан младшим байтом вперёд
        /// </summary>
        public static ushort ReadСrc16FromBuff(byte[] buff, short offset)
        {
            return ReadUInt16FromBuff_Reverse(buff, offset);
        }

        /// <summary>
        /// Значение count бит, начиная с бита start (0 - младший)
        /// </summary>
        public static int GetValFromBits(int value, int start, int count)
        {
            return (value >> start) & ((1 << count) - 1);
        }

        /// <summary>
        /// Строка UTF-8 из поля фиксированной длины, до первого нулевого байта
        /// </summary>
        public static string GetStringWithoutZeroes(byte[] buff)
        {
            return GetStringWithoutZeroes(buff, 0, buff.Length);
        }

        public static string GetStringWithoutZeroes(byte[] buff, int offset, int length)
        {
            int end = Array.IndexOf(buff, (byte)0, offset, length);
            return Encoding.UTF8.GetString(buff, offset, (end < 0 ? offset + length : end) - offset);
        }

        /// <summary>
        /// Записывает строку в UTF-8 в существующий массив, обрезая по его длине; остаток заполняется нулями
        /// </summary>
        public static void CopyStringToByteBuff(ref byte[] buff, string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(buff, 0, buff.Length);
            Array.Copy(bytes, buff, Math.Min(bytes.Length, buff.Length));
        }

        /// <summary>
        /// Полный адрес датчика: 20 десятичных цифр (короткий адрес - последние 6)
        /// </summary>
        public static string GetFullMacString(ulong mac)
        {
            return string.Format("{0:d20}", mac);
        }
    }
}
