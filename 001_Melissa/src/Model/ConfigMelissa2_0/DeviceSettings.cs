using System;
using System.Linq;
using System.Text;

namespace Melissa.Model.ConfigMelissa2_0
{
    /// <summary>
    /// Описывает настройки и параметры конфигурации устройства Melissa 2.0.
    /// Версия 1 - основная версия структуры конфигурации устройства.
    /// </summary>
    public class DeviceSettings : ISection
    {
        public const int MAX_SENSORS = 64; // Максимальное количество датчиков
        public const int MAX_GROUPS = 64; // Максимальное количество групп

        /// <summary>
        /// Версия структуры конфигурации.
        /// </summary>
        public uint Version { get; set; } = 1;

        /// <summary>
        /// код шкафа измерительного Мелисса 2.0 - определяется количеством и типами датчиков
        /// </summary>
        public byte DeviceSeriesCode { get; set; }

        /// <summary>
        /// код исполнения шкафа измерительного Мелисса 2.0
        /// </summary>
        public byte DeviceFunctionCode { get; set; }

        /// <summary>
        /// код типа напряжения питания: 0 - постоянное 60 В; 1 – переменное 100 В / 50 Гц.
        /// </summary>
        public byte OperatingVoltageCode { get; set; }

        /// <summary>
        /// Название устройства
        /// </summary>
        public string DeviceName { get; set; } = "Мелисса 2.0";

        /// <summary>
        /// Название организации
        /// </summary>
        public string OrganizationName { get; set; } = "Организация";

        /// <summary>
        /// Название объекта
        /// </summary>
        public string FacilityName { get; set; } = "Объект";

        /// <summary>
        /// Обозначение шкафа
        /// </summary>
        public string CabinetDesignation { get; set; } = "Шкаф";

        /// <summary>
        /// Примечания
        /// </summary>
        public string Notes { get; set; } = "";

        /// <summary>
        /// Имя Bluetooth
        /// </summary>
        public string BluetoothName { get; set; } = "Melissa 2.0";

        /// <summary>
        /// Задержка обнаружения потери связи с датчиком
        /// </summary>
        public byte SensorLossDetectionDelay { get; set; } = 2;

        /// <summary>
        /// Задержка сигнализации потери связи с датчиком
        /// </summary>
        public byte SensorLossAlarmDelay { get; set; } = 5;

        /// <summary>
        /// Интервал проверки состояния связи
        /// </summary>
        public byte CommunicationCheckInterval { get; set; } = 12;

        /// <summary>
        /// Идентификатор PAN
        /// </summary>
        public ushort PanId { get; set; } = 1;

        /// <summary>
        /// Адрес координатора в формате SHORT
        /// </summary>
        public ushort CoordinatorShortAddress { get; set; } = 0xAABB; // AABB

        /// <summary>
        /// Номер канала сети
        /// </summary>
        public byte NetworkChannel { get; set; } = 3;

        /// <summary>
        /// Уровень выходной мощности передатчика
        /// </summary>
        public byte TransmitPower { get; set; } = 12;

        /// <summary>
        /// Таймаут доступа по RS-485
        /// </summary>
        public ushort Rs485AccessTimeout { get; set; } = 200;

        /// <summary>
        /// Таймаут доступа по программному обеспечению
        /// </summary>
        public ushort SoftwareAccessTimeout { get; set; } = 20;

        /// <summary>
        /// Пароль доступа для настройки
        /// </summary>
        public ushort SetupPassword { get; set; } = 1234;

        /// <summary>
        /// Пароль калибровки датчиков
        /// </summary>
        public ushort CalibrationPassword { get; set; } = 0x6E0C;

        /// <summary>
        /// Время доступа по интерфейсу Modbus
        /// </summary>
        public ushort ModbusAccessWarningTime { get; set; } = 100;

        /// <summary>
        /// Notv
        /// </summary>
        public byte Notv { get; set; } = 30;

        /// <summary>
        /// Разница емкостей
        /// </summary>
        public sbyte CapArrayDelta { get; set; }

        /// <summary>
        /// Настройки температуры
        /// </summary>
        public byte TempModbusHighAccuracy { get; set; }

        /// <summary>
        /// Резерв
        /// </summary>
        public byte[] Reserved { get; set; } = new byte[11];

        /// <summary>
        /// Интервал отправки информации 1
        /// </summary>
        public byte ReportingInterval1 { get; set; } = 20;

        /// <summary>
        /// Интервал отправки информации 2
        /// </summary>
        public byte ReportingInterval2 { get; set; } = 20;

        /// <summary>
        /// Интервал отправки информации 3
        /// </summary>
        public byte ReportingInterval3 { get; set; } = 20;

        /// <summary>
        /// Порог нормальной температуры
        /// </summary>
        public byte NormalTemperatureThreshold { get; set; } = 40;

        /// <summary>
        /// Порог аварийной температуры
        /// </summary>
        public byte EmergencyTemperatureThreshold { get; set; } = 60;

        /// <summary>
        /// Интервал запроса данных
        /// </summary>
        public byte DataRequestInterval { get; set; } = 5;

        /// <summary>
        /// Таймаут неактивности Bluetooth
        /// </summary>
        public ushort BluetoothInactivityTimeout { get; set; } = 300;

        /// <summary>
        /// Отключение Bluetooth
        /// </summary>
        public byte BluetoothDisabled { get; set; }

        /// <summary>
        /// Использовать протокол МЭК 60870-5-101
        /// </summary>
        public byte Use60870_101Protocol { get; set; }

        /// <summary>
        /// Адрес Modbus
        /// </summary>
        public byte ModbusAddress { get; set; } = 1;

        /// <summary>
        /// Скорость Modbus
        /// </summary>
        public ushort ModbusSpeed { get; set; } = 1152;

        /// <summary>
        /// Паритет Modbus
        /// </summary>
        public byte ModbusParity { get; set; }

        /// <summary>
        /// Стоп-биты Modbus
        /// </summary>
        public byte ModbusStopBits { get; set; } = 1;

        /// <summary>
        /// Адрес уровня связи
        /// </summary>
        public ushort LinkLayerAddress { get; set; } = 1;

        /// <summary>
        /// Адрес ASDU
        /// </summary>
        public ushort AsduCommonAddress { get; set; } = 1;

        /// <summary>
        /// Длина адреса уровня связи
        /// </summary>
        public byte LinkLayerAddressLength { get; set; } = 1;

        /// <summary>
        /// Длина адреса ASDU
        /// </summary>
        public byte AsduCommonAddressLength { get; set; } = 2;

        /// <summary>
        /// Длина причины передачи
        /// </summary>
        public byte CotLength { get; set; } = 2;

        /// <summary>
        /// Длина адреса объекта информации
        /// </summary>
        public byte IoaLength { get; set; } = 3;

        /// <summary>
        /// Таймаут подтверждения
        /// </summary>
        public ushort AcknowledgeTimeout { get; set; } = 200;

        /// <summary>
        /// Таймаут ретрансляции
        /// </summary>
        public ushort RetransmitTimeout { get; set; } = 1000;

        /// <summary>
        /// Флаг однобайтового подтверждения
        /// </summary>
        public byte SingleByteAcknowledgeFlag { get; set; } = 1;

        /// <summary>
        /// Таймаут разрыва сессии
        /// </summary>
        public ushort SessionBreakTimeout { get; set; } = 50;

        /// <summary>
        /// Флаг спорадического вещания
        /// </summary>
        public byte SporadicBroadcastFlag { get; set; }

        /// <summary>
        /// Апертура температуры
        /// </summary>
        public byte TemperatureAperture { get; set; } = 5;

        /// <summary>
        /// Интервал фонового сканирования
        /// </summary>
        public ushort BackgroundScanInterval { get; set; }

        /// <summary>
        /// Ожидаемое время синхронизации
        /// </summary>
        public ushort ExpectedSyncTime { get; set; }

        /// <summary>
        /// Тип температурного датчика
        /// </summary>
        public byte TemperatureSensorType { get; set; }

        /// <summary>
        /// Массив нестандартных сопротивлений датчиков
        /// </summary>
        public uint[] NonStandardSensorResistances { get; set; } = {
            31618000, 23006000, 16915000, 12555000, 9414300, 7117200, 5430800, 4150500, 3201400, 2501100,
            1969100, 1561800, 1247400, 1000000, 808000, 656900, 537200, 442350, 366100, 303930, 253590,
            212830, 179420, 151830, 129010, 110020, 94179, 80896, 69722
	    };

        public byte B301 { get; set; } = 1;

        public uint[] B40m { get; set; } = new uint[2];

        /// <summary>
        /// Загружает настройки устройства из массива байт.
        /// </summary>
        /// <param name="data">Массив байт, содержащий настройки устройства.</param>
        /// <param name="offset">Смещение в массиве байт.</param>
        /// <param name="length">Длина секции в байтах.</param>
        /// <returns>Тип возврата из ISection c результатом.</returns>
        public CfgResultCode FromByteArray(byte[] data, int offset, int length)
        {
            // Only the caller-supplied length is checked here, not the number of bytes this method
            // actually reads. A length smaller than the real layout passes this check, and the
            // reads below can then run past the section into the next one, or past the array end.
            if (data.Length - offset < length)
            {
                return CfgResultCode.INVALID_SECTION_SIZE;
            }
            // Any out-of-range read throws inside this block and is reported as INVALID_ARGUMENTS.
            // Properties already assigned before the failing read keep their new values, so a
            // failed load can leave the object half updated.
            try
            {
                int currentOffset = offset;
                // The field order below is the wire layout and must match ToByteArray exactly.
                // Multi-byte values go through BitConverter, which uses the host byte order; on
                // the usual little-endian PC the low byte comes first.
                Version = BitConverter.ToUInt32(data, currentOffset); currentOffset += 4;
                DeviceSeriesCode = data[currentOffset++];
                DeviceFunctionCode = data[currentOffset++];
                OperatingVoltageCode = data[currentOffset++];
                // Each text field is a fixed-width UTF-8 slot padded with zero bytes, and only the
                // trailing zeros are trimmed. A slot of all zeros gives an empty string. A
                // multi-byte character cut at the slot edge decodes as a replacement character.
                DeviceName = Encoding.UTF8.GetString(data, currentOffset, 60).TrimEnd('\0'); currentOffset += 60;
                OrganizationName = Encoding.UTF8.GetString(data, currentOffset, 60).TrimEnd('\0'); currentOffset += 60;
                FacilityName = Encoding.UTF8.GetString(data, currentOffset, 60).TrimEnd('\0'); currentOffset += 60;
                CabinetDesignation = Encoding.UTF8.GetString(data, currentOffset, 60).TrimEnd('\0'); currentOffset += 60;
                Notes = Encoding.UTF8.GetString(data, currentOffset, 120).TrimEnd('\0'); currentOffset += 120;
                // The Bluetooth name slot is 21 bytes, unlike the 60-byte and 120-byte slots above
                // it. Text fields total 60*4 + 120 + 21 = 381 bytes.
                BluetoothName = Encoding.UTF8.GetString(data, currentOffset, 21).TrimEnd('\0'); currentOffset += 21;
                SensorLossDetectionDelay = data[currentOffset++];
                SensorLossAlarmDelay = data[currentOffset++];
                CommunicationCheckInterval = data[currentOffset++];
                PanId = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                CoordinatorShortAddress = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                NetworkChannel = data[currentOffset++];
                TransmitPower = data[currentOffset++];
                Rs485AccessTimeout = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                SoftwareAccessTimeout = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                SetupPassword = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                CalibrationPassword = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                ModbusAccessWarningTime = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                Notv = data[currentOffset++];
                // The byte is reinterpreted as a signed value, so 0xFF reads as -1. ToByteArray
                // casts it back to byte, so the round trip keeps the same bit pattern.
                CapArrayDelta = (sbyte)data[currentOffset++];
                TempModbusHighAccuracy = data[currentOffset++];
                // Copies into the existing Reserved array, which has to hold at least 11 bytes. If
                // Reserved was replaced with a shorter array, the copy throws and the load fails.
                Array.Copy(data, currentOffset, Reserved, 0, 11); currentOffset += 11;
                ReportingInterval1 = data[currentOffset++];
                ReportingInterval2 = data[currentOffset++];
                ReportingInterval3 = data[currentOffset++];
                NormalTemperatureThreshold = data[currentOffset++];
                EmergencyTemperatureThreshold = data[currentOffset++];
                DataRequestInterval = data[currentOffset++];
                BluetoothInactivityTimeout = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                BluetoothDisabled = data[currentOffset++];
                Use60870_101Protocol = data[currentOffset++];
                ModbusAddress = data[currentOffset++];
                ModbusSpeed = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                ModbusParity = data[currentOffset++];
                ModbusStopBits = data[currentOffset++];
                LinkLayerAddress = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                AsduCommonAddress = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                LinkLayerAddressLength = data[currentOffset++];
                AsduCommonAddressLength = data[currentOffset++];
                CotLength = data[currentOffset++];
                IoaLength = data[currentOffset++];
                AcknowledgeTimeout = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                RetransmitTimeout = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                SingleByteAcknowledgeFlag = data[currentOffset++];
                SessionBreakTimeout = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                SporadicBroadcastFlag = data[currentOffset++];
                TemperatureAperture = data[currentOffset++];
                BackgroundScanInterval = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                ExpectedSyncTime = BitConverter.ToUInt16(data, currentOffset); currentOffset += 2;
                TemperatureSensorType = data[currentOffset++];
             

                // Reads exactly 29 values into the existing NonStandardSensorResistances array,
                // which needs at least 29 elements. ToByteArray writes however many elements the
                // array holds, so an array of a different size breaks the round trip.
                for (int i = 0;
                    i < 29;
                    i++)
                {
                    NonStandardSensorResistances[i] = BitConverter.ToUInt32(data, currentOffset);
                    currentOffset += 4;
                }

                // B301 sits after the 29*4 = 116 resistance bytes and before the two 4-byte B40m
                // values, which are the last 8 bytes read.
                B301 = data[currentOffset++];

                for (int i = 0;
                    i < 2;
                    i++)
                {
                    // Writes into the existing B40m array, which needs at least 2 elements.
                    B40m[i] = BitConverter.ToUInt32(data, currentOffset);
                    currentOffset += 4;
                }
            }
            catch
            {
                    return CfgResultCode.INVALID_ARGUMENTS;
            }

            return CfgResultCode.SUCCESS;
        }

        /// <summary>
        /// Преобразует настройки устройства в массив байт.
        /// </summary>
        /// <param name="version"></param>
        /// <returns>Массив байт, представляющий настройки устройства.</returns>
        public byte[] ToByteArray(uint version)
        {
            // The buffer is grown by Concat and ToArray, which copies the whole buffer at each
            // step. The output is whatever the properties hold, in the same order FromByteArray
            // reads them.
            byte[] buffer = new byte[0];

                // Writes the Version property; the version parameter is not used when building the
                // buffer.
                buffer = buffer.Concat(BitConverter.GetBytes(Version)).ToArray();
                buffer = buffer.Concat(new byte[] { DeviceSeriesCode, DeviceFunctionCode, OperatingVoltageCode })
                    .Concat(GetFixedLengthBytes(DeviceName, 60))
                    .Concat(GetFixedLengthBytes(OrganizationName, 60))
                    .Concat(GetFixedLengthBytes(FacilityName, 60))
                    .Concat(GetFixedLengthBytes(CabinetDesignation, 60))
                    .Concat(GetFixedLengthBytes(Notes, 120))
                    .Concat(GetFixedLengthBytes(BluetoothName, 21))
                    .Concat(new byte[] { SensorLossDetectionDelay, SensorLossAlarmDelay, CommunicationCheckInterval })
                    .Concat(BitConverter.GetBytes(PanId))
                    .Concat(BitConverter.GetBytes(CoordinatorShortAddress))
                    .Concat(new byte[] { NetworkChannel, TransmitPower })
                    .Concat(BitConverter.GetBytes(Rs485AccessTimeout))
                    .Concat(BitConverter.GetBytes(SoftwareAccessTimeout))
                    .Concat(BitConverter.GetBytes(SetupPassword))
                    .Concat(BitConverter.GetBytes(CalibrationPassword))
                    .Concat(BitConverter.GetBytes(ModbusAccessWarningTime))
                    .Concat(new byte[] { Notv, (byte)CapArrayDelta, TempModbusHighAccuracy })
                    .Concat(Reserved)
                    .Concat(new byte[] { ReportingInterval1, ReportingInterval2, ReportingInterval3, NormalTemperatureThreshold, EmergencyTemperatureThreshold, DataRequestInterval })
                    .Concat(BitConverter.GetBytes(BluetoothInactivityTimeout))
                    .Concat(new byte[] { BluetoothDisabled, Use60870_101Protocol, ModbusAddress })
                    .Concat(BitConverter.GetBytes(ModbusSpeed))
                    .Concat(new byte[] { ModbusParity, ModbusStopBits })
                    .Concat(BitConverter.GetBytes(LinkLayerAddress))
                    .Concat(BitConverter.GetBytes(AsduCommonAddress))
                    .Concat(new byte[] { LinkLayerAddressLength, AsduCommonAddressLength, CotLength, IoaLength })
                    .Concat(BitConverter.GetBytes(AcknowledgeTimeout))
                    .Concat(BitConverter.GetBytes(RetransmitTimeout))
                    .Concat(new byte[] { SingleByteAcknowledgeFlag })
                    .Concat(BitConverter.GetBytes(SessionBreakTimeout))
                    .Concat(new byte[] { SporadicBroadcastFlag, TemperatureAperture })
                    .Concat(BitConverter.GetBytes(BackgroundScanInterval))
                    .Concat(BitConverter.GetBytes(ExpectedSyncTime))
                    .Concat(new byte[] { TemperatureSensorType })
                    .ToArray();

                // Writes one 4-byte value per element. The default table has 29 entries, which
                // matches the 29 that FromByteArray reads.
                foreach (var resistance in NonStandardSensorResistances)
                {
                    buffer = buffer.Concat(BitConverter.GetBytes(resistance)).ToArray();
                }
                buffer = buffer.Concat(new byte[] { B301 }).ToArray();

                foreach (var value in B40m)
                {
                    buffer = buffer.Concat(BitConverter.GetBytes(value)).ToArray();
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
            // The slot is always exactly length bytes. Shorter text is zero-padded, and longer
            // UTF-8 output is cut at a byte boundary, which can split a multi-byte character; for
            // example, 31 two-byte Cyrillic letters (62 bytes) leave half a letter in a 60-byte
            // slot.
            byte[] buffer = new byte[length];
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            Array.Copy(bytes, buffer, Math.Min(bytes.Length, length));
            return buffer;
        }
    }
}
