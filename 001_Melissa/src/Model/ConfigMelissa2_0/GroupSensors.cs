using System;
using System.Linq;
using System.Text;

namespace Melissa.Model.ConfigMelissa2_0
{
    /// <summary>
    /// Описывает информацию о группах датчиков Melissa 2.0.
    /// </summary>
    public class GroupSensors : ISection
    {
        public const int MAX_GROUPS = 64;

        public byte TotalSensors { get; set; }
        public byte GroupCount { get; set; }
        public ushort[] GroupOffsets { get; set; } = new ushort[MAX_GROUPS];
        public byte[] GroupDescriptions { get; set; } = new byte[MAX_GROUPS * 2];

        /// <summary>
        /// Загружает информацию о группах из массива байт.
        /// </summary>
        /// <param name="data">Массив байт, содержащий информацию о группах и датчиках.</param>
        /// <param name="offset">Смещение в массиве байт.</param>
        /// <param name="length">Длина секции в байтах.</param>
        /// <returns>Тип возврата из ISection c результатом.</returns>
        public CfgResultCode FromByteArray(byte[] data, int offset, int length)
        {
            // Only the caller's length is checked. The layout read below is 2 + 64*2 + 128 = 258
            // bytes.
            if (data.Length - offset < length)
            {
                return CfgResultCode.INVALID_SECTION_SIZE;
            }
            try
            {
                int currentOffset = offset;
                // GroupCount is stored but never used to limit the loops. All 64 offset entries
                // and all 128 description bytes are always read and written.
                TotalSensors = data[currentOffset++];
                GroupCount = data[currentOffset++];
                GroupOffsets = new ushort[MAX_GROUPS];
                for (int i = 0; i < MAX_GROUPS; i++)
                {
                    GroupOffsets[i] = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                }
                // Copies into the existing GroupDescriptions array, which needs at least 128
                // bytes. These bytes are kept raw and are not parsed into GroupDescription objects
                // here.
                Array.Copy(data, currentOffset, GroupDescriptions, 0, MAX_GROUPS * 2);
            }
            catch
            {
                return CfgResultCode.INVALID_ARGUMENTS;
            }

            return CfgResultCode.SUCCESS;
        }

        /// <summary>
        /// Преобразует информацию о группах в массив байт.
        /// </summary>
        /// <param name="version"></param>
        /// <returns>Массив байт, представляющий информацию о группах.</returns>
        public byte[] ToByteArray(uint version)
        {
            byte[] buffer = new byte[0];

                buffer = buffer.Concat(new byte[] { TotalSensors, GroupCount }).ToArray();
                for (int i = 0; i < MAX_GROUPS; i++)
                {
                    buffer = buffer.Concat(BitConverter.GetBytes(GroupOffsets[i])).ToArray();
                }
                // Written at its own length; only a 128-byte array matches what FromByteArray
                // reads.
                buffer = buffer.Concat(GroupDescriptions).ToArray();

            return buffer;
        }
    }
}
