/*
 * Holds one set of temperature alarm setpoints for WPF binding. Every property setter stores the
 * value as given and raises PropertyChanged, with no check against the Min/Max limits.
 * SetMaxSettingsForLowerVersion or SetMaxSettingsForUpperVersion chooses the limits through
 * SetLimits, and the constructor picks the lower set before loading defaults. InitDefaultValues
 * resets the setpoints, and SetSettings copies them from another instance. UpdateLang makes
 * bindings reread everything, and it is the one call here that announces changed limits.
 */
namespace Melissa.Model
{
    /// <summary>
    /// Уставки температурной сигнализации: общие для прибора или индивидуальные для группы.
    /// Температуры хранятся в °C, задержки в минутах, интервал опроса в секундах.
    /// </summary>
    public class SensorsCommonSettings : Notifier
    {
        int overheatWarning, overheatEmergency, warningTimeDelay, emergencyTimeDelay;
        int relativeOverheat, relativeTimeDelay, temperatureExcess, temperatureExcessAlarmDelay;
        int timeReportingInterval;
        /// <summary>
        /// The scale and B301 flags start true and are left alone by InitDefaultValues, so only
        /// these initialisers or their setters change them.
        /// </summary>
        bool isCelsiumScale = true, isB301Enabled = true, isB40mEnabled, isWarningOn, isRelativeTempOn, isTemperatureExcessOn;

        /// <summary>Значения по умолчанию (как в конфигурации по умолчанию)</summary>
        public readonly int DefaultWaringOverheat = 40;
        public readonly int DefaultEmergencyOverheat = 60;
        public readonly int DefaultWarningOverheatDelay_Minutes = 10;
        public readonly int DefaultEmergencyOverheatDelay_Minutes = 10;
        public readonly int DefaultRelativeOverheat = 10;
        public readonly int DefaultRelativeOverheatDelay_Minutes = 5;
        /// <summary>
        /// All defaults fit both limit sets. For example, warning 40 °C lies in both 30–80 and
        /// 20–120, relative 10 °C lies in both 5–30 and 1–50, and 20 s lies in 1–60.
        /// </summary>
        public readonly int DefaultReportingInteval_Seconds = 20;

        /// <summary>Допустимые диапазоны, зависят от версии прошивки (SetMaxSettingsFor...)</summary>
        public int MinWarningOverheat { get; private set; }
        public int MaxWarningOverheat { get; private set; }
        public int MinEmergencyOverheat { get; private set; }
        public int MaxEmergencyOverheat { get; private set; }
        public int MinWarningOverheatDelay_Minutes { get; private set; }
        public int MaxWarningOverheatDelay_Minutes { get; private set; }
        public int MinEmergencyOverheatDelay_Minutes { get; private set; }
        public int MaxEmergencyOverheatDelay_Minutes { get; private set; }
        public int MinRelativeOverheat { get; private set; }
        public int MaxRelativeOverheat { get; private set; }
        public int MinRelativeOverheatDelay_Minutes { get; private set; }
        public int MaxRelativeOverheatDelay_Minutes { get; private set; }
        public int MinReportingInteval_Seconds { get; private set; }
        public int MaxReportingInteval_Seconds { get; private set; }

        /// <summary>Те же границы в °F: t * 9 / 5 + 32, для разницы температур t * 9 / 5</summary>
        public int MinWarningOverheat_Farh => MinWarningOverheat * 9 / 5 + 32;
        /// <summary>
        /// Integer arithmetic truncates here: a limit of 80 °C gives 80*9/5+32 = 176 °F, and 30 °C
        /// gives 86 °F.
        /// </summary>
        public int MaxWarningOverheat_Farh => MaxWarningOverheat * 9 / 5 + 32;
        public int MinEmergencyOverheat_Farh => MinEmergencyOverheat * 9 / 5 + 32;
        public int MaxEmergencyOverheat_Farh => MaxEmergencyOverheat * 9 / 5 + 32;
        /// <summary>
        /// A temperature difference has no 32 offset. Truncation shows at small values: 1 °C gives
        /// 9/5 = 1 °F, and 5 °C gives 9 °F.
        /// </summary>
        public int MinRelativeOverheat_Farh => MinRelativeOverheat * 9 / 5;
        public int MaxRelativeOverheat_Farh => MaxRelativeOverheat * 9 / 5;

        public SensorsCommonSettings()
        {
            // A new instance assumes the older firmware's narrower limits until
            // SetMaxSettingsForUpperVersion is called.
            SetMaxSettingsForLowerVersion();
            InitDefaultValues();
        }

        /// <summary>Уставка предупредительной сигнализации по перегреву, °C</summary>
        public int OverheatWarning { get { return overheatWarning; } set { overheatWarning = value; NotifyPropertyChanged(); } }
        /// <summary>Уставка аварийной сигнализации по перегреву, °C</summary>
        public int OverheatEmergency { get { return overheatEmergency; } set { overheatEmergency = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// This delay is in minutes, and its range is MinWarningOverheatDelay_Minutes to
        /// MaxWarningOverheatDelay_Minutes.
        /// </summary>
        public int WarningTimeDelay { get { return warningTimeDelay; } set { warningTimeDelay = value; NotifyPropertyChanged(); } }
        public int EmergencyTimeDelay { get { return emergencyTimeDelay; } set { emergencyTimeDelay = value; NotifyPropertyChanged(); } }
        /// <summary>Допустимая разница температур датчиков группы, °C</summary>
        public int RelativeOverheat { get { return relativeOverheat; } set { relativeOverheat = value; NotifyPropertyChanged(); } }
        public int RelativeTimeDelay { get { return relativeTimeDelay; } set { relativeTimeDelay = value; NotifyPropertyChanged(); } }
        /// <summary>Превышение температуры (Мелисса 2.0), °C</summary>
        public int TemperatureExcess { get { return temperatureExcess; } set { temperatureExcess = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// This is the alarm delay for TemperatureExcess, in minutes. No Min/Max pair in this class
        /// covers it or TemperatureExcess.
        /// </summary>
        public int TemperatureExcessAlarmDelay { get { return temperatureExcessAlarmDelay; } set { temperatureExcessAlarmDelay = value; NotifyPropertyChanged(); } }
        /// <summary>Интервал опроса датчиков, с</summary>
        public int TimeReportingInterval { get { return timeReportingInterval; } set { timeReportingInterval = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Setpoints stay in °C whatever this flag holds. Nothing in this class converts them; only
        /// the _Farh limit properties are derived.
        /// </summary>
        public bool IsCelsiumScale { get { return isCelsiumScale; } set { isCelsiumScale = value; NotifyPropertyChanged(); } }
        public bool IsB301Enabled { get { return isB301Enabled; } set { isB301Enabled = value; NotifyPropertyChanged(); } }
        public bool IsB40mEnabled { get { return isB40mEnabled; } set { isB40mEnabled = value; NotifyPropertyChanged(); } }
        public bool IsWarningOn { get { return isWarningOn; } set { isWarningOn = value; NotifyPropertyChanged(); } }
        public bool IsRelativeTempOn { get { return isRelativeTempOn; } set { isRelativeTempOn = value; NotifyPropertyChanged(); } }
        public bool IsTemperatureExcessOn { get { return isTemperatureExcessOn; } set { isTemperatureExcessOn = value; NotifyPropertyChanged(); } }

        /// <summary>Прошивка до 1.18 включительно</summary>
        public void SetMaxSettingsForLowerVersion()
        {
            // Overheat 30–80 °C, relative 5–30 °C, every delay 0–60 min.
            SetLimits(30, 80, 5, 30, 60);
        }

        /// <summary>Прошивка 1.19 и выше, Мелисса 2.0: расширенные диапазоны</summary>
        public void SetMaxSettingsForUpperVersion()
        {
            // Overheat 20–120 °C, relative 1–50 °C, every delay 0–240 min.
            SetLimits(20, 120, 1, 50, 240);
        }

        /// <summary>
        /// The limit setters raise no PropertyChanged, and current setpoints are not clamped. A
        /// value valid under 20–120, such as 100 °C, stays 100 after a switch to 30–80.
        /// </summary>
        void SetLimits(int minOverheat, int maxOverheat, int minRelative, int maxRelative, int maxDelay)
        {
            // Warning and emergency overheat share one range, and the polling interval is 1–60 s
            // in both versions.
            MinWarningOverheat = MinEmergencyOverheat = minOverheat;
            MaxWarningOverheat = MaxEmergencyOverheat = maxOverheat;
            MinRelativeOverheat = minRelative;
            MaxRelativeOverheat = maxRelative;
            MinWarningOverheatDelay_Minutes = MinEmergencyOverheatDelay_Minutes = MinRelativeOverheatDelay_Minutes = 0;
            MaxWarningOverheatDelay_Minutes = MaxEmergencyOverheatDelay_Minutes = MaxRelativeOverheatDelay_Minutes = maxDelay;
            MinReportingInteval_Seconds = 1;
            MaxReportingInteval_Seconds = 60;
        }

        /// <summary>Сброс уставок и включений к значениям по умолчанию (B301 и шкала не меняются)</summary>
        public void InitDefaultValues()
        {
            OverheatWarning = DefaultWaringOverheat;
            OverheatEmergency = DefaultEmergencyOverheat;
            WarningTimeDelay = DefaultWarningOverheatDelay_Minutes;
            EmergencyTimeDelay = DefaultEmergencyOverheatDelay_Minutes;
            RelativeOverheat = DefaultRelativeOverheat;
            RelativeTimeDelay = DefaultRelativeOverheatDelay_Minutes;
            // Temperature excess reuses the relative-overheat defaults: 10 °C and 5 minutes.
            TemperatureExcess = DefaultRelativeOverheat;
            TemperatureExcessAlarmDelay = DefaultRelativeOverheatDelay_Minutes;
            TimeReportingInterval = DefaultReportingInteval_Seconds;
            // The chained assignment calls each setter. All four switches become off, and each
            // raises its own notification.
            IsB40mEnabled = IsWarningOn = IsRelativeTempOn = IsTemperatureExcessOn = false;
        }

        /// <summary>Копирует уставки и включения (кнопки «Копировать/Вставить» групп)</summary>
        public void SetSettings(SensorsCommonSettings source)
        {
            // Only setpoints and switches are copied. TimeReportingInterval, the scale, B301 and
            // the limits of this instance stay as they were.
            OverheatWarning = source.OverheatWarning;
            OverheatEmergency = source.OverheatEmergency;
            WarningTimeDelay = source.WarningTimeDelay;
            EmergencyTimeDelay = source.EmergencyTimeDelay;
            RelativeOverheat = source.RelativeOverheat;
            RelativeTimeDelay = source.RelativeTimeDelay;
            TemperatureExcess = source.TemperatureExcess;
            TemperatureExcessAlarmDelay = source.TemperatureExcessAlarmDelay;
            IsB40mEnabled = source.IsB40mEnabled;
            IsWarningOn = source.IsWarningOn;
            IsRelativeTempOn = source.IsRelativeTempOn;
            IsTemperatureExcessOn = source.IsTemperatureExcessOn;
        }

        /// <summary>После смены языка привязки перечитывают все свойства</summary>
        public void UpdateLang()
        {
            // A null name tells WPF that all properties changed, so the limits and _Farh values
            // refresh too.
            NotifyPropertyChanged(null);
        }
    }
}
