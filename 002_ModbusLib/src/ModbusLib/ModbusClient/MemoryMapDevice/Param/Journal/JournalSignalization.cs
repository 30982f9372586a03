/*
 * Holds a fixed table of battery-system signalling events. Each EventJournalSignalization stores
 * an event's group, subgroup, bit number and name, plus a battery number for per-battery events,
 * and builds its display text from them. The static constructor of JournalSignalization fills a
 * 240-slot array once, indexed by event id: group 1 uses ids 0x60 to 0xBB, and group 2 uses 0x00
 * to 0x5B and 0xC0 to 0xE8, with runs of 20 for per-battery events. Slots 0x5C to 0x5F, 0xBC to
 * 0xBF and 0xE9 to 0xEF stay null.
 */
using System.Collections.Generic;

namespace ModbusLib.ModbusClient.MemoryMapDevice.Param.Journal
{
    public class EventJournalSignalization
    {
        /// <summary>
        /// An empty GroupSubName gives "АБ: " + Name. Otherwise Name holds the battery number, so
        /// Name "3" with a subgroup name gives "АКМ №3: " followed by that name. A null
        /// GroupSubName also takes the second form.
        /// </summary>
        public string GetNameForViewSignalization
        {
            get
            {
                if (GroupSubName == "")
                {
                    return "АБ: " + Name;
                }
                else
                {
                    return "АКМ №" + Name + ": " + GroupSubName;
                }
            }
        }
        /// <summary>
        /// Battery number from 1 to 20 for per-battery events in the table, and 0 otherwise.
        /// </summary>
        public int NumAkk = 0;
        /// <summary>
        /// The table sets it as (id % 20) % 16; id 0x61 = 97 gives 97 % 20 = 17, then 17 % 16 = 1.
        /// </summary>
        public ushort NumBit;
        public ushort NumGroup;
        /// <summary>
        /// 0 for single events; per-battery runs use 1 or 2.
        /// </summary>
        public ushort NumGroupSub = 0;
        public string GroupSubName;
        public string Name;

        public IdEventJournalSignalization idSign;
        public EventJournalSignalization()
        {
        }

        public EventJournalSignalization(ushort numBit, ushort numGroup, ushort numGroupSub, string groupSubName, string name, int idSign, int numAkk = 0)
        {
            this.NumBit = numBit;
            this.NumGroup = numGroup;
            this.NumGroupSub = numGroupSub;
            this.GroupSubName = groupSubName;
            this.Name = name;
            // The enum value is the same number as the array index the table stores it under.
            this.idSign = (IdEventJournalSignalization)idSign;
            this.NumAkk = numAkk;
        }

        /// <summary>
        /// This overload leaves Name null and NumAkk 0, so the display text contains an empty name.
        /// </summary>
        public EventJournalSignalization(ushort numBit, ushort numGroup, ushort numGroupSub, string groupSubName, int idSign)
        {
            this.NumBit = numBit;
            this.NumGroup = numGroup;
            this.NumGroupSub = numGroupSub;
            this.GroupSubName = groupSubName;
            this.idSign = (IdEventJournalSignalization)idSign;
        }
    }

    public class JournalSignalization
    {
        protected static JournalSignalization _model = null;

        /// <summary>
        /// The static constructor already sets _model, so the getter returns that instance; the
        /// null checks matter only if _model is set back to null.
        /// </summary>
        public static JournalSignalization Instance
        {
            get
            {
                if (_model == null)
                {
                    {
                        if (_model == null)
                        {
                            _model = new JournalSignalization();
                        }
                    }
                }
                return _model;
            }
        }
        public static IdEventJournalSignalization[] ALG_1 =
        {
            IdEventJournalSignalization.IJS_AB_GLUBOKIY_RAZRIAD,
        };

        /// <summary>
        /// Starts empty, and nothing in this class adds to it.
        /// </summary>
        public static List<IdEventJournalSignalization[]> ListAlgs = new List<IdEventJournalSignalization[]>();
        public JournalSignalization()
        {
        }

        /// <summary>
        /// Shared by all instances and indexed directly by event id.
        /// </summary>
        static EventJournalSignalization[] SignList;
        public EventJournalSignalization[] GetSignList()
        {
            return SignList;
        }
        /// <summary>
        /// An id below 0 or at or above 240 throws IndexOutOfRangeException, and an unassigned id
        /// returns null.
        /// </summary>
        public EventJournalSignalization GetSignList(int idSign)
        {
            return SignList[idSign];
        }

        static JournalSignalization()
        {
            _model = new JournalSignalization();

            SignList = new EventJournalSignalization[240];

            // The first block fills group 1, from id 0x60.
            ushort NumGroup = 1;

            int idSign = 0x60;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ глубокий разряд", idSign);
            idSign = 0x61;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ высокое напряжение", idSign);
            idSign = 0x62;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ высокие пульсации U", idSign);
            idSign = 0x63;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ нарушение термокомпенсации", idSign);
            idSign = 0x64;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ высокий ток заряда", idSign);
            idSign = 0x65;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ низкий ток заряда", idSign);
            idSign = 0x66;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ высокие пульсации I", idSign);
            idSign = 0x67;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Tшкаф низкая", idSign);
            idSign = 0x68;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Tшкаф высокая 1 ст.", idSign);
            idSign = 0x69;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Tшкаф высокая 2 ст.", idSign);
            idSign = 0x6A;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Tпомещ низкая", idSign);
            idSign = 0x6B;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Tпомещ высокая", idSign);

            // With x from 0 to 19, the ids run 0x6C to 0x7F and the battery numbers 1 to 20, and
            // Name holds that number as text. Only this run uses subgroup 1.
            for (int x = 0; x < 20; x++)
            {
                idSign = 0x6C + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 1, "Ускоренный износ аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            for (int x = 0; x < 20; x++)
            {
                idSign = 0x80 + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "Деградация аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            for (int x = 0; x < 20; x++)
            {
                idSign = 0x94 + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "КЗ аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            for (int x = 0; x < 20; x++)
            {
                idSign = 0xA8 + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "Тепловой разгон аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            //2 распределенные АБ
            NumGroup = 2;
            // Group 2 lists the same events in the same order as group 1, 0x60 lower, but its
            // first per-battery run uses subgroup 2.
            idSign = 0x00;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Глубокий разряд АБ", idSign);
            idSign = 0x01;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Высокое напряжение на АБ", idSign);
            idSign = 0x02;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Пульсации напряжения на АБ", idSign);
            idSign = 0x03;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ: отсутствие термокомпенсации", idSign);
            idSign = 0x04;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ: высокий ток заряда", idSign);
            idSign = 0x05;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ: низкий ток заряда", idSign);
            idSign = 0x06;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "АБ: высокие пульсации I", idSign);
            idSign = 0x07;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Шкаф: низкая температура", idSign);
            idSign = 0x08;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Шкаф: высокая температура 1 ст.", idSign);
            idSign = 0x09;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Шкаф: высокая температура 2 ст.", idSign);
            idSign = 0x0A;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Помещение: низкая температура", idSign);
            idSign = 0x0B;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "Помещение: высокая температура", idSign);

            for (int x = 0; x < 20; x++)
            {
                idSign = 0x0C + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "Ускоренный износ аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            for (int x = 0; x < 20; x++)
            {
                idSign = 0x20 + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "Деградация аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            for (int x = 0; x < 20; x++)
            {
                idSign = 0x34 + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "Внутреннее КЗ в аккумуляторе", (x + 1).ToString(), idSign, x + 1);
            }
            for (int x = 0; x < 20; x++)
            {
                idSign = 0x48 + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "Тепловой разгон аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            // NumGroup is already 2, so the runs from 0xC0 and the entry at 0xE8 also belong to
            // group 2.
            NumGroup = 2;

            for (int x = 0; x < 20; x++)
            {
                // Ids 0xC0 to 0xD3. For example, 0xC0 = 192 gives 192 % 20 = 12 and 12 % 16 = 12
                // as NumBit.
                idSign = 0xC0 + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "Потеря связи с датчиком аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            for (int x = 0; x < 20; x++)
            {
                idSign = 0xD4 + x;
                SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 2, "Неисправность аккумулятора", (x + 1).ToString(), idSign, x + 1);
            }

            // 0xE8 = 232 is the last slot filled, so ids 233 to 239 stay null.
            idSign = 0xe8;
            SignList[idSign] = new EventJournalSignalization((ushort)((idSign % 20) % 16), NumGroup, 0, "", "РЕПЕЙ: неисправность", idSign);
        }
    }
}
