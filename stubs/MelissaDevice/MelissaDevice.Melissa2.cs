// Заглушка устройства Melissa: функции Melissa 2.0 - журналы, версии ПО, RS-485, параметры связи, файлы, самодиагностика, конфигурация по умолчанию.
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelissaDevice
{
    public partial class MelissaDevice
    {
        /// <summary>
        /// Версии ПО модулей по коду (0xFE): major, minor, patch, хеш; основной модуль - FirmwareVersion
        /// </summary>
        public Dictionary<byte, uint[]> Versions { get; } = new Dictionary<byte, uint[]>
        {
            [12] = new uint[] { 1, 0, 0, 0x1A2B },      // загрузчик
            [22] = new uint[] { 2, 0, 1, 0x5E6F },      // модуль связи SubG
            [24] = new uint[] { 1, 0, 2, 0x7081 },      // модуль Bluetooth
        };

        /// <summary>
        /// Параметры интерфейсов (тип, номер, -1) и протоколов (тип и номер интерфейса, код протокола), 0xF3/0xF4
        /// </summary>
        public Dictionary<(byte, byte, int), byte[]> CommParameters { get; } = new Dictionary<(byte, byte, int), byte[]>();

        /// <summary>
        /// Файлы устройства по имени (0x1F, 0x20, 0x22)
        /// </summary>
        public Dictionary<string, DeviceFile> Files { get; } = new Dictionary<string, DeviceFile>();

        /// <summary>
        /// Файл, применённый последним (0x69)
        /// </summary>
        public string AppliedFile { get; private set; }

        private readonly Dictionary<byte, string> openFiles = new Dictionary<byte, string>();
        private string lastWrittenFile;

        // Длина параметров интерфейса по типу (RS-485, Ethernet) и протокола по коду (МЭК 101, IP, МЭК 104, SNTP, IP по DHCP)
        private static readonly Dictionary<int, int> interfaceParamsLength = new Dictionary<int, int> { [0] = 5, [1] = 8 };
        private static readonly Dictionary<int, int> protocolParamsLength = new Dictionary<int, int> { [1] = 21, [2] = 17, [3] = 25, [4] = 17, [5] = 12 };

        // Разделы файла конфигурации 2.0 после заголовка: настройки прибора, датчиков, список групп, настройки групп
        private static readonly int[] configSections = { 583, 791, 258, 3146 };
        private const int CONFIG_HEADER_SIZE = 164;
        private const ushort SIGNALS_REGISTER = 320;        // слова сигналов, бит на сигнал
        private const int MELISSA_FAILURE_SIGNAL = 450;     // неисправность Мелиссы (самодиагностика)
        private const byte OPEN_READ_ONLY = 2;
        private const byte MAIN_MODULE = 20;

        partial void RegisterMelissa2()
        {
            if (Config.Length == 0)
                Config = DefaultConfig();
            FirmwareVersion = new uint[] { 2, 0, 3 };
            // порт 0: 115200, 8 бит, 1 стоп-бит, без чётности, адрес 1
            Rs485Settings = new byte[] { 0, 8, 2, 1, 1, 1 };
            // события (51 байт), системный журнал (276), архив измерений (84), телеуправление (44)
            foreach (var (code, size) in new (byte, uint)[] { (1, 51), (2, 276), (3, 84), (6, 44) })
                Journals.TryAdd(code, new Journal(size));
            // архив за сутки и события: 1 ст. и 2 ст. датчика 0 группы 0 (Тмакс 40 и 60 °C), сброс сигнализации
            AddArchiveDay(64);
            ulong now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
            AddEvent2(now - 3600000000, 1, 0, 3, 0, 0, 41, 0, 0, 0, 0, 0, 40, 60);
            AddEvent2(now - 1800000000, 1, 1, 3, 0, 0, 62, 0, 0, 0, 0, 0, 40, 60);
            AddEvent2(now - 600000000, 1, 451, 0);

            userFunctions[MB_SubFunctions.MB_READ_RS_485_INTERFACE_CONFIGURATION] = data =>
                data[0] == Rs485Settings[0] ? Answer(Rs485Settings) : throw new ModbusException(2);
            userFunctions[MB_SubFunctions.MB_WRITING_RS_485_INTERFACE_CONFIGURATION] = data =>
            {
                if (data.Length != Rs485Settings.Length)
                    throw new ModbusException(3);
                Rs485Settings = data;
                return Answer(new byte[0]);
            };
            userFunctions[MB_SubFunctions.MB_READING_DEVICE_INFORMATION] = data =>
            {
                uint[] version = data[0] == MAIN_MODULE ? FirmwareVersion.Append(0u).ToArray()
                    : Versions.TryGetValue(data[0], out uint[] module) ? module : throw new ModbusException(2);
                return Answer(new[] { data[0] }.Concat(version.SelectMany(Int32Bytes)).ToArray());
            };
            userFunctions[MB_SubFunctions.MB_READING_PARAMETERS_OF_COMMUNICATION_INTERFACES_AND_PROTOCOLS] = data =>
                Answer(CommRequest(data, false).SelectMany(item =>
                {
                    byte[] value = CommParameters.TryGetValue(item.key, out byte[] stored) ? stored : new byte[item.length];
                    return new[] { (byte)value.Length }.Concat(value);
                }).ToArray());
            userFunctions[MB_SubFunctions.MB_WRITING_PARAMETERS_OF_COMMUNICATION_INTERFACES_AND_PROTOCOLS] = data =>
            {
                var items = CommRequest(data, true);
                if (items.Any(item => item.value.Length != item.length))
                    throw new ModbusException(3);
                items.ForEach(item => CommParameters[item.key] = item.value);
                return Answer(new byte[0]);
            };
            userFunctions[MB_SubFunctions.MB_OPENING_FILE] = OpenFile;
            userFunctions[MB_SubFunctions.MB_WRITING_FILE] = WriteFile;
            userFunctions[MB_SubFunctions.MB_CLOSING_FILE] = data =>
            {
                OpenedFile(data[0]);
                openFiles.Remove(data[0]);
                return Answer(new byte[0]);
            };
            userFunctions[MB_SubFunctions.MB_APPLYING_MELISSCONFIGURATION_FILE] = data =>
            {
                AppliedFile = lastWrittenFile ?? throw new ModbusException(2);
                return Answer(new byte[0]);
            };
            userFunctions[MB_SubFunctions.MB_RESETTING_DEVICE_DIAGNOSTIC_INFORMATION] = data =>
            {
                Registers[SIGNALS_REGISTER + MELISSA_FAILURE_SIGNAL / 16] &= unchecked((ushort)~(1 << MELISSA_FAILURE_SIGNAL % 16));
                return Answer(new byte[0]);
            };
        }

        /// <summary>
        /// Запись журнала событий Melissa 2.0 (51 байт, старший байт первым, как её разбирает Events_VM_2):
        /// номер, время (мкс от 1970), смещение времени (с), тип сигнала, сигнал, маска параметров,
        /// 13 параметров, CRC
        /// </summary>
        public void AddEvent2(ulong timestamp, byte signType, ushort signalId, ushort paramMask, params ushort[] parameters)
        {
            Journal journal = Journals[EVENT_LOG];
            byte[] record = new byte[51];
            BinaryPrimitives.WriteUInt64BigEndian(record, ++journal.LastRecordIndex);
            BinaryPrimitives.WriteUInt64BigEndian(record.AsSpan(8), timestamp);
            record[18] = signType;
            ModbusConvert.PutBytes(record, 19, signalId);
            ModbusConvert.PutBytes(record, 21, paramMask);
            for (int i = 0; i < parameters.Length; i++)
                ModbusConvert.PutBytes(record, 23 + i * 2, parameters[i]);
            ModbusConvert.PutBytes(record, 49, Crc.Crc16(record, 49));
            journal.Records.Add(record);
            journal.LastRecordTimeStamp = timestamp;
        }

        /// <summary>
        /// Элементы запроса 0xF3/0xF4: [число интерфейсов][тип, номер (, длина, параметры)]...
        /// [число протоколов][тип и номер интерфейса, код протокола (, длина, параметры)]...
        /// </summary>
        private static List<((byte, byte, int) key, int length, byte[] value)> CommRequest(byte[] data, bool withValues)
        {
            var items = new List<((byte, byte, int), int, byte[])>();
            try
            {
                int p = 0;
                for (int part = 0; part < 2; part++)
                    for (int n = data[p++]; n > 0; n--)
                    {
                        var key = (data[p], data[p + 1], part == 0 ? -1 : data[p + 2]);
                        p += 2 + part;
                        if (!(part == 0 ? interfaceParamsLength : protocolParamsLength).TryGetValue(part == 0 ? key.Item1 : key.Item3, out int length))
                            throw new ModbusException(2);
                        byte[] value = withValues ? data.Skip(p + 1).Take(data[p]).ToArray() : null;
                        p += withValues ? 1 + data[p] : 0;
                        items.Add((key, length, value));
                    }
            }
            catch (IndexOutOfRangeException)
            {
                throw new ModbusException(3);
            }
            return items;
        }

        /// <summary>
        /// Открытие файла: [режим][имя][0] - [номер][размер u32][время изменения, секунды u64]
        /// </summary>
        private (byte, byte[]) OpenFile(byte[] data)
        {
            string name = FileName(data, 1);
            if (!Files.ContainsKey(name))
            {
                if (data[0] == OPEN_READ_ONLY)
                    throw new ModbusException(2);
                Files[name] = new DeviceFile();
            }
            byte id = (byte)(openFiles.Keys.DefaultIfEmpty((byte)0).Max() + 1);
            openFiles[id] = name;
            DeviceFile file = Files[name];
            ulong time = (ulong)file.Modified.ToUnixTimeSeconds();
            return Answer(new[] { id }.Concat(Int32Bytes(file.Data.Length)).Concat(Int32Bytes((uint)(time >> 32))).Concat(Int32Bytes((uint)time)).ToArray());
        }

        /// <summary>
        /// Запись блока: [номер][смещение u32][данные] - [номер][смещение u32][длина]
        /// </summary>
        private (byte, byte[]) WriteFile(byte[] data)
        {
            string name = OpenedFile(data[0]);
            DeviceFile file = Files[name];
            int offset = ModbusConvert.ToInt32(data, 1), length = data.Length - 5;
            if (offset > file.Data.Length)
                throw new ModbusException(2);
            file.Data = file.Data.Take(offset).Concat(data.Skip(5)).Concat(file.Data.Skip(offset + length)).ToArray();
            file.Modified = DateTimeOffset.UtcNow;
            lastWrittenFile = name;
            return Answer(data.Take(5).Append((byte)length).ToArray());
        }

        private string OpenedFile(byte id)
        {
            return openFiles.TryGetValue(id, out string name) ? name : throw new ModbusException(2);
        }

        // Имя файла в UTF-8 до нулевого байта
        private static string FileName(byte[] data, int start)
        {
            int end = Array.IndexOf(data, (byte)0, start);
            return end < 0 ? throw new ModbusException(3) : Encoding.UTF8.GetString(data, start, end - start);
        }

        /// <summary>
        /// Конфигурация по умолчанию в формате DeviceConfig: заголовок (версия, время, смещения и размеры
        /// разделов, младший байт первым; имя программы, версия, проект), разделы с именем прибора, CRC
        /// </summary>
        private static byte[] DefaultConfig()
        {
            var file = new List<byte>();
            file.AddRange(BitConverter.GetBytes(1u));
            file.AddRange(BitConverter.GetBytes((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            int offset = CONFIG_HEADER_SIZE;
            foreach (int size in configSections)
            {
                file.AddRange(BitConverter.GetBytes(offset).Concat(BitConverter.GetBytes(size)));
                offset += size;
            }
            file.AddRange(Padded("Melissa", 50).Concat(Padded("1.0", 20)).Concat(Padded("Melissa 2.0", 50)));
            file.AddRange(new byte[7]);                     // версия раздела (4), серия, назначение, напряжение
            file.AddRange(Padded("Melissa 2.0", 60));       // имя прибора
            file.AddRange(new byte[offset - file.Count + 2]);
            ushort crc = Crc.Crc16(file.ToArray(), file.Count - 2);
            file[file.Count - 2] = (byte)crc;
            file[file.Count - 1] = (byte)(crc >> 8);
            return file.ToArray();
        }

        private static byte[] Padded(string text, int length)
        {
            byte[] bytes = new byte[length];
            Encoding.UTF8.GetBytes(text).CopyTo(bytes, 0);
            return bytes;
        }
    }

    /// <summary>
    /// Файл устройства: содержимое и время изменения
    /// </summary>
    public class DeviceFile
    {
        public byte[] Data { get; set; } = new byte[0];
        public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
    }
}
