using System;
using System.Linq;
using System.Text;

namespace Melissa.Model.ConfigMelissa2_0
{
    /// <summary>
    /// Описывает настройки и параметры обработки групп датчиков Melissa 2.0.
    /// </summary>
    public class GroupSensorsSettings : ISection
    {
        public const int MAX_GROUPS = 64; // Максимальное количество групп

        /// <summary>
        /// Максимальное относительное превышение температуры
        /// </summary>
        public byte MaxRelativeOverheat { get; set; } = 10;

        /// <summary>
        /// Задержка предупреждения относительного превышения температуры
        /// </summary>
        public byte RelativeOverheatAlarmDelay { get; set; } = 5;

        /// <summary>
        /// Маска для отключения датчика перегрева
        /// </summary>
        public uint[] DifferentialThermalProtectionMask { get; set; } = new uint[2];

        /// <summary>
        /// Настройки функционирования групп датчиков
        /// </summary>
        public GroupParameters[] GroupParametersArray { get; set; } = Enumerable.Range(0, MAX_GROUPS).Select(_ => new GroupParameters()).ToArray();

        /// <summary>
        /// Загружает настройки групп датчиков из массива байт.
        /// </summary>
        /// <param name="data">Массив байт, содержащий настройки групп датчиков.</param>
        /// <param name="offset">Смещение в массиве байт.</param>
        /// <param name="length">Длина секции в байтах.</param>
        /// <returns>Тип возврата из ISection c результатом.</returns>
        public CfgResultCode FromByteArray(byte[] data, int offset, int length)
        {
            // Only the caller's length is checked. The full layout is 2 + 8 + 64*49 = 3146 bytes,
            // where each group record is 9 single bytes plus a 40-byte name.
            if (data.Length - offset < length)
            {
                return CfgResultCode.INVALID_SECTION_SIZE;
            }
            // On a failed read the method returns INVALID_ARGUMENTS. Fields assigned before the
            // error, including a partly filled GroupParametersArray, stay as they are.
            try
            {
                int currentOffset = offset;
                MaxRelativeOverheat = data[currentOffset++];
                RelativeOverheatAlarmDelay = data[currentOffset++];
                int maskLength = 2;
                DifferentialThermalProtectionMask = new uint[maskLength];
                for (int i = 0; i < maskLength; i++)
                {
                    DifferentialThermalProtectionMask[i] = BitConverter.ToUInt32(data, currentOffset); currentOffset += 4;
                }
                GroupParametersArray = new GroupParameters[MAX_GROUPS];
                for (int i = 0; i < MAX_GROUPS; i++)
                {
                    // Inside the object initializer the reads run in source order, so the byte
                    // order here is the wire order. GroupName is decoded from the offset reached
                    // after GroupType, which is why the offset is advanced by 40 only after the
                    // object is built.
                    GroupParametersArray[i] = new GroupParameters
                    {
                        OverheatTemperatureStage1 = data[currentOffset++],
                        OverheatAlarmDelayStage1 = data[currentOffset++],
                        OverheatTemperatureStage2 = data[currentOffset++],
                        OverheatAlarmDelayStage2 = data[currentOffset++],
                        MaxRelativeOverheat = data[currentOffset++],
                        RelativeOverheatAlarmDelay = data[currentOffset++],
                        TemperatureExcess = data[currentOffset++],
                        TemperatureExcessAlarmDelay = data[currentOffset++],
                        GroupType = data[currentOffset++],
                        GroupName = Encoding.UTF8.GetString(data, currentOffset, 40).TrimEnd('\0')
                    };
                    currentOffset += 40;
                }
            }
            catch
            {
                return CfgResultCode.INVALID_ARGUMENTS;
            }

            return CfgResultCode.SUCCESS;
        }

        /// <summary>
        /// Преобразует настройки групп датчиков в массив байт.
        /// </summary>
        /// <param name="version"></param>
        /// <returns>Массив байт, представляющий настройки групп датчиков.</returns>
        public byte[] ToByteArray(uint version)
        {
            byte[] buffer = new byte[0];

            buffer = buffer.Concat(new byte[] { MaxRelativeOverheat, RelativeOverheatAlarmDelay }).ToArray();
            int maskLength = 2;
            for (int i = 0; i < maskLength; i++)
            {
                // Assumes the mask array has at least two elements.
                buffer = buffer.Concat(BitConverter.GetBytes(DifferentialThermalProtectionMask[i])).ToArray();
            }
            // Always writes 64 group records of 49 bytes each. GroupParametersArray needs at least
            // 64 non-null entries.
            for (int i = 0; i < MAX_GROUPS; i++)
            {
                buffer = buffer.Concat(new byte[] {
                GroupParametersArray[i].OverheatTemperatureStage1,
                GroupParametersArray[i].OverheatAlarmDelayStage1,
                GroupParametersArray[i].OverheatTemperatureStage2,
                GroupParametersArray[i].OverheatAlarmDelayStage2,
                GroupParametersArray[i].MaxRelativeOverheat,
                GroupParametersArray[i].RelativeOverheatAlarmDelay,
                GroupParametersArray[i].TemperatureExcess,
                GroupParametersArray[i].TemperatureExcessAlarmDelay,
                GroupParametersArray[i].GroupType
            }).ToArray();


                // The name is padded or cut to 40 bytes, so each record stays the same fixed size.
                buffer = buffer.Concat(GetFixedLengthBytes(GroupParametersArray[i].GroupName, 40)).ToArray();
            }

            return buffer;
        }

        /// <summary>
        /// Приводит строку к заданной длине, дополняя нулевыми байтами при необходимости.
        /// </summary>
        /// <param name="value">Строка, которую необходимо привести к заданной длине.</param>
        /// <param name="length">Требуемая длина строки.</param>
        /// <returns>Массив байт, представляющий строку заданной длины.</returns>
        private byte[] GetFixedLengthBytes(string value, int length)
        {
            byte[] buffer = new byte[length];
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            Array.Copy(bytes, buffer, Math.Min(bytes.Length, length));
            return buffer;
        }
    }
}
