// Заглушка устройства Melissa (прибор не воспроизводится): память устройства -
// регистры хранения, файл конфигурации, журналы. Каждый запрос выполняется над этим состоянием:
// что записано, то и читается.
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelissaDevice
{
    public partial class MelissaDevice
    {
        /// <summary>
        /// Идентификатор устройства в регистре 0x100: 154 - Melissa 1.0, 155 - Melissa 2.0
        /// </summary>
        public const ushort ID_REGISTER = 0x100;

        public ushort[] Registers { get; } = new ushort[0x10000];

        /// <summary>
        /// Файл конфигурации устройства (последние два байта - CRC, младший первым)
        /// </summary>
        public byte[] Config { get; set; } = new byte[0];

        /// <summary>
        /// Записываемая конфигурация до сохранения (USER_UL_CFG_WRITE, USER_UL_CFG_STORE)
        /// </summary>
        private byte[] uploadedConfig;

        /// <summary>
        /// Настройки RS-485 из последнего сохранения конфигурации
        /// </summary>
        public byte[] Rs485Settings { get; private set; } = new byte[6];

        /// <summary>
        /// Журналы по коду журнала, последняя запись в конце списка
        /// </summary>
        public Dictionary<byte, Journal> Journals { get; } = new Dictionary<byte, Journal>();

        /// <summary>
        /// Версия ПО: major, minor, год сборки; пока не задана - по версии конфигурации, как её ждёт
        /// программа: 1.13 для версии 1, 1.19 для версии 2
        /// </summary>
        public uint[] FirmwareVersion
        {
            get => firmwareVersion ?? new uint[] { 1, Config.Length > 0 && Config[0] == 1 ? 13u : 19u, 2026 };
            set => firmwareVersion = value;
        }
        private uint[] firmwareVersion;

        /// <summary>
        /// Датчики, запрашивающие привязку: MAC и число запросов
        /// </summary>
        public List<(ulong Mac, ushort Requests)> AssociationRequests { get; } = new List<(ulong, ushort)>();

        private readonly Dictionary<MB_SubFunctions, Func<byte[], (byte, byte[])>> userFunctions;

        /// <summary>
        /// Действия устройства при записи регистра
        /// </summary>
        private readonly Dictionary<ushort, Action<ushort>> registerWritten = new Dictionary<ushort, Action<ushort>>();

        public MelissaDevice(ushort id)
        {
            Registers[ID_REGISTER] = id;
            Registers[257] = 1001;                                  // серийный номер
            Registers[258] = (ushort)((6 << 12) | 5);               // дата выпуска: месяц 5, год 6
            userFunctions = new Dictionary<MB_SubFunctions, Func<byte[], (byte, byte[])>>
            {
                [MB_SubFunctions.USER_DL_CFG_GET_SIZE] = data => Answer(Int32Bytes(Config.Length)),
                [MB_SubFunctions.USER_DL_CFG_READ] = ReadConfig,
                [MB_SubFunctions.USER_UL_CFG_WRITE] = WriteConfig,
                [MB_SubFunctions.USER_UL_CFG_STORE] = StoreConfig,
                [MB_SubFunctions.USER_GET_EVENT_LOG_INFO] = data => Answer(GetJournal(data[0]).Info()),
                [MB_SubFunctions.USER_GET_EVENT_LOG_ENTRIES] = ReadJournal,
                [MB_SubFunctions.USER_SYS_SGN_STATUS] = data => Answer(new byte[] { 5 }.Concat(new byte[9])
                    .Concat(FirmwareVersion.SelectMany(Int32Bytes)).ToArray()),
            };
            userFunctions[MB_SubFunctions.USER_RSP_ASSOC_READ] = data => Answer(LittleEndian(w =>
            {
                w.Write((ushort)AssociationRequests.Count);
                foreach (var (mac, requests) in AssociationRequests)
                {
                    w.Write(mac);
                    w.Write(requests);
                }
            }));
            RegisterCommon();
            if (id == 155)
                RegisterMelissa2();
            else
                RegisterMelissa1();
        }

        /// <summary>
        /// Регистры команд, пароля и часов, общие для обоих поколений
        /// </summary>
        partial void RegisterCommon();
        /// <summary>
        /// Функции Melissa 1.0
        /// </summary>
        partial void RegisterMelissa1();
        /// <summary>
        /// Функции Melissa 2.0
        /// </summary>
        partial void RegisterMelissa2();

        /// <summary>
        /// Устройство с конфигурацией из файла
        /// </summary>
        public static MelissaDevice FromFile(ushort id, string configPath)
        {
            return new MelissaDevice(id) { Config = File.ReadAllBytes(configPath) };
        }

        public ushort[] ReadRegisters(ushort start, ushort count)
        {
            if (count == 0 || count > 125 || start + count > Registers.Length)
                throw new ModbusException(2);
            RefreshClock(start, count);
            return Registers.Skip(start).Take(count).ToArray();
        }

        public void WriteRegisters(ushort start, ushort[] values)
        {
            if (start + values.Length > Registers.Length)
                throw new ModbusException(2);
            RefreshClock(start, values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                ushort address = (ushort)(start + i);
                if (registerWritten.TryGetValue(address, out Action<ushort> action))
                    action(values[i]);
                else
                    Registers[address] = values[i];
            }
            ClockWritten(start, values.Length);
        }

        /// <summary>
        /// Пользовательская функция 65: статус и данные ответа
        /// </summary>
        public (byte, byte[]) UserFunction(MB_SubFunctions sub, byte[] data)
        {
            if (!userFunctions.TryGetValue(sub, out var function))
                throw new ModbusException(1);
            return function(data);
        }

        /// <summary>
        /// Чтение конфигурации: [смещение u32][кол-во] - [смещение u32][данные]
        /// </summary>
        private (byte, byte[]) ReadConfig(byte[] data)
        {
            int offset = ModbusConvert.ToInt32(data, 0);
            if (offset + data[4] > Config.Length)
                throw new ModbusException(2);
            return Answer(data.Take(4).Concat(Config.Skip(offset).Take(data[4])).ToArray());
        }

        /// <summary>
        /// Запись конфигурации: [размер u32][смещение u32][данные]; на порцию - [1],
        /// на последнюю - [0][результат проверки u32], 0 - CRC верна
        /// </summary>
        private (byte, byte[]) WriteConfig(byte[] data)
        {
            int size = ModbusConvert.ToInt32(data, 0), offset = ModbusConvert.ToInt32(data, 4);
            if (offset == 0)
                uploadedConfig = new byte[size];
            if (uploadedConfig == null || uploadedConfig.Length != size || offset + data.Length - 8 > size)
                return Answer(new byte[] { 2 });
            Array.Copy(data, 8, uploadedConfig, offset, data.Length - 8);
            if (offset + data.Length - 8 < size)
                return Answer(new byte[] { 1 });
            return Answer(new byte[] { 0 }.Concat(Int32Bytes(CrcValid(uploadedConfig) ? 0 : 1)).ToArray());
        }

        /// <summary>
        /// Сохранение записанной конфигурации с настройками RS-485
        /// </summary>
        private (byte, byte[]) StoreConfig(byte[] data)
        {
            if (uploadedConfig == null || !CrcValid(uploadedConfig))
                throw new ModbusException(4);
            Config = uploadedConfig;
            uploadedConfig = null;
            Rs485Settings = data;
            return Answer(new byte[0]);
        }

        private static bool CrcValid(byte[] file)
        {
            return file.Length > 2 && Crc.CrcCheck(file, file.Length);
        }

        private Journal GetJournal(byte code)
        {
            if (!Journals.TryGetValue(code, out Journal journal))
                throw new ModbusException(2);
            return journal;
        }

        /// <summary>
        /// Чтение журнала: [код][номер записи от последней u32][кол-во u32] -
        /// [номер u32][кол-во u32][записи]; за последней записью - исключение 2
        /// </summary>
        private (byte, byte[]) ReadJournal(byte[] data)
        {
            uint start = ModbusConvert.ToUInt32(data, 1), count = ModbusConvert.ToUInt32(data, 5);
            Journal journal = GetJournal(data[0]);
            // запрос нуля записей дочитывает журнал: ответ без записей
            if (start >= journal.Records.Count && count != 0)
                throw new ModbusException(2);
            byte[][] records = Enumerable.Reverse(journal.Records).Skip((int)start).Take((int)count).ToArray();
            return Answer(Int32Bytes((int)start).Concat(Int32Bytes(records.Length)).Concat(records.SelectMany(r => r)).ToArray());
        }

        private static (byte, byte[]) Answer(byte[] payload)
        {
            return (0, payload);
        }

        internal static byte[] Int32Bytes(uint value)
        {
            byte[] bytes = new byte[4];
            ModbusConvert.PutBytes(bytes, 0, value);
            return bytes;
        }

        internal static byte[] Int32Bytes(int value)
        {
            return Int32Bytes((uint)value);
        }
    }

    /// <summary>
    /// Журнал устройства: записи и описание (MelissaLogInfo)
    /// </summary>
    public class Journal
    {
        public List<byte[]> Records { get; } = new List<byte[]>();
        public uint Version { get; set; } = 1;
        public uint RecordSize { get; set; }
        public uint MaxEventsCount { get; set; } = 10000;
        /// <summary>
        /// Номер последней записи
        /// </summary>
        public ulong LastRecordIndex { get; set; }
        public ulong LastRecordTimeStamp { get; set; }

        public Journal(uint recordSize)
        {
            RecordSize = recordSize;
        }

        /// <summary>
        /// Описание журнала, 36 байт, старший байт первым
        /// </summary>
        public byte[] Info()
        {
            byte[] info = new byte[36];
            ModbusConvert.PutBytes(info, 0, Version);
            ModbusConvert.PutBytes(info, 8, RecordSize);
            ModbusConvert.PutBytes(info, 12, MaxEventsCount);
            ModbusConvert.PutBytes(info, 16, (uint)Records.Count);
            ModbusConvert.PutBytes(info, 20, (uint)(LastRecordIndex >> 32));
            ModbusConvert.PutBytes(info, 24, (uint)LastRecordIndex);
            ModbusConvert.PutBytes(info, 28, (uint)(LastRecordTimeStamp >> 32));
            ModbusConvert.PutBytes(info, 32, (uint)LastRecordTimeStamp);
            return info;
        }
    }
}
