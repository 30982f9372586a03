using System.Runtime.InteropServices;

namespace Melissa.Model
{
    /// <summary>
    /// Параметры системы конфигурации второй версии: раскладка SystemConfigVer1, два байта резерва
    /// отданы под CountCycles и CapArrayDelta, в конце добавлен B40m (436 байт)
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct SystemConfig
    {
        public uint version;                                            // версия структуры данных
        public byte series;                                             // Серия 
        public byte function;                                           // Функция:Т, TR, ТМ
        public byte voltage;                                            // Напряжение
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
        public byte[] deviceName;   // Название аппарата
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
        public byte[] organizationName;     // Название предприятия
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
        public byte[] objectName;    // Название объекта
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
        public byte[] cabinetName;    // Название шкафа с ЭА    
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)]
        public byte[] commentName;    // Комментарий
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        public byte[] attDeviceName;          // дополнительное имя аппарата для аттестации
        public byte tLinkTimeout;                                       // Таймаут линка в минутах
        public byte tLinkTimeoutSign;                                   // Таймаут сигнализации линка в минутах
        public byte trackingDelayTime;                                  // Задержка трекинга в часах
        public ushort panID;                                            // Идентификатор сети PAN
        public ushort coordShortAddr;                                   // Короткий адрес координатора
        public byte numChannel;                                         // Номер канала сети Zigbee
        public byte transmitPowerSensor;                                // Уровень мощности передатчика
        public ushort time_r1;                                          // Таймаут срабатывания реле №1
        public ushort time_r2;                                          // Таймаут срабатывания реле №2
        public ushort mbusPwd;                                          // пароль доступа к MBus коммуникациям
        public ushort mbusCalibPwd;                                     // пароль калибровочной версии
        public ushort modbusMinPermLivetime;                            // минимальное время жизни разрешения
        public byte CountCycles;                                        // число шагов блока ФКИК перед обобщающим сообщением
        public sbyte CapArrayDelta;                                     // смещение массива ёмкостей ФКИК
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] reserve;                                          // резерв
        public TempConfigSettings tempConfigSettings;                   // температурные параметры системы
        public byte B301;                                               // 1-B301 enabled 0-disabled
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] B40m;                                             // установленные модули расширения, B40m[0] - маска групп
    }
}
