/*
 * Builds one shared table of 375 binary output signals of a fault detector. Each entry holds its
 * Modbus register offset, bit number, group and subgroup numbers and names, a display name, and an
 * enum id cast from its own index. The static constructor of VelralioSignsPO fills the array in
 * index order. It uses CalcAddr for the register, the same modulo formula for the bit, and
 * GetNameGroup for group titles. Instance and the lookup methods then serve that array. Signals
 * tied to single batteries come in runs of twenty, numbered 1 to 20, with that number stored as
 * Name.
 */
namespace ModbusLib.ModbusClient.MemoryMapDevice.Param
{
    #region


    #endregion

    /// <summary>
    /// The Устранимая неисправность object.
    /// </summary>
    public class VelralioSignPO
    {
        /// <summary>
        /// Cчетчик.
        /// </summary>
        public int NumAkk;

        /// <summary>
        /// The Базовый адрес.
        /// </summary>
        public ushort BaseAddr;

        /// <summary>
        /// The Номер бита.
        /// </summary>
        public ushort NumBit;

        /// <summary>
        /// Номер группы.
        /// </summary>
        public ushort NumGroup;

        /// <summary>
        /// Номер подгруппы.
        /// </summary>
        public ushort NumGroupSub;

        /// <summary>
        /// Наименование группы.
        /// </summary>
        public string GroupName;

        /// <summary>
        /// Наименование подгруппы.
        /// </summary>
        public string GroupSubName;

        /// <summary>
        /// Наименование сигнала.
        /// </summary>
        public string Name;

        /// <summary>
        /// ID сигнала.
        /// </summary>
        public kiwi_FaultDetectorBinaryOutputSignalID idSign;

        /// <summary>
        /// Gets the full sign name.
        /// </summary>
        public string GetNameForView
        {
            // Joins the subgroup and the signal name, so a per-battery entry reads like "ПО
            // минимального напряжения аккумулятора 1" for signal 15. A group-level entry, whose
            // subgroup is empty, shows its Name alone.
            get
            {
                // Only an exact empty string takes the short form. With the parameterless
                // constructor, GroupSubName stays null, which is not equal to "", so the result is
                // a leading space followed by Name.
                if (GroupSubName == "")
                {
                    return this.Name;
                }

                return GroupSubName + " " + Name;
            }
        }

        /// <summary>
        /// Gets the full sign name.
        /// </summary>
        public string GetNameForViewSignalization
        {
            // Builds an alarm label. Group-level entries get the "АБ: " prefix. Per-battery
            // entries put the battery number first, because for them Name holds that number rather
            // than text.
            get
            {
                if (GroupSubName == "")
                {
                    return "АБ: " + Name;
                }

                // For example, signal 36 (run start 35, i = 1) has Name "2", so the label is "АКМ
                // №2: ПО максимального напряжения аккумулятора".
                return "АКМ №" + Name + ": " + GroupSubName;
            }
        }

        /// <summary>
        /// The Отображать сигнал.
        /// </summary>
        public bool IsView = true;


        /// <summary>
        /// Initializes a new instance of the <see cref="VelralioSignPO"/> class.
        /// </summary>
        public VelralioSignPO()
        {
        }


        /// <summary>
        /// The VelralioSignPO.
        /// </summary>
        /// <param name="baseAddr"> The base addr.</param>
        /// <param name="numBit"> The num bit.</param>
        /// <param name="numGroup"> The num group.</param>
        /// <param name="numGroupSub"> The num group sub.</param>
        /// <param name="groupName"> The group name.</param>
        /// <param name="groupSubName"> The group sub name.</param>
        /// <param name="name"> The name.</param>
        /// <param name="idSign"> The id sign.</param>
        public VelralioSignPO(ushort baseAddr, ushort numBit, ushort numGroup, ushort numGroupSub, string groupName, string groupSubName, string name, int idSign, int numAkk = 0)
        {
            BaseAddr = baseAddr;
            NumBit = numBit;
            NumGroup = numGroup;
            NumGroupSub = numGroupSub;
            GroupName = groupName;
            GroupSubName = groupSubName;
            Name = name;
            // The int is cast straight to the enum with no lookup, so any value is stored as
            // given, even one that matches no named member. The static table passes each entry's
            // own array index here.
            this.idSign = (kiwi_FaultDetectorBinaryOutputSignalID)idSign;
            NumAkk = numAkk;
        }

        /// <summary>
        /// The VelralioSignPO.
        /// </summary>
        /// <param name="baseAddr"> The base addr.</param>
        /// <param name="numBit"> The num bit.</param>
        /// <param name="numGroup"> The num group.</param>
        /// <param name="numGroupSub"> The num group sub.</param>
        /// <param name="groupName"> The group name.</param>
        /// <param name="groupSubName"> The group sub name.</param>
        /// <param name="idSign"> The id sign.</param>
        public VelralioSignPO(ushort baseAddr, ushort numBit, ushort numGroup, ushort numGroupSub, string groupName, string groupSubName, int idSign)
        {
            // This overload sets neither Name nor NumAkk. They keep their defaults, null and 0, so
            // GetNameForView returns null for an entry with an empty subgroup name.
            BaseAddr = baseAddr;
            NumBit = numBit;
            NumGroup = numGroup;
            NumGroupSub = numGroupSub;
            GroupName = groupName;
            GroupSubName = groupSubName;
            this.idSign = (kiwi_FaultDetectorBinaryOutputSignalID)idSign;
        }
    }

    /// <summary>
    /// Устранимая неисправность.
    /// </summary>
    public class VelralioSignsPO
    {
        /// <summary>
        /// Начальный адрес в модбасе.
        /// </summary>
        private const ushort StartAddr = 320;

        /// <summary>
        /// Модель.
        /// </summary>
        protected static VelralioSignsPO _model;

        /// <summary>
        /// Список неисправностей.
        /// </summary>
        private static VelralioSignPO[] SignList;

        /// <summary>
        /// Возвращает текущий экземпляр класса.
        /// </summary>
        public static VelralioSignsPO Instance
        {
            // The static constructor assigns _model before any static member is used, so this
            // getter normally just returns that instance. The null checks only create a new one if
            // _model has been set to null since, which derived classes can do because the field is
            // protected.
            get
            {
                if (_model == null)
                {
                    if (_model == null)
                    {
                        _model = new VelralioSignsPO();
                    }
                }

                return _model;
            }
        }

        #region 

        /// <summary>
        /// Returns the shared static array itself, so writes through the result change the table
        /// for every caller of this and the other lookups.
        /// </summary>
        public VelralioSignPO[] GetSignList()
        {
            return SignList;
        }

        /// <summary>
        /// The argument is a plain array index. Valid values are 0 to 374, and anything else throws
        /// IndexOutOfRangeException.
        /// </summary>
        public VelralioSignPO GetSignList(int idSign)
        {
            return SignList[idSign];
        }

        /// <summary>
        /// Same lookup as the overload above. It gives the right entry for an enum id because the
        /// static constructor stores every entry at the index equal to the id it was built with.
        /// </summary>
        public VelralioSignPO GetSignListByKiwi(int idSign)
        {
            return SignList[idSign];
        }

        /// <summary>
        /// Получить описание имени группы по id.
        /// </summary>
        /// <param name="id">id группы.</param>
        /// <returns>Имя группы.</returns>
        public static string GetNameGroup(ushort id)
        {
            // Ids outside 1 to 7 match no case and return the empty string.
            string nameGroup = "";
            switch (id)
            {
                case 1:
                    nameGroup = "Контроль напряжения АБ";
                    break;
                case 2:
                    nameGroup = "Контроль тока АБ";
                    break;
                case 3:
                    nameGroup = "Контроль шкафа и помещения";
                    break;
                case 4:
                    nameGroup = "Ускоренный износ";
                    break;
                case 5:
                    nameGroup = "Разрушающие элементы";
                    break;
                case 6:
                    nameGroup = "Внутреннее КЗ";
                    break;
                case 7:
                    nameGroup = "Защита от теплового разгона";
                    break;
            }
            return nameGroup;
        }

        /// <summary>
        /// Вычислить адрес сигнала в модбасе.
        /// </summary>
        /// <param name="sign">Номер сигнала.</param>
        /// <returns>Адрес сигнала в модбас.</returns>
        public static ushort CalcAddr(int sign)
        {
            int num = sign;
            // Signals are packed 20 per step: the first 16 use the 16 bits of one register and the
            // next 4 spill into the following register, and each step of 20 advances the address
            // by two. Signal 17: 17 / 20 = 0, 17 % 20 = 17 >= 16, so address 0 + 1 = 1.
            // Signal 21: 21 / 20 = 1, 21 % 20 = 1 < 16, so address 2.
            int baseAddr = num / (16 + 4) * 2;
            // Selects the first or second register of the pair: positions 0 to 15 within a block
            // of 20 use the first register, and 16 to 19 use the second. The result counts from 0
            // for signal 0, and no base such as StartAddr is added here.
            int x = num % (16 + 4) < 16
                ? 0
                : 1; ;
            // For the table's range, 0 to 374, the largest result is 36 (374 / 20 = 18, times 2,
            // and 374 % 20 = 14 < 16), so the ushort cast never truncates.
            return (ushort)(baseAddr + x);
        }
        #endregion  

        /// <summary>
        /// Runs once, before the first use of any static member. It fills every slot from 0 to 374
        /// exactly once, with each run starting where the previous one ends.
        /// </summary>
        static VelralioSignsPO()
        {
            _model = new VelralioSignsPO();
            ushort numGroup;
            string nameGroup;
            const int countAkk = 20;
            int locSign;
            // 375 = 15 single group-level signals (0 to 14) plus 18 runs of 20 per-battery signals
            // (15 to 374).
            SignList = new VelralioSignPO[375];

            // Groups 1 to 3 use subgroup number 0 and an empty subgroup name, so their entries
            // show their own names and get the "АБ: " signalization prefix.
            numGroup = 1;
            nameGroup = GetNameGroup(numGroup);
            locSign = 0;
            // The bit number is the position within the block of 20 taken mod 16. Signal 4 is bit
            // 4 of register 0, and signal 17 is bit 1 of register 1, so the second register of
            // each pair only ever uses bits 0 to 3.
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО глубокого разряда АБ", locSign);
            locSign = 1;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО максимального напряжения на АБ", locSign);
            locSign = 2;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО максимального напряжения на АБ в режиме заряда", locSign);
            locSign = 3;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО максимальных пульсаций напряжения АБ", locSign);
            locSign = 4;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО контроля наличия термокомпенсации АБ", locSign);

            numGroup = 2;
            nameGroup = GetNameGroup(numGroup);
            locSign = 5;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО перехода АБ в режим разряда", locSign);
            locSign = 6;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО перехода АБ в режим подзаряда", locSign);
            locSign = 7;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО максимального тока заряда АБ", locSign);
            locSign = 8;
            // The object initializer runs after the constructor and switches IsView off for signal
            // 8 only. Every other entry keeps the default true.
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО минимального тока заряда АБ", locSign) { IsView = false};
            locSign = 9;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО максимальных пульсаций тока АБ", locSign);

            numGroup = 3;
            nameGroup = GetNameGroup(numGroup);
            locSign = 10;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО минимальной температуры в шкафу", locSign);
            locSign = 11;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО максимальной температуры в шкафу 1 ступени", locSign);
            locSign = 12;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО максимальной температуры в шкафу 2 ступени", locSign);
            locSign = 13;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО минимальной температуры в помещении", locSign);
            locSign = 14;
            SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, 0, nameGroup, "", "ПО максимальной температуры в помещении", locSign);

            numGroup = 4;
            nameGroup = GetNameGroup(numGroup);
            // The value 1 is passed as the subgroup number for the single run 15 to 34, one entry
            // per battery.
            const ushort countSignInSubGroup4 = 1;
            for (int i = 0; i < countAkk; i++)
            {
                locSign = 15 + i;
                // The battery number i + 1, not i, goes into Name, so batteries read 1 to 20 while
                // i runs 0 to 19.
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup4, nameGroup, "ПО минимального напряжения аккумулятора", (i + 1).ToString(), locSign);
            }

            // Subgroup number 2 is used for the remaining six runs of group 4. Each pass fills
            // battery i + 1 in all six runs, whose starts (35, 55, ..., 135) lie 20 apart, so the
            // runs never overlap.
            const ushort countSignInSubGroup5 = 2;
            for (int i = 0; i < countAkk; i++)
            {
                locSign = 35 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup5, nameGroup, "ПО максимального напряжения аккумулятора", (i + 1).ToString(), locSign);
                locSign = 55 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup5, nameGroup, "ПО максимального напряжения в режиме заряда аккумулятора", (i + 1).ToString(), locSign);
                locSign = 75 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup5, nameGroup, "ПО минимальной температуры аккумулятора", (i + 1).ToString(), locSign);
                locSign = 95 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup5, nameGroup, "ПО максимальной температуры аккумулятора", (i + 1).ToString(), locSign);
                locSign = 115 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup5, nameGroup, "ПО максимальной температуры в режимах заряда и разряда аккумулятора", (i + 1).ToString(), locSign);
                locSign = 135 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup5, nameGroup, "ПО снижения напряжения ниже 0 на аккумуляторе", (i + 1).ToString(), locSign);
            }

            // Both constants are 2, so groups 5, 6 and 7 all carry subgroup number 2 as well.
            const ushort countSignInSubGroup6 = 2;
            const ushort countSignInSubGroup7 = 2;
            numGroup = 5;
            nameGroup = GetNameGroup(numGroup);
            // Eight runs of group 5 cover indices 155 to 314, and again each pass writes one
            // battery into every run.
            for (int i = 0; i < countAkk; i++)
            {
                locSign = 155 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО нахождения в зоне 1 аккумулятора", (i + 1).ToString(), locSign);
                locSign = 175 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО нахождения в зоне 2 аккумулятора", (i + 1).ToString(), locSign);
                locSign = 195 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО нахождения в зоне 3 аккумулятора", (i + 1).ToString(), locSign);
                locSign = 215 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО определения номера зоны в которой находится аккумулятор", (i + 1).ToString(), locSign);
                locSign = 235 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО отклонения напряжения в зоне 1 на аккумуляторе", (i + 1).ToString(), locSign);
                locSign = 255 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО отклонения напряжения в зоне 2 на аккумуляторе", (i + 1).ToString(), locSign);
                locSign = 275 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО отклонения напряжения в зоне 3 на аккумуляторе", (i + 1).ToString(), locSign);
                locSign = 295 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО отклонения напряжения на аккумуляторе", (i + 1).ToString(), locSign);
            }

            // Group 6 has two runs, 315 to 334 and 335 to 354. It reuses countSignInSubGroup6 as
            // its subgroup number.
            numGroup = 6;
            nameGroup = GetNameGroup(numGroup);
            for (int i = 0; i < countAkk; i++)
            {
                locSign = 315 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО нормального отклонения напряжения аккумулятора", (i + 1).ToString(), locSign);
                locSign = 335 + i;
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup6, nameGroup, "ПО КЗ в аккумуляторе", (i + 1).ToString(), locSign);
            }

            // Group 7 is one run, 355 to 374. Its last index, 374, is the final slot of the
            // 375-entry array, so no slot is left null.
            numGroup = 7;
            nameGroup = GetNameGroup(numGroup);
            for (int i = 0; i < countAkk; i++)
            {
                locSign = 355 + i;
                // With 20 batteries the index 355 + i stays inside the array. Raising countAkk
                // would push later runs past index 374 and into the next run's range, so the array
                // size and every run start would have to change with it.
                SignList[locSign] = new VelralioSignPO(CalcAddr(locSign), (ushort)(locSign % (16 + 4) % 16), numGroup, countSignInSubGroup7, nameGroup, "ПО теплового разгона аккумулятора", (i + 1).ToString(), locSign);
            }
        }
    }
}
