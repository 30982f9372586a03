/*
 * Holds the device passport data and configuration names shown on the «Information» panel as
 * bindable properties. Each setter stores the value and raises a property-change notification
 * through Notifier. No setter compares old and new values, so the notification is raised even when
 * the same value is assigned again.
 */
namespace Melissa.Model
{
    /// <summary>
    /// Сведения о приборе для панели «Информация»: паспортные данные и названия из конфигурации
    /// </summary>
    public class InfoModel : Notifier
    {
        /// <summary>
        /// Backing fields for the string properties; they stay null until something assigns them.
        /// </summary>
        string objectName, deviceName, organizationName, cabinetName, comment;
        string firmwareString, firmwareStringEmulation, productionDate, warrantyDate;
        /// <summary>
        /// Backing fields for the numeric properties; they start at 0 until assigned.
        /// </summary>
        int serialNumber, sensorsCount, groupCount, versionConfig;

        /// <summary>Место установки</summary>
        public string ObjectName { get { return objectName; } set { objectName = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// The device name, distinct from the installation place (ObjectName) and the cabinet
        /// (CabinetName).
        /// </summary>
        public string DeviceName { get { return deviceName; } set { deviceName = value; NotifyPropertyChanged(); } }
        public string OrganizationName { get { return organizationName; } set { organizationName = value; NotifyPropertyChanged(); } }
        /// <summary>Шкаф</summary>
        public string CabinetName { get { return cabinetName; } set { cabinetName = value; NotifyPropertyChanged(); } }
        public string Comment { get { return comment; } set { comment = value; NotifyPropertyChanged(); } }
        /// <summary>Версия прошивки "major.minor.patch"</summary>
        public string FirmwareString { get { return firmwareString; } set { firmwareString = value; NotifyPropertyChanged(); } }
        /// <summary>Версия прошивки, показываемая в режиме эмуляции</summary>
        public string FirmwareStringEmulation { get { return firmwareStringEmulation; } set { firmwareStringEmulation = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// The dates are kept as ready-made display strings, not parsed dates.
        /// </summary>
        public string ProductionDate { get { return productionDate; } set { productionDate = value; NotifyPropertyChanged(); } }
        public string WarrantyDate { get { return warrantyDate; } set { warrantyDate = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// The serial number is an int, so it is shown as a plain number without formatting.
        /// </summary>
        public int SerialNumber { get { return serialNumber; } set { serialNumber = value; NotifyPropertyChanged(); } }
        public int SensorsCount { get { return sensorsCount; } set { sensorsCount = value; NotifyPropertyChanged(); } }
        public int GroupCount { get { return groupCount; } set { groupCount = value; NotifyPropertyChanged(); } }
        /// <summary>Версия формата конфигурации (1 или 2)</summary>
        public int VersionConfig { get { return versionConfig; } set { versionConfig = value; NotifyPropertyChanged(); } }
    }
}
