using System.Collections.ObjectModel;
using System.Linq;

namespace Melissa.Model
{
    /// <summary>
    /// Группа датчиков: имя, тип, датчики, индивидуальные уставки и состояние сигнализации
    /// </summary>
    public class SensorsGroup : Notifier
    {
        /// <summary>Номер группы в конфигурации (по нему сохраняется положение группы на экране)</summary>
        public uint GroupIndex { get; }
        string groupName = "";
        bool isUserGroup;
        bool isEdited;
        SignalizationType signType = SignalizationType.NONE;
        bool shouldBlink = true;
        /// <summary>Номер записи активного относительного перегрева группы</summary>
        public ulong actRelOverheatRecordNumber;
        /// <summary>Есть активный относительный перегрев</summary>
        public bool isActiveRelativeOverheat;
        /// <summary>Номер записи неквитированного относительного перегрева группы</summary>
        public ulong nonQuitRelRecordNumber;
        /// <summary>Есть неквитированный относительный перегрев</summary>
        public bool isNonQuitRelativeOverheat;

        public ObservableCollection<Sensor> SensorsList { get; } = new ObservableCollection<Sensor>();
        /// <summary>Уставки группы в режиме индивидуальных настроек</summary>
        public SensorsCommonSettings SensorIndividSettings { get; } = new SensorsCommonSettings();

        public SensorsGroup()
        {
        }

        public SensorsGroup(int groupIndex, bool IsUserGroup)
        {
            GroupIndex = (uint)groupIndex;
            isUserGroup = IsUserGroup;
        }

        /// <summary>
        /// sensorsCount - число датчиков группы в конфигурации; сами датчики добавляются через AddSensor
        /// </summary>
        public SensorsGroup(uint groupIndex, string groupName, bool isUserGroup, uint sensorsCount)
        {
            GroupIndex = groupIndex;
            this.groupName = groupName;
            this.isUserGroup = isUserGroup;
        }

        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; NotifyPropertyChanged(); }
        }

        /// <summary>Пользовательская группа (иначе стандартная, из пар датчиков)</summary>
        public bool IsUserGroup
        {
            get { return isUserGroup; }
            set { isUserGroup = value; NotifyPropertyChanged(); }
        }

        /// <summary>Режим редактирования группы</summary>
        public bool IsEdited
        {
            get { return isEdited; }
            set { isEdited = value; NotifyPropertyChanged(); }
        }

        public int SensorsCount
        {
            get { return SensorsList.Count; }
        }

        public void AddSensor(Sensor sensor)
        {
            SensorsList.Add(sensor);
        }

        public Sensor GetSensor(int index)
        {
            return SensorsList[index];
        }

        /// <summary>null, если в группе нет датчика с таким id</summary>
        public Sensor GetSensorById(int id)
        {
            return SensorsList.FirstOrDefault(s => s.id == id);
        }

        /// <summary>
        /// Серый фон, если какой-то датчик группы не на связи. Запись только обновляет привязку
        /// после проверки связи датчиков.
        /// </summary>
        public string GroupTempColor
        {
            get { return SensorsList.Any(s => !s.IsConnected) ? "#D2D2D2" : "White"; }
            set { NotifyPropertyChanged(); }
        }

        /// <summary>Тип сигнализации группы</summary>
        public SignalizationType SignType
        {
            get { return signType; }
            set { signType = value; NotifyPropertyChanged(); }
        }

        /// <summary>Фаза мигания: false - цвет сигнализации погашен</summary>
        public bool ShouldBlink
        {
            get { return shouldBlink; }
            set { shouldBlink = value; NotifyPropertyChanged(); }
        }
    }
}
