/*
 * Builds a fixed table of 125 Settings entries, indexed by integer id, once in the static
 * constructor, and exposes it through three instance lookups. Each entry gets a ushort first
 * argument plus initializer properties such as LongName, Dimension, groupID, accessWriteLevel,
 * NumBit, TypeUst, byteSize and ParamForCB. Several entries share one first argument and differ
 * only by NumBit. Beside the table sit public static arrays that list VelralioIdUst and IvaIdUst
 * values in a fixed order; nothing in this class reads them. The class has no instance fields, so
 * every instance, including Instance, reads the same static table, which the static constructor
 * fills before any member can run.
 */
using Modbus.MemoryMap.MemoryMapDevice;

namespace ModbusLib.ModbusClient.MemoryMapDevice.Param
{
    /// <summary>
    /// Implements IUst with lookups over static data only, so the result never depends on which
    /// instance is called. Instances created through Instance, through the static constructor or
    /// with new all see the same table.
    /// </summary>
    public class VelralioUst : IUst
    {
        /// <summary>
        /// Holds the instance that Instance returns. The static constructor assigns it, so it is
        /// already non-null the first time Instance is read. Because it is protected and static, a
        /// derived class can replace it, and Instance returns that replacement from then on.
        /// </summary>
        protected static VelralioUst _model;

        /* номера ушек что юзаются в линии */
        private static Settings[] AddrToUst;

        /// <summary>
        /// Ordered list of enum ids that is shared process-wide. The field is public, static and
        /// writable, so replacing the array or its elements changes what every consumer sees.
        /// Element order is kept exactly as written.
        /// </summary>
        public static VelralioIdUst[] COMMON_SETTINGS_1 =
        {
            VelralioIdUst.BFSW_SETID_TOSC,
            VelralioIdUst.BFSW_SETID_TOSC_DOAV,
            VelralioIdUst.BFSW_SETID_TPOTERI_SVIAZI,
            VelralioIdUst.BFSW_SETID_DETEKTOR_VYBROSOV,
            VelralioIdUst.BFSW_SETID_KALIBROVKA,
            VelralioIdUst.BFSW_SETID_KOMP_POGR,
            VelralioIdUst.BFSW_SETID_C,
            VelralioIdUst.BFSW_SETID_NA,
            VelralioIdUst.BFSW_SETID_NE,
            VelralioIdUst.BFSW_SETID_UNOM,
            VelralioIdUst.BFSW_SETID_ISHUNT_NOM
        }; /* 11 уставок общих */

        /// <summary>
        /// Order matters to anything that iterates this list. The final element comes after the
        /// V8xx run rather than next to V101, so it is enumerated last.
        /// </summary>
        public static VelralioIdUst[] ALG_SETTINGS_BOOL =
        {
            VelralioIdUst.BFSW_SETID_V101,
            VelralioIdUst.BFSW_SETID_V301,
            VelralioIdUst.BFSW_SETID_V302,
            VelralioIdUst.BFSW_SETID_V303,
            VelralioIdUst.BFSW_SETID_V701,
            VelralioIdUst.BFSW_SETID_V801,
            VelralioIdUst.BFSW_SETID_V802,
            VelralioIdUst.BFSW_SETID_V803,
            VelralioIdUst.BFSW_SETID_V804,
            VelralioIdUst.BFSW_SETID_V805,
            VelralioIdUst.BFSW_SETID_V806,
            VelralioIdUst.BFSW_SETID_V807,
            VelralioIdUst.BFSW_SETID_V808,
            VelralioIdUst.BFSW_SETID_V809,
            VelralioIdUst.BFSW_SETID_V810,
            VelralioIdUst.BFSW_SETID_V811,
            VelralioIdUst.BFSW_SETID_V812,
            VelralioIdUst.BFSW_SETID_V813,
            VelralioIdUst.BFSW_SETID_V814,
            VelralioIdUst.BFSW_SETID_V815,
            VelralioIdUst.BFSW_SETID_V816,
            VelralioIdUst.BFSW_SETID_V501
        }; /* 22 уставки 1 */

        /// <summary>
        /// No code here maps these enum values to AddrToUst slots. If a consumer casts them to int
        /// and passes them to GetSetting or GetAddrSetting, each value must lie between 0 and 124,
        /// or the array lookup throws.
        /// </summary>
        public static VelralioIdUst[] ALG_SETTINGS_1 =
        {
            VelralioIdUst.BFSW_SETID_UAB_MIN,
            VelralioIdUst.BFSW_SETID_TAB_GLUB_RAZRIAD,
            VelralioIdUst.BFSW_SETID_UAB_MAKS,
            VelralioIdUst.BFSW_SETID_UAB_MAKS_ZAR,
            VelralioIdUst.BFSW_SETID_TAB_PERENAPR,
            VelralioIdUst.BFSW_SETID_KP_UAB_MAKS,
            VelralioIdUst.BFSW_SETID_TKP_UAB,
            VelralioIdUst.BFSW_SETID_UPODZ,
            VelralioIdUst.BFSW_SETID_DUAB_MAKS,
            VelralioIdUst.BFSW_SETID_TTK_SIGN,
            VelralioIdUst.BFSW_SETID_KTEMP_KOMP,
            VelralioIdUst.BFSW_SETID_TKOMP_NIZ_STOP,
            VelralioIdUst.BFSW_SETID_TKOMP_NIZ,
            VelralioIdUst.BFSW_SETID_TKOMP_VERH,
            VelralioIdUst.BFSW_SETID_TKOMP_VERH_STOP
        }; /* 15 уставки 2 */

        public static VelralioIdUst[] ALG_SETTINGS_2 =
        {
            VelralioIdUst.BFSW_SETID_IRAZRIAD,
            VelralioIdUst.BFSW_SETID_IPODZ,
            VelralioIdUst.BFSW_SETID_TPODZ,
            VelralioIdUst.BFSW_SETID_IZAR_MAKS,
            VelralioIdUst.BFSW_SETID_TZAR_MAKS,
            VelralioIdUst.BFSW_SETID_KP_IAB_MAKS,
            VelralioIdUst.BFSW_SETID_TKP_IAB,
            VelralioIdUst.BFSW_SETID_TZAR
        }; /* 8 уставок 3 */

        public static VelralioIdUst[] ALG_SETTINGS_3 =
        {
            VelralioIdUst.BFSW_SETID_TSHKAF_MIN,
            VelralioIdUst.BFSW_SETID_TSHKAF_MAKS_1,
            VelralioIdUst.BFSW_SETID_TSHKAF_SIGN,
            VelralioIdUst.BFSW_SETID_TSHKAF_MAKS_2,
            VelralioIdUst.BFSW_SETID_TPOMESHCH_MIN,
            VelralioIdUst.BFSW_SETID_TPOMESHCH_MAKS,
            VelralioIdUst.BFSW_SETID_TPOMESHCH_SIGN
        }; /* 7 уставок 4 */

        public static VelralioIdUst[] ALG_SETTINGS_4 =
        {
            VelralioIdUst.BFSW_SETID_UA_MIN,
            VelralioIdUst.BFSW_SETID_TA_GLUB_RAZRIAD,
            VelralioIdUst.BFSW_SETID_UA_MAKS,
            VelralioIdUst.BFSW_SETID_UA_MAKS_ZAR,
            VelralioIdUst.BFSW_SETID_TA_PERENAPR,
            VelralioIdUst.BFSW_SETID_TVOZVR_U,
            VelralioIdUst.BFSW_SETID_TA_MIN,
            VelralioIdUst.BFSW_SETID_TA_NIZKAIA_T,
            VelralioIdUst.BFSW_SETID_TA_MAKS,
            VelralioIdUst.BFSW_SETID_TA_MAKS_ZAR,
            VelralioIdUst.BFSW_SETID_TA_VYSOKAIA_T,
            VelralioIdUst.BFSW_SETID_TVOZVR_T
        }; /* 12 уставок 5 */

        public static VelralioIdUst[] ALG_SETTINGS_5 =
        {
            VelralioIdUst.BFSW_SETID_I1,
            VelralioIdUst.BFSW_SETID_DUA_MAKS_1,
            VelralioIdUst.BFSW_SETID_I2,
            VelralioIdUst.BFSW_SETID_DUA_MAKS_2,
            VelralioIdUst.BFSW_SETID_I3,
            VelralioIdUst.BFSW_SETID_DUA_MAKS_3,
            VelralioIdUst.BFSW_SETID_TRE
        }; /* 7 уставок 7 */

        public static VelralioIdUst[] ALG_SETTINGS_6 =
        {
            VelralioIdUst.BFSW_SETID_DUA_NORM,
            VelralioIdUst.BFSW_SETID_TGOTOVNOST,
            VelralioIdUst.BFSW_SETID_DUA_KZ,
            VelralioIdUst.BFSW_SETID_TKZ
        }; /* 4 уставки 10 */

        public static VelralioIdUst[] ALG_SETTINGS_7 =
        {
            VelralioIdUst.BFSW_SETID_DTA_TEPL_RAZGON,
            VelralioIdUst.BFSW_SETID_TTEPL_RAZGON
        }; /* 2 уставки 11 */

        public static VelralioIdUst[] COMMUN_SETTINGS_7 =
        {
            VelralioIdUst.SETID_address,
            VelralioIdUst.SETID_speed,
            VelralioIdUst.SETID_parity,
            VelralioIdUst.SETID_stopbits
        }; /* *13 СЕТЬ* --------------уставки 13 */

        /// <summary>
        /// Initialized with no elements, so Length is 0 and a loop over it does nothing. It is
        /// still a non-null array, so callers need no null check.
        /// </summary>
        public static IvaIdUst[] s_pSETTINGS_0x0330_0x033E =
        {
        };

        /// <summary>
        /// Holds IvaIdUst values, a different enum type from the VelralioIdUst lists above, so the
        /// two kinds of list can't be mixed without conversion. The elements written on one line
        /// are stored left to right, and the lines follow top to bottom.
        /// </summary>
        public static IvaIdUst[] s_pSETTINGS_0x0360_0x036D =
        {
            IvaIdUst.AVE_ID_SET_warrningDelay,
            IvaIdUst.AVE_ID_SET_warrningReturn, IvaIdUst.AVE_ID_SET_alertDelay, IvaIdUst.AVE_ID_SET_alertRetun,
            IvaIdUst.IVA_ID_SET_btname0, IvaIdUst.IVA_ID_SET_btname1, IvaIdUst.IVA_ID_SET_btname2
        };

        /// <summary>
        /// Runs once, before the first access to any static member and before the first instance is
        /// created. As a result, AddrToUst and _model are in place before GetSetting,
        /// GetAddrSetting, GetSettings or Instance can execute. Statements are grouped by topic and
        /// groupID rather than by index, so the slot number in brackets, not the order of
        /// statements, decides where each entry lands. Assigning the same slot twice would silently
        /// keep only the later entry.
        /// </summary>
        static VelralioUst()
        {
            // Creating the instance before the table is filled is harmless here. No instance
            // member reads AddrToUst until a method is called, and by then this constructor has
            // finished.
            _model = new VelralioUst();
            /*адреса, использованные протоколом*/
            AddrToUst = new Settings[125];

            // Slots 0 to 10 take first arguments that rise by one from 512, so slot n uses 512 +
            // n; for example, slot 6 uses 518. Among these slots, every entry that sets
            // accessWriteLevel sets it to 3, and the rest keep the Settings default.
            AddrToUst[0] = new Settings(512, 10, 50, 1, 10) //Tосц
                {accessWriteLevel = 3, LongName = "Tосц, длительность записи осциллографа.", Dimension = "с"};

            AddrToUst[1] = new Settings(513, 1, 1, 1, 10) //Tосц доав
                {accessWriteLevel = 3, LongName = "Tосц доав, длительность предаварийной записи осциллографа.", Dimension = "с"};

            AddrToUst[2] = new Settings(514, 600, 600, 1, 1) //Tпотери связи
                {accessWriteLevel = 3, LongName = "Tпотери связи, задержка срабатывания сигнализации при потере связи с датчиком.", Dimension = "с" };

            // Slots 3 to 5 set TypeUst 1 but no NumBit. The later TypeUst 1 entries, by contrast,
            // share a first argument and are told apart by NumBit.
            AddrToUst[3] = new Settings(515, 0, 1, 1, 1) //Детектор одиночных выбросов
                {accessWriteLevel = 3, LongName = "Детектор одиночных выбросов", TypeUst=1};

            AddrToUst[4] = new Settings(516, 0, 1, 1, 1) //Учёт калибровочных коэффициентов
                {accessWriteLevel = 3, LongName = "Учёт калибровочных коэффициентов", TypeUst=1};

            AddrToUst[5] = new Settings(517, 0, 1, 1, 1) //Компенсация погрешностей
                {accessWriteLevel = 3, LongName = "Компенсация погрешностей", TypeUst=1};

            // Slots 6, 7, 9 and 10 set neither accessWriteLevel nor groupID, so both keep whatever
            // Settings starts them at.
            AddrToUst[6] = new Settings(518, 10, 500, 1, 1) //Ёмкость АБ (С10)
                {LongName = "Ёмкость АБ (С10)", Dimension = "А*ч"};

            AddrToUst[7] = new Settings(519, 17, 20, 1, 1) //Аккумуляторов в АБ
                {LongName = "Аккумуляторов в АБ"};

            AddrToUst[8] = new Settings(520, 6, 6, 1, 1) //Количество элементов в аккумуляторе
                {accessWriteLevel = 3, LongName = "Количество элементов в аккумуляторе"};

            AddrToUst[9] = new Settings(521, 12, 14, 1, 10) //Номинальное напряжение аккумуляторов
                {LongName = "Номинальное напряжение аккумуляторов", Dimension = "В"};

            AddrToUst[10] = new Settings(522, 1, 150, 1, 1) //Номинальный ток шунта
                {LongName = "Номинальный ток шунта", Dimension = "А"};

            // Slots 11 to 15 are the TypeUst 3 entries with byteSize 64 and groupID 3. Slots 11 to
            // 14 step their first argument by 32 (523, 555, 587, 619), which is half of 64. Slot
            // 15 jumps to 683, which is 64 past 619.
            AddrToUst[11] = new Settings(523, 50, 50, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1, LongName = "Организации", byteSize = 64,
                TypeUst = 3
            };

            AddrToUst[12] = new Settings(555, 50, 50, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1, LongName = "Объект", byteSize = 64,
                TypeUst = 3
            };

            AddrToUst[13] = new Settings(587, 50, 50, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1, LongName = "Шкаф", byteSize = 64,
                TypeUst = 3
            };

            AddrToUst[14] = new Settings(619, 50, 50, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1, LongName = "Комментарий", byteSize = 64,
                TypeUst = 3
            };

            AddrToUst[15] = new Settings(683, 50, 50, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1, LongName = "Модель ЗПУ", byteSize = 64,
                TypeUst = 3
            };

            // From here on most entries set groupID, and the numbers restart with each topic, so
            // groupID 1 appears in several unrelated blocks. Entries that share a groupID are
            // written next to each other.
            AddrToUst[16] = new Settings(1796, 165, 200, 1, 10) //Напряжение глубокого разряда АБ (несколько уставок ДО, чтобы 64 байта не заходило)
                {
                    groupID = 0,
                    accessWriteLevel = 1,
                    LongName = "Напряжение глубокого разряда АБ ",
                    Dimension = "В"
                };

            AddrToUst[17] = new Settings(1797, 1, 10, 1, 1) //Задержка срабатывания сигнализации глубокого разряда АБ (несколько уставок ДО, чтобы 64 байта не заходило)
                {
                    groupID = 0,
                    accessWriteLevel = 1,
                    LongName = "Задержка срабатывания сигнализации глубокого разряда АБ",
                    Dimension = "мин"
                };

            // Slot 79 is written between slots 17 and 18 so that it stays beside its group. It is
            // the first of sixteen entries that share first argument 1792, whose NumBit values
            // together cover 0 to 15 exactly once each; for example, NumBit 0 is slot 23 and
            // NumBit 15 is slot 89.
            AddrToUst[79] = new Settings(1792, 0, 1, 1, 1) //Сигнализация глубокого разряда АБ
                {groupID = 0, LongName = "Сигнализация глубокого разряда АБ", NumBit = 5, TypeUst = 2};

            AddrToUst[18] = new Settings(1798, 230, 270, 1, 10)
                {
                    groupID = 1,
                    accessWriteLevel = 1,
                    LongName = "Максимально допустимое напряжение на АБ",
                    Dimension = "В"
                };

            AddrToUst[19] = new Settings(1799, 230, 270, 1, 10)
                {
                    groupID = 1,
                    accessWriteLevel = 1,
                    LongName = "Максимально допустимое напряжение на АБ в режиме заряда",
                    Dimension = "В"
                };

            AddrToUst[20] = new Settings(1800, 1, 10, 1, 1)
                {
                    groupID = 1,
                    accessWriteLevel = 1,
                    LongName = "Задержка срабатывания сигнализации по превышению напряжения АБ",
                    Dimension = "мин"
                };

            AddrToUst[80] = new Settings(1792, 0, 1, 1, 1)
                {groupID = 1, LongName = "Сигнализация высокого напряжения на АБ", NumBit = 6, TypeUst = 2};

            AddrToUst[21] = new Settings(1801, 1, 10, 1, 10)
                {
                    groupID = 2,
                    accessWriteLevel = 1,
                    LongName = "Максимально допустимые пульсации напряжения АБ",
                    Dimension = "%"
                };

            AddrToUst[22] = new Settings(1802, 1, 1800, 1, 1)
            {
                groupID = 2, accessWriteLevel = 1,
                LongName = "Задержка срабатывания сигнализации повышенных пульсаций напряжение АБ", Dimension = "с"
            };

            AddrToUst[81] = new Settings(1792, 0, 1, 1, 1)
            {
                groupID = 2, LongName = "Сигнализация высоких пульсаций напряжения заряда АБ", NumBit = 7,
                TypeUst = 2
            };

            // Slot 23 shares 1792 with slot 79 but sets TypeUst 1 instead of 2. Across all 1792
            // entries, NumBit 0 to 4 carry TypeUst 1 and NumBit 5 to 15 carry TypeUst 2.
            AddrToUst[23] = new Settings(1792, 0, 1, 1, 1) //Контроль выполнения термокомпенсации зарядным устройством
                {groupID = 3, LongName = "Контроль выполнения термокомпенсации зарядным устройством", NumBit = 0, TypeUst = 1};

            AddrToUst[24] = new Settings(1803, 200, 242, 1, 10)
                {
                    groupID = 3,
                    accessWriteLevel = 1,
                    LongName = "Уставка напряжения АБ в режиме подзаряда",
                    Dimension = "В"
                };

            AddrToUst[25] = new Settings(1804, 2, 10, 1, 10)
            {
                groupID = 3, accessWriteLevel = 1,
                LongName = "Максимально допустимое отклонение напряжения АБ от уставки с учётом термокомпенсации",
                Dimension = "%"
            };

            AddrToUst[26] = new Settings(1805, 1, 60, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1,
                LongName = "Задержка срабатывания сигнализации при отсутствии термокомпенсации", Dimension = "мин"
            };

            // The 0.1 argument shows that these positional arguments accept fractional values. The
            // same holds for 8.5, 13.5, 0.05 and 0.5 further down.
            AddrToUst[27] = new Settings(1806, 0.1, 10, 1, 10)
            {
                groupID = 3, accessWriteLevel = 1, LongName = "Коэффициент температурной компенсации",
                Dimension = "мВ/°C"
            };

            // Negative values are accepted as well. This slot uses -40, and slots 32 and 74 pass
            // -20, -30 and -10.
            AddrToUst[28] = new Settings(1807, -40, 0, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1,
                LongName = "Нижняя граница прекращения температурной компенсации", Dimension = "°C"
            };

            AddrToUst[29] = new Settings(1808, 0, 25, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1,
                LongName = "Нижняя граница нормального диапазона", Dimension = "°C"
            };

            AddrToUst[30] = new Settings(1809, 10, 50, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1,
                LongName = "Верхняя граница нормального диапазона", Dimension = "°C"
            };

            AddrToUst[31] = new Settings(1810, 50, 50, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1,
                LongName = "Верхняя граница прекращения температурной компенсации", Dimension = "°C"
            };

            AddrToUst[82] = new Settings(1792, 0, 1, 1, 1)
            {
                groupID = 3, LongName = "Сигнализация отсутствия термокомпенсации напряжения заряда АБ",
                NumBit = 8, TypeUst = 2
            };

            AddrToUst[32] = new Settings(1811, -20, 0, 1, 1)
            {
                groupID = 1, accessWriteLevel = 3,
                LongName = "Соответствующий переходу АБ в режим разряда", Dimension = "ед.АЦП"
            };

            // Slot 33 is the only entry outside the ДВ1 and ДВ2 blocks whose fifth argument is
            // 100; every other entry outside those blocks passes 1 or 10 there.
            AddrToUst[33] = new Settings(1812, 0.05, 10, 1, 100)
            {
                groupID = 2, accessWriteLevel = 1,
                LongName = "Соответствующий переходу АБ в режим подзаряда", Dimension = "А"
            };

            AddrToUst[34] = new Settings(1813, 1, 60, 1, 1)
            {
                groupID = 2, accessWriteLevel = 3,
                LongName = "Задержка перехода в режим подзаряда", Dimension = "с"
            };

            // Slot 41 is written here so that it sits with the groupID 2 entries. Its first
            // argument, 1852, is the highest in the 18xx run and one past slot 78's 1851.
            AddrToUst[41] = new Settings(1852, 1, 60, 1, 1)
                {groupID = 2, LongName = "Задержка перехода в режим заряд", Dimension = "c"};

            AddrToUst[35] = new Settings(1814, 1, 125, 1, 10)
            {
                groupID = 3, accessWriteLevel = 1,
                LongName = "Максимально допустимый ток заряда", Dimension = "А"
            };

            AddrToUst[36] = new Settings(1815, 1, 60, 1, 1)
            {
                groupID = 3, accessWriteLevel = 1,
                LongName = "Задержка срабатывания сигнализации при превышении тока заряда", Dimension = "мин"
            };

            AddrToUst[83] = new Settings(1792, 0, 1, 1, 1)
            {
                groupID = 3, LongName = "Сигнализация высокого тока заряда АБ", NumBit = 9, TypeUst = 2
            };

            AddrToUst[37] = new Settings(1816, 2, 25, 1, 10)
            {
                accessWriteLevel = 1, LongName = "Минимально допустимый ток заряда", Dimension = "А"
            };

            AddrToUst[38] = new Settings(1817, 1, 60, 1, 1)
            {
                accessWriteLevel = 1,
                LongName = "Задержка срабатывания сигнализации при снижении тока заряда", Dimension = "мин"
            };

            // Slot 84 leaves groupID at the Settings default, as slots 37 and 38 do.
            AddrToUst[84] = new Settings(1792, 0, 1, 1, 1)
                {LongName = "Сигнализация низкого тока заряда АБ", NumBit = 10, TypeUst = 2};

            AddrToUst[39] = new Settings(1818, 1, 10, 1, 10)
            {
                groupID = 4, accessWriteLevel = 1, LongName = "Максимально допустимые пульсации тока АБ",
                Dimension = "%"
            };

            AddrToUst[40] = new Settings(1819, 1, 1800, 1, 1)
            {
                groupID = 4, accessWriteLevel = 1,
                LongName = "Задержка срабатывания сигнализации повышенных пульсаций тока АБ", Dimension = "с"
            };

            AddrToUst[85] = new Settings(1792, 0, 1, 1, 1)
            {
                groupID = 4, LongName = "Сигнализация высоких пульсаций тока заряда АБ", NumBit = 11,
                TypeUst = 2
            };

            AddrToUst[42] = new Settings(1792, 0, 1, 1, 1)
                {groupID = 1, LongName = "Ввод контроля температуры шкафа\t", NumBit = 1, TypeUst = 1};

            AddrToUst[43] = new Settings(1820, 0, 20, 1, 1)
            {
                groupID = 1, LongName = "Минимально допустимая температура в шкафу", Dimension = "°C"
            };

            AddrToUst[86] = new Settings(1792, 0, 1, 1, 1)
                {groupID = 1, LongName = "Сигнализация низкой температуры внутри шкафа", NumBit = 12, TypeUst = 2};

            AddrToUst[44] = new Settings(1821, 25, 45, 1, 1)
            {
                groupID = 1, LongName = "Максимально допустимая температуры в шкафу – 1 ступень",
                Dimension = "°C"
            };

            AddrToUst[45] = new Settings(1822, 1, 30, 1, 1)
            {
                groupID = 1,
                LongName =
                    "Задержка срабатывания  сигнализации недопустимого отклонения температуры в шкафу",
                Dimension = "мин"
            };

            AddrToUst[87] = new Settings(1792, 0, 1, 1, 1)
            {
                groupID = 1, LongName = "Сигнализация первой ступени высокой температуры внутри шкафа",
                NumBit = 13, TypeUst = 2
            };

            AddrToUst[46] = new Settings(1792, 0, 1, 1, 1)
            {
                groupID = 2, LongName = "Ввод второй ступени сигнализации превышения температуры в шкафу",
                NumBit = 2, TypeUst = 1
            };

            AddrToUst[47] = new Settings(1823, 30, 50, 1, 1)
            {
                groupID = 2, LongName = "Максимально допустимая температуры в шкафу – 2 ступень",
                Dimension = "°C"
            };

            AddrToUst[88] = new Settings(1792, 0, 1, 1, 1)
            {
                groupID = 2, LongName = "Сигнализация второй ступени высокой температуры внутри шкафа",
                NumBit = 14, TypeUst = 2
            };

            AddrToUst[48] = new Settings(1792, 0, 1, 1, 1)
                {groupID = 3, LongName = "Ввод контроля температуры в помещении", NumBit = 3, TypeUst = 1};

            AddrToUst[49] = new Settings(1824, 0, 20, 1, 1)
            {
                groupID = 3, LongName = "Минимально допустимая температура в помещении", Dimension = "°C"
            };

            AddrToUst[50] = new Settings(1825, 25, 45, 1, 1)
            {
                groupID = 3, LongName = "Максимально допустимая температуры в помещении",
                Dimension = "°C"
            };

            AddrToUst[51] = new Settings(1826, 1, 30, 1, 1)
            {
                groupID = 3,
                LongName =
                    "Задержка срабатывания сигнализации недопустимого отклонения температуры в помещении",
                Dimension = "мин"
            };

            AddrToUst[89] = new Settings(1792, 0, 1, 1, 1)
            {
                groupID = 3, LongName = "Сигнализация низкой температуры внутри помещения",
                NumBit = 15, TypeUst = 2
            };

            // The first argument moves to 1793 here. Its NumBit values 0 to 5 are spread over
            // slots 90, 91, 92, 93, 94 and 64, and slot 64 (NumBit 5) is the only TypeUst 1 entry
            // among them.
            AddrToUst[90] = new Settings(1793, 0, 1, 1, 1)
            {
                groupID = 3, LongName = "Сигнализация высокой температуры внутри помещения",
                NumBit = 0, TypeUst = 2
            };

            AddrToUst[52] = new Settings(1827, 8.5, 12, 1, 10)
            {
                groupID = 1, LongName = "Минимальное допустимое напряжение на аккумуляторе",
                Dimension = "В"
            };

            AddrToUst[53] = new Settings(1828, 1, 10, 1, 1)
            {
                groupID = 1,
                LongName = "Задержка срабатывания сигнализации глубокого разряда аккумулятора",
                Dimension = "мин"
            };

            AddrToUst[54] = new Settings(1829, 12, 15, 1, 10)
            {
                groupID = 2, LongName = "Максимально допустимое напряжение на аккумуляторе",
                Dimension = "В"
            };

            AddrToUst[55] = new Settings(1830, 13.5, 15, 1, 10)
            {
                groupID = 2,
                LongName = "Максимально допустимое напряжение на аккумуляторе в режиме заряда",
                Dimension = "В"
            };

            AddrToUst[56] = new Settings(1831, 1, 10, 1, 1)
            {
                groupID = 2,
                LongName = "Задержка срабатывания сигнализации по превышению напряжения на аккумуляторе",
                Dimension = "мин"
            };

            AddrToUst[57] = new Settings(1832, 1, 3600, 1, 1)
            {
                accessWriteLevel = 3, groupID = 3,
                LongName = "Задержка смены уставки напряжения при завершении режима заряда", Dimension = "с"
            };

            AddrToUst[58] = new Settings(1833, 0, 20, 1, 1)
            {
                groupID = 3, LongName = "Минимально допустимая температура на аккумуляторе",
                Dimension = "°C"
            };

            AddrToUst[59] = new Settings(1834, 1, 10, 1, 1)
            {
                groupID = 3,
                LongName = "Задержка срабатывания сигнализации понижения температуры аккумулятора",
                Dimension = "мин"
            };

            AddrToUst[60] = new Settings(1835, 25, 50, 1, 1)
            {
                groupID = 4, LongName = "Максимально допустимая температура на аккумуляторе",
                Dimension = "°C"
            };

            AddrToUst[61] = new Settings(1836, 25, 50, 1, 1)
            {
                groupID = 4,
                LongName = "Максимально допустимая температура на аккумуляторе в режиме заряда",
                Dimension = "°C"
            };

            AddrToUst[62] = new Settings(1837, 1, 10, 1, 1)
            {
                groupID = 4,
                LongName = "Задержка срабатывания сигнализации повышения температуры аккумулятора",
                Dimension = "мин"
            };

            AddrToUst[63] = new Settings(1838, 1, 3600, 1, 1)
            {
                accessWriteLevel = 3, groupID = 4,
                LongName = "Задержка смены уставки температуры при переходе в режим подзаряда", Dimension = "В"
            };

            AddrToUst[91] = new Settings(1793, 0, 1, 1, 1)
            {
                groupID = 5, LongName = "Сигнализация ускоренного износа аккумулятора", NumBit = 1, TypeUst = 2
            };

            AddrToUst[64] = new Settings(1793, 0, 1, 1, 1) //Ввод диагностики разрушающих элементов
                {groupID = 1, LongName = "Ввод диагностики разрушающих элементов", NumBit = 5, TypeUst = 1};

            AddrToUst[65] = new Settings(1839, 0.1, 50, 1, 10)
            {
                groupID = 1, LongName = "Первая граница по току характеристики алгоритма",
                Dimension = "А"
            };

            AddrToUst[66] = new Settings(1840, 0.5, 15, 1, 10)
            {
                groupID = 1,
                LongName = "Уставка срабатывания защиты на первом участке", Dimension = "%"
            };

            AddrToUst[67] = new Settings(1841, 0.1, 50, 1, 10)
            {
                groupID = 1, LongName = "Вторая граница по току характеристики алгоритма",
                Dimension = "А"
            };

            AddrToUst[68] = new Settings(1842, 0.5, 15, 1, 10)
            {
                groupID = 1,
                LongName = "Уставка срабатывания защиты на втором участке", Dimension = "%"
            };

            AddrToUst[69] = new Settings(1843, 0.1, 50, 1, 10)
            {
                groupID = 1, LongName = "Третья граница по току характеристики алгоритма",
                Dimension = "А"
            };

            AddrToUst[70] = new Settings(1844, 0.5, 15, 1, 10)
            {
                groupID = 1,
                LongName = "Уставка срабатывания защиты на третьем участке", Dimension = "%"
            };

            AddrToUst[71] = new Settings(1845, 1, 10, 1, 1)
            {
                groupID = 1, LongName = "Задержка срабатывания защиты от разрушающих элементов",
                Dimension = "мин"
            };

            AddrToUst[92] = new Settings(1793, 0, 1, 1, 1)
            {
                groupID = 1, LongName = "Сигнализация деградации аккумулятора", NumBit = 2, TypeUst = 2
            };

            AddrToUst[72] = new Settings(1846, 0.5, 5, 1, 10)
            {
                accessWriteLevel = 3, groupID = 1,
                LongName = "Уставка допустимого отклонения напряжения в нормальном режиме",
                Dimension = "%"
            };

            AddrToUst[73] = new Settings(1847, 1, 60, 1, 1)
            {
                accessWriteLevel = 3, groupID = 1,
                LongName = "Задержка формирования сигнала готовности алгоритма", Dimension = "с"
            };

            AddrToUst[74] = new Settings(1848, -30, -10, 1, 10)
            {
                accessWriteLevel = 3, groupID = 1,
                LongName = "Уставка срабатывания защиты от внутреннего КЗ", Dimension = "%"
            };

            AddrToUst[75] = new Settings(1849, 1, 6000, 1, 1)
            {
                accessWriteLevel = 3, groupID = 1,
                LongName = "Задержка срабатывания защиты от внутреннего КЗ", Dimension = "с"
            };

            AddrToUst[93] = new Settings(1793, 0, 1, 1, 1)
            {
                groupID = 1, LongName = "Сигнализация короткого замыкания в аккумуляторе", NumBit = 3,
                TypeUst = 2
            };

            // Slot 76 supplies NumBit 4 of 1792 and is the last statement in the table that uses
            // 1792.
            AddrToUst[76] = new Settings(1792, 0, 1, 1, 1) //Ввод диагностики теплового разгона аккумуляторов
                {groupID = 1, LongName = "Ввод диагностики теплового разгона аккумуляторов", NumBit = 4, TypeUst = 1};

            AddrToUst[77] = new Settings(1850, 5, 15, 1, 1)
            {
                groupID = 1,
                LongName = "Уставка срабатывания защиты от теплового разгона АБ", Dimension = "°C"
            };

            AddrToUst[78] = new Settings(1851, 1, 60, 1, 1)
            {
                groupID = 1, LongName = "Задержка срабатывания защиты от теплового разгона аккумулятора",
                Dimension = "мин"
            };

            AddrToUst[94] = new Settings(1793, 0, 1, 1, 1)
            {
                groupID = 1, LongName = "Сигнализация теплового разгона аккумулятора", NumBit = 4,
                TypeUst = 2
            };

            /* ДВ1*/
            AddrToUst[95] = new Settings(1872, 0, 1, 1, 1)
                {LongName = "Выбор типа логической операции ДВ1: 0 – ИЛИ, 1 – И", NumBit = 0, TypeUst = 1};

            // Slots 95 to 98 share 1872 with NumBit 0 to 3. All of them are TypeUst 1 and none
            // sets groupID.
            AddrToUst[96] = new Settings(1872, 0, 1, 1, 1)
            {
                LongName = "Выбор типа элемента времени ДВ1: 0 – задержка срабатывания, 1 – импульс по фронту",
                NumBit = 1, TypeUst = 1
            };

            AddrToUst[97] = new Settings(1872, 0, 1, 1, 1)
            {
                LongName = "Выбор типа возврата ДВ1: 0 – выдержка времени на возврат, 1 - триггер с памятью",
                NumBit = 2, TypeUst = 1
            };

            AddrToUst[98] = new Settings(1872, 0, 1, 1, 1)
            {
                LongName = "Выбор состояния выходного сигнала ДВ1: 0 – прямой, 1 - инверсный", NumBit = 3,
                TypeUst = 1
            };

            // Slots 99 and 100 and the six loop slots after them set byteSize 4 and pass 100 as
            // the fifth argument. Their first arguments run 1873, 1875, then 1876 upward in steps
            // of 2.
            AddrToUst[99] = new Settings(1873, 0, 3600, 1, 100)
            {
                LongName =
                    "Задержка срабатывания логического выхода или длительность импульса по фронту ДВ1",
                byteSize = 4
            };

            AddrToUst[100] = new Settings(1875, 0, 3600, 1, 100)
                {LongName = "Задержка возврата выходного реле ДВ1", byteSize = 4};

            // Fills slots 101 to 106. For example, i = 2 gives slot 103, first argument 1876 + 4 =
            // 1880, and a name ending in 3. The sum is an int, so it is cast to ushort for the
            // first argument, and 1886 at i = 5 is the largest value produced.
            for (var i = 0; i < 6; ++i)
                AddrToUst[101 + i] = new Settings((ushort) (1876 + i * 2), 0, 3600, 1, 100)
                    {LongName = "ДВ1 Описание сигнала " + (i + 1), byteSize = 4};

            // Slot 107 jumps to 1909, past the loop's last value of 1886. It is a TypeUst 3 entry
            // with byteSize 40.
            AddrToUst[107] = new Settings(1909, 0, 1, 1, 1)
                {LongName = "Имя сигнала ДВ1", TypeUst = 3, byteSize = 40}; // 37- размер строки + 3 реверсные

            /* ДВ2*/
            AddrToUst[108] = new Settings(1929, 0, 1, 1, 1)
                {LongName = "Выбор типа логической операции ДВ2: 0 – ИЛИ, 1 – И", NumBit = 0, TypeUst = 1};

            // The ДВ2 block mirrors ДВ1. Each first argument is the ДВ1 value plus 57 (1872 to
            // 1929, 1876 to 1933, 1909 to 1966), and each slot is the ДВ1 slot plus 13 (95 to 108,
            // 107 to 120).
            AddrToUst[109] = new Settings(1929, 0, 1, 1, 1)
            {
                LongName = "Выбор типа элемента времени ДВ2: 0 – задержка срабатывания, 1 – импульс по фронту",
                NumBit = 1, TypeUst = 1
            };

            AddrToUst[110] = new Settings(1929, 0, 1, 1, 1)
            {
                LongName = "Выбор типа возврата ДВ2: 0 – выдержка времени на возврат, 1 - триггер с памятью",
                NumBit = 2, TypeUst = 1
            };

            AddrToUst[111] = new Settings(1929, 0, 1, 1, 1)
            {
                LongName = "Выбор состояния выходного сигнала ДВ2: 0 – прямой, 1 - инверсный", NumBit = 3,
                TypeUst = 1
            };

            // Follows the same pattern as slot 99: byteSize 4, fifth argument 100, and first
            // argument 1873 + 57.
            AddrToUst[112] = new Settings(1930, 0, 3600, 1, 100)
            {
                LongName =
                    "Задержка срабатывания логического выхода или длительность импульса по фронту ДВ2",
                byteSize = 4
            };

            AddrToUst[113] = new Settings(1932, 0, 3600, 1, 100)
                {LongName = "Задержка возврата выходного реле ДВ2", byteSize = 4};

            // Fills slots 114 to 119 with first arguments 1933 to 1943. For example, i = 0 gives
            // slot 114 at 1933 with a name ending in 1, and i = 5 gives slot 119 at 1943.
            for (var i = 0; i < 6; ++i)
                AddrToUst[114 + i] = new Settings((ushort) (1933 + i * 2), 0, 3600, 1, 100)
                    {LongName = "ДВ2 Описание сигнала " + (i + 1), byteSize = 4};

            // Slot 120 is the last ДВ2 entry. Slots 121 to 124, which follow, are the only entries
            // with first arguments in the 2030s (2032 to 2035).
            AddrToUst[120] = new Settings(1966, 0, 1, 1, 1)
                {LongName = "Имя сигнала ДВ2", TypeUst = 3, byteSize = 40}; // 37- размер строки + 3 реверсные

            /* настройки сети части */
            AddrToUst[121] = new Settings(2032, 1, 240, 1, 1) {LongName = "Адрес"};

            // Slots 122 to 124 are the only TypeUst 4 entries in the table and the only ones that
            // set ParamForCB. Slot 121, just above, sets neither. Here ParamForCB holds six rate
            // strings.
            AddrToUst[122] = new Settings(2033, 0, 6, 1, 1)
            {
                LongName = "Скорость", TypeUst = 4,
                ParamForCB = new[] {"9600", "14400", "19200", "38400", "57600", "115200"}
            };
            // ParamForCB gets three strings here and two for slot 124. Each array literal fixes
            // the order in which its strings are stored.
            AddrToUst[123] = new Settings(2034, 0, 2, 1, 1)
            {
                LongName = "Четность", TypeUst = 4,
                ParamForCB = new[] {"m_strParityNet", "m_strParityNechet", "m_strParityChet"}
            };

            // Slot 124 closes the table. With it, every index from 0 to 124 has been assigned
            // exactly once, so no slot is left null when the constructor returns.
            AddrToUst[124] = new Settings(2035, 0, 1, 1, 1) {LongName = "Стоп-бит", TypeUst = 4, ParamForCB = new[] {"1", "2"}};
        }

        /// <summary>
        /// Returns the AddrMb of the slot at index ivaId. An ivaId outside 0 to 124 throws
        /// IndexOutOfRangeException rather than returning 0.
        /// </summary>
        public ushort GetAddrSetting(int ivaId)
        {
            // The ?. and ?? 0 only take effect when the slot holds null. The constructor leaves no
            // null slots, but GetSettings hands out this same array, so a caller could write null
            // into it.
            return AddrToUst[ivaId]?.AddrMb ?? 0;
        }

        /// <summary>
        /// Returns the shared Settings object for the slot, not a copy, so property changes a
        /// caller makes show up in every later lookup. The same 0 to 124 index bounds apply as in
        /// GetAddrSetting.
        /// </summary>
        public Settings GetSetting(int ivaId)
        {
            // Settings must be a class here, because GetAddrSetting applies ?. to these elements.
            // So a null slot is returned as null, with no fallback.
            return AddrToUst[ivaId];
        }

        /// <summary>
        /// Hands out the backing array itself, with Length 125. Writing into it replaces entries
        /// for every caller, including GetSetting and GetAddrSetting.
        /// </summary>
        public Settings[] GetSettings()
        {
            return AddrToUst;
        }

        /// <summary>
        /// Returns the instance the static constructor created. The ?? branch builds a new one only
        /// if _model has been set to null since then.
        /// </summary>
        public static VelralioUst Instance => _model ?? (_model = new VelralioUst());
    }
}
