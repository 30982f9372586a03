using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Melissa.Model
{
    /// <summary>
    /// Packed with no padding so field offsets match the device's configuration block exactly;
    /// fields are grouped by the version that added them.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct SystemConfigVer1
    {
        /// <summary>
        /// Shows which version's fields are present in the block.
        /// </summary>
        public uint version;
        public byte series;                                             // Серия 
        public byte function;                                           // Функция:Т, TR, ТМ
        public byte voltage;                                            // Напряжение
        /// <summary>
        /// Text fields are fixed-size byte buffers; content must fit within SizeConst bytes and
        /// arrays must be exactly that length when marshalled.
        /// </summary>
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
        /// <summary>
        /// Timeouts here are single bytes, so the largest value is 255 minutes.
        /// </summary>
        public byte tLinkTimeout;                                       // Таймаут линка в минутах
        public byte tLinkTimeoutSign;                                   // Таймаут сигнализации линка в минутах
        /// <summary>
        /// A single byte in hours, so the largest value is 255 hours.
        /// </summary>
        public byte trackingDelayTime;                                  // Задержка трекинга в часах
        public ushort panID;                                            // Идентификатор сети PAN
        public ushort coordShortAddr;                                   // Короткий адрес координатора
        public byte numChannel;                                         // Номер канала сети Zigbee
        public byte transmitPowerSensor;                                // Уровень мощности передатчика, исп. в канале передачи информации от сенсоров
        /// <summary>
        /// Relay timeouts are ushort, giving 0 to 65535.
        /// </summary>
        public ushort time_r1;                                          // Таймаут срабатывания реле №1
        public ushort time_r2;                                          // Таймаут срабатывания реле №2

        /* ADDED FOR VER = 2 */
        public ushort mbusPwd;                                          // 1- default password for modbus
        /// <summary>
        /// Fields from here onward exist only in version 2 and later layouts.
        /// </summary>
        public ushort mbusCalibPwd;                                     // 2- calibration password for modbus
        public ushort modbusMinPermLivetime;                            // 3- minimal lifetime of permission

        /// <summary>
        /// Reserved padding keeps later fields at fixed offsets; its length must not change without
        /// shifting everything after it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
        public byte[] reserve;                                          // резерв

        /* ADDED FOR VER = 3 */
        public TempConfigSettingsVer1 tempConfigSettings;               // 1- default settings temporary sensors
        /// <summary>
        /// The B301 output switch reads and writes this flag.
        /// </summary>
        public byte B301;                                               // 1-B301 enabled 0-disabled

    }
}
