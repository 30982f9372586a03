// Заглушка устройства Melissa (прибор не воспроизводится): память устройства -
// регистры хранения, конфигурация, журналы. Каждый запрос выполняется над этим состоянием:
// что записано, то и читается.
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelissaDevice
{
    public class MelissaDevice
    {
        /// <summary>
        /// Идентификатор устройства в регистре 0x100: 154 - Melissa 1.0, 155 - Melissa 2.0
        /// </summary>
        public const ushort ID_REGISTER = 0x100;

        public ushort[] Registers { get; } = new ushort[0x10000];

        /// <summary>
        /// Файл конфигурации устройства
        /// </summary>
        public byte[] Config { get; set; } = new byte[0];

        /// <summary>
        /// Журналы по коду журнала, последняя запись в конце списка
        /// </summary>
        public Dictionary<byte, List<byte[]>> Journals { get; } = new Dictionary<byte, List<byte[]>>();

        private readonly Dictionary<MB_SubFunctions, Func<byte[], (byte, byte[])>> userFunctions;

        public MelissaDevice(ushort id)
        {
            Registers[ID_REGISTER] = id;
            userFunctions = new Dictionary<MB_SubFunctions, Func<byte[], (byte, byte[])>>
            {
                [MB_SubFunctions.USER_DL_CFG_GET_SIZE] = data => Answer(Int32Bytes(Config.Length)),
                [MB_SubFunctions.MB_READING_LOG_ENTRIES] = ReadJournal,
            };
        }

        public ushort[] ReadRegisters(ushort start, ushort count)
        {
            if (count == 0 || count > 125 || start + count > Registers.Length)
                throw new ModbusException(2);
            return Registers.Skip(start).Take(count).ToArray();
        }

        public void WriteRegisters(ushort start, ushort[] values)
        {
            if (start + values.Length > Registers.Length)
                throw new ModbusException(2);
            values.CopyTo(Registers, start);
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
        /// Чтение журнала: [код][номер записи от последней u32][кол-во u32] -
        /// [номер u32][кол-во u32][записи]; за последней записью - исключение 2
        /// </summary>
        private (byte, byte[]) ReadJournal(byte[] data)
        {
            uint start = ModbusConvert.ToUInt32(data, 1), count = ModbusConvert.ToUInt32(data, 5);
            if (!Journals.TryGetValue(data[0], out List<byte[]> journal) || start >= journal.Count)
                throw new ModbusException(2);
            byte[][] records = Enumerable.Reverse(journal).Skip((int)start).Take((int)count).ToArray();
            return Answer(Int32Bytes((int)start).Concat(Int32Bytes(records.Length)).Concat(records.SelectMany(r => r)).ToArray());
        }

        private static (byte, byte[]) Answer(byte[] payload)
        {
            return (0, payload);
        }

        private static byte[] Int32Bytes(int value)
        {
            byte[] bytes = new byte[4];
            ModbusConvert.PutBytes(bytes, 0, value);
            return bytes;
        }
    }
}
