using System;
using System.Linq;
using System.Text;

namespace Melissa.Model.ConfigMelissa2_0
{
    /// <summary>
    /// Описывает настройки и параметры конфигурации датчиков Melissa 2.0.
    /// </summary>
    public class SensorsSettings : ISection
    {
        public const int MAX_SENSORS = 64; // Максимальное количество датчиков

        /// <summary>
        /// Включить индивидуальные настройки датчиков
        /// </summary>
        public byte IndividualSettingsEnabled { get; set; }

        /// <summary>
        /// Температура перегрева стадии 1
        /// </summary>
        public byte OverheatTemperatureStage1 { get; set; } = 40;

        /// <summary>
        /// Задержка предупреждения перегрева стадии 1
        /// </summary>
        public byte OverheatAlarmDelayStage1 { get; set; } = 10;

        /// <summary>
        /// Температура перегрева стадии 2
        /// </summary>
        public byte OverheatTemperatureStage2 { get; set; } = 60;

        /// <summary>
        /// Задержка предупреждения перегрева стадии 2
        /// </summary>
        public byte OverheatAlarmDelayStage2 { get; set; } = 1;

        /// <summary>
        /// Превышение температуры
        /// </summary>
        public byte TemperatureExcess { get; set; } = 40;

        /// <summary>
        /// Задержка предупреждения превышения температуры
        /// </summary>
        public byte TemperatureExcessAlarmDelay { get; set; } = 5;

        /// <summary>
        /// Маска перегрева стадии 1
        /// </summary>
        public uint[] OverheatStage1Mask { get; set; } = new uint[2];

        /// <summary>
        /// Маска превышения температуры
        /// </summary>
        public uint[] TemperatureExcessMask { get; set; } = new uint[2];

        /// <summary>
        /// Параметры датчиков
        /// </summary>
        public SensorParameters[] SensorParametersArray { get; set; } = Enumerable.Range(0, MAX_SENSORS).Select(_ => new SensorParameters()).ToArray();

        /// <summary>
        /// Загружает параметры датчиков из массива байт.
        /// </summary>
        /// <param name="data">Массив байт, содержащий параметры датчиков.</param>
        /// <param name="offset">Смещение в массиве байт.</param>
        /// <param name="length">Длина секции в байтах.</param>
        /// <returns>Тип возврата из ISection c результатом.</returns>
        public CfgResultCode FromByteArray(byte[] data, int offset, int length)
        {
            // Only the caller's length is checked. A full read needs 7 + 16 + 64*12 = 791 bytes
            // from the offset.
            if (data.Length - offset < length)
            {
                return CfgResultCode.INVALID_SECTION_SIZE;
            }
            // A failing read returns INVALID_ARGUMENTS, but properties assigned before the failure
            // stay changed.
            try
            {
                int currentOffset = offset;
                IndividualSettingsEnabled = data[currentOffset++];
                OverheatTemperatureStage1 = data[currentOffset++];
                OverheatAlarmDelayStage1 = data[currentOffset++];
                OverheatTemperatureStage2 = data[currentOffset++];
                OverheatAlarmDelayStage2 = data[currentOffset++];
                TemperatureExcess = data[currentOffset++];
                TemperatureExcessAlarmDelay = data[currentOffset++];

                int maskLength = 2;
                // The masks are replaced with fresh two-element arrays, giving 64 bits each, one
                // per possible sensor if the bits map to sensor slots. All overheat mask words are
                // read before any excess mask word, matching the write order.
                OverheatStage1Mask = new uint[maskLength];
                TemperatureExcessMask = new uint[maskLength];
                for (int i = 0; i < maskLength; i++)
                {
                    OverheatStage1Mask[i] = BitConverter.ToUInt32(data, currentOffset);
                    currentOffset += 4;
                }
                for (int i = 0; i < maskLength; i++)
                {
                    TemperatureExcessMask[i] = BitConverter.ToUInt32(data, currentOffset);
                    currentOffset += 4;
                }

                // Always rebuilds all 64 slots, so unused sensors are still read as 12-byte
                // records: a 4-byte serial number followed by an 8-byte MAC address.
                SensorParametersArray = new SensorParameters[MAX_SENSORS];
                for (int i = 0; i < MAX_SENSORS; i++)
                {
                    SensorParametersArray[i] = new SensorParameters
                    {
                        SerialNumber = BitConverter.ToUInt32(data, currentOffset),
                        MacAddress = new byte[8]
                    };
                    currentOffset += 4;
                    Array.Copy(data, currentOffset, SensorParametersArray[i].MacAddress, 0, 8);
                    currentOffset += 8;
                }
            }
            catch
            {
                return CfgResultCode.INVALID_ARGUMENTS;
            }

            return CfgResultCode.SUCCESS;
        }

        /// <summary>
        /// Преобразует параметры датчиков в массив байт.
        /// </summary>
        /// <param name="version"></param>
        /// <returns>Массив байт, представляющий параметры датчиков.</returns>
        public byte[] ToByteArray(uint version)
        {
            byte[] buffer = new byte[0];

                buffer = buffer.Concat(new byte[] {
                       IndividualSettingsEnabled,
                       OverheatTemperatureStage1,
                       OverheatAlarmDelayStage1,
                       OverheatTemperatureStage2,
                       OverheatAlarmDelayStage2,
                       TemperatureExcess,
                       TemperatureExcessAlarmDelay
                   }).ToArray();

                // Assumes both mask arrays hold at least two elements; a shorter array throws
                // here.
                int maskLength = 2;
                for (int i = 0; i < maskLength; i++)
                {
                    buffer = buffer.Concat(BitConverter.GetBytes(OverheatStage1Mask[i])).ToArray();
                }

                for (int i = 0; i < maskLength; i++)
                {
                    buffer = buffer.Concat(BitConverter.GetBytes(TemperatureExcessMask[i])).ToArray();
                }

                // Writes MAX_SENSORS records regardless of how many are in use. Each MacAddress is
                // written at its own length, so only 8-byte addresses keep the later records
                // aligned. The array needs at least 64 elements.
                for (int i = 0; i < MAX_SENSORS; i++)
                {
                    buffer = buffer.Concat(BitConverter.GetBytes(SensorParametersArray[i].SerialNumber)).Concat(SensorParametersArray[i].MacAddress).ToArray();
                }
            return buffer;
        }
    }

    /// <summary>
    /// Описывает параметры датчика Melissa 2.0.
    /// </summary>
    public class SensorParameters
    {
        /// <summary>
        /// Серийный номер датчика.
        /// </summary>
        public uint SerialNumber { get; set; }

        /// <summary>
        /// MAC-адрес датчика.
        /// </summary>
        public byte[] MacAddress { get; set; } = new byte[8];
    }
}
