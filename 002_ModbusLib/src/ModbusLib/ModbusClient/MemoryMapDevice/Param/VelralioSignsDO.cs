/*
 * Holds static lookup tables for binary output signals and uses them to find signal descriptors,
 * group names and register offsets. The arrays ALG_1 to ALG_8 are gathered in order in ListAlgs.
 * SignBssForMb has one system signal for each entry of those arrays, in the same order and group
 * sizes, 22 in all. The lookups that take a bfsw_BinaryOutputSignalID go through KiwiBosId to get
 * an index into SignList, so that dictionary must already hold the needed keys. CalcAddr turns a
 * descriptor index into a register offset, packing 20 indices into each pair of registers.
 */
using System.Collections.Generic;
using IrisTransport;
using ModbusLib.BynaryModel;
using Signals;

namespace ModbusLib.ModbusClient.MemoryMapDevice.Param
{
    public partial class VelralioSignsDO
    {
        /// <summary>
        /// CalcAddr does not add this value, so its offsets start at 0.
        /// </summary>
        private const ushort StartAddr = 320;//start addr for modbus

        /// <summary>
        /// This starts empty. GetSignList1 and GetSignList(int) read it through the indexer, so a
        /// missing key throws KeyNotFoundException. Each value is cast to int and used as a
        /// SignList index, so it must lie in 0 to 43.
        /// </summary>
        public static Dictionary<bfsw_BinaryOutputSignalID, kiwi_BinaryOutputSignalID> KiwiBosId = new Dictionary<bfsw_BinaryOutputSignalID, kiwi_BinaryOutputSignalID>();

        #region sign list

        /// <summary>
        /// These six entries line up with the first six of SignBssForMb. Both lower-voltage stages
        /// map to the discharge-fault system signal, and both upper stages map to the overvoltage
        /// one.
        /// </summary>
        public static bfsw_BinaryOutputSignalID[] ALG_1 =
       {
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_1U_AB_LT_U_STG_2,
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_1U_AB_LT_U_STG_1,
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_1U_AB_GT_U_STG_2,
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_1U_AB_GT_U_STG_1,
            bfsw_BinaryOutputSignalID.BOS_ID_TS_UMIN_AB_LT_STG_2,
            bfsw_BinaryOutputSignalID.BOS_ID_TS_UMAX_AB_GT_STG_2,
        };

        /// <summary>
        /// This single signal matches the one ALG_2 entry of SignBssForMb, the overcurrent signal.
        /// </summary>
        public static bfsw_BinaryOutputSignalID[] ALG_2 =
        {
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_1I_AB_GT_I_STG_1,

        };
        /// <summary>
        /// In SignBssForMb, the cabinet signal comes before the door signal, as it does here.
        /// </summary>
        public static bfsw_BinaryOutputSignalID[] ALG_3 =
        {
            bfsw_BinaryOutputSignalID.BOS_ID_DI_SHKAF_OTKR,
            bfsw_BinaryOutputSignalID.BOS_ID_DI_DVER_OTKR,
        };

        /// <summary>
        /// All three signals map to the same wear-out system signal in SignBssForMb.
        /// </summary>
        public static bfsw_BinaryOutputSignalID[] ALG_4 =
        {
            bfsw_BinaryOutputSignalID.BOS_ID_RI_PRIZNAK_IZNOSA_AB,
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_P_IZNOSA_AB_GT_STG_2,
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_P_IZNOSA_AB_GT_STG_1,
        };
        /// <summary>
        /// The first entry maps to the restore system signal, and the other three share the
        /// inoperable one.
        /// </summary>
        public static bfsw_BinaryOutputSignalID[] ALG_5 =
        {
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_AB_RESTORE,
            bfsw_BinaryOutputSignalID.BOS_ID_RI_AB1_PS1_INOPERABLE,
            bfsw_BinaryOutputSignalID.BOS_ID_RI_AB1_NOT_EXIST,
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_AB_INOPERABLE,

        };
        /// <summary>
        /// The quarterly grid event maps to its own system signal, and both grid-circuit faults
        /// share another.
        /// </summary>
        public static bfsw_BinaryOutputSignalID[] ALG_6 =
        {
            bfsw_BinaryOutputSignalID.BOS_ID_CN_EVENT_QUARTER_GRID,
            bfsw_BinaryOutputSignalID.BOS_ID_RI_GRID_INOPERABLE_2,
            bfsw_BinaryOutputSignalID.BOS_ID_RI_GRID_INOPERABLE_1,

        };
        public static bfsw_BinaryOutputSignalID[] ALG_7 =
        {
            bfsw_BinaryOutputSignalID.BOS_ID_TS_TIMEOUT_250MS,
            bfsw_BinaryOutputSignalID.BOS_ID_TS_TIMEOUT_50MS
        };
        public static bfsw_BinaryOutputSignalID[] ALG_8 =
        {
            bfsw_BinaryOutputSignalID.BOS_ID_RI_BLOCKED_LAMINOPERABLE_DEVICE
        };

        /// <summary>
        /// This order fixes the flattened sequence that SignBssForMb follows. Adding, removing or
        /// reordering an array here needs the same change there, or every later pairing shifts.
        /// </summary>
        public static List<bfsw_BinaryOutputSignalID[]> ListAlgs = new List<bfsw_BinaryOutputSignalID[]>
        {
            ALG_1,
            ALG_2,
            ALG_3,
            ALG_4,
            ALG_5,
            ALG_6,
            ALG_7,
            ALG_8

        };

        #region signId KIWI

        /// <summary>
        /// Repeated values mean that several output signals report as one system signal. The group
        /// comments must keep the same lengths as ALG_1 to ALG_8.
        /// </summary>
        public static kiwi_BinarySystemSignalID[] SignBssForMb =
        {
            //ALG_1
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_DISCHARGE_FAULT,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_DISCHARGE_FAULT,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_OVERVOLTAGE,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_OVERVOLTAGE,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_TS_LOW_VOLTAGE,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_TS_OVERVOLTAGE,
            //ALG_2
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_OVERCURRENT,
            //ALG_3
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_DI_CABINET_OPENED,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_DI_DOOR_OPENED,
            //ALG_4
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_WEAR_OUT,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_WEAR_OUT,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_WEAR_OUT,
            //ALG_5
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_RESTORE,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_INOPERABLE,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_INOPERABLE,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_ARRAY_INOPERABLE,
            //ALG_6
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_CN_GRID_INOPERABLE,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_GRID_INOPERABLE,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_GRID_INOPERABLE,
            //ALG_7
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_TS_TIMEOUT_250_MS,
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_TS_TIMEOUT_50_MS_IN_CYCLE_200_MS,
            //ALG_8
            kiwi_BinarySystemSignalID.BSS_ID_BFSU_BLOCKED_LAM_INOPERABLE
        };
        #endregion

        #region sign oscillograf

        /// <summary>
        /// Nine signals taken from ALG_1, ALG_5 and ALG_6. GetSignList1 indexes this by position,
        /// so its valid idx range is 0 to 8.
        /// </summary>
        public static bfsw_BinaryOutputSignalID[] AllSignForOsc =
       {
            /*ALG1*/
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_1U_AB_LT_U_STG_1,   bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_1U_AB_GT_U_STG_2,
            bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_AB_RESTORE,               bfsw_BinaryOutputSignalID.BOS_ID_RI_AB1_PS1_INOPERABLE,
            bfsw_BinaryOutputSignalID.BOS_ID_RI_AB1_NOT_EXIST,                  bfsw_BinaryOutputSignalID.BOS_ID_CN_ARRAY_AB_INOPERABLE,
            bfsw_BinaryOutputSignalID.BOS_ID_CN_EVENT_QUARTER_GRID,             bfsw_BinaryOutputSignalID.BOS_ID_RI_GRID_INOPERABLE_2,
            bfsw_BinaryOutputSignalID.BOS_ID_RI_GRID_INOPERABLE_1

       };
        #endregion

        /// <summary>
        /// This field is protected, so a derived class can also set the shared instance.
        /// </summary>
        protected static VelralioSignsDO _model;
        /// <summary>
        /// Creates the object on the first read and returns the same one after that.
        /// </summary>
        public static VelralioSignsDO Instance => _model ?? (_model = new VelralioSignsDO());

        #endregion

        #region array list

        /// <summary>
        /// Each entry's first argument equals its position in the array, which is the index that
        /// KiwiBosId values and GetSignListByKiwi use. The second argument counts from 0 within
        /// each run of equal third arguments, and those third arguments run from 1 to 8, the same
        /// ids GetNameGroup handles.
        /// </summary>
        private static readonly VelralioSignDO[] SignList =
        {
            //Газовыделение из батареи
            new VelralioSignDO(0,     0, 1, 2, "Сер:"),
            new VelralioSignDO(1,     1, 1, 2, ""),
            new VelralioSignDO(2,     2, 1, 2, "А") ,
            new VelralioSignDO(3,    3, 1, 2, "В")  ,
            new VelralioSignDO(4,    4, 1, 2, "")   ,
            new VelralioSignDO(5,    5, 1, 2, ""),
            new VelralioSignDO(6,    6, 1, 2, ""),    
            new VelralioSignDO(7,    7, 1, 2, ""),
            new VelralioSignDO(8,    8, 1, 2, ""),
            new VelralioSignDO(9,    9, 1, 2, ""),
            new VelralioSignDO(10,	10, 1, 0, ""),
            new VelralioSignDO(11,	11, 1, 0, ""),
            new VelralioSignDO(12,	12, 1, 0, ""),
            new VelralioSignDO(13,	13, 1, 0, ""),
            new VelralioSignDO(14,	14, 1, 0, ""),
            new VelralioSignDO(15,	15, 1, 0, ""),

            /*ALG1*/
            
            new VelralioSignDO(16,	0, 2, 1, "Минимальный уровень напряжения AБ < U Ст. 2"),
            new VelralioSignDO(17,	1, 2, 1, "Минимальный уровень напряжения AБ < U Ст. 1"),
            new VelralioSignDO(18,	2, 2, 1, "Максимальный уровень напряжения AБ > U Ст. 2"),
            new VelralioSignDO(19,	3, 2, 1, "Максимальный уровень напряжения AБ > U Ст. 1"),
            new VelralioSignDO(20,	4, 2, 1, "Минимальный уровень напряжения AБ в ТС < U Ст. 2"),
            new VelralioSignDO(21,	5, 2, 1, "Минимальный уровень напряжения AБ в ТС < U Ст. 1"),
            new VelralioSignDO(22,	6, 2, 1, "Максимальный уровень напряжения AБ в ТС > U Ст. 2"),
            new VelralioSignDO(23,	7, 2, 1, "Максимальный уровень напряжения AБ в ТС > U Ст. 1"),
            new VelralioSignDO(24,	8, 2, 1, "Массовый разряд AБ"),

            /*ALG2*/
            
            new VelralioSignDO(25,	0, 3, 1, "Максимальный ток AБ > I Ст. 1"),
            new VelralioSignDO(26,	1, 3, 1, "Система достоверно не определила наличие признака износа или высыхания AБ"),
            new VelralioSignDO(27,	2, 3, 1, "Максимальный уровень параметра высыхания AБ > Ст. 2"),
            new VelralioSignDO(28,	3, 3, 1, "Максимальный уровень параметра высыхания AБ > Ст. 1"),

            /*ALG3*/
            
            new VelralioSignDO(29,	0, 4, 1, "Кабель открыт"),
            new VelralioSignDO(30,	1, 4, 1, "Дверь открыта"),

            /*ALG4*/
            
            new VelralioSignDO(31,	0, 5, 1, "Конец срока службы AБ"),
            new VelralioSignDO(32,	1, 5, 1, "Максимальный уровень параметра износа AБ > Ст. 2"),
            new VelralioSignDO(33,	2, 5, 1, "Максимальный уровень параметра износа AБ > Ст. 1"),
            new VelralioSignDO(34,	3, 5, 1, "Разряд АБ выполнен успешно"),
            new VelralioSignDO(35,	4, 5, 1, "Состояние AБ 1, ПС 1 неработоспособен"),   
            new VelralioSignDO(36,	5, 5, 1, "АБ 1 отсутствует"),
            new VelralioSignDO(37,	6, 5, 1, "АБ неработоспособен"),

            /*ALG10*/
            
            new VelralioSignDO(38,	0, 6, 1, "Квартальный контроль сети выполнен успешно"),
            new VelralioSignDO(39,	1, 6, 1, "Неисправность цепи сети 2"),
            new VelralioSignDO(40,	2, 6, 1, "Неисправность цепи сети 1"),

            /*ALG12*/
            
            new VelralioSignDO(41,	0, 7, 1, "Потеря таймаута по сети > тТС"),
            new VelralioSignDO(42,	1, 7, 1, "Потеря таймаута по сети"),

            /*ALG14*/
           
            new VelralioSignDO(43,	0, 8, 1, "Блокировка ЛАМ неработоспособна")
        };

    #endregion

    public VelralioSignDO[] GetSignList()
        {
            // Returns the static array itself, not a copy, so writing into the result changes the
            // table that every later lookup reads.
            return SignList;
        }

        public VelralioSignDO GetSignList1(int idx)
        {
            // Takes two hops: position in AllSignForOsc, then bfsw id, then KiwiBosId, then
            // SignList. For idx 0 it reads BOS_ID_CN_ARRAY_1U_AB_LT_U_STG_1 and returns whichever
            // descriptor that id is mapped to. An idx outside 0 to 8 throws
            // IndexOutOfRangeException.
            return SignList[(int)KiwiBosId[AllSignForOsc[idx]]];
        }

        public VelralioSignDO GetSignList(int idSign)
        {
            // Casting the int to the enum accepts any number, so an id that KiwiBosId does not
            // hold fails in the dictionary lookup with KeyNotFoundException, not with null.
            return SignList[(int)KiwiBosId[(bfsw_BinaryOutputSignalID)idSign]];
        }

        public VelralioSignDO GetSignListByKiwi(int idSign)
        {
            // Indexes SignList directly with no translation, so idSign must be in 0 to 43.
            return SignList[idSign];
        }

        /// <summary>
        /// Получить имя группы
        /// </summary>
        /// <param name="id">id группы /индекс</param>
        /// <returns></returns>
        /// 
        public static string GetNameGroup(ushort id)
        {
            string str = "";
            // The switch has no default, so any id outside 1 to 8, including 0, returns the empty
            // string set above.
            switch (id)
            {
                case 1:
                    str = "Контроль напряжения АБ";
                    break;
                case 2:
                    str = "Контроль тока АБ";
                    break;
                case 3:
                    str = "Контроль шкафа и помещения";
                    break;
                case 4:
                    str = "Ускоренный износ";
                    break;
                case 5:
                    str = "Разрушающие элементы";
                    break;
                case 6:
                    str = "Внутреннее КЗ";
                    break;
                case 7:
                    str = "Защита от теплового разгона";
                    break;
                case 8:
                    str = "Сигнализация";
                    break;
            }
            return str;

        }
        #region функция для вычисления адреса для регистров на основании индекса в массиве

        //рассчитывает адрес регистра в зависимости от индекса
        public static ushort CalcAddr(int sign)
        {
            // addr is two registers for each whole block of 20 indices. Within a block, plus is 0 for offsets 0 to
            // 15 and 1 for offsets 16 to 19. For example, sign 5 gives 0 + 0 = 0, and sign 17
            // gives 0 + 1 = 1.
            var i = sign;
            // Past the first block, sign 36 gives 2 * (36 / 20) = 2 and 36 % 20 = 16, so plus is 1
            // and the result is 3. The last SignList index, 43, gives 4 + 0 = 4, so the 44
            // descriptors use offsets 0 to 4. Integer division truncates toward zero, so a
            // negative sign such as -25 gives -2, which the final cast wraps to 65534.
            var addr = 2 * (i / (16 + 4));
            int plus;//в каждом втором регистре используем только первые 4 бита
            // The first 16 indices of each block go to the even register of the pair, and the
            // remaining four go to the odd one.
            if (i % 20 < 16)
                plus = 0;
            else
                plus = 1;

            // The sum is computed as an int and narrowed only here.
            return (ushort)(addr + plus);
        }

        #endregion
    }
}
