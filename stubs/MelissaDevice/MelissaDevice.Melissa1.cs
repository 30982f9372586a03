// Заглушка устройства Melissa: ответы только Melissa 1.0 - привязка датчиков, журнал событий, архив, счётчики датчиков, конфигурация версии 1 и 2.
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelissaDevice
{
    public partial class MelissaDevice
    {
        /// <summary>
        /// Коды журналов Melissa 1.0: события (записи по 47 байт) и архив измерений (по 52 байта)
        /// </summary>
        public const byte EVENT_LOG = 1, ARCHIVE_LOG = 3;

        partial void RegisterMelissa1()
        {
            Journals[EVENT_LOG] = new Journal(47);
            Journals[ARCHIVE_LOG] = new Journal(52);
            Config = DefaultConfig1(2);

            // счётчики попыток и отправленных сообщений, уровень сигнала (дБм) датчиков
            for (int n = 0; n < 32; n++)
            {
                Registers[4098 + 32 * n] = Registers[4099 + 32 * n] = 100;
                Registers[4126 + 32 * n] = unchecked((ushort)-60);
            }
            // датчики конфигурации по умолчанию: температура в сотых долях градуса и архив за сутки
            Registers[512] = 2350;
            Registers[513] = 2410;
            AddArchiveDay(32);
        }

        /// <summary>
        /// Архив измерений за сутки, запись в час: датчики 0 и 1 - 23 и 24 °C, остальных нет (-128)
        /// </summary>
        private void AddArchiveDay(int sensorsCount)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            for (int hour = 24; hour > 0; hour--)
                AddArchiveRecord((ulong)(now - hour * 3600000L), new sbyte[] { 23, 24 }.Concat(Enumerable.Repeat((sbyte)-128, sensorsCount - 2)).ToArray());
        }

        /// <summary>
        /// Запись журнала событий: номер, время (мс от 1970), смещение времени, тип сигнала, сигнал,
        /// маска параметров, 11 параметров, CRC - младшим байтом вперёд
        /// </summary>
        public void AddEvent(ulong timestamp, byte signType, ushort signalId, ushort paramMask, params ushort[] parameters)
        {
            AddRecord(EVENT_LOG, timestamp, w =>
            {
                w.Write((ushort)0);
                w.Write(signType);
                w.Write(signalId);
                w.Write(paramMask);
                for (int i = 0; i < 11; i++)
                    w.Write(i < parameters.Length ? parameters[i] : (ushort)0);
            });
        }

        /// <summary>
        /// Запись архива измерений: номер, время (мс от 1970), смещение времени (с), температуры (°C, -128 - нет;
        /// 32 у Melissa 1.0, 64 у 2.0), CRC
        /// </summary>
        public void AddArchiveRecord(ulong timestamp, sbyte[] temperatures)
        {
            AddRecord(ARCHIVE_LOG, timestamp, w =>
            {
                w.Write((ushort)0);
                foreach (sbyte temperature in temperatures)
                    w.Write(temperature);
            });
        }

        private void AddRecord(byte code, ulong timestamp, Action<BinaryWriter> fields)
        {
            Journal journal = Journals[code];
            byte[] record = LittleEndian(w =>
            {
                w.Write(++journal.LastRecordIndex);
                w.Write(timestamp);
                fields(w);
            });
            journal.Records.Add(record.Concat(LittleEndian(w => w.Write(Crc.Crc16(record, record.Length)))).ToArray());
            journal.LastRecordTimeStamp = timestamp;
        }

        private static byte[] LittleEndian(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        /// <summary>
        /// Конфигурация версии 1 (2636 байт, ConfigRawVer1) или 2 (2651 байт, ConfigRaw), CRC в конце:
        /// название, пароль 1234, группа из двух датчиков. Версия 2 отличается смещениями разделов
        /// (системные настройки с B40m, маски функций датчиков и групп) и общими порогами
        /// </summary>
        public static byte[] DefaultConfig1(uint version)
        {
            bool ver2 = version == 2;
            int sensors = ver2 ? 616 : 608, groups = ver2 ? 1133 : 1120, groupSettings = ver2 ? 1271 : 1258, size = ver2 ? 2651 : 2636;
            byte[] config = new byte[size];
            var w = new BinaryWriter(new MemoryStream(config));
            w.Write(version);
            // смещения и размеры блоков: системные настройки, датчики, группы, настройки групп
            w.Seek(12, SeekOrigin.Begin);
            foreach (uint value in ver2 ? new uint[] { 164, 436, 600, 533, 1133, 130, 1263, 1386 } : new uint[] { 164, 428, 592, 528, 1120, 130, 1250, 1384 })
                w.Write(value);
            w.Seek(171, SeekOrigin.Begin);
            w.Write(Encoding.UTF8.GetBytes("БС Мелисса"));
            w.Seek(565, SeekOrigin.Begin);
            w.Write((ushort)1234);
            config[591] = 1;                                        // B301
            // датчики 0 и 1: пороги 40 и 60 °C, задержки 10 мин, серийный номер, MAC
            for (int n = 0; n < 2; n++)
            {
                w.Seek(sensors + 16 * n, SeekOrigin.Begin);
                w.Write(new byte[] { 40, 60, 10, 10 });
                w.Write((uint)(n + 1));
                w.Write(0x00124B0000100001UL + (ulong)n);
            }
            // группа 0: [число датчиков, индексы], следующая группа со смещения 3
            config[groups] = 2;
            config[groups + 1] = 1;
            w.Seek(groups + 4, SeekOrigin.Begin);
            w.Write((ushort)3);
            w.Seek(groups + 66, SeekOrigin.Begin);
            w.Write(new byte[] { 2, 0, 1 });
            // настройки группы 0: имя, дельта Тмакс 10 °C, время 5 мин
            w.Seek(groupSettings, SeekOrigin.Begin);
            w.Write(Encoding.UTF8.GetBytes("Группа 1"));
            config[groupSettings + 40] = 10;
            config[groupSettings + 41] = 5;
            if (ver2)
            {
                // общие пороги датчиков (tMax_st1, tMax_st2, задержки) и группы (maxT_G, timeToSign_G)
                new byte[] { 40, 60, 10, 10 }.CopyTo(config, 1129);
                config[2647] = 10;
                config[2648] = 5;
            }
            w.Seek(size - 2, SeekOrigin.Begin);
            w.Write(Crc.Crc16(config, size - 2));
            return config;
        }
    }
}
