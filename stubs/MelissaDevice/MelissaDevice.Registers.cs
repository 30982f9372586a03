// Заглушка устройства Melissa: регистры пароля, команд и часов, общие для Melissa 1.0 и 2.0.
using System;

namespace MelissaDevice
{
    public partial class MelissaDevice
    {
        /// <summary>
        /// Сервисный пароль: уровень доступа 3
        /// </summary>
        public const ushort SERVICE_PASSWORD = 33015;

        /// <summary>
        /// Пароль пользователя: уровень доступа 1, меняется записью в регистр 1043
        /// </summary>
        public ushort Password { get; set; } = 1234;

        partial void RegisterCommon()
        {
            // ввод пароля (298): уровень доступа в 297, неверный пароль - исключение 3
            registerWritten[298] = value =>
            {
                Registers[297] = (ushort)(value == Password ? 1 : value == SERVICE_PASSWORD ? 3 : 0);
                if (Registers[297] == 0)
                    throw new ModbusException(3);
            };
            // новый пароль - только после ввода действующего
            registerWritten[1043] = value =>
            {
                if (Registers[297] == 0)
                    throw new ModbusException(3);
                Password = value;
            };
            // команды (1): 12 - перезагрузка в режим ФКИК, 13 - без него (признак в 284); после перезагрузки доступ сброшен
            registerWritten[1] = value =>
            {
                Registers[1] = value;
                if (value == 12 || value == 13)
                {
                    Registers[284] = (ushort)(value == 12 ? 1 : 0);
                    Registers[297] = 0;
                }
            };
        }

        // часы 264..272: -, с, мин, ч, -, день, месяц, год, смещение в минутах; идут от времени машины
        // со сдвигом, который задаёт запись часов (синхронизация времени)
        private TimeSpan clockOffset;

        private static bool IsClock(int start, int count)
        {
            return start <= 271 && start + count > 265;
        }

        private void RefreshClock(int start, int count)
        {
            if (!IsClock(start, count))
                return;
            DateTime now = DateTime.UtcNow + clockOffset;
            ushort[] clock = { (ushort)now.Second, (ushort)now.Minute, (ushort)now.Hour, Registers[268], (ushort)now.Day, (ushort)now.Month, (ushort)now.Year };
            Array.Copy(clock, 0, Registers, 265, clock.Length);
        }

        private void ClockWritten(int start, int count)
        {
            if (!IsClock(start, count))
                return;
            try
            {
                clockOffset = new DateTime(Registers[271], Registers[270], Registers[269], Registers[267], Registers[266], Registers[265]) - DateTime.UtcNow;
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new ModbusException(3);
            }
        }
    }
}
