namespace Melissa.Model
{
    /// <summary>
    /// Устройство, найденное поиском, и параметры связи с ним
    /// </summary>
    public class MelissaBaseData : Notifier
    {
        /// <summary>
        /// Идентификатор типа устройства (регистр 0x100)
        /// </summary>
        public uint ID { get; set; }
        public int SerialNumber { get; set; }
        public string NameStr { get; set; }
        /// <summary>
        /// Имя с портом или адресом, через который найдено устройство
        /// </summary>
        public string NameStr_withCom { get; set; }
        public string FirmwareVersionStr { get; set; }
        public string DateTimeStartExplStr { get; set; }
        public string DateTimeWarantyStr { get; set; }
        public int SensorsCount { get; set; }
        public int GroupCount { get; set; }

        private int signalizationState;
        /// <summary>
        /// 0 - нет, 1 - авария, 2 - предупреждение, 3 - неисправность.
        /// Уведомляет и при том же значении: так текст обновляется при смене языка
        /// </summary>
        public int SignalizationState
        {
            get { return signalizationState; }
            set
            {
                signalizationState = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Не 0 - для входа в устройство нужен пароль
        /// </summary>
        public int PermissionIndex { get; set; }
        public TypeConnection TypeConnection { get; set; }
        public PermissionType devicePermission;

        public string portName;
        public int baudRate;
        public int parity;
        public int stopBit;
        public int modbusAddr;
        public int ModbusAddr
        {
            get { return modbusAddr; }
            set { modbusAddr = value; }
        }

        /// <summary>
        /// Одно и то же устройство, найденное через другой порт или повторно
        /// </summary>
        public override bool Equals(object obj)
        {
            MelissaBaseData other = obj as MelissaBaseData;
            return other != null && other.ID == ID && other.SerialNumber == SerialNumber;
        }

        public override int GetHashCode()
        {
            return (int)ID ^ SerialNumber;
        }
    }

    public class MelissaBaseDataEth : MelissaBaseData
    {
        public string IpAddress { get; set; }
    }

    public class MelissaBaseDataBt : MelissaBaseData
    {
        public ulong Mac { get; set; }
    }
}
