namespace ModbusLib.ModbusClient.MemoryMapDevice.Param
{
    #region


    #endregion

    /// <summary>
    /// Устранимая неисправность.
    /// </summary>
    public class VelralioSignDO
    {
        /// <summary>
        /// Счетчик.
        /// </summary>
        public int NumAkk;

        /// <summary>
        /// Базовый адрес.
        /// </summary>
        public ushort BaseAddr;

        /// <summary>
        /// Номер бита.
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
        public kiwi_BinaryOutputSignalID idSign;

        /// <summary>
        /// Gets the full sign name.
        /// </summary>
        public string GetNameForView
        {
            get
            {
                // An empty subgroup name marks a bank-wide signal; a null subgroup name falls
                // through to the concatenation below, where it reads as empty.
                if (GroupSubName == "")
                {
                    return this.Name;
                }

                // For per-battery signals Name is the battery number, so the subgroup text comes
                // first and the number last.
                return GroupSubName + " " + Name;
            }
        }

        /// <summary>
        /// Gets the full sign name.
        /// </summary>
        public string GetNameForViewSignalization
        {
            get
            {
                // Bank-wide signals get the "АБ: " prefix; per-battery ones lead with "АКМ №" and
                // the battery number held in Name.
                if (GroupSubName == "")
                {
                    return "АБ: " + Name;
                }

                return "АКМ №" + Name + ": " + GroupSubName;
            }
        }
        /// <summary>
        /// Отображать сигнал.
        /// </summary>
        public bool IsView { get; set; } = true;


        /// <summary>
        /// Initializes a new instance of the <see cref="VelralioSignDO"/> class.
        /// </summary>
        public VelralioSignDO()
        {
        }


        /// <summary>
        /// The VelralioSignDO.
        /// </summary>
        /// <param name="baseAddr"> The base addr.</param>
        /// <param name="numBit"> The num bit.</param>
        /// <param name="numGroup"> The num group.</param>
        /// <param name="numGroupSub"> The num group sub.</param>
        /// <param name="groupName"> The group name.</param>
        /// <param name="groupSubName"> The group sub name.</param>
        /// <param name="name"> The name.</param>
        /// <param name="idSign"> The id sign.</param>
        public VelralioSignDO(ushort baseAddr, ushort numBit, ushort numGroup, ushort numGroupSub, string groupName, string groupSubName, string name, int idSign, int numAkk = 0)
        {
            BaseAddr = baseAddr;
            NumBit = numBit;
            NumGroup = numGroup;
            NumGroupSub = numGroupSub;
            GroupName = groupName;
            GroupSubName = groupSubName;
            Name = name;
            // The incoming int is read as a bfsw_BinaryOutputSignalID and translated through
            // VelralioSignsDO.KiwiBosId, so the stored id can differ from the one passed in; the
            // constructor fails if that map has no entry for it.
            this.idSign = VelralioSignsDO.KiwiBosId[(bfsw_BinaryOutputSignalID)idSign];
            NumAkk = numAkk;
        }

        /// <summary>
        /// The VelralioSignDO.
        /// </summary>
        /// <param name="baseAddr"> The base addr.</param>
        /// <param name="numBit"> The num bit.</param>
        /// <param name="numGroup"> The num group.</param>
        /// <param name="numGroupSub"> The num group sub.</param>
        /// <param name="groupName"> The group name.</param>
        /// <param name="groupSubName"> The group sub name.</param>
        /// <param name="idSign"> The id sign.</param>
        public VelralioSignDO(ushort baseAddr, ushort numBit, ushort numGroup, ushort numGroupSub, string groupName, string groupSubName, int idSign)
        {
            BaseAddr = baseAddr;
            NumBit = numBit;
            NumGroup = numGroup;
            NumGroupSub = numGroupSub;
            GroupName = groupName;
            GroupSubName = groupSubName;
            // Same translation as the other constructor; this overload leaves Name null, so the
            // display properties show the subgroup text with nothing after it.
            this.idSign = VelralioSignsDO.KiwiBosId[(bfsw_BinaryOutputSignalID)idSign];
        }
    }
}
