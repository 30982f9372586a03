/*
 * View model for a temperature-monitoring device reached over Modbus. It owns the ModbusMelissa2_0
 * client that InitModbus builds. It converts the device's binary DeviceConfig into sensor groups
 * and common settings (InitModelFromConfig) and back again (InitConfigFromModel), and it writes
 * polled temperatures, connection bits and alarm bits into those groups. Around that core it
 * downloads the message and telecontrol journals, draws the archive chart on an OxyPlot model
 * whose axes are addressed by their index, uploads firmware and protocol settings, and runs a
 * timed radio test of the sensors. Many device operations bracket their work with StopUpdate and
 * StartSensorsPolling, and password-gated actions test AccessLevel first. Per-user flags and dates
 * persist under one HKCU registry subkey, and shared UI objects are reached through Global.
 */
using Melissa.Command;
using Melissa.Controls;
using Melissa.Helpers;
using Melissa.Model;
using Melissa.Model.Func0x41.UserTypes;
using Microsoft.Win32;
using ModbusLib;
using NLog;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Melissa.Model.ConfigMelissa2_0;

namespace Melissa.ViewModel
{
    public class Device_ViewModel_2 : Notifier
    {
        #region Общие данные устройства
        #region Configuration
        /// <summary>
        /// Device client. InitModbus creates it and stops any earlier instance first. Methods that
        /// talk to the device dereference it directly, so InitModbus must have run before they are
        /// used outside emulation.
        /// </summary>
        public ModbusMelissa2_0 modbusMelissa;

        /// <summary>
        /// Set nowhere in this class and read nowhere in this class.
        /// </summary>
        private bool isStopDownloadConfig;

        /// <summary>
        /// Filled by FormFirsConnectedSensorsList with generated sensors. A separate copy of each
        /// is added to AllSensorsList.
        /// </summary>
        public List<Sensor> FirstReqSensorsList;
        public List<Sensor> DeletetFromConfigSensors;
        /// <summary>
        /// Reference list for connection checks: CheckConnectionOfSensorsInGroups marks a grouped
        /// sensor as connected when its MAC appears here. CreateTestConfig also draws its sensors
        /// from this list in order.
        /// </summary>
        public List<Sensor> AllSensorsList;
        /// <summary>
        /// Rebuilt from scratch on each FormAssociateReqSensorsListFromRequest call from the MACs
        /// the device reports, with ManualSensorsList appended at the end.
        /// </summary>
        public List<Sensor> AssociateReqSensorsList;

        private List<ArchiveMeasureSensors> listArchiveMeasureSensors;

        /// <summary>
        /// Set once the device answers a journal page request with DL_ILLEGAL_DATA_ADDRESS, meaning
        /// that no records exist at the requested offset.
        /// </summary>
        public bool FullLogDownloaded = false;
        /// <summary>
        /// Page size for the first journal download in LoadLog. Both the message log and the
        /// telecontrol log fetch this many records.
        /// </summary>
        private const UInt32 recordsForDownloadStart = 35;
        /// <summary>
        /// Telecontrol counterpart of FullLogDownloaded, set by GetAnotherTeleControlLogsAsync.
        /// </summary>
        public bool FullTeleControlLogDownloaded = false;
        public SensorsCommonSettings groupCopy;

        /// <summary>
        /// Live temperature-sensor model. InitModelFromConfig fills it and InitConfigFromModel
        /// writes it back into DeviceConfig.
        /// </summary>
        public TempSensorModel TempSensorModel { get; set; } = new TempSensorModel();
        /// <summary>
        /// Nothing in this class writes to it. CurrentTempResistsList serves its list whenever the
        /// sensor type is 0.
        /// </summary>
        public TempSensorModel TempSensorModelDefault { get; set; } = new TempSensorModel();

        /// <summary>
        /// The setter also raises CurrentTempResistsList, because that getter picks its source list
        /// from this type. Without the extra notification, bound views would keep showing the old
        /// list after the type changes.
        /// </summary>
        public byte TypeSensorTemp
        {
            get
            {
                return TempSensorModel.TypeSensorTemp;
            }
            set
            {
                TempSensorModel.TypeSensorTemp = value;
                NotifyPropertyChanged("TypeSensorTemp");
                NotifyPropertyChanged("CurrentTempResistsList");
            }
        }

        private bool isCelsiumScale = true;

        /// <summary>
        /// A type of 0 selects the default model's resistance list, and any other type selects the
        /// live model's list. The returned collection therefore changes identity when the type
        /// moves between 0 and non-zero.
        /// </summary>
        public ObservableCollection<TempResist> CurrentTempResistsList
        {
            get
            {
                if (TempSensorModel.TypeSensorTemp != 0)
                    return TempSensorModel.TempResistsList;
                return TempSensorModelDefault.TempResistsList;
            }
        }

        private PlotModel archiveMeasureModel;

        /// <summary>
        /// The archive rows are kept newest first. InitArchiveMeasure and UpdateArchiveMeasure walk
        /// the list from the last index to the first, so that points are plotted oldest first.
        /// </summary>
        public List<ArchiveMeasureSensors> ListArchiveMeasureSensors
        {
            get => listArchiveMeasureSensors;
            set
            {
                listArchiveMeasureSensors = value;
                NotifyPropertyChanged("ListArchiveMeasureSensors");
            }
        }
        /// <summary>
        /// First journal download after connecting. Polling is stopped, and then both journals
        /// fetch their first page in parallel on the thread pool. The continuations run on the
        /// caller's synchronization context, so this must be called from the UI thread. In
        /// emulation nothing is done.
        /// </summary>
        public void LoadLog()
        {
            if (!Global.IsEmulation)
            {
                modbusMelissa.StopUpdate();
                // The change subscription is added only after the message page has arrived,
                // because Model_MessageLogsChanged compares against the first local record and
                // does nothing while the list is empty.
                GetAnotherLogsAsync(recordsForDownloadStart).ContinueWith(_ =>
                {
                    modbusMelissa.MessageLogsChanged += new Action(Model_MessageLogsChanged);
                }, TaskScheduler.FromCurrentSynchronizationContext());
                // Polling restarts when the telecontrol download finishes, whether it succeeded or
                // not. It does not wait for the message-log task.
                GetAnotherTeleControlLogsAsync(recordsForDownloadStart).ContinueWith(_ =>
                {
                    modbusMelissa.StartSensorsPolling();
                }, TaskScheduler.FromCurrentSynchronizationContext());

                
            }
        }
        public bool IsEmulation => Global.IsEmulation;

        /// <summary>
        /// Handler for the device's log-changed notice. For each journal it reads the device's last
        /// record id and compares it with the newest local record at index 0. When they differ, it
        /// fetches only the missing count and prepends it. Empty local lists are skipped, so the
        /// first page must come from GetAnother*Async.
        /// </summary>
        private void Model_MessageLogsChanged()
        {
            InfoJournal update;
            InfoJournal updateTele;
            // GetEventLogInfo returns IdLastRecord, the newest record number on the device. The
            // message journal is checked first and the telecontrol journal after it, each
            // independently of the other's result.
            MB_ErrorCodes status = modbusMelissa.GetEventLogInfo(TypeJournal.JournalMessage, out update);
            if (status == MB_ErrorCodes.NO_ERROR && update != null)
            {
                // Example: if the local top record is 100 and the device reports 103, the request
                // below asks for 3 records from offset 0. No request is made when the two ids are
                // equal.
                if (this.SystemJournalMessageList.Count > 0 && this.SystemJournalMessageList[0].RecordNumber != update.IdLastRecord)
                {
                    ObservableCollection<EventMessageElement> eventmessageList;
                    // The count is taken as the difference between the two ids. The local top
                    // record number is passed as well, so the device side can anchor the range on
                    // it.
                    status = modbusMelissa.GetUpdatedMessageLog(TypeJournal.JournalMessage, 0, (uint)(update.IdLastRecord - this.SystemJournalMessageList[0].RecordNumber), this.SystemJournalMessageList.First().RecordNumber, out eventmessageList);
                    if (status == MB_ErrorCodes.NO_ERROR && eventmessageList != null)
                    {
                        // The ObservableCollection is bound to the UI, so it is changed on the
                        // dispatcher thread.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // Inserting from the last fetched item to the first keeps newest-first
                            // order. With fetched items [103,102,101] and a local list [100,…],
                            // the inserts give 101, then 102, then 103 at index 0, which results
                            // in [103,102,101,100,…].
                            for (int i = eventmessageList.Count - 1; i >= 0; i--)
                            {
                                SystemJournalMessageList.Insert(0, eventmessageList[i]);
                            }
                        }));

                    }
                }
            }
            // Same procedure for the telecontrol journal. It runs even when the message-journal
            // request failed.
            status = modbusMelissa.GetEventLogInfo(TypeJournal.TeleControl, out updateTele);
            if (status == MB_ErrorCodes.NO_ERROR && updateTele != null)
            {
                if (this.TeleControlJournalMessageList.Count > 0 && this.TeleControlJournalMessageList[0].RecordNumber != updateTele.IdLastRecord)
                {
                    ObservableCollection<EventTeleControlElement> eventmessageList;
                    status = modbusMelissa.GetUpdatedTeleControlLog(TypeJournal.TeleControl, 0, (uint)(updateTele.IdLastRecord - this.TeleControlJournalMessageList[0].RecordNumber), this.TeleControlJournalMessageList.First().RecordNumber, out eventmessageList);
                    if (status == MB_ErrorCodes.NO_ERROR && eventmessageList != null)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            for (int i = eventmessageList.Count - 1; i >= 0; i--)
                            {
                                TeleControlJournalMessageList.Insert(0, eventmessageList[i]);
                            }
                        }));

                    }
                }
            }
        }

        public ObservableCollection<EventMessageElement> SystemJournalMessageList { get; set; } = new ObservableCollection<EventMessageElement>();
        public ObservableCollection<EventTeleControlElement> TeleControlJournalMessageList { get; set; } = new ObservableCollection<EventTeleControlElement>();

        /// <summary>
        /// Скачивает очередные recordsForDownload записей журнала сообщений
        /// </summary>
        public Task<bool> GetAnotherLogsAsync(UInt32 recordsForDownload)
        {
            // The Modbus exchange runs on a thread-pool thread, and only the collection append
            // goes back to the dispatcher. A true result means a page was added. A false result
            // means the end was reached (FullLogDownloaded is set), an error code was returned, or
            // an exception was thrown. All three are only logged.
            return Task.Run(() =>
            {
                try
                {
                    ObservableCollection<EventMessageElement> eventMessageList;
                    Logger.Info("Скачивание журнала");
                    // Paging is positional: the next page starts right after the records already
                    // held. For example, with 35 records loaded, the next call asks from offset
                    // 35.
                    int offset = SystemJournalMessageList.Count;
                    // With an empty list, -1 is cast to ulong, which gives ulong.MaxValue as the
                    // anchor. Otherwise the anchor is the newest local record number, so offsets
                    // stay relative to the same top record while new records arrive.
                    var lastId = SystemJournalMessageList.Count > 0 ? (long)SystemJournalMessageList.First().RecordNumber : -1;
                    MB_ErrorCodes status = modbusMelissa.DownloadLogsInRange(TypeJournal.JournalMessage, (uint)offset, recordsForDownload, (ulong)lastId, out eventMessageList);
                    if (status == MB_ErrorCodes.NO_ERROR)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            SystemJournalMessageList.AddRange(eventMessageList);
                        }));
                        return true;
                    }
                    else if (status == MB_ErrorCodes.DL_ILLEGAL_DATA_ADDRESS)
                    {
                        FullLogDownloaded = true;
                        return false;
                    }
                    Logger.Error($"Произошла ошибка при скачивании журнала - " + MB_ErrorCodesExtensions.ToString(status));
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Error("Произошла ошибка при скачивании журнала -" + ex.Message);
                    return false;
                }
            });
        }
        /// <summary>
        /// Скачивает очередные recordsForDownload записей журнала телеуправления
        /// </summary>
        public Task<bool> GetAnotherTeleControlLogsAsync(UInt32 recordsForDownload)
        {
            // Mirror of GetAnotherLogsAsync for the telecontrol journal. It uses the same offset
            // and anchor rules and marks the end with FullTeleControlLogDownloaded.
            return Task.Run(() =>
            {
                try
                {
                    ObservableCollection<EventTeleControlElement> eventMessageList;
                    Logger.Info("Скачивание журнала телеуправления");
                    // The offset equals the number of telecontrol records already loaded. The
                    // anchor is the newest one, or ulong.MaxValue when the list is empty.
                    int offset = TeleControlJournalMessageList.Count;
                    var lastId = TeleControlJournalMessageList.Count > 0 ? (long)TeleControlJournalMessageList.First().RecordNumber : -1;
                    MB_ErrorCodes status = modbusMelissa.DownloadTeleControlLogsInRange(TypeJournal.TeleControl, (uint)offset, recordsForDownload, (ulong)lastId, out eventMessageList);
                    if (status == MB_ErrorCodes.NO_ERROR)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            TeleControlJournalMessageList.AddRange(eventMessageList);
                        }));
                        return true;
                    }
                    else if (status == MB_ErrorCodes.DL_ILLEGAL_DATA_ADDRESS)
                    {
                        FullTeleControlLogDownloaded = true;
                        return false;
                    }
                    Logger.Error($"Произошла ошибка при скачивании журнала телеуправления - " + MB_ErrorCodesExtensions.ToString(status));
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Error("Произошла ошибка при скачивании журнала телеуправления -" + ex.Message);
                    return false;
                }
            });
        }

        public PlotModel ArchiveMeasureModel { get => archiveMeasureModel; 
            set
            {
                archiveMeasureModel = value;
                NotifyPropertyChanged("ArchiveMeasureModel");
            }
        }

        /// <summary>
        /// 0 means not logged in to the device. Password-gated actions such as firmware upload,
        /// FKIK reboot and config upload open the password dialog when it is 0.
        /// </summary>
        private int accessLevel = 0; //0 не вошел в устройство, 1 вошел
        public int AccessLevel 
        { 
            get
            {
                return accessLevel;
            }
            set
            {
                accessLevel = value;
                NotifyPropertyChanged("AccessLevel");
            }
        }


        /// <summary>
        /// Upper limit of the temperature axis, which is Axes[1] as added by CreateModel. The
        /// getter reads ActualMaximum, the limit currently shown, rather than the configured
        /// Maximum.
        /// </summary>
        public int MaxTemp
        {
            get
            {
                return (int)ArchiveMeasureModel.Axes[1].ActualMaximum;
            }
            set
            {
                // A new maximum below the current minimum swaps the two values. Example: with the
                // axis at 20..80, setting MaxTemp = 10 first sets MinTemp to 10 and then the
                // maximum to 20, giving 10..20.
                if (value < MinTemp)
                {
                    int temp = value;
                    value = this.MinTemp;
                    MinTemp = temp;
                }
                // Reset clears any zoom or pan on the axis, so the new limit takes effect.
                // InvalidatePlot(true) then makes the chart recompute its data.
                ArchiveMeasureModel.Axes[1].Reset();
                ArchiveMeasureModel.Axes[1].Maximum = value;
                ArchiveMeasureModel.InvalidatePlot(true);
                NotifyPropertyChanged("MaxTemp");
            }
        }
        /// <summary>
        /// Lower limit of the temperature axis, read from ActualMinimum.
        /// </summary>
        public int MinTemp
        {
            get
            {
                return (int)ArchiveMeasureModel.Axes[1].ActualMinimum;
            }
            set
            {
                // A new minimum above the current maximum swaps the two values: the maximum
                // becomes the new value and the minimum takes the old maximum. Example: with
                // 20..80, setting MinTemp = 90 gives 80..90.
                if (MaxTemp < value)
                {
                    int temp = MaxTemp;
                    MaxTemp = value;
                    value = temp;
                }
                ArchiveMeasureModel.Axes[1].Reset();
                ArchiveMeasureModel.Axes[1].Minimum = value;
                ArchiveMeasureModel.InvalidatePlot(true);
                NotifyPropertyChanged("MinTemp");

            }
        }

        #endregion
        #region Common

        private ListOfSensorsGroups listOfGroups;


        private SensorsCommonSettings sensorsCommonSettings;

        private InfoModel infoModel;

        private bool isIndividSettingsGroup;
        private bool isFKIKEnabled;
        private bool isTempModbusHighAccuracy;

        public ListOfSensorsGroups ListOfGroups
        {
            get => listOfGroups;
            set
            {
                listOfGroups = value;
                NotifyPropertyChanged("ListOfGroups");
            }
        }
        public SensorsCommonSettings SensorsCommonSettings
        {
            get => sensorsCommonSettings;
            set
            {
                sensorsCommonSettings = value;
                NotifyPropertyChanged("SensorsCommonSettings");
            }
        }

        public InfoModel InfoModel
        {
            get => infoModel;
            set
            {
                infoModel = value;
                NotifyPropertyChanged("InfoModel");
            }
        }
        /// <summary>
        /// True when each group uses its own thresholds and enable masks. InitConfigFromModel then
        /// writes the per-group bit masks instead of all-ones or all-zeros masks.
        /// </summary>
        public bool IsIndividSettingsGroup
        {
            get => isIndividSettingsGroup;
            set
            {
                isIndividSettingsGroup = value;

                NotifyPropertyChanged("IsIndividSettingsGroup");
            }
        }

        /// <summary>
        /// The UI is reset only on a true-to-false transition: panels are hidden, buttons are
        /// enabled, the pressed button is cleared, and FkikSettings is restored from the view's
        /// saved copy. Setting false when the value is already false does nothing beyond notifying.
        /// </summary>
        public bool IsFKIKEnabled
        {
            get => isFKIKEnabled;
            set
            {
                if (isFKIKEnabled != value && !value)
                {
                    // Invoke blocks until the UI work is done, so the backing field changes only
                    // after the view has been reset.
                    Application.Current.Dispatcher.Invoke(new Action(() =>{
                        Global.deviceView2_0.HideAllPanels();
                        Global.deviceView2_0.EnableAllButtons();

                        Global.deviceView2_0.pressedBtnIndex = -1;

                        FkikSettings.CopySettingsFkik(Global.deviceView2_0.tempFkikSettings);
                    }));
                }
                isFKIKEnabled = value;
                NotifyPropertyChanged("IsFKIKEnabled");
            }
        }

        private FkikSettings fkikSettings = new FkikSettings();

        public FkikSettings FkikSettings
        {
            get => fkikSettings;
            set
            {
                fkikSettings = value;
                NotifyPropertyChanged("FkikSettings");
            }
        }

        /// <summary>
        /// The value is written to the registry on each set, and the constructor reads it back from
        /// there. This flag is separate from SensorsCommonSettings.IsCelsiumScale, which
        /// ChangeCelsiumScale toggles and then copies here.
        /// </summary>
        public bool IsCelsiumScale
        {
            get { return isCelsiumScale; }
            set 
            {   
                isCelsiumScale = value;
                SetDebugKey(value, "IsCelsiumScale");
                NotifyPropertyChanged("IsCelsiumScale");
            }
        }

        /// <summary>
        /// Notifies only on an actual change. InitModelFromConfig and ReturnSettingToDefault both
        /// set it, and InitConfigFromModel stores it as a 0/1 byte.
        /// </summary>
        public bool IsTempModbusHighAccuracy
        {
            get => isTempModbusHighAccuracy;
            set
            {
                if (isTempModbusHighAccuracy != value)
                {
                    isTempModbusHighAccuracy = value;
                    NotifyPropertyChanged("IsTempModbusHighAccuracy");
                }
            }
        }

        /// <summary>
        /// The option is visible only when the base firmware is at least 2.0.3. With a
        /// VersionPoBaseDevice still at its default (nothing read yet), the result depends on
        /// FirmwareVersionChecker's comparison.
        /// </summary>
        public Visibility IsTempModbusHighAccuracyVisible
        {
            get
            {
                if (!FirmwareVersionChecker.IsVersionGreaterOrEqual(VersionPoBaseDevice, new VersionPo
                {
                    Major = 2,
                    Minor = 0,
                    Patch = 3
                })) 
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Used when no device is attached, to infer the firmware from the config version. Version
        /// 2 or above is taken as 2.0.3 and anything lower as 2.0.2. The emulation label shows the
        /// inferred range instead of an exact version.
        /// </summary>
        public void ApplyOfflineBaseFirmwareVersion(int configVersion)
        {
            // Example: configVersion 1 gives 2.0.2 and clears IsTempModbusHighAccuracy, because
            // that option is hidden below 2.0.3. A configVersion of 2 or 3 gives 2.0.3.
            bool reportedIs203 = configVersion >= 2;

            VersionPoBaseDevice = reportedIs203
                ? new VersionPo { Major = 2, Minor = 0, Patch = 3 }
                : new VersionPo { Major = 2, Minor = 0, Patch = 2 };

            var firmwareStr = reportedIs203 ? "2.0.3" : "2.0.2";
            InfoModel.FirmwareString = firmwareStr;
            InfoModel.FirmwareStringEmulation = reportedIs203 ? "⩾2.0.3" : "≤2.0.2";
            if (Global.MelissaData != null)
                Global.MelissaData.FirmwareVersionStr = firmwareStr;
            // The high-accuracy flag is cleared only for older firmware, and it is left untouched
            // for 2.0.3 and above.
            if (!reportedIs203)
                IsTempModbusHighAccuracy = false;

            // VersionPoBaseDevice is an auto-property with no notification of its own, so it and
            // the visibility property that depends on it are raised here.
            NotifyPropertyChanged("VersionPoBaseDevice");
            NotifyPropertyChanged("IsTempModbusHighAccuracyVisible");
        }

        /// <summary>
        /// Sets the base version from a dotted string reported by the device. A string that does
        /// not parse leaves every value unchanged.
        /// </summary>
        public void ApplyDeviceBaseFirmwareVersion(string firmwareStr)
        {
            if (!TryParseBaseFirmwareVersion(firmwareStr, out var version))
                return;

            VersionPoBaseDevice = version;

            var firmwareVersionText = $"{version.Major}.{version.Minor}.{version.Patch}";
            InfoModel.FirmwareString = firmwareVersionText;
            if (Global.MelissaData != null)
                Global.MelissaData.FirmwareVersionStr = firmwareVersionText;

            NotifyPropertyChanged("VersionPoBaseDevice");
            NotifyPropertyChanged("IsTempModbusHighAccuracyVisible");
        }

        private static bool TryParseBaseFirmwareVersion(string firmwareStr, out VersionPo version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(firmwareStr))
                return false;

            var parts = firmwareStr.Split('.');
            if (parts.Length < 3)
                return false;

            if (!uint.TryParse(parts[0], out var major) ||
                !uint.TryParse(parts[1], out var minor) ||
                !uint.TryParse(parts[2], out var patch))
            {
                return false;
            }

            version = new VersionPo
            {
                Major = major,
                Minor = minor,
                Patch = patch
            };
            return true;
        }

        private string _pathToEtalonTestConfig;

        /// <summary>
        /// The getter shows only the part after the last backslash, which is the file name. The
        /// setter keeps the full path and writes it to the registry under PathTestConfig, and
        /// ImportConfig uses that full path.
        /// </summary>
        public string PathToEtalonTestConfig
        {
            get
            {
                if (!string.IsNullOrEmpty(_pathToEtalonTestConfig))
                    return _pathToEtalonTestConfig.Split('\\').Last();

                return "";
            }
            set
            {
                _pathToEtalonTestConfig = value;
                SetDebugKeyString(value, "PathTestConfig");
                NotifyPropertyChanged("PathToEtalonTestConfig");
            }
        }

        /// <summary>
        /// This class sets it to false in the constructor and does not read it.
        /// </summary>
        public bool IsConfigLoaded = false;
        public RS485_Model rs485Model { get; set; }
        public float PassInputTimeOut = 0;
        public float ConnectionTimeout = 0;
        public float AuthorizationTimer = 0;

        byte numPortRS = 0;

        #endregion
        #region Diag

        public List<CustomLineSeries> lines = new List<CustomLineSeries>();
        #endregion
        #region HistoryReadSensors
        #endregion
        #region SensorDiag
        #endregion
        #region Local flags
        /// <summary>
        /// These three flags are local one-shot guards. wasAuthWarnDisplayed makes CheckAuthTimer
        /// show the expiry warning only once until RefreshAuth resets it.
        /// </summary>
        private bool wasTempConfigEmptyInited = false;
        private bool wasDefaultCOnfigInited = false;
        private bool wasAuthWarnDisplayed = false;
        #endregion
        #region UploadFile
        Thread? downloadUserDocThread;
        ModalDialogWindow? downloadingUserDocDialog;
        #endregion
        #endregion
        #region ConversionConfig  
        /// <summary>
        /// Working configuration. It is rebuilt from the model by InitConfigFromModel, parsed from
        /// bytes on import, and serialized with ToByteArray(1).
        /// </summary>
        public ConfigMelissa2_0.DeviceConfig DeviceConfig { get; set; } = new ConfigMelissa2_0.DeviceConfig();
        /// <summary>
        /// Snapshot of the last imported or applied configuration bytes. CheckIsConfigChanged
        /// compares DeviceConfig's bytes with this one.
        /// </summary>
        public ConfigMelissa2_0.DeviceConfig TempDeviceConfig { get; set; } = new ConfigMelissa2_0.DeviceConfig();
        public SettingsProtocols SettingsProtocols { get; set; } = new SettingsProtocols();

        #endregion
        #region 0x41 VersionPO
        /// <summary>
        /// The four device versions are filled by GetFirmWareVersionsFromDevice. The Base version
        /// is also set by the Apply*BaseFirmwareVersion methods.
        /// </summary>
        public VersionPo VersionPoBaseDevice { get; set; } = new VersionPo();
        public VersionPo VersionPoSubGDevice { get; set; } = new VersionPo();
        public VersionPo VersionPoEsp32Device { get; set; } = new VersionPo();
        public VersionPo VersionPoDownloaderVersionDevice { get; set; } = new VersionPo();

        #endregion
        #region 0x41 Protocolls
        /// <summary>
        /// Request lists for the 0x41 interface/protocol read. GetParamsInterfacesAndProtocols
        /// clears and refills them, and the device reply fills each entry's Parameters.
        /// </summary>
        private List<IdentificatorInteface> IdentificatorIntefaces = new List<IdentificatorInteface>();
        private List<IdentificatorProtocol> IdentificatorProtocol = new List<IdentificatorProtocol>();

        #endregion
        #region ReqSensors
        /// <summary>
        /// Set back to true by Clear and not read in this class.
        /// </summary>
        bool isFirstRequest = true;
        /// <summary>
        /// The two user-guide flags are written by the download threads. ShowUserGuide reads
        /// isDownloadUserGuideSucces right after starting its thread.
        /// </summary>
        bool isDownloadUserGuideStopped = true;
        bool isDownloadUserGuideSucces = true;

        /// <summary>
        /// Sensors added by hand. They are appended to AssociateReqSensorsList on each rebuild,
        /// after the device-reported ones.
        /// </summary>
        public List<Sensor> ManualSensorsList = new List<Sensor>();

        ushort pass = 33015;

        /// <summary>
        /// Authorization lifetime in seconds. The warning appears SEC_TO_WARN seconds before it
        /// ends, which with these values is when the accumulated time reaches 30 of 60.
        /// </summary>
        float MAX_AUTH_TIME_SEC = 60;
        float SEC_TO_WARN = 30;

        string textTimer = "";

        #endregion
        /// <summary>
        /// Resets the per-connection state: the sensor lists, groups and events. It also removes
        /// the ClosePassDiag handler that Init added, so a later Init does not subscribe it twice.
        /// </summary>
        public void Clear()
        {
            isFirstRequest = true;
            AssociateReqSensorsList.Clear();
            ListOfGroups.Clear();
            FirstReqSensorsList.Clear();
            AllSensorsList.Clear();
            DeletetFromConfigSensors.Clear();
            Global.eventsVM_2.ClearEvents();
            Global.mainWindow_VM.PasswordIsInputed -= ClosePassDiag;
        }
        #region main
        public ConfigMelissa2_0.FCandCDiodsControl FCandCDiodsControl { get; set; } = new ConfigMelissa2_0.FCandCDiodsControl();
        public ConfigMelissa2_0.SelfDiagnostic SelfDiagnostic { get; set; } = new ConfigMelissa2_0.SelfDiagnostic();

        /// <summary>
        /// The sensor lists and ListOfGroups are created before anything reads them. The
        /// registry-backed flags are loaded and the chart model is built. DeviceConfig is then
        /// round-tripped through its own byte form, so its fields hold the values that a fresh
        /// serialization produces.
        /// </summary>
        public Device_ViewModel_2()
        {
            AssociateReqSensorsList = new List<Sensor>();
            AllSensorsList = new List<Sensor>();
            DeletetFromConfigSensors = new List<Sensor>();
            FirstReqSensorsList = new List<Sensor>();
            // One free-index slot per sensor, up to the Melissa 2.0 sensor maximum.
            ListOfGroups = new ListOfSensorsGroups(Global.MAX_SENSORS_COUNT_2_0);
            SensorsCommonSettings = new SensorsCommonSettings();
            IsConfigLoaded = false;
            InfoModel = new InfoModel();
            rs485Model = new RS485_Model();

            // Debug is read-only after this point. Together with IsEmulation it decides
            // IsShouldFKIKShow.
            debugKey = GetDebugKey("Debug");
            // Going through the property setter writes the value back to the registry. A missing
            // key is created as true by GetDebugKey.
            IsCelsiumScale = GetDebugKey("IsCelsiumScale");
            _pathToEtalonTestConfig = GetDebugKeyString("PathTestConfig");

            // ArchiveMeasureModel must exist before MaxTemp, MinTemp or the chart methods are
            // used, because they index its Axes directly.
            ArchiveMeasureModel = CreateModel();

            VersionHistory = GetVersionHistory();
            // Version 1 serialization of the fresh default config, read straight back into the
            // same object.
            var defaultConfigBytes = DeviceConfig.ToByteArray(1);
            DeviceConfig.FromByteArray(defaultConfigBytes, 0, defaultConfigBytes.Length);

            // Each command pairs an execute method with a CanExecute predicate. The communication
            // commands share CanSetCommunicationConfigCommand, which is false in emulation.
            StartUploadFirmWare = new LambdaCommand(OnStartUploadFirmWare, CanStartUploadFirmWare);
            ClearSelfDiagnostic = new LambdaCommand(OnClearSelfDiagnosicCommandExecuted, CanClearSelfDiagnosticCommand);
            CheckFCandCDiods = new LambdaCommand(OnCheckFCandCDiodsCommandExecuted, CanCheckFCandCDiodsCommandExecute);
            StartTestDiods = new LambdaCommand(OnStartTestDiodsCommandExecuted, CanCheckFCandCDiodsCommandExecute);

            SetRSConfigCommand = new LambdaCommand(OnSetRSConfigCommand, CanSetCommunicationConfigCommand);
            SetEthParametrsCommand = new LambdaCommand(OnSetEthParametrsCommand, CanSetCommunicationConfigCommand);
            SetIPFromDHCPCommand = new LambdaCommand(OnSetIPFromDHCPCommand, CanSetCommunicationConfigCommand);
            DownloadICDMelissaCommand = new LambdaCommand(OnDownloadICDMelissaCommandCommand, CanSetCommunicationConfigCommand);
            Set101ParametrsCommand = new LambdaCommand(OnSet101ParametrsCommand, CanSetCommunicationConfigCommand);
            Set104ParametrsCommand = new LambdaCommand(OnSet104ParametrsCommand, CanSetCommunicationConfigCommand);
            SetSNTPParametrsCommand = new LambdaCommand(OnSetSNTPParametrsCommandCommand, CanSetCommunicationConfigCommand);
            ShowBannerCommand = new LambdaCommand(OnShowBannerExecuted, null);


            // Any change to protocol or RS-485 options may show the communication banner.
            // ShowCommunicationProtocolBanner itself limits this to once per session and to an
            // acknowledgement older than six months.
            SettingsProtocols.AnyChildChanged += ShowCommunicationProtocolBanner;
            rs485Model.AnyOptionChanged += ShowCommunicationProtocolBanner;

            // For each banner, a flag and the date of the last acknowledgement are read from the
            // registry. A date that is missing or does not parse becomes DateTime.MinValue, so a
            // six-month check against it is always due.
            IsDiifSafeBannerShow = GetDebugKey("IsDiffSafeBannerShow");
            if (DateTime.TryParse(GetDebugKeyString("LastDiffSafeBannerDate"), out DateTime dt))
                LastDiffSafeBannerDate = dt.Date;
            else
                LastDiffSafeBannerDate = DateTime.MinValue;

            IsDiifSafeBannerShowAfterDwnld = GetDebugKey("IsDiffSafeBannerShowDwnl");
            if (DateTime.TryParse(GetDebugKeyString("LastDiffSafeBannerDateDwnl"), out DateTime dt2))
                LastDiffSafeBannerDateAfterDwnld = dt2.Date;
            else
                LastDiffSafeBannerDateAfterDwnld = DateTime.MinValue;

            IsComunicationBannerShow = GetDebugKey("IsComunicationBannerShow");
            if (DateTime.TryParse(GetDebugKeyString("LastComunicationBannerBannerDate"), out DateTime dt3))
                LastComunicationBannerBannerDate = dt3.Date;
            else
                LastComunicationBannerBannerDate = DateTime.MinValue;
        }

        /// <summary>
        /// Reads the embedded text resource in full. If the resource name is not found,
        /// GetManifestResourceStream returns null and the StreamReader constructor throws
        /// ArgumentNullException, which propagates to the constructor.
        /// </summary>
        public string GetVersionHistory()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            // Имя ресурса, включая путь
            string resourceName = "Melissa.Resources.VersionsHistoryDevice.txt";
            using (Stream stream = currentAssembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Stores a bool as a DWORD under the HKCU subkey, creating the subkey if needed. SetValue
        /// with the DWord kind converts true to 1 and false to 0, which is what GetDebugKey tests
        /// for.
        /// </summary>
        public void SetDebugKey(bool value, string keyName)
        {
            string subKeyPath = "MT\\MELISSA";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyPath))
            {
                if (key != null)
                {
                    key.SetValue(keyName, value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// String counterpart of SetDebugKey under the same subkey. It is used for the test-config
        /// path and the banner dates.
        /// </summary>
        public void SetDebugKeyString(string value, string keyName)
        {
            string subKeyPath = "MT\\MELISSA";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyPath))
            {
                if (key != null)
                {
                    key.SetValue(keyName, value, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Returns "" when the subkey or the value is absent. Otherwise it returns the stored
        /// value's ToString().
        /// </summary>
        public string GetDebugKeyString(string keyName)
        {
            string subKeyPath = "MT\\MELISSA";
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(subKeyPath);
            if (key != null)
            {
                object value = key.GetValue(keyName);
                if (value != null)
                {
                    return value.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Returns true only when the value exists and equals 1. The cast to int requires a DWORD
        /// value, and a value of another kind stored under the same name would make the cast throw.
        /// </summary>
        public bool GetDebugKey(string keyName)
        {
            string subKeyPath = "MT\\MELISSA";
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKeyPath))
            {
                if (key != null)
                {
                    object value = key.GetValue(keyName);
                    if (value != null)
                    {
                        return (int)value == 1;
                    }
                    else
                    {
                        // Only IsCelsiumScale gets a default: a missing value is written as true
                        // and true is returned, so Celsius is the first-run scale. Any other
                        // missing value reads as false without being created.
                        if (keyName == "IsCelsiumScale")
                        {
                            SetDebugKey(true, keyName);
                            return true;
                        }
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Subscribes ClosePassDiag to password entry. Clear and the finalizer remove it, so Init
        /// should be paired with Clear.
        /// </summary>
        public void Init()
        {
            Global.mainWindow_VM.PasswordIsInputed += ClosePassDiag;
            NotifyPropertyChanged("IsEmulation");
        }

        /// <summary>
        /// Copies the connection settings from Global.MelissaData into the RS-485 view model. The
        /// baud rate becomes an index into Global.baudRates.
        /// </summary>
        public void Init_RS485()
        {
            rs485Model.modbusAddress = (byte)Global.MelissaData.modbusAddr;
            // The code is the position of the matching rate in Global.baudRates. If no entry
            // matches, the previous code is kept, and if several entries match, the last one wins.
            for (int i = 0; i < Global.baudRates.Length; i++)
            {
                if (Global.baudRates[i] == Global.MelissaData.baudRate)
                    rs485Model.baudRateCode = (byte)i;
            }

            rs485Model.stopBitCode = (byte)Global.MelissaData.stopBit;
            rs485Model.parityCode = (byte)Global.MelissaData.parity;

            rs485Model.UpdateData();
            NotifyPropertyChanged("IsEmulation");
            // In emulation, event polling is started here, because no device thread exists to
            // drive it.
            if (Global.IsEmulation) Global.eventsVM_2.StartThreadPoll();
        }
        /// <summary>
        /// RsConfig stores parity and baud rate as 1-based enum codes, while rs485Model uses
        /// 0-based codes. Hence the "- 1" conversions. Global.MelissaData receives the plain system
        /// values.
        /// </summary>
        public void InitRS485FromSettings(RsConfig rsConfig)
        {
            Global.MelissaData.baudRate = rsConfig.GetIntBaudrate();
            Global.MelissaData.ModbusAddr = rsConfig.Addr;
            Global.MelissaData.parity = (int)rsConfig.GetSystemParity();
            Global.MelissaData.stopBit = ((byte)rsConfig.StopBits);

            rs485Model.ModbusAddress = rsConfig.Addr;
            rs485Model.StopBitCode = (byte)rsConfig.StopBits;
            // Example: a 1-based parity code of 2 becomes model code 1, and OnSetRSConfigCommand
            // adds the 1 back when it writes to the device.
            rs485Model.ParityCode = (byte)((int)rsConfig.Parity - 1);
            rs485Model.BaudRateCode = (byte)((int)rsConfig.RsBaudrate - 1);
        }

        /// <summary>
        /// Inverse of Init_RS485: the model codes are turned back into the values the Modbus client
        /// is built with. The baud code must be a valid index into Global.baudRates.
        /// </summary>
        public void InitMelissaConnData()
        {
            Global.MelissaData.ModbusAddr = rs485Model.ModbusAddress;
            Global.MelissaData.baudRate = Global.baudRates[rs485Model.BaudRateCode];
            Global.MelissaData.stopBit = rs485Model.StopBitCode;
            // The 0-based parity code is shifted to RsConfig's 1-based enum, which then maps it to
            // the system parity value.
            Global.MelissaData.parity = (int)new RsConfig { Parity = (Parity)(rs485Model.ParityCode + 1) }.GetSystemParity();
        }
        #region Save/Load Configuration+View
        /// <summary>
        /// Saves where each group control sits on screen to a file named after the device serial
        /// number. The layout is a 4-byte serial number followed by one 12-byte record per group:
        /// index, left margin and top margin. The file is overwritten on each save.
        /// </summary>
        public void SaveViewConfig_ToFile()
        {
            string configDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";

            if (Directory.Exists(configDir) == false)
            {
                Directory.CreateDirectory(configDir);
            }

            configDir += "ViewConfigs\\";

            if (Directory.Exists(configDir) == false)
            {
                Directory.CreateDirectory(configDir);
            }

            FileStream filestream = File.Create(configDir + Global.MelissaData.SerialNumber.ToString());

            int count = ListOfGroups.Count;

            // Example: 3 groups give 4 + 12 + 24 = 40 bytes, that is, 4 + 3·12. The buffer is
            // sized from ListOfGroups, while the loop below walks the view's GroupsGrid children,
            // so the two counts must agree.
            int size = 4 + (count * 4) + (count * 4 * 2);
            byte[] buff = new byte[size];

            int i = 0;
            ByteConvert.WriteInt32ToBuff(ref buff, i, Global.MelissaData.SerialNumber);
            i += 4;

            // Margins are truncated to int, so fractional positions are not restored exactly.
            for (int j = 0; j < Global.deviceView2_0.GroupsGrid.Children.Count; j++)
            {
                SensorsGroupControl group = (SensorsGroupControl)Global.deviceView2_0.GroupsGrid.Children[j];
                SensorsGroup group_data = (SensorsGroup)group.DataContext;

                ByteConvert.WriteUint32ToBuff(ref buff, i, group_data.GroupIndex);
                i += 4;

                ByteConvert.WriteInt32ToBuff(ref buff, i, (int)group.Margin.Left);
                i += 4;

                ByteConvert.WriteInt32ToBuff(ref buff, i, (int)group.Margin.Top);
                i += 4;
            }

            filestream.Write(buff, 0, size);
            filestream.Close();
        }

        /// <summary>
        /// Reads the layout written by SaveViewConfig and moves each group control whose GroupIndex
        /// matches a record. A missing file leaves the layout unchanged, and records for groups
        /// that no longer exist match nothing.
        /// </summary>
        public void LoadViewConfig_FromFile()
        {
            string configDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";

            if (Directory.Exists(configDir) == false)
            {
                Directory.CreateDirectory(configDir);
            }

            configDir += "ViewConfigs\\";

            if (Directory.Exists(configDir) == false)
            {
                Directory.CreateDirectory(configDir);
            }

            if (!File.Exists(configDir + Global.MelissaData.SerialNumber.ToString()))
                return;

            FileStream filestream = File.OpenRead(configDir + Global.MelissaData.SerialNumber.ToString());

            if (filestream != null)
            {
                long size = filestream.Length;

                byte[] buff = new byte[size];

                filestream.Read(buff, 0, (int)size);

                // Each pass consumes one 12-byte record. The reads advance i by 4 + 4 + 3, and the
                // loop's i++ adds the last byte. For a 40-byte file, records start at 4, 16 and
                // 28, and the loop ends because 40 > 40 − 12.
                for (int i = 4; i <= size - 12; i++) // skip 4 bytes
                {
                    int groupIndex = ByteConvert.ReadInt32FromBuff(buff, i); i = i + 4;
                    int left = ByteConvert.ReadInt32FromBuff(buff, i); i = i + 4;
                    int top = ByteConvert.ReadInt32FromBuff(buff, i); i = i + 3;

                    for (int j = 0; j < Global.deviceView2_0.GroupsGrid.Children.Count; j++)
                    {
                        SensorsGroupControl group = (SensorsGroupControl)Global.deviceView2_0.GroupsGrid.Children[j];

                        if (((SensorsGroup)group.DataContext).GroupIndex == groupIndex)
                        {
                            group.Margin = new Thickness(left, top, 0, 0);
                        }
                    }
                }
            }
            filestream.Close();
        }
        #endregion
        #region UploadFirmware
        #region CommandThis
        public ICommand StartUploadFirmWare { get; set; }
        /// <summary>
        /// Enabled only outside emulation, and only when at least one folder firmware (base, SubG
        /// or ESP32) is newer than the device's. The SubG pair uses its own comparison method.
        /// </summary>
        public bool CanStartUploadFirmWare(object p)
        {
            if(!Global.IsEmulation && 
                (FirmwareVersionChecker.IsVersionGreater(VersionPoBaseFolder,VersionPoBaseDevice) ||
                FirmwareVersionChecker.IsVersionGreaterSubG(VersionPoSubGFolder,VersionPoSubGDevice) ||
                FirmwareVersionChecker.IsVersionGreater(VersionPoEsp32Folder,VersionPoEsp32Device)))
            {
                return true;
            }
            return false;
        }
        #endregion
        /// <summary>
        /// Updates the modules in the order base, SubG, ESP32, each only if the folder holds a
        /// newer version. Each step uploads the file and then applies it. The first failure shows
        /// its message and stops the remaining steps. Whatever happens, the finally block re-reads
        /// the device versions and restarts polling.
        /// </summary>
        public void OnStartUploadFirmWare(object p)
        {
            // When not logged in, the password is asked for here and checked against the device. A
            // wrong password returns before polling is stopped.
            if (AccessLevel == 0)
            {
                Global.mainWindow_VM.OpenPassInputDialog();
                bool isSuccessed = Global.deviceVM_2.modbusMelissa.CheckPassword((ushort)(Global.mainWindow_VM.CurrentInputedPassword.GetPassword()), "m_PasswordCheck");
                if (isSuccessed == false)
                {
                    Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
                    return;
                }
            }
            try
            {
                // Polling stays stopped during the whole transfer, so the upload does not share
                // the bus with sensor requests.
                modbusMelissa.StopUpdate();

                if (FirmwareVersionChecker.IsVersionGreater(VersionPoBaseFolder, VersionPoBaseDevice))
                {
                    var errs = modbusMelissa.UploadFirmwareVersion(FirmwareBasePath, "Загрузка файла прошивки основного модуля в устройство");
                    if (!CheckErrorUpdateFirmWare(errs)) 
                        return;
                    errs = modbusMelissa.ApplyFirmwareVersion("Идет применение прошивки основного модуля");
                    if (!CheckErrorUpdateFirmWare(errs))
                        return;
                }
                if (FirmwareVersionChecker.IsVersionGreaterSubG(VersionPoSubGFolder,VersionPoSubGDevice))
                {
                    var errs = modbusMelissa.UploadFirmwareVersion(FirmwareSubGPath, "Загрузка файла прошивки модуля связи в устройство");
                    if (!CheckErrorUpdateFirmWare(errs))
                        return;
                    errs = modbusMelissa.ApplyFirmwareVersion("Идет применение прошивки модуля связи");
                    if (!CheckErrorUpdateFirmWare(errs))
                        return;
                }
                if (FirmwareVersionChecker.IsVersionGreater(VersionPoEsp32Folder,VersionPoEsp32Device))
                {
                    var errs = modbusMelissa.UploadFirmwareVersion(FirmwareEsp32Path, "Загрузка файла прошивки Bluetooth модуля в устройство");
                    if (!CheckErrorUpdateFirmWare(errs))
                        return;
                    errs = modbusMelissa.ApplyFirmwareVersion("Идет применение прошивки Bluetooth модуля");
                    CheckErrorUpdateFirmWare(errs);

                }
            }
            catch (Exception e)
            {

                Logger.Error(e.Message);
            }
            finally{
                // Runs on success, on failure and after an exception. It refreshes the Visibility
                // properties that decide whether the update button stays visible.
                GetFirmWareVersionsFromDevice();
                modbusMelissa.StartSensorsPolling();
            }
        }

        /// <summary>
        /// Single-file variant: it uploads and applies the given file with no version check. Unlike
        /// the folder update, it shows "Успешно!" when applying succeeds.
        /// </summary>
        public void StartUploadFirmwareFromFile(string path)
        {
            if (AccessLevel == 0)
            {
                Global.mainWindow_VM.OpenPassInputDialog();
                bool isSuccessed = Global.deviceVM_2.modbusMelissa.CheckPassword((ushort)(Global.mainWindow_VM.CurrentInputedPassword.GetPassword()), "m_PasswordCheck");
                if (isSuccessed == false)
                {
                    Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
                    return;
                }
            }
            try
            {
                modbusMelissa.StopUpdate();

                var errs = modbusMelissa.UploadFirmwareVersion(path, "Загрузка файла прошивки в устройство");
                if (!CheckErrorUpdateFirmWare(errs))
                    return;
                errs = modbusMelissa.ApplyFirmwareVersion("Идет применение прошивки");
                CheckErrorUpdateFirmWare(errs, true);

            }
            catch (Exception e)
            {

                Logger.Trace(e);
            }
            finally
            {
                GetFirmWareVersionsFromDevice();
                modbusMelissa.StartSensorsPolling();
            }
        }

        /// <summary>
        /// Interprets a progress-window result. A negative code shows ErrorStr when one is set and
        /// returns false. Zero returns true and can show a success message. A positive code shows
        /// its MB_ErrorCodes text and returns false.
        /// </summary>
        public bool CheckErrorUpdateFirmWare(ModalDiaglogs.ProgressWindowError err, bool withSuccessMessage = false)
        {
            bool result = false;
            // A negative code with an empty ErrorStr returns false with no dialog.
            if ((int)err.Error < 0)
            {
                if (!String.IsNullOrEmpty(err.ErrorStr))
                {
                    Global.mainWindow_VM.ShowModalDialogWithText(err.ErrorStr);
                    result = false;
                }
            }
            else if ((int)err.Error == 0)
            {
                if (withSuccessMessage)
                    Global.mainWindow_VM.ShowModalDialogWithText("Успешно!");
                result = true;
            }
            else
            {
                Global.mainWindow_VM.ShowModalDialogWithText(string.Format("Произошла ошибка. \nКод ошибки: " + MB_ErrorCodesExtensions.ToString(err.Error)) ?? "");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Reads all four module versions from the device. On success it updates the displayed base
        /// version string and notifies every property that depends on those versions. On a read
        /// error, or in emulation, nothing changes.
        /// </summary>
        public void GetFirmWareVersionsFromDevice()
        {
            if(Global.IsEmulation) return;
            if (modbusMelissa.GetActualFirmWareVersions(out var version, out var VersionSubG, out var VersionEsp, out var VersionDowloader) == MB_ErrorCodes.NO_ERROR)
            {
                VersionPoBaseDevice = version;
                VersionPoSubGDevice = VersionSubG;
                VersionPoEsp32Device = VersionEsp;
                VersionPoDownloaderVersionDevice = VersionDowloader;

                var firmwareStr = string.Format("{0}.{1}.{2}", VersionPoBaseDevice.Major, VersionPoBaseDevice.Minor, VersionPoBaseDevice.Patch);
                InfoModel.FirmwareString = firmwareStr;
                if (Global.MelissaData != null)
                    Global.MelissaData.FirmwareVersionStr = firmwareStr;

                // The SubG package in the folder is re-chosen for the actual device SubG version.
                // If a match exists, it replaces the choice made by GetActualFirmWareVersions, and
                // otherwise the folder choice stays.
                var SubGUpdates = FirmwareVersionChecker.GetLatestSubGForDevice(VersionPoSubGDevice, out var latestFile);
                if (SubGUpdates != null)
                {
                    VersionPoSubGFolder = SubGUpdates;
                    FirmwareSubGPath = latestFile;
                }
                NotifyPropertyChanged("VersionPoSubGFolder");
                NotifyPropertyChanged("VersionPoBaseDevice");
                NotifyPropertyChanged("VersionPoSubGDevice");
                NotifyPropertyChanged("VersionPoEsp32Device");
                NotifyPropertyChanged("VersionPoDownloaderVersionDevice");
                NotifyPropertyChanged("IsVersionGreaterBase");
                NotifyPropertyChanged("IsVersionGreaterSubG");
                NotifyPropertyChanged("IsVersionGreaterEsp32");
                NotifyPropertyChanged("IsTempModbusHighAccuracyVisible");
            }
        }

        /// <summary>
        /// The Folder versions and paths are the newest firmware files found by
        /// GetActualFirmWareVersions. They are null when no file of that kind exists.
        /// </summary>
        public Melissa.Model.Func0x41.UserTypes.VersionPo VersionPoBaseFolder { get; set; }
        public Melissa.Model.Func0x41.UserTypes.VersionPo VersionPoSubGFolder { get; set; }
        public Melissa.Model.Func0x41.UserTypes.VersionPo VersionPoEsp32Folder { get; set; }

        public string FirmwareBasePath { get; set; }
        public string FirmwareSubGPath { get; set; }
        public string FirmwareEsp32Path { get; set; }
         
        /// <summary>
        /// Visible when the folder base firmware is newer than the device base firmware.
        /// GetActualFirmWareVersions and GetFirmWareVersionsFromDevice raise its change notice.
        /// </summary>
        public Visibility IsVersionGreaterBase 
        {
            get 
            {
                if (!FirmwareVersionChecker.IsVersionGreater(VersionPoBaseFolder, VersionPoBaseDevice))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility IsVersionGreaterSubG
        {
            get
            {
                if (!FirmwareVersionChecker.IsVersionGreaterSubG(VersionPoSubGFolder, VersionPoSubGDevice))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility IsVersionGreaterEsp32
        {
            get
            {
                if (!FirmwareVersionChecker.IsVersionGreater(VersionPoEsp32Folder, VersionPoEsp32Device))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Keeps the highest version seen so far together with its path. A null candidate, such as
        /// a file name with no parsable version, is ignored. A candidate equal to the current best
        /// does not replace it, so the first of equal files is kept.
        /// </summary>
        private static void UpdateBestVersion(VersionPo candidate, string candidatePath,
            ref VersionPo bestVersion, ref string bestPath)
        {
            if (candidate == null) return;
            if (bestVersion == null || FirmwareVersionChecker.IsVersionGreater(candidate, bestVersion))
            {
                bestVersion = candidate;
                bestPath = candidatePath;
            }
        }

        /// <summary>
        /// Scans the firmware folder next to the executable and keeps the newest file of each kind.
        /// An empty folder returns before any property changes. A missing folder makes GetFiles
        /// throw, which is caught and only traced.
        /// </summary>
        public void GetActualFirmWareVersions()
        {
            try
            {
                var files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware"));
                if (files.Length == 0)
                {
                    Console.WriteLine("Папка пуста");
                    return;
                }
                VersionPo VpoSubg = null;
                string pathSubg = null;

                VersionPo VpoEsp = null;
                string pathEsp = null;

                VersionPo VpoBase = null;
                string pathBase = null;

                foreach(var file in files) 
                {
                    // Names are lowercased, so the substring tests ignore case. The tests run in
                    // the order "subg", "esp32", "base", so a name containing both "subg" and
                    // "base" counts as SubG only. Names with none of the three are ignored.
                    var fileName = Path.GetFileName(file).ToLower();
                    if (fileName.Contains("subg"))
                    {
                        UpdateBestVersion(FirmwareVersionChecker.GetFirmwareVersion(fileName), file,
                            ref VpoSubg, ref pathSubg);
                        continue;
                    }
                    if (fileName.Contains("esp32"))
                    {
                        UpdateBestVersion(FirmwareVersionChecker.GetFirmwareVersion(fileName), file,
                            ref VpoEsp, ref pathEsp);
                        continue;
                    }
                    if (fileName.Contains("base"))
                    {
                        UpdateBestVersion(FirmwareVersionChecker.GetFirmwareVersion(fileName), file,
                            ref VpoBase, ref pathBase);
                    }
                }

                // Kinds that had no file are set to null here, which hides their update indicator.
                VersionPoSubGFolder = VpoSubg;
                FirmwareSubGPath = pathSubg;

                VersionPoEsp32Folder = VpoEsp;
                FirmwareEsp32Path= pathEsp;

                VersionPoBaseFolder = VpoBase;
                FirmwareBasePath = pathBase;

                NotifyPropertyChanged("VersionPoBaseFolder");
                NotifyPropertyChanged("VersionPoSubGFolder");
                NotifyPropertyChanged("VersionPoEsp32Folder");
                NotifyPropertyChanged("IsVersionGreaterBase");
                NotifyPropertyChanged("IsVersionGreaterSubG");
                NotifyPropertyChanged("IsVersionGreaterEsp32");
            }
            catch (Exception e)
            {
                Logger.Trace(e.Message);
            }
        }
        #endregion
        #region Modbus
        /// <summary>
        /// Chooses the transport from Global.MelissaData: Ethernet data first, then BLE with a
        /// non-zero MAC, then Bluetooth serial, and finally a plain serial line. The chosen client
        /// is wrapped in a new ModbusMelissa2_0, and the previous one is stopped first.
        /// </summary>
        public void InitModbus()
        {
            if (modbusMelissa != null)
                modbusMelissa.StopModbus();

            ModbusClient modbusClient;
            
            if (Global.MelissaData is MelissaBaseDataEth)
            {
                var masterData = Global.MelissaData as MelissaBaseDataEth;
                // 502 is the standard Modbus TCP port.
                modbusClient = new ModbusClient(masterData.IpAddress, 502);
            }
            else if (Global.MelissaData.TypeConnection == TypeConnection.BLE &&
                     Global.MelissaData is MelissaBaseDataBt masterData1 &&
                     masterData1.Mac != 0)
            {
                // The Bluetooth transports use the fixed DeviceSearch_VM.BleModbusAddress as the
                // slave address, while the serial line uses the configured modbusAddr.
                modbusClient = new ModbusClient((byte)DeviceSearch_VM.BleModbusAddress, masterData1.Mac);
            }
            else if (Global.MelissaData.TypeConnection == TypeConnection.BT)
            {
                modbusClient = new ModbusClient((byte)DeviceSearch_VM.BleModbusAddress, Global.MelissaData.portName,
                    Global.MelissaData.baudRate,
                    (System.IO.Ports.Parity)Global.MelissaData.parity,
                    (System.IO.Ports.StopBits)Global.MelissaData.stopBit);
            }
            else
            {
                modbusClient = new ModbusClient((byte)Global.MelissaData.modbusAddr, Global.MelissaData.portName, Global.MelissaData.baudRate,
                   (System.IO.Ports.Parity)Global.MelissaData.parity, (System.IO.Ports.StopBits)Global.MelissaData.stopBit);
            }

            // Read timeout in the units that ModbusClient.SetReadTimeout expects. It is applied to
            // every transport.
            modbusClient.SetReadTimeout(2000);
            modbusMelissa = new ModbusMelissa2_0(modbusClient);
        }

        /// <summary>
        /// Pulls the RS-485 settings, then the interface and protocol parameters, from the device
        /// into rs485Model and SettingsProtocols. Each protocol block is copied only when the reply
        /// contains a parameter object of that type, so absent blocks keep their previous values.
        /// In emulation it returns at once.
        /// </summary>
        public void GetParamsInterfacesAndProtocols()
        {
            if(IsEmulation) return;
            if (modbusMelissa.Func0x41.GetRsConfig(numPortRS, out var rSConfig) == MB_ErrorCodes.NO_ERROR)
            {
                // The device codes are 1-based and the model codes 0-based. For example, a device
                // baud-rate code of 3 becomes model code 2.
                rs485Model.baudRateCode = (byte)((byte)rSConfig.RsBaudrate - 1);
                rs485Model.stopBitCode = (byte)rSConfig.StopBits;
                rs485Model.parityCode = (byte)((byte)rSConfig.Parity - 1);
                rs485Model.dataBitCode = (byte)((byte)rSConfig.DataBits - 1);
                rs485Model.modbusAddress = rSConfig.Addr;
                rs485Model.UpdateData();
            }




            // The request lists are rebuilt on each call. There is one Ethernet and one RS-485
            // interface, both numbered 0, and five protocols tied to them. The read fills each
            // entry's Parameters in place.
            IdentificatorIntefaces.Clear();
            IdentificatorProtocol.Clear();


            var IdentificatorIntefaceEth = new IdentificatorInteface() { InterfaceType = InterfaceType.Ethernet, NumInterface = 0 };
            var IdentificatorIntefaceRS = new IdentificatorInteface() { InterfaceType = InterfaceType.RS485, NumInterface = 0 };

            IdentificatorIntefaces.Add(IdentificatorIntefaceEth);
            IdentificatorIntefaces.Add(IdentificatorIntefaceRS);


            IdentificatorProtocol.Add(new IdentificatorProtocol() { IdentificatorInteface = IdentificatorIntefaceRS, Protocol = CodeCommunicationProtocols.IEC101Ver1 });
            IdentificatorProtocol.Add(new IdentificatorProtocol() { IdentificatorInteface = IdentificatorIntefaceEth, Protocol = CodeCommunicationProtocols.IP });
            IdentificatorProtocol.Add(new IdentificatorProtocol() { IdentificatorInteface = IdentificatorIntefaceEth, Protocol = CodeCommunicationProtocols.IPDHCP });
            IdentificatorProtocol.Add(new IdentificatorProtocol() { IdentificatorInteface = IdentificatorIntefaceEth, Protocol = CodeCommunicationProtocols.IEC104Ver1 });
            IdentificatorProtocol.Add(new IdentificatorProtocol() { IdentificatorInteface = IdentificatorIntefaceEth, Protocol = CodeCommunicationProtocols.SNTP });

            if (modbusMelissa.Func0x41.ReadCommunicationInterfacesAndProtocols(IdentificatorIntefaces, IdentificatorProtocol) == MB_ErrorCodes.NO_ERROR)
            {

                // Parameters are picked by type. With several entries of one type, FirstOrDefault
                // takes the first.
                var IEC101Params = IdentificatorProtocol.Select(r => r.Parameters).OfType<IEC60870_5_101_V1_Parameters>().FirstOrDefault();
                if (IEC101Params != null)
                {
                    SettingsProtocols.IEC101Settings = IEC101Params;
                    SettingsProtocols.IEC101Settings.UpdateData();
                }
                var IPParams = IdentificatorProtocol.Select(r => r.Parameters).OfType<IPParameters>().FirstOrDefault();
                if (IPParams != null)
                {
                    SettingsProtocols.EthernetSettings.ipAddress = IPParams.IPAddress;
                    SettingsProtocols.EthernetSettings.subnetMask = IPParams.SubnetMask;
                    SettingsProtocols.EthernetSettings.gateway = IPParams.Gateway;
                    SettingsProtocols.EthernetSettings.dNSServer = IPParams.DNSServer;
                    SettingsProtocols.EthernetSettings.useDhcp = IPParams.FlagDHCP;
                }

                var EthParams = IdentificatorIntefaces.Select(r => r.Parameters).OfType<EthernetParameters>().FirstOrDefault();
                if (EthParams != null)
                {

                    // Bit 0x02 of the Ethernet protocol mask enables IEC 104 over TCP and bit 0x04
                    // enables IEC 61850 MMS, the same bits that OnSet104ParametrsCommand writes.
                    SettingsProtocols.EthernetSettings.iec104TcpEnabled = (EthParams.Protocols & 0x02) != 0;
                    SettingsProtocols.EthernetSettings.iec61850MMSEnabled = (EthParams.Protocols & 0x04) != 0;

                    SettingsProtocols.EthernetSettings.macAddress = EthParams.MACAddress;
                    SettingsProtocols.EthernetSettings.dataRateCode = EthParams.DataRateCode;
                    SettingsProtocols.EthernetSettings.UpdateData();
                }
                var RsParams = IdentificatorIntefaces.Select(r => r.Parameters).OfType<RS485Parameters>().FirstOrDefault();
                if (RsParams != null)
                {
                    // Bit 0x02 of the RS-485 protocol mask enables IEC 101.
                    SettingsProtocols.RS485ConnSettings.iec101Enabled = (RsParams.Protocols & 0x02) != 0;
                }

                var ipDhcpParams = IdentificatorProtocol.Select(r => r.Parameters).OfType<IPDHCPParameters>().FirstOrDefault();
                if (ipDhcpParams != null)
                {
                    SettingsProtocols.EthernetSettings.IpAddress_DHCP = ipDhcpParams.IPAddress;
                    SettingsProtocols.EthernetSettings.SubnetMask_DHCP = ipDhcpParams.SubnetMask;
                    SettingsProtocols.EthernetSettings.Gateway_DHCP = ipDhcpParams.Gateway;
                }



                // SettingsProtocols.UpdateData runs after each block that replaces a settings
                // object, so bound views refresh.
                var params104 = IdentificatorProtocol.Select(r => r.Parameters).OfType<IEC104ProtocolParameters>().FirstOrDefault();
                if (params104 != null)
                {
                    SettingsProtocols.IEC104Settings = params104;
                    SettingsProtocols.IEC104Settings.UpdateData();
                    SettingsProtocols.UpdateData();
                }

                var sNTPParams = IdentificatorProtocol.Select(r => r.Parameters).OfType<SNTPParameters>().FirstOrDefault();
                if (sNTPParams != null)
                {
                    SettingsProtocols.SNTPSettings = sNTPParams;
                    SettingsProtocols.SNTPSettings.UpdateData();
                    SettingsProtocols.UpdateData();
                }
            }

        }
        #region виды отправки

        #region OnSetRSConfigCommand
        public ICommand SetRSConfigCommand { get; set; }
        /// <summary>
        /// Shared CanExecute for every communication-setting command: it is disabled in emulation
        /// and otherwise always enabled.
        /// </summary>
        public bool CanSetCommunicationConfigCommand(object p)
        {
            if(IsEmulation) return false;
            return true;
        }
        /// <summary>
        /// Writes the RS-485 settings. On success the device restarts, and the local client is
        /// switched to the new settings inside WaitRestartDevice's callback, so it can reach the
        /// device afterwards. Polling is paused for the restart.
        /// </summary>
        public void OnSetRSConfigCommand(object p)
        {
            // The model's 0-based codes are converted to the device's 1-based enum codes. Stop
            // bits are passed unchanged.
            var rSConfig = new RsConfig
            {
                RsBaudrate = (RsBaudrateCode)(rs485Model.BaudRateCode + 1),
                StopBits = (StopBits)rs485Model.StopBitCode,
                Parity = (Parity)(rs485Model.ParityCode + 1),
                DataBits = (DataBits)(rs485Model.DataBitCode + 1),
                Addr = rs485Model.ModbusAddress
            };
            if (modbusMelissa.Func0x41.SetRsConfig(rSConfig) == MB_ErrorCodes.NO_ERROR)
            {
                modbusMelissa.StopUpdate();
                modbusMelissa.WaitRestartDevice(
                    () => { modbusMelissa.SetRSSettingsModbus(rSConfig); },
                    message: "Идет перезагрузка устройства");
                modbusMelissa.StartSensorsPolling();
            }
        }
        #endregion
        #region OnSetEthParametrsCommand
        public ICommand SetEthParametrsCommand { get; set; }
        /// <summary>
        /// Writes only the IP protocol parameters, with an empty interface list. On success the
        /// device is restarted and the client is pointed at the new address, given as dotted text.
        /// </summary>
        public void OnSetEthParametrsCommand(object p)
        {
            IdentificatorProtocol ipProt = new IdentificatorProtocol() { Protocol = CodeCommunicationProtocols.IP };
            ipProt.IdentificatorInteface = new IdentificatorInteface() { InterfaceType = InterfaceType.Ethernet, NumInterface = 0 };
            ipProt.Parameters = new IPParameters() { IPAddress = SettingsProtocols.EthernetSettings.IpAddress, DNSServer = SettingsProtocols.EthernetSettings.DNSServer, Gateway = SettingsProtocols.EthernetSettings.Gateway, SubnetMask = SettingsProtocols.EthernetSettings.SubnetMask, FlagDHCP = SettingsProtocols.EthernetSettings.UseDhcp };

            if (modbusMelissa.Func0x41.WriteCommunicationInterfacesAndProtocols(new List<IdentificatorInteface>(), new List<IdentificatorProtocol>() { ipProt }) == MB_ErrorCodes.NO_ERROR)
            {
                // The IP is stored as a uint with the first octet in its most significant byte,
                // so the octets are taken from the high byte down and joined as dotted text.
                var ip = SettingsProtocols.EthernetSettings.IpAddress;
                string ipstr = string.Join(".", ip >> 24, (ip >> 16) & 0xFF, (ip >> 8) & 0xFF, ip & 0xFF);
                // Polling is stopped before the restart wait, and StartSensorsPolling is called
                // after WaitRestartDevice returns.
                modbusMelissa.StopUpdate();

                modbusMelissa.WaitRestartDevice(
                    () => { modbusMelissa.SetEthSettingsModbus(ipstr); },
                    message: "Идет перезагрузка устройства");
                modbusMelissa.StartSensorsPolling();
            }

        }
        #endregion
        #region OnSetEthParametrsCommand
        public ICommand SetIPFromDHCPCommand { get; set; }
        /// <summary>
        /// Turns the DHCP-obtained address, gateway and mask into static settings, clears UseDhcp,
        /// and then sends them through the Ethernet command, which restarts the device.
        /// </summary>
        public void OnSetIPFromDHCPCommand(object p)
        {
            SettingsProtocols.EthernetSettings.IpAddress = SettingsProtocols.EthernetSettings.IpAddress_DHCP;
            SettingsProtocols.EthernetSettings.Gateway = SettingsProtocols.EthernetSettings.Gateway_DHCP;
            SettingsProtocols.EthernetSettings.SubnetMask = SettingsProtocols.EthernetSettings.SubnetMask_DHCP;
            SettingsProtocols.EthernetSettings.UseDhcp = false;
            OnSetEthParametrsCommand(null);
        }
        #endregion
        #region OnDownloadICDMelissaCommand
        public ICommand DownloadICDMelissaCommand { get; set; }
        /// <summary>
        /// Saves the embedded ICD file to a location the user picks. A missing resource or a
        /// cancelled dialog does nothing. Write errors are swallowed, so the user gets no message
        /// on failure.
        /// </summary>
        public void OnDownloadICDMelissaCommandCommand(object p)
        {
            string resourceName = "Melissa.Resources.Melissa.icd";

            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {

                if (resourceStream == null)
                    return;

                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    FileName = "Melissa.icd",
                    Filter = "ICD Files (*.icd)|*.icd|All files (*.*)|*.*",
                    Title = "Сохранить файл Melissa.icd"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    try
                    {
                        using (FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                        {
                            resourceStream.CopyTo(fileStream);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }


            }
        }
        #endregion
        #region OnSet101ParametrsCommand
        public ICommand Set101ParametrsCommand { get; set; }
        /// <summary>
        /// Sends the IEC 101 parameters together with the RS-485 interface settings and its
        /// protocol mask. A restart wait follows only on Bluetooth and BLE connections.
        /// </summary>
        public void OnSet101ParametrsCommand(object p)
        {
            IdentificatorProtocol ipProt = new IdentificatorProtocol() { Protocol = CodeCommunicationProtocols.IEC101Ver1 };
            ipProt.IdentificatorInteface = new IdentificatorInteface() { InterfaceType = InterfaceType.RS485, NumInterface = 0 };
            ipProt.Parameters = SettingsProtocols.IEC101Settings;

            int protocols = 0;
            // Bit 0 is always set in the RS-485 protocol mask.
            protocols |= 0b0000_0001; //Руководящий документ(Обязательный)
            if (SettingsProtocols.RS485ConnSettings.Iec101Enabled) protocols |= 0b0000_0010;
            else protocols &= ~0b0000_0010;
            protocols |= 0b0000_0010; //Согласно IEC 60870-5-101 (Обязательный)

            // The model's 0-based codes are sent as 1-based device codes, the same conversion as
            // in OnSetRSConfigCommand.
            IdentificatorInteface identInterface = new IdentificatorInteface() { InterfaceType = InterfaceType.RS485, NumInterface = 0, Parameters = new RS485Parameters() { BaudRateCode = (byte)(rs485Model.BaudRateCode + 1), StopBitsCode = rs485Model.StopBitCode, ParityCode = (byte)(rs485Model.ParityCode + 1), DataBitsCode = (byte)(rs485Model.DataBitCode + 1), Protocols = (byte)protocols } };

            if (modbusMelissa.Func0x41.WriteCommunicationInterfacesAndProtocols(new List<IdentificatorInteface>() { identInterface }, new List<IdentificatorProtocol>() { ipProt }) == MB_ErrorCodes.NO_ERROR)
            {
                // Only the Bluetooth transports wait for the restart here. Serial and Ethernet
                // sessions continue without pausing polling.
                if (Global.MelissaData.TypeConnection == TypeConnection.BT || Global.MelissaData.TypeConnection == TypeConnection.BLE)
                {
                    modbusMelissa.StopUpdate();
                    modbusMelissa.WaitRestartDevice(
                        null,
                        message: "Идет перезагрузка устройства");
                    modbusMelissa.StartSensorsPolling();
                }
            }
        }
        #endregion
        #region OnSet104ParametrsCommand
        public ICommand Set104ParametrsCommand { get; set; }
        /// <summary>
        /// Sends the IEC 104 parameters with the Ethernet interface settings. The protocol mask has
        /// bit 0 always set, bit 1 for IEC 104 TCP, bit 2 for IEC 61850 MMS and bit 4 always set.
        /// Example: both options enabled give 0b0001_0111 = 0x17.
        /// </summary>
        public void OnSet104ParametrsCommand(object p)
        {
            IdentificatorProtocol ipProt = new IdentificatorProtocol() { Protocol = CodeCommunicationProtocols.IEC104Ver1 };
            ipProt.IdentificatorInteface = new IdentificatorInteface() { InterfaceType = InterfaceType.Ethernet, NumInterface = 0 };
            ipProt.Parameters = SettingsProtocols.IEC104Settings;

            int protocols = 0;
            protocols |= 0b0000_0001; //Руководящий документ(Обязательный)
            if (SettingsProtocols.EthernetSettings.Iec104TcpEnabled) protocols |= 0b0000_0010;
            else protocols &= ~0b0000_0010;
            if (SettingsProtocols.EthernetSettings.Iec61850MMSEnabled) protocols |= 0b0000_0100;
            else protocols &= ~0b0000_0100;
            protocols |= 0b0001_0000; //Согласно IEC 60870-5-104 Vер.1.0 TCP (-O-)

            // The MAC address and data rate are sent back unchanged from the last read, so this
            // write does not alter them.
            IdentificatorInteface identInterface = new IdentificatorInteface() { InterfaceType = InterfaceType.Ethernet, NumInterface = 0, Parameters = new EthernetParameters() { MACAddress = SettingsProtocols.EthernetSettings.macAddress, DataRateCode = SettingsProtocols.EthernetSettings.DataRateCode, Protocols = (byte)protocols } };

            if (modbusMelissa.Func0x41.WriteCommunicationInterfacesAndProtocols(new List<IdentificatorInteface>() { identInterface }, new List<IdentificatorProtocol>() { ipProt }) == MB_ErrorCodes.NO_ERROR)
            {
                if (Global.MelissaData.TypeConnection == TypeConnection.BT || Global.MelissaData.TypeConnection == TypeConnection.BLE)
                {
                    modbusMelissa.StopUpdate();
                    modbusMelissa.WaitRestartDevice(
                        null,
                        message: "Идет перезагрузка устройства");
                    modbusMelissa.StartSensorsPolling();
                }
            }
        }
        #endregion
        #region SetSNTPParametrsCommand
        public ICommand SetSNTPParametrsCommand { get; set; }
        /// <summary>
        /// Writes only the SNTP protocol parameters, with no interface block. The restart wait
        /// again applies only on Bluetooth transports.
        /// </summary>
        public void OnSetSNTPParametrsCommandCommand(object p)
        {
            IdentificatorProtocol sntpProt = new IdentificatorProtocol() { Protocol = CodeCommunicationProtocols.SNTP };
            sntpProt.IdentificatorInteface = new IdentificatorInteface() { InterfaceType = InterfaceType.Ethernet, NumInterface = 0 };
            sntpProt.Parameters = SettingsProtocols.SNTPSettings;

            if (modbusMelissa.Func0x41.WriteCommunicationInterfacesAndProtocols(new List<IdentificatorInteface>() { }, new List<IdentificatorProtocol>() { sntpProt }) == MB_ErrorCodes.NO_ERROR)
            {
                if (Global.MelissaData.TypeConnection == TypeConnection.BT || Global.MelissaData.TypeConnection == TypeConnection.BLE)
                {
                    modbusMelissa.StopUpdate();
                    modbusMelissa.WaitRestartDevice(
                        null,
                        message: "Идет перезагрузка устройства");
                    modbusMelissa.StartSensorsPolling();
                }
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// Nothing is stopped in emulation. Outside it, a null client is allowed.
        /// </summary>
        public void CloseModbus()
        {
            if (Global.IsEmulation) return;
            modbusMelissa?.StopModbus();
        }
        #endregion
        
        #region Config/Group conversion
        /// <summary>
        /// Returns value when it lies within [min, max] inclusive, otherwise defVal. Example: min
        /// 1, max 10, value 12, default 5 gives 5, and value 10 gives 10.
        /// </summary>
        private int SetCorrectValue(int min, int max, int value, int defVal)
        {

            return (min <= value && value <= max) ? value : defVal;
        }

        /// <summary>
        /// Builds groups, sensors and settings from a parsed DeviceConfig. It appends to
        /// ListOfGroups, so callers clear that first (ByteToConfig, ImportByteToConfig and
        /// ApplyConfig do). Group and sensor layout comes from GroupOffsets and GroupDescriptions,
        /// and per-group values are clamped through SetCorrectValue.
        /// </summary>
        public void InitModelFromConfig(DeviceConfig DeviceConfig)
        {
            InfoModel.ObjectName = DeviceConfig.DeviceSettings.FacilityName;
            InfoModel.DeviceName = DeviceConfig.DeviceSettings.DeviceName;
            InfoModel.OrganizationName = DeviceConfig.DeviceSettings.OrganizationName;
            InfoModel.CabinetName = DeviceConfig.DeviceSettings.CabinetDesignation;
            InfoModel.Comment = DeviceConfig.DeviceSettings.Notes;
            // Global.MelissaData takes the sensor and group totals from the config header, and
            // InfoModel then mirrors them.
            Global.MelissaData.SensorsCount = DeviceConfig.GroupSensors.TotalSensors;
            Global.MelissaData.GroupCount = DeviceConfig.GroupSensors.GroupCount;
            InfoModel.VersionConfig = (int)DeviceConfig.Header.Version;
            InfoModel.SerialNumber = Global.MelissaData.SerialNumber;
            InfoModel.SensorsCount = Global.MelissaData.SensorsCount;
            InfoModel.GroupCount = Global.MelissaData.GroupCount;
            InfoModel.FirmwareString = Global.MelissaData.FirmwareVersionStr;
            InfoModel.ProductionDate = Global.MelissaData.DateTimeStartExplStr;
            InfoModel.WarrantyDate = Global.MelissaData.DateTimeWarantyStr;
            SettingsProtocols.BtSettings.DeviceName = DeviceConfig.DeviceSettings.BluetoothName;
            SettingsProtocols.BtSettings.DisconnectTimeout = DeviceConfig.DeviceSettings.BluetoothInactivityTimeout;
            SettingsProtocols.BtSettings.BtEnabled = DeviceConfig.DeviceSettings.BluetoothDisabled == 0;

            int firmwareMajor = 0;
            int firmwareMinor = 0;
            int.TryParse(InfoModel.FirmwareString.Split('.')[0], out firmwareMajor);
            int.TryParse(InfoModel.FirmwareString.Split('.')[1], out firmwareMinor);


            // The limits are raised before any value is clamped against them, so the
            // SetCorrectValue calls below use the wider ranges.
            SensorsCommonSettings.SetMaxSettingsForUpperVersion();

            bool isCommonSettingInited = false;
            bool relativeOverheatInited = false;
            // Exactly 0x01 enables per-group settings, and any other byte counts as off.
            IsIndividSettingsGroup = DeviceConfig.SensorsSettings.IndividualSettingsEnabled == 0x01;

            Int32 groupCount = DeviceConfig.GroupSensors.GroupCount;

            int indx = 0;
            // The loop runs over GroupCount slots, and i is also the group's bit position in every
            // mask and its index in GroupParametersArray.
            for (int i = 0; i < groupCount; i++)
            {
                // GroupDescriptions holds, for each group, a count byte followed by that many
                // sensor indexes, and GroupOffsets[i] points at the count byte. Example: offsets
                // [0,3] with descriptions [2,0,1,3,2,3,4] mean group 0 holds sensors 0 and 1, and
                // group 1 holds sensors 2, 3 and 4.
                int off = DeviceConfig.GroupSensors.GroupOffsets[i];

                int sensorsCount = DeviceConfig.GroupSensors.GroupDescriptions[off];

                // Groups with a count of 0 are skipped, so the resulting group list can be shorter
                // than GroupCount. Each created group keeps its slot index i as its GroupIndex.
                if (sensorsCount != 0)
                {

                    bool IsUserGroup = DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].GroupType == 0x01;
                    string GroupName = DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].GroupName;

                    // Names are stored NUL-padded. A name that is empty or starts with NUL becomes
                    // "", and otherwise it is cut at the first NUL. Example: "Ввод\0\0\0" becomes
                    // "Ввод".
                    if ((GroupName.Length == 0) || (GroupName[0] == 0))
                        GroupName = "";

                    for (int k = 0; k < GroupName.Length; k++)
                    {
                        if (GroupName[k] == 0)
                        {
                            GroupName = GroupName.Substring(0, k);
                        }
                    }


                    var group = new SensorsGroup((UInt32)i, GroupName, IsUserGroup, (UInt32)sensorsCount);

                    for (int j = 0; j < sensorsCount; j++)
                    {
                        // The first sensor of the first non-empty group seeds the common
                        // relative-overheat values. These are overwritten after the loop by the
                        // clamped config-wide values.
                        if (relativeOverheatInited == false)
                        {
                            SensorsCommonSettings.RelativeOverheat = DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].MaxRelativeOverheat;
                            SensorsCommonSettings.RelativeTimeDelay = DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].RelativeOverheatAlarmDelay;
                            relativeOverheatInited = true;
                        }

                        // The index is read from the description bytes and is used both as the
                        // sensor's position in SensorParametersArray and as its Index.
                        int sensorIndex = DeviceConfig.GroupSensors.GroupDescriptions[off + j + 1];

                        //load configuration to sensors
                        SensorParameters sensorParams = DeviceConfig.SensorsSettings.SensorParametersArray[sensorIndex];
                        GroupParameters groupParams = DeviceConfig.GroupSensorsSettings.GroupParametersArray[i];


                        // The 8 stored MAC bytes are read with the machine's byte order, which
                        // matches the BitConverter.GetBytes call used when saving.
                        UInt64 macAddress = BitConverter.ToUInt64(sensorParams.MacAddress, 0);
                        Sensor sensor = new Sensor(sensorIndex, 0, sensorParams.SerialNumber, macAddress);
                        sensor.isFromConfig = true;
                        group.AddSensor(sensor);

                        // The common thresholds are first copied unclamped, on the first sensor
                        // only. The clamped assignments after the loop replace them.
                        if (isCommonSettingInited == false)
                        {
                            isCommonSettingInited = true;
                            SensorsCommonSettings.OverheatWarning = DeviceConfig.SensorsSettings.OverheatTemperatureStage1;
                            SensorsCommonSettings.OverheatEmergency = DeviceConfig.SensorsSettings.OverheatTemperatureStage2;

                            SensorsCommonSettings.TemperatureExcess = DeviceConfig.SensorsSettings.TemperatureExcess;

                            SensorsCommonSettings.WarningTimeDelay = DeviceConfig.SensorsSettings.OverheatAlarmDelayStage1;
                            SensorsCommonSettings.EmergencyTimeDelay = DeviceConfig.SensorsSettings.OverheatAlarmDelayStage2;

                            SensorsCommonSettings.TemperatureExcessAlarmDelay = DeviceConfig.SensorsSettings.TemperatureExcessAlarmDelay;
                        }

                        // The per-group values are clamped to the common ranges and fall back to
                        // the defaults when out of range. They are reassigned for each sensor of
                        // the group with the same inputs, so the last pass decides.
                        // TemperatureExcess reuses the relative-overheat limits.
                        group.SensorIndividSettings.OverheatWarning = SetCorrectValue(SensorsCommonSettings.MinWarningOverheat, SensorsCommonSettings.MaxWarningOverheat,
                            groupParams.OverheatTemperatureStage1, SensorsCommonSettings.DefaultWaringOverheat);
                        group.SensorIndividSettings.OverheatEmergency = SetCorrectValue(SensorsCommonSettings.MinEmergencyOverheat, SensorsCommonSettings.MaxEmergencyOverheat,
                            groupParams.OverheatTemperatureStage2, SensorsCommonSettings.DefaultEmergencyOverheat);

                        group.SensorIndividSettings.WarningTimeDelay = SetCorrectValue(SensorsCommonSettings.MinWarningOverheatDelay_Minutes, SensorsCommonSettings.MaxWarningOverheatDelay_Minutes,
                            groupParams.OverheatAlarmDelayStage1, SensorsCommonSettings.DefaultWarningOverheatDelay_Minutes);
                        group.SensorIndividSettings.EmergencyTimeDelay = SetCorrectValue(SensorsCommonSettings.MinEmergencyOverheatDelay_Minutes, SensorsCommonSettings.MaxEmergencyOverheatDelay_Minutes,
                            groupParams.OverheatAlarmDelayStage2, SensorsCommonSettings.DefaultEmergencyOverheatDelay_Minutes);

                        group.SensorIndividSettings.RelativeOverheat = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheat, SensorsCommonSettings.MaxRelativeOverheat,
                            groupParams.MaxRelativeOverheat, SensorsCommonSettings.DefaultRelativeOverheat);
                        group.SensorIndividSettings.RelativeTimeDelay = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheatDelay_Minutes, SensorsCommonSettings.MaxRelativeOverheatDelay_Minutes,
                            groupParams.RelativeOverheatAlarmDelay, SensorsCommonSettings.DefaultRelativeOverheatDelay_Minutes);

                        group.SensorIndividSettings.TemperatureExcess = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheat, SensorsCommonSettings.MaxRelativeOverheat,
                            groupParams.TemperatureExcess, SensorsCommonSettings.DefaultRelativeOverheat);
                        group.SensorIndividSettings.TemperatureExcessAlarmDelay = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheatDelay_Minutes, SensorsCommonSettings.MaxRelativeOverheatDelay_Minutes,
                           groupParams.TemperatureExcessAlarmDelay, SensorsCommonSettings.DefaultRelativeOverheatDelay_Minutes);

                        group.SensorIndividSettings.IsCelsiumScale = GetDebugKey("IsCelsiumScale");
                        sensor.DeegreesMeas = group.SensorIndividSettings.IsCelsiumScale ? "C" : "F";

                        // When both words of a mask are zero, the feature is off for every group.
                        // Otherwise the group's bit is read: word i/32, bit i%32. Example: group
                        // 35 reads bit 3 of word 1.
                        if (DeviceConfig.DeviceSettings.B40m[0] == 0 && DeviceConfig.DeviceSettings.B40m[1] == 0)
                        {
                            group.SensorIndividSettings.IsB40mEnabled = false;
                        }
                        else
                        {
                            group.SensorIndividSettings.IsB40mEnabled = GetBitFrame(DeviceConfig.DeviceSettings.B40m[i / 32], 1, i % 32) == 1;
                        }

                        if (DeviceConfig.SensorsSettings.OverheatStage1Mask[0] == 0 && DeviceConfig.SensorsSettings.OverheatStage1Mask[1] == 0)
                        {
                            group.SensorIndividSettings.IsWarningOn = false;
                        }
                        else
                        {
                            group.SensorIndividSettings.IsWarningOn = GetBitFrame(DeviceConfig.SensorsSettings.OverheatStage1Mask[i / 32], 1, i % 32) == 1;
                        }

                        if (DeviceConfig.SensorsSettings.TemperatureExcessMask[0] == 0 && DeviceConfig.SensorsSettings.TemperatureExcessMask[1] == 0)
                        {
                            group.SensorIndividSettings.IsTemperatureExcessOn = false;
                        }
                        else
                        {
                            group.SensorIndividSettings.IsTemperatureExcessOn = GetBitFrame(DeviceConfig.SensorsSettings.TemperatureExcessMask[i / 32], 1, i % 32) == 1;
                        }

                        if (DeviceConfig.GroupSensorsSettings.DifferentialThermalProtectionMask[0] == 0 && DeviceConfig.GroupSensorsSettings.DifferentialThermalProtectionMask[1] == 0)
                        {
                            group.SensorIndividSettings.IsRelativeTempOn = false;
                        }
                        else
                        {
                            group.SensorIndividSettings.IsRelativeTempOn = GetBitFrame(DeviceConfig.GroupSensorsSettings.DifferentialThermalProtectionMask[i / 32], 1, i % 32) == 1;
                        }



                        indx++;
                    }

                    // SetMaxSettingsForUpperVersion is applied after the group's values are set,
                    // the same step that was applied to the common settings before the loop.
                    group.SensorIndividSettings.SetMaxSettingsForUpperVersion();
                    ListOfGroups.AddGroup(group);
                }
            }

            // The config-wide thresholds are clamped the same way as the per-group ones, and they
            // replace the values seeded inside the loop.
            SensorsCommonSettings.OverheatWarning =        SetCorrectValue(SensorsCommonSettings.MinWarningOverheat, SensorsCommonSettings.MaxWarningOverheat, 
                DeviceConfig.SensorsSettings.OverheatTemperatureStage1, SensorsCommonSettings.DefaultWaringOverheat);
            SensorsCommonSettings.OverheatEmergency =      SetCorrectValue(SensorsCommonSettings.MinEmergencyOverheat, SensorsCommonSettings.MaxEmergencyOverheat,
                DeviceConfig.SensorsSettings.OverheatTemperatureStage2, SensorsCommonSettings.DefaultEmergencyOverheat);
            SensorsCommonSettings.WarningTimeDelay =       SetCorrectValue(SensorsCommonSettings.MinWarningOverheatDelay_Minutes, SensorsCommonSettings.MaxWarningOverheatDelay_Minutes, 
                DeviceConfig.SensorsSettings.OverheatAlarmDelayStage1, SensorsCommonSettings.DefaultWarningOverheatDelay_Minutes);
            SensorsCommonSettings.EmergencyTimeDelay =     SetCorrectValue(SensorsCommonSettings.MinEmergencyOverheatDelay_Minutes, SensorsCommonSettings.MaxEmergencyOverheatDelay_Minutes, 
                DeviceConfig.SensorsSettings.OverheatAlarmDelayStage2, SensorsCommonSettings.DefaultEmergencyOverheatDelay_Minutes);
            SensorsCommonSettings.RelativeOverheat =       SetCorrectValue(SensorsCommonSettings.MinRelativeOverheat, SensorsCommonSettings.MaxRelativeOverheat, 
                DeviceConfig.GroupSensorsSettings.MaxRelativeOverheat, SensorsCommonSettings.DefaultRelativeOverheat);
            SensorsCommonSettings.RelativeTimeDelay =      SetCorrectValue(SensorsCommonSettings.MinRelativeOverheatDelay_Minutes, SensorsCommonSettings.MaxRelativeOverheatDelay_Minutes, 
                DeviceConfig.GroupSensorsSettings.RelativeOverheatAlarmDelay, SensorsCommonSettings.DefaultRelativeOverheatDelay_Minutes);
            SensorsCommonSettings.TemperatureExcess =      SetCorrectValue(SensorsCommonSettings.MinRelativeOverheat, SensorsCommonSettings.MaxRelativeOverheat, 
                DeviceConfig.SensorsSettings.TemperatureExcess, SensorsCommonSettings.DefaultRelativeOverheat);
            SensorsCommonSettings.TemperatureExcessAlarmDelay = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheatDelay_Minutes, SensorsCommonSettings.MaxRelativeOverheatDelay_Minutes, 
                DeviceConfig.SensorsSettings.TemperatureExcessAlarmDelay, SensorsCommonSettings.DefaultRelativeOverheatDelay_Minutes);
            
            SensorsCommonSettings.IsCelsiumScale = GetDebugKey("IsCelsiumScale");

            // The common on/off flags count as true only when a mask word is all ones, meaning
            // every group's bit is set.
            UInt32 allGroupsMask = 0xffffffff;
            

            SensorsCommonSettings.IsB301Enabled = DeviceConfig.DeviceSettings.B301 == 0x01;
            // Any non-zero byte enables high accuracy. The visibility is re-raised because the
            // firmware version may have changed since the last notice.
            IsTempModbusHighAccuracy = DeviceConfig.DeviceSettings.TempModbusHighAccuracy != 0;
            NotifyPropertyChanged("IsTempModbusHighAccuracyVisible");
            // The reporting interval is clamped to the allowed range in seconds, with a default
            // for out-of-range values.
            SensorsCommonSettings.TimeReportingInterval = SetCorrectValue(SensorsCommonSettings.MinReportingInteval_Seconds, SensorsCommonSettings.MaxReportingInteval_Seconds, 
                DeviceConfig.DeviceSettings.ReportingInterval1, SensorsCommonSettings.DefaultReportingInteval_Seconds);

            //set global sensors settings if individual mode net enabled
            if (!IsIndividSettingsGroup)
            {
                for (int j = 0; j < 2; j++)
                {
                    SensorsCommonSettings.IsB40mEnabled = DeviceConfig.DeviceSettings.B40m[j] == allGroupsMask;
                    SensorsCommonSettings.IsWarningOn = DeviceConfig.SensorsSettings.OverheatStage1Mask[j] == allGroupsMask;
                    SensorsCommonSettings.IsTemperatureExcessOn = DeviceConfig.SensorsSettings.TemperatureExcessMask[j] == allGroupsMask;
                    SensorsCommonSettings.IsRelativeTempOn = DeviceConfig.GroupSensorsSettings.DifferentialThermalProtectionMask[j] == allGroupsMask;

                }
            }

            // The resistance list is filled up to its own length from
            // NonStandardSensorResistances, so that array must be at least as long as the list.
            TempSensorModel.TypeSensorTemp = DeviceConfig.DeviceSettings.TemperatureSensorType;
            for (int i = 0; i < TempSensorModel.TempResistsList.Count; i++)
            {
                TempSensorModel.TempResistsList[i].Resist = DeviceConfig.DeviceSettings.NonStandardSensorResistances[i];
            }
            //get fkik settings
            FkikSettings.CountCycles = DeviceConfig.DeviceSettings.Notv;
            FkikSettings.CapArrayDelta = DeviceConfig.DeviceSettings.CapArrayDelta;
            FkikSettings.ReportingInterval = DeviceConfig.DeviceSettings.ReportingInterval1;
            FkikSettings.ReportingInterval2 = DeviceConfig.DeviceSettings.ReportingInterval2;
            FkikSettings.ReportingInterval3 = DeviceConfig.DeviceSettings.ReportingInterval3;
            FkikSettings.T1 = DeviceConfig.DeviceSettings.NormalTemperatureThreshold;
            FkikSettings.T2 = DeviceConfig.DeviceSettings.EmergencyTemperatureThreshold;
            FkikSettings.TLinkTimeout = DeviceConfig.DeviceSettings.SensorLossDetectionDelay;
            FkikSettings.TLinkTimeoutSign = DeviceConfig.DeviceSettings.SensorLossAlarmDelay;

            // Raised because Debug, IsEmulation and IsShouldFKIKShow are computed properties with
            // no setters of their own.
            NotifyPropertyChanged("Debug");
            NotifyPropertyChanged("IsEmulation");
            NotifyPropertyChanged("IsShouldFKIKShow");

           
            NotifyPropertyChanged("TypeSensorTemp");
            NotifyPropertyChanged("CurrentTempResistsList");
        }

        /// <summary>
        /// Extracts length bits starting at bit shift. Example: value 0b1010_0000 with length 1 and
        /// shift 5 gives 1, and shift 4 gives 0. Shift must be below 32 − length, because a 1
        /// shifted 32 places wraps in C#.
        /// </summary>
        private int GetBitFrame(UInt32 value, int length, int shift)
        {
            UInt32 bits = (((UInt32)1 << length) - 1) << shift;
            return (int)((value & (bits)) >> shift);
        }

        /// <summary>
        /// Inverse of InitModelFromConfig. It writes groups, sensors, thresholds, masks, names and
        /// FKIK settings from the model into DeviceConfig. Group slots are renumbered 0..n−1 in
        /// list order and sensor indexes 0..m−1 in walk order, so the stored indexes can differ
        /// from the ones loaded.
        /// </summary>
        public void InitConfigFromModel()
        {
            // The header is always written as version 1, matching the ToByteArray(1) calls
            // elsewhere.
            DeviceConfig.Header.Version = 1;

            int groupCount = ListOfGroups.Count;

            int sensorsCount = ListOfGroups.GetSensorsCount();

            DeviceConfig.GroupSensors.GroupCount = (byte)groupCount;
            // The counts are cast to byte, so totals above 255 wrap. The group and sensor limits
            // checked in addSensorEditGroup keep them small.
            DeviceConfig.GroupSensors.TotalSensors = (byte)sensorsCount;

            DeviceConfig.DeviceSettings.BluetoothName = SettingsProtocols.BtSettings.DeviceName;
            DeviceConfig.DeviceSettings.BluetoothInactivityTimeout = SettingsProtocols.BtSettings.DisconnectTimeout;
            DeviceConfig.DeviceSettings.BluetoothDisabled = (byte)(SettingsProtocols.BtSettings.BtEnabled ? 0 : 1);

            int gindx = 0;

            int sindx = 0;

            UInt32[] B40Mask = new UInt32[2];
            UInt32[] warningMask = new UInt32[2];
            UInt32[] relativeMask = new UInt32[2];
            UInt32[] excessMask = new UInt32[2];

            // Fresh arrays clear any stale offsets or descriptions from a previous layout.
            // GroupDescriptions is sized MAX_GROUPS·2 bytes, and gindx must stay within that size.
            DeviceConfig.GroupSensors.GroupOffsets = new UInt16[GroupSensors.MAX_GROUPS];
            DeviceConfig.GroupSensors.GroupDescriptions = new byte[GroupSensors.MAX_GROUPS * 2];

            for (int i = 0; i < groupCount; i++)
            {
                SensorsGroup group = ListOfGroups.GetGroup(i);

                int groupSensorsCount = group.SensorsCount;

                // Example: groups of 2 and 3 sensors give offsets 0 and 3, with descriptions
                // [2,0,1, 3,2,3,4], and the next free offset is 7.
                DeviceConfig.GroupSensors.GroupOffsets[i] = (UInt16)gindx;
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].GroupName = group.GroupName;

                byte userGroup = 0;

                if (group.IsUserGroup)
                    userGroup = 1;

                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].GroupType = userGroup;

                DeviceConfig.GroupSensors.GroupDescriptions[gindx] = (byte)groupSensorsCount;

                // Each enable flag sets bit i%32 in word i/32. Using += rather than |= is
                // equivalent here, because every group touches a distinct bit once. Example:
                // groups 0 and 2 with the warning flag on give warningMask[0] = 0b101 = 5.
                B40Mask[i / 32] += (UInt32)(group.SensorIndividSettings.IsB40mEnabled ? 1 << (i % 32) : 0);
                warningMask[i / 32] += (UInt32)(group.SensorIndividSettings.IsWarningOn ? 1 << (i % 32) : 0);
                relativeMask[i / 32] += (UInt32)(group.SensorIndividSettings.IsRelativeTempOn ? 1 << (i % 32) : 0);
                excessMask[i / 32] += (UInt32)(group.SensorIndividSettings.IsTemperatureExcessOn ? 1 << (i % 32) : 0);
                for (int j = 0; j < groupSensorsCount; j++)
                {
                    Sensor sensor = group.GetSensor(j);

                    // Sensors are renumbered in the order they are walked. Their MAC bytes and
                    // serial numbers go into the SensorParametersArray slot with that new number.
                    DeviceConfig.GroupSensors.GroupDescriptions[gindx + j + 1] = (byte)sindx;
                    byte[] temp = BitConverter.GetBytes(sensor.MacAddress);
                    DeviceConfig.SensorsSettings.SensorParametersArray[sindx].MacAddress = temp;
                    DeviceConfig.SensorsSettings.SensorParametersArray[sindx].SerialNumber = sensor.SerialNumber;
                    sindx++;
                }
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].OverheatTemperatureStage1 = (byte)group.SensorIndividSettings.OverheatWarning;
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].OverheatTemperatureStage2 = (byte)group.SensorIndividSettings.OverheatEmergency;
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].OverheatAlarmDelayStage1 = (byte)group.SensorIndividSettings.WarningTimeDelay;
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].OverheatAlarmDelayStage2 = (byte)group.SensorIndividSettings.EmergencyTimeDelay;
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].MaxRelativeOverheat = (byte)group.SensorIndividSettings.RelativeOverheat;
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].RelativeOverheatAlarmDelay = (byte)group.SensorIndividSettings.RelativeTimeDelay;
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].TemperatureExcess = (byte)group.SensorIndividSettings.TemperatureExcess;
                DeviceConfig.GroupSensorsSettings.GroupParametersArray[i].TemperatureExcessAlarmDelay = (byte)group.SensorIndividSettings.TemperatureExcessAlarmDelay;
                // The next group's count byte follows this group's count byte plus its sensor
                // indexes.
                gindx = gindx + groupSensorsCount + 1;
            }

            DeviceConfig.SensorsSettings.OverheatTemperatureStage1 = (byte)SensorsCommonSettings.OverheatWarning;
            DeviceConfig.SensorsSettings.OverheatTemperatureStage2 = (byte)SensorsCommonSettings.OverheatEmergency;
            DeviceConfig.SensorsSettings.OverheatAlarmDelayStage1 = (byte)SensorsCommonSettings.WarningTimeDelay;
            DeviceConfig.SensorsSettings.OverheatAlarmDelayStage2 = (byte)SensorsCommonSettings.EmergencyTimeDelay;
            DeviceConfig.SensorsSettings.TemperatureExcess = (byte)SensorsCommonSettings.TemperatureExcess;
            DeviceConfig.SensorsSettings.TemperatureExcessAlarmDelay = (byte)SensorsCommonSettings.TemperatureExcessAlarmDelay;
            DeviceConfig.GroupSensorsSettings.MaxRelativeOverheat = (byte)SensorsCommonSettings.RelativeOverheat; ;
            DeviceConfig.GroupSensorsSettings.RelativeOverheatAlarmDelay = (byte)SensorsCommonSettings.RelativeTimeDelay; ;

            // These three interval writes are followed by the FkikSettings writes below, so the
            // reporting intervals that get stored come from FkikSettings.
            DeviceConfig.DeviceSettings.ReportingInterval1 = (byte)SensorsCommonSettings.TimeReportingInterval; ;
            DeviceConfig.DeviceSettings.ReportingInterval2 = (byte)SensorsCommonSettings.TimeReportingInterval; ;
            DeviceConfig.DeviceSettings.ReportingInterval3 = (byte)SensorsCommonSettings.TimeReportingInterval;

            // When fewer than 32 groups exist, the slot after the last group receives the end
            // offset.
            if (groupCount < 32)
            {
                DeviceConfig.GroupSensors.GroupOffsets[groupCount] = (UInt16)gindx;
            }

            DeviceConfig.DeviceSettings.FacilityName = InfoModel.ObjectName;
            DeviceConfig.DeviceSettings.DeviceName = InfoModel.DeviceName;
            DeviceConfig.DeviceSettings.OrganizationName = InfoModel.OrganizationName;
            DeviceConfig.DeviceSettings.CabinetDesignation = InfoModel.CabinetName;
            DeviceConfig.DeviceSettings.Notes = InfoModel.Comment;

            DeviceConfig.DeviceSettings.TemperatureSensorType = TempSensorModel.TypeSensorTemp;
            for (int i = 0; i < TempSensorModel.TempResistsList.Count; i++)
            {
                DeviceConfig.DeviceSettings.NonStandardSensorResistances[i] = TempSensorModel.TempResistsList[i].Resist;
            }

            DeviceConfig.DeviceSettings.B301 = (byte)(SensorsCommonSettings.IsB301Enabled ? 1 : 0);
            DeviceConfig.DeviceSettings.TempModbusHighAccuracy = (byte)(IsTempModbusHighAccuracy ? 1 : 0);
            DeviceConfig.SensorsSettings.IndividualSettingsEnabled = (byte)(IsIndividSettingsGroup ? 1 : 0);
            //config fkik settigns
            DeviceConfig.DeviceSettings.Notv = FkikSettings.CountCycles;
            DeviceConfig.DeviceSettings.CapArrayDelta = FkikSettings.CapArrayDelta;
            DeviceConfig.DeviceSettings.ReportingInterval1 = FkikSettings.ReportingInterval;
            DeviceConfig.DeviceSettings.ReportingInterval2 = FkikSettings.ReportingInterval2;
            DeviceConfig.DeviceSettings.ReportingInterval3 = FkikSettings.ReportingInterval3;
            DeviceConfig.DeviceSettings.NormalTemperatureThreshold = FkikSettings.T1;
            DeviceConfig.DeviceSettings.EmergencyTemperatureThreshold = FkikSettings.T2;
            DeviceConfig.DeviceSettings.SensorLossDetectionDelay = FkikSettings.TLinkTimeout;
            DeviceConfig.DeviceSettings.SensorLossAlarmDelay = FkikSettings.TLinkTimeoutSign;

            UInt32 allGroupsMask = 0xffffffff;

            // Without per-group settings, each common flag becomes an all-ones or all-zero mask.
            // With per-group settings, the masks built in the group loop are used.
            // InitModelFromConfig reads both forms back.
            for (int i = 0; i < 2; i++)
            {
                if (!IsIndividSettingsGroup)
                {
                    DeviceConfig.DeviceSettings.B40m[i] = SensorsCommonSettings.IsB40mEnabled ? allGroupsMask : 0;
                    DeviceConfig.SensorsSettings.OverheatStage1Mask[i] = SensorsCommonSettings.IsWarningOn ? allGroupsMask : 0;
                    DeviceConfig.SensorsSettings.TemperatureExcessMask[i] = SensorsCommonSettings.IsTemperatureExcessOn ? allGroupsMask : 0;
                    DeviceConfig.GroupSensorsSettings.DifferentialThermalProtectionMask[i] = SensorsCommonSettings.IsRelativeTempOn ? allGroupsMask : 0;
                }
                else
                {
                    DeviceConfig.DeviceSettings.B40m[i] = B40Mask[i];
                    DeviceConfig.SensorsSettings.OverheatStage1Mask[i] = warningMask[i];
                    DeviceConfig.SensorsSettings.TemperatureExcessMask[i] = excessMask[i];
                    DeviceConfig.GroupSensorsSettings.DifferentialThermalProtectionMask[i] = relativeMask[i];
                }
            }
        }

        /// <summary>
        /// Rebuilds DeviceConfig from the model, then compares its bytes with TempDeviceConfig, the
        /// snapshot of the last import, stopping at the first difference. It blocks the caller for
        /// 500 ms before returning.
        /// </summary>
        public bool CheckIsConfigChanged()
        {
            bool isChanged = false;
            InitConfigFromModel();

            int length = DeviceConfig.ToByteArray(1).Length;

            byte[] config = DeviceConfig.ToByteArray(1);

            byte[] tempConfig = TempDeviceConfig.ToByteArray(1);

            // Only DeviceConfig's length is used, so both byte arrays are assumed to have the same
            // size.
            for (int i = 0; i < length; i++)
            {
                if (config[i] != tempConfig[i])
                {
                    isChanged = true;
                    break;
                }
            }

            Thread.Sleep(500);
            NotifyPropertyChanged("IsEmulation");
            return isChanged;
        }

        public void ShowConfigChangeAnim()
        {
            Global.deviceView2_0.ShowConfigChangeAnim();
        }

        public void HideConfigChangeAnim()
        {
            Global.deviceView2_0.HideConfigChangeAnim();
        }
        #endregion

        /// <summary>
        /// Detaches the password handler when the object is collected. Clear does the same earlier,
        /// and detaching twice has no effect.
        /// </summary>
        ~Device_ViewModel_2()
        {
            Global.mainWindow_VM.PasswordIsInputed -= ClosePassDiag;
        }

        public SensorsGroup LastGroup
        {
            get
            {
                return ListOfGroups.GetGroup(ListOfGroups.Count - 1);
            }
        }

        public SensorsGroup GetGroup(int groupIndex)
        {
            return ListOfGroups.GetGroup(groupIndex);
        }

        /// <summary>
        /// Searches groups in list order and returns the first sensor with a matching id, or null.
        /// </summary>
        public Sensor GetSensorById(int id)
        {
            Sensor sensor = null;
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                sensor = ListOfGroups.GetGroup(i).GetSensorById(id);
                if (sensor != null)
                    break;
            }
            return sensor;
        }

        public Int32 GroupsCount
        {
            get
            {
                return ListOfGroups.Count;
            }
        }

        /// <summary>
        /// Adds a group with startSensorsCount placeholder sensors, each given a free index by
        /// SetSensorFreeIndex. It refuses, with a message, when the group limit is reached or when
        /// the new sensors would push the total past the sensor limit. Example: 60 sensors plus 5
        /// with a limit of 64 is refused.
        /// </summary>
        public bool addSensorEditGroup(bool isUserGroup, int startSensorsCount)
        {
            if (ListOfGroups.Count >= Global.MAX_GROUPS_COUNT_2_0)
            {
                Global.mainWindow_VM.ShowModalDialog("m_AddGroupMaxError_64");
                return false;
            }

            if (ListOfGroups.GetSensorsCount() + startSensorsCount > Global.MAX_SENSORS_COUNT_2_0)
            {
                Global.mainWindow_VM.ShowModalDialog("m_AddGroupError_64");
                return false;
            }

            // The new group's index is the current group count, so indexes stay consecutive while
            // groups are only appended.
            SensorsGroup group = new SensorsGroup(ListOfGroups.Count, IsUserGroup: isUserGroup);

            for (int i = 0; i < startSensorsCount; i++)
            {
                Sensor sensor = new Sensor(0, 0, 0, 0);
                sensor.id = -1;
                ListOfGroups.SetSensorFreeIndex(sensor);
                sensor.IsEdited = true;
                sensor.isFromConfig = false;
                group.AddSensor(sensor);
            }

            ListOfGroups.AddGroup(group);

            return true;
        }

        public void SetEditMode(bool isEdit)
        {
            ListOfGroups.SetEdit(isEdit);
        }

        /// <summary>
        /// Fills ListOfGroups with one fixed group of 2 sensors and two user groups of 3. The
        /// sensors are copied in order from AllSensorsList, which must hold at least 8 entries.
        /// </summary>
        public void CreateTestConfig()
        {
            int indx = 0;

            UInt32 Num = 2;


            for (int i = 0; i < 1; i++)
            {
                var group = new SensorsGroup(0, "Гр st " + i.ToString() + 1, false, Num);

                for (UInt32 j = 0; j < Num; j++)
                {
                    Sensor sensor = new Sensor(AllSensorsList[indx++]);

                    group.AddSensor(sensor);
                }

                ListOfGroups.AddGroup(group);
            }

            for (int i = 0; i < 2; i++)
            {
                var group = new SensorsGroup(1, "Группа " + (i + 1).ToString(), true, 0);

                for (UInt32 j = 0; j < 3; j++)
                {
                    Sensor sensor = new Sensor(AllSensorsList[indx++]);

                    group.AddSensor(sensor);
                }

                ListOfGroups.AddGroup(group);
            }

            Global.eventsVM_2.AddTestEvents();
        }

        public void CreateTestConfig_FromAllSensrosList()
        {


        }



        /// <summary>
        /// Generates 12 demonstration sensors: sensor i gets index i, serial i and MAC (i+1)·10, so
        /// sensor 0 has MAC 10 and sensor 11 has MAC 120. Copies go into AllSensorsList.
        /// </summary>
        public void FormFirsConnectedSensorsList()
        {
            for (UInt32 i = 0; i < 12; i++)
            {
                FirstReqSensorsList.Add(new Sensor((int)i, 0, i, (i + 1) * 10));
                AllSensorsList.Add(new Sensor(FirstReqSensorsList[(int)i]));
            }
        }

        public int GetSensorsCount()
        {
            return ListOfGroups.GetSensorsCount();
        }

        /// <summary>
        /// Indexed by each sensor's Index, so the array must cover the highest index in use.
        /// </summary>
        public void UpdateLogicB40MSensors(bool[] isLogicB40M)
        {

            foreach (var group in ListOfGroups.GroupList)
            {
                foreach (var sensor in group.SensorsList)
                {
                    sensor.isLogicB40M = isLogicB40M[sensor.Index];
                }
            }
        }

        /// <summary>
        /// Same indexing as UpdateLogicB40MSensors, with Index as the position in isLostConnection.
        /// </summary>
        public void UpdateLostConnectionSensors(bool[] isLostConnection)
        {
            foreach (var group in ListOfGroups.GroupList)
            {
                foreach (var sensor in group.SensorsList)
                {
                    sensor.isActiveLostConn = isLostConnection[sensor.Index];
                }
            }
        }

        /// <summary>
        /// Recomputes which grouped sensors are present by matching MACs against AllSensorsList.
        /// Connection flags and bindings are cleared first, so sensors that have disappeared end up
        /// disconnected.
        /// </summary>
        public void CheckConnectionOfSensorsInGroups()
        {
            ListOfGroups.ClearConnectFlags();

            for (int k = 0; k < AllSensorsList.Count; k++)
            {
                AllSensorsList[k].IsBindedToGroup = false;
            }

            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                var group = ListOfGroups.GetGroup(i);
                for (int j = 0; j < group.SensorsCount; j++)
                {
                    var sensor = group.SensorsList[j];
                    bool sensorExist = false;
                    for (int k = 0; k < AllSensorsList.Count; k++)
                    {
                        // Every entry with an equal MAC is marked. Duplicate MACs in
                        // AllSensorsList are harmless, because each match sets the same flags.
                        if (sensor.MacAddress == AllSensorsList[k].MacAddress)
                        {
                            AllSensorsList[k].IsBindedToGroup = true;
                            sensor.IsConnected = true;
                            sensor.IsBindedToGroup = true;
                            sensorExist = true;
                            sensor.TempVisible = Visibility.Visible;
                            sensor.MacAddressVisible = Visibility.Hidden;
                        }
                    }
                    if (sensorExist == false) { sensor.IsConnected = false; }
                }
                group.GroupTempColor = "";
            }
        }

        public void DeleteGroup(SensorsGroup group)
        {

            ListOfGroups.DeleteGroup(group);
        }

        /// <summary>
        /// Shifts down each sensor index that is strictly greater than startIndex. After removing
        /// index 5, indexes 6..n become 5..n−1, and indexes 0..5 are untouched.
        /// </summary>
        public void DecrementIndexesFrom(int startIndex)
        {
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                var group = ListOfGroups.GetGroup(i);

                for (int j = 0; j < group.SensorsCount; j++)
                {
                    if (group.SensorsList[j].Index > startIndex)
                    {
                        group.SensorsList[j].Index--;
                    }
                }
            }
        }

        /// <summary>
        /// Matches by reference, removes only the first occurrence, and returns the group it came
        /// from, or null when the sensor is in no group.
        /// </summary>
        public SensorsGroup RemoveSensorFromGroup(Sensor sensor)
        {
            for (int i = 0; i < ListOfGroups.Count; i++)
            {

                var group = ListOfGroups.GetGroup(i);

                for (int j = 0; j < group.SensorsList.Count; j++)
                {
                    if (group.SensorsList[j] == sensor)
                    {
                        group.SensorsList.RemoveAt(j);
                        return group;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same reference search as RemoveSensorFromGroup, without removing anything.
        /// </summary>
        public SensorsGroup GetGroup_OfSensor(Sensor sensor)
        {
            for (int i = 0; i < ListOfGroups.Count; i++)
            {

                var group = ListOfGroups.GetGroup(i);

                for (int j = 0; j < group.SensorsList.Count; j++)
                {
                    if (group.SensorsList[j] == sensor)
                    {
                        return group;
                    }
                }
            }
            return null;
        }

        #region auth

        /// <summary>
        /// Re-checks the password after a timeout prompt. On failure, permissions are cleared and
        /// edit mode is turned off. Unsubscribes first so that the handler runs once per prompt.
        /// </summary>
        private void RefreshAuth()
        {
            Global.mainWindow_VM.PasswordIsInputed -= RefreshAuth;
            Global.mainWindow_VM.ClosePassInput();
            if (Global.mainWindow_VM.CheckPassword())
            {
                Global.mainWindow_VM.ClosePassInput();
            }
            else
            {
                Global.mainWindow_VM.ClearPermission();
                Global.mainWindow_VM.ShowModalLikeMessage(MessageIds.INCORRECT_PASSWORD);

                SetEditMode(false);

                Global.mainWindow_VM.ClearPermission();
            }
            wasAuthWarnDisplayed = false;
            AuthorizationTimer = 0.0f;
        }

        /// <summary>
        /// Opens the password dialog with a cleared password and hooks RefreshAuth, which unhooks
        /// itself when the password is entered.
        /// </summary>
        private void ResetPermission()
        {
            Global.mainWindow_VM.ClearPassword();
            Global.mainWindow_VM.OpenPassInputDialog();
            Global.mainWindow_VM.PasswordIsInputed += RefreshAuth;
        }

        private void IgnoreAuthWarnign()
        {

        }

        /// <summary>
        /// Adds time to the authorization timer and handles both thresholds. At MAX_AUTH_TIME_SEC −
        /// SEC_TO_WARN it shows a one-time warning with a re-login option, and at MAX_AUTH_TIME_SEC
        /// it drops to view-only. With 1-second calls, the warning appears on the call that brings
        /// the total to 30 and the expiry at 60. It always returns true.
        /// </summary>
        public bool CheckAuthTimer(float time)
        {
            // Permission index 0 bypasses the timer entirely, and time does not accumulate while
            // it holds.
            if (Global.MelissaData.PermissionIndex == 0)
            {
                return true;
            }
            if ((AuthorizationTimer + time >= (MAX_AUTH_TIME_SEC - SEC_TO_WARN)) && (wasAuthWarnDisplayed == false))
            {
                Global.mainWindow_VM.ShowModalLikeMessage_ConfirmCanel(MessageIds.AUTH_LIMIT_MSG, ResetPermission, IgnoreAuthWarnign);
                wasAuthWarnDisplayed = true;
            }

            // Both tests use the total including this call's time, so the threshold triggers on
            // the call that reaches it.
            if (AuthorizationTimer + time >= MAX_AUTH_TIME_SEC)
            {
                Global.MelissaData.devicePermission = PermissionType.VIEW_ONLY;
                Global.mainWindow_VM.CurrentInputedPassword.ClearPass();
                Global.mainWindow_VM.ShowModalLikeMessage(MessageIds.AUTH_EXPIRED_MSG);
            }

            AuthorizationTimer += time;
            return true;
        }

        public void ClosePassDiag()
        {

        }
        #endregion
        #region ModbusFunc

        public void StartDownloadConfig()
        {
            modbusMelissa.StartDownloadConfig();
        }
        public void StartMainModbusThread()
        {
            modbusMelissa.StartMainModbusThread(ModbusTask.DOWNLOAD_CONFIG);
        }

        /// <summary>
        /// When not logged in, the upload is deferred: a one-shot handler is subscribed and the
        /// password dialog is opened, and the upload starts when the password event fires.
        /// Otherwise it starts immediately. The sourceArr argument is not used.
        /// </summary>
        public void StartUploadConfig(byte[] sourceArr = null)
        {
            if (AccessLevel == 0)
            {
                Global.mainWindow_VM.PasswordIsInputed += UploadConfig_PassInputed;
                Global.mainWindow_VM.OpenPassInputDialog();
                return;
            }
            UploadConfig_PassInputed();
        }

        /// <summary>
        /// Unsubscribes itself first, so a later password entry does not start a second upload.
        /// </summary>
        private void UploadConfig_PassInputed()
        {
            Global.mainWindow_VM.PasswordIsInputed -= UploadConfig_PassInputed;
            modbusMelissa?.StartUploadConfig();
        }

        public void StartTimeSync()
        {
            if (!Global.IsEmulation)
                modbusMelissa.StartTimeSync();
        }

        public void StartSensorsPolling()
        {
            modbusMelissa.StartSensorsPolling();
        }

        /// <summary>
        /// Rebuilds the association-request list from parallel arrays. MAC i pairs with
        /// assocReqCount[i], so the count array must be at least as long. Each reported sensor has
        /// index −1 and is flagged as bound when some group already holds that MAC. Manual sensors
        /// are appended afterwards unchanged.
        /// </summary>
        public void FormAssociateReqSensorsListFromRequest(UInt64[] sensorsMac, UInt16[] assocReqCount)
        {

            AssociateReqSensorsList.Clear();


            for (int i = 0; i < sensorsMac.Length; i++)
            {
                Sensor sensor = new Sensor(-1, 0, 0, sensorsMac[i]);
                sensor.isFromConfig = false;
                sensor.isInAssocList = true;
                sensor.AssocReqCount = assocReqCount[i];
                AssociateReqSensorsList.Add(sensor);

                if (ListOfGroups.FindSensorByMac(sensorsMac[i]) != null)
                {
                    sensor.IsBindedToGroup = true;
                }

            }
            if (ManualSensorsList.Count > 0)
            {
                foreach (var s in ManualSensorsList)
                {
                    AssociateReqSensorsList.Add(s);
                }
            }


            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup group = ListOfGroups.GetGroup(i);
                for (int j = 0; j < group.SensorsList.Count; j++)
                {
                    Sensor sensor = group.GetSensor(j);
                    for (int k = 0; k < sensorsMac.Length; k++)
                    {
                        if (sensor.MacAddress == sensorsMac[k])
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the device's connection bit words to valid grouped sensors. A set bit means
        /// lost, and a clear bit means connected with the temperature shown. Length must equal the
        /// array length, or nothing happens.
        /// </summary>
        public void SetConnectionsFlags(UInt16[] sensConnFlags, UInt32 length)
        {


            if (sensConnFlags.Length != length) return;

            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup group = ListOfGroups.GetGroup(i);

                for (int j = 0; j < group.SensorsCount; j++)
                {
                    Sensor sensor = group.GetSensor(j);
                    if (sensor.IsValidSensor())
                    {

                        // Sensor ids are offset by 2 inside the bit words. Example: id 20 lands in
                        // word 22/16 = 1, bit 22%16 = 6.
                        int wordIndex = (sensor.id + 2) / 16;
                        int bitIndex = (sensor.id + 2) % 16;
                        // The first sensor whose word index passes 4 stops the whole update, so
                        // sensors processed after it keep their old flags.
                        if (wordIndex > 4)
                            return;
                        int flag = sensConnFlags[wordIndex] & (1 << bitIndex);

                        sensor.IsConnected = flag == 0;
                        sensor.TempVisible = flag == 0 ? Visibility.Visible : Visibility.Hidden;
                        // flag holds the masked bit value (1 << bitIndex), so it equals 1 only when
                        // bitIndex is 0.
                        sensor.MacAddressVisible = flag == 1 ? Visibility.Visible : Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// Sets temperatures for valid grouped sensors from the array position equal to the sensor
        /// id. The array must cover the highest id, and a length mismatch skips the update.
        /// </summary>
        public void SetTemperatureOfSensors(float[] tempList, UInt32 length)
        {
            if (tempList.Length != length) return;
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup group = ListOfGroups.GetGroup(i);

                for (int j = 0; j < group.SensorsCount; j++)
                {
                    Sensor sensor = group.GetSensor(j);
                    if (sensor.IsValidSensor())
                    {
                        sensor.Temperature = tempList[sensor.id];
                    }
                }
            }
        }

        /// <summary>
        /// Reads the alarm bits of each valid grouped sensor from two banks of words. Warnings
        /// start at word 0 and emergencies at word 4, and both use the +2 id offset. Emergency
        /// takes priority over warning, and with neither bit set the sign is NONE.
        /// </summary>
        public void SetOverheatSignOfSensors(UInt16[] data, UInt32 length)
        {

            if (data.Length != length) return;

            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup group = ListOfGroups.GetGroup(i);

                for (int j = 0; j < group.SensorsCount; j++)
                {
                    Sensor sensor = group.GetSensor(j);

                    if (sensor.IsValidSensor())
                    {
                        // Example: id 20 gives bit 6 of word 1 for the warning and bit 6 of word 5
                        // for the emergency. The bounds check covers only the warning word, so
                        // data must hold at least 4 + (id+2)/16 + 1 words.
                        int wordIndex = (sensor.id + 2) / 16;
                        int bitIndex = (sensor.id + 2) % 16;
                        if (wordIndex > data.Length - 1)
                            return;
                        int warningFlag = data[wordIndex] & (1 << bitIndex);
                        wordIndex = 4 + (sensor.id + 2) / 16;
                        bitIndex = (sensor.id + 2) % 16;
                        int emergencyFlag = data[wordIndex] & (1 << bitIndex);
                        if (warningFlag != 0 && emergencyFlag == 0)
                        {
                            sensor.SignType = SignalizationType.WARNING;
                        }

                        if (emergencyFlag != 0)
                        {
                            sensor.SignType = SignalizationType.EMERGENCY;
                        }

                        if (warningFlag == 0 && emergencyFlag == 0)
                        {
                            sensor.SignType = SignalizationType.NONE;
                        }
                    }
                }
            }
        }

        public void Update_BlinkerEvents(UInt16[] data)
        {
        }

        /// <summary>
        /// Starts the event-log download and shows a progress dialog that can close it, but only
        /// once when the events are not yet downloaded, and never in emulation.
        /// </summary>
        public void GetEventsLog()
        {
            if (Global.IsEmulation) return;
            if (!Global.eventsVM_2.isEventsDownloaded)
            {
                modbusMelissa.StartDownloadLog();
                Global.mainWindow_VM.ShowProgressBarDialog("m_DownloadingMessagesLog", modbusMelissa.CloseProgressDialog);

            }
        }

        /// <summary>
        /// Same pattern as GetEventsLog for the archive of measurements, guarded by
        /// isArchiveMeasureDownloaded.
        /// </summary>
        public void GetArchiveMeasure()
        {
            if (Global.IsEmulation) return;
            if (!Global.eventsVM_2.isArchiveMeasureDownloaded)
            {
                modbusMelissa.StartDownloadArchiveMeasure();
                Global.mainWindow_VM.ShowProgressBarDialog("m_DownloadingArchiveMeasure", modbusMelissa.CloseProgressDialog);

            }
        }
        
        /// <summary>
        /// Reboots the device into FKIK mode unless it is already enabled, in which case it returns
        /// true with no device call. A wrong password or a rejected reboot shows a message and
        /// returns false. In emulation it returns false.
        /// </summary>
        public bool RebootWithFKIK()
        {

            if (Global.IsEmulation) return false;
            if (!IsFKIKEnabled)
            {
                if (AccessLevel == 0)
                {
                    Global.mainWindow_VM.OpenPassInputDialog();
                    var res = modbusMelissa.CheckPassword((UInt16)(Global.mainWindow_VM.CurrentInputedPassword.GetPassword()), "m_PasswordCheck");
                    if (res == false)
                    {
                        Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
                        return false;
                    }
                }

                // IsFKIKEnabled is set only after the device accepts the reboot. Setting it true
                // does not trigger the panel reset, which runs only when it turns false.
                var answer = modbusMelissa.RebootWithFkik();
                if (answer == false)
                {
                    Global.mainWindow_VM.ShowModalDialog("m_FkikNotStart");
                    return false;
                }
                IsFKIKEnabled = true;
                return true;
            }

            return true;
        }

        /// <summary>
        /// Starts the diagnostics download for one sensor and opens the stats dialog for the same
        /// index.
        /// </summary>
        public void GetSensorsDiagStats(ushort index)
        {

            modbusMelissa.StartDownloadSensorsDiag(index);
            Global.mainWindow_VM.ShowSensorStatsDialog(index);
        
        }

        /// <summary>
        /// Clears the events so that isEventsDownloaded no longer blocks a new download, then
        /// downloads again.
        /// </summary>
        public void RefreshEvents()
        {
            Global.eventsVM_2.ClearEvents();
            GetEventsLog();

        }

        public void GetDeviceTime()
        {

        }
        #endregion
        #region ViewSetings
        /// <summary>
        /// Flips the common Celsius flag. Each group flips its own flag, while every sensor label
        /// follows the new common flag. The result is persisted through IsCelsiumScale, and the
        /// chart and event views are refreshed.
        /// </summary>
        public void ChangeCelsiumScale()
        {
            SensorsCommonSettings.IsCelsiumScale = !SensorsCommonSettings.IsCelsiumScale;

            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                var group = ListOfGroups.GetGroup(i);

                // Each group's flag is inverted rather than copied, so groups that were out of
                // step with the common flag stay out of step.
                group.SensorIndividSettings.IsCelsiumScale = !group.SensorIndividSettings.IsCelsiumScale;

                for (int j = 0; j < group.SensorsCount; j++)
                {
                    group.GetSensor(j).DeegreesMeas = SensorsCommonSettings.IsCelsiumScale ? "C" : "F";
                }
            }
            IsCelsiumScale = SensorsCommonSettings.IsCelsiumScale;

            ChangeDeegreesArchive();
            ArchiveMeasureModel.InvalidatePlot(true);

            Global.deviceView2_0.ChangeDeegreesScale();
            Global.eventsVM_2.ChangeDegrees();

        }

        public void ChangeB301()
        {
            SensorsCommonSettings.IsB301Enabled = !SensorsCommonSettings.IsB301Enabled;

        }
        #endregion
        #region WarningSignal
        /// <summary>
        /// Chooses one signalization state from the status block, in priority order. Word 28 bit 2
        /// means failure, word 12 bit 0 means emergency and word 12 bit 1 means warning. The first
        /// that is set wins, and with none set the state is cleared. The array must hold at least
        /// 29 words.
        /// </summary>
        public void SetJournalSignalizationState(UInt16[] wordArray, UInt32 length)
        {
            if (wordArray.Length != length) return;

            UInt16 jornalStateReg = wordArray[12];

            int statusWord = wordArray[28];

            int isEmergency = jornalStateReg & (1 << 0);
            int isWarning = jornalStateReg & (1 << 1);

            //Работа с проблемным установленным или установившимся FK
            int fkIsBad = statusWord & (1 << 2);
            if (fkIsBad > 0)
            {
                Global.deviceView2_0.SetFailureSign();
                return;
            }
            if (isEmergency > 0)
            {
                Global.deviceView2_0.SetOverheatSign();
                return;
            }

            if (isWarning > 0)
            {
                Global.deviceView2_0.SetWarningSign();
                return;
            }

            Global.deviceView2_0.SetNoneSignalization();
        }

        public void ResetSignalization()
        {
            modbusMelissa?.StartResetSignalization();
        }
        #endregion
        #region ConfigWory
        /// <summary>
        /// Writes the current DeviceConfig bytes, as they stand without rebuilding from the model,
        /// to a fixed file name under Documents. When 10 or more files exist, the one with the
        /// oldest write time is deleted first. Write errors are swallowed.
        /// </summary>
        public void SaveConfigToFile()
        {
            string configDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";

            if (Directory.Exists(configDir) == false)
            {
                Directory.CreateDirectory(configDir);
            }

            configDir += "Configs\\";

            if (Directory.Exists(configDir) == false)
            {
                Directory.CreateDirectory(configDir);
            }

            var files = Directory.GetFiles(configDir);

            int indxFile = 0;

            DateTime minTimeFile = DateTime.Now;

            // The search starts from the current time, so a file stamped in the future is never
            // picked. When all files are newer than now, index 0 is deleted.
            if (files.Length >= 10)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    DateTime date = File.GetLastWriteTime(files[i]);
                    if (DateTime.Compare(minTimeFile, date) > 0)
                    {
                        minTimeFile = date;
                        indxFile = i;
                    }
                }
                File.Delete(files[indxFile]);
            }

            string path = configDir + "Melisa" + ".cfg";

            try
            {
                FileStream fileStream = File.Create(path);


                byte[] config = DeviceConfig.ToByteArray(1);

                fileStream.Write(config, 0, config.Length);
                fileStream.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the shared device view model's configuration from its model and returns version
        /// 1 bytes, going through Global.deviceVM_2 rather than this instance.
        /// </summary>
        public byte[] ConfigToByte()
        {
            Global.deviceVM_2.InitConfigFromModel();
            return Global.deviceVM_2.DeviceConfig.ToByteArray(1);
        }

        /// <summary>
        /// Copies the buffer three times into ConfigContainer's original, working and temp raw
        /// structures through unmanaged memory. It then clears the groups and rebuilds the model
        /// from DeviceConfig.
        /// </summary>
        public void ByteToConfig(byte[] configBuff)
        {

            // Clearing the previous raw copies may fail, for example on first use, and such
            // failures are ignored.
            try
            {
                ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
                ConfigContainer.ClearRaw(ref ConfigContainer.original);
                ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
            }
            catch (System.Exception) { }

            // The buffer must hold at least Marshal.SizeOf(ConfigRaw) bytes, otherwise
            // Marshal.Copy throws. Extra bytes are ignored.
            int size = Marshal.SizeOf(typeof(ConfigRaw));

            var originalPtr = Marshal.AllocHGlobal(size);
            var workCopyPtr = Marshal.AllocHGlobal(size);
            var tempCopyPtr = Marshal.AllocHGlobal(size);

            Marshal.Copy(configBuff, 0, originalPtr, size);
            ConfigContainer.original = (ConfigRaw)Marshal.PtrToStructure(originalPtr, typeof(ConfigRaw));
            Marshal.Copy(configBuff, 0, workCopyPtr, size);
            ConfigContainer.workCopy = (ConfigRaw)Marshal.PtrToStructure(workCopyPtr, typeof(ConfigRaw));
            Marshal.Copy(configBuff, 0, tempCopyPtr, size);
            ConfigContainer.tempCopy = (ConfigRaw)Marshal.PtrToStructure(tempCopyPtr, typeof(ConfigRaw));

            Marshal.FreeHGlobal(originalPtr);
            Marshal.FreeHGlobal(workCopyPtr);
            Marshal.FreeHGlobal(tempCopyPtr);

            ListOfGroups.Clear();

            InitModelFromConfig(DeviceConfig);
        }

        /// <summary>
        /// Parses the bytes into DeviceConfig and, on success, into the TempDeviceConfig snapshot
        /// too, so CheckIsConfigChanged reports no change until the user edits something. Event
        /// polling is paused, with a 500 ms wait, while the model is rebuilt.
        /// </summary>
        public void ImportByteToConfig(byte[] configBuff)
        {
            // The flag is cleared only on the success path.
            Global.eventsVM_2.IsNeedStopForTime = true;
            Thread.Sleep(500);
            if (DeviceConfig.FromByteArray(configBuff, 0, configBuff.Length) == CfgResultCode.SUCCESS)
            {
                TempDeviceConfig.FromByteArray(configBuff, 0, configBuff.Length);
                ListOfGroups.Clear();
                InitModelFromConfig(DeviceConfig);
                Global.eventsVM_2.IsNeedStopForTime = false;
            }

        }



        /// <summary>
        /// Loads the bytes into the version-1 raw container, then has ConfigContainer convert them
        /// into the current layout before rebuilding the model. The buffer must hold at least
        /// Marshal.SizeOf(ConfigRawVer1) bytes.
        /// </summary>
        public void ByteToConfigConverter(byte[] configBuff)
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ConfigRawVer1));

            var originalPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            var configPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            var tempPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);

            System.Runtime.InteropServices.Marshal.Copy(configBuff, 0, configPtr, size);

            ConfigContainerVer1.workCopy = (ConfigRawVer1)System.Runtime.InteropServices.Marshal.PtrToStructure(configPtr, typeof(ConfigRawVer1));
            System.Runtime.InteropServices.Marshal.Copy(configBuff, 0, tempPtr, size);

            ConfigContainerVer1.tempCopy = (ConfigRawVer1)System.Runtime.InteropServices.Marshal.PtrToStructure(tempPtr, typeof(ConfigRawVer1));

            System.Runtime.InteropServices.Marshal.FreeHGlobal(originalPtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(configPtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(tempPtr);



            ListOfGroups.Clear();

            //теперь конфигурацию для нас вернул старый device_model, тут мы ее конвертируем в новую, и работаем как раньше
            ConfigContainer.ConvertConfig();

            InitModelFromConfig(DeviceConfig);

        }
        #endregion
        #region Virtual
        /// <summary>
        /// Timeout grows as the baud rate falls: 15 × (115200 / baud), using integer division.
        /// Example: 9600 gives 15 × 12 = 180, and 115200 gives 15. Rates above 115200 give 0, and a
        /// baud rate of 0 throws DivideByZeroException.
        /// </summary>
        public float GetDisconnectTime()
        {
            return 15 * (115200 / Global.MelissaData.baudRate);
        }

        public float GetPassTimeoutTime()
        {
            return 60;
        }

        

        /// <summary>
        /// Downloads a guide file on a background thread when it does not already exist. On success
        /// it refreshes the fixed-name copy and opens the viewer. On failure it shows an error.
        /// When isFileAlreadyExist is true, only the two flags are reset.
        /// </summary>
        private void DownloadUserGuideFromWeb(string remoteUri, string dir, string fileName, bool isFileAlreadyExist = false)
        {
            WebClient myWebClient = new WebClient();
            string myStringWebResource = remoteUri + fileName;
            Console.WriteLine("Downloading File \"{0}\" from \"{1}\" .......\n\n", fileName, myStringWebResource);



            isDownloadUserGuideSucces = false;
            isDownloadUserGuideStopped = false;
            string userGuideDefName = "userGuide.pdf";
            if (!isFileAlreadyExist)
            {

                // All UI work in the thread goes through the dispatcher. The file copies run on
                // the worker thread itself.
                Thread th = new Thread(() =>
                {
                    try
                    {
                        myWebClient.DownloadFile(myStringWebResource, dir + fileName);
                        isDownloadUserGuideSucces = true;
                    }
                    catch (Exception x)
                    {
                        isDownloadUserGuideSucces = false;
                    }

                    if (isDownloadUserGuideSucces)
                    {
                        System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();
                        }));

                        // The fixed-name copy is replaced on each successful download. Errors
                        // while replacing an existing copy are ignored, but a failing copy when
                        // none exists throws on the worker thread.
                        if (File.Exists(dir + userGuideDefName))
                        {
                            try
                            {
                                File.Delete(dir + userGuideDefName);
                                File.Copy(dir + fileName, dir + userGuideDefName);
                            }
                            catch { }
                        }
                        else
                        {
                            File.Copy(dir + fileName, dir + userGuideDefName);
                        }

                        System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
                        {
                            PdfViewer pdfView = new PdfViewer();
                            pdfView.ShowDialog();
                        }));
                    }
                    else
                    {
                        System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();
                            Global.mainWindow_VM.ShowModalDialog("m_userGuideDownloadError");
                        }));
                    }
                    isDownloadUserGuideStopped = true;
                });
                th.Start();


                // These dialogs run on the calling thread right after the thread starts, so they
                // may appear after the worker has already closed its own dialog.
                Global.mainWindow_VM.CloseModalDialog();
                Global.mainWindow_VM.ShowModalDialog("m_userGuideDownload");

            }



        }

        bool isInProcess = false;

        /// <summary>
        /// Opens the user guide, with isInProcess and the disabled button guarding against
        /// re-entry. A worker tries to download the guide and opens it, or opens the bundled copy
        /// in the working directory if the download fails. The version string is parsed, but
        /// nothing below depends on the parsed values.
        /// </summary>
        public void ShowUserGuide()
        {
            if (isInProcess) return;
            isInProcess = true;

            Global.deviceView2_0.UserGuideBtn.IsEnabled = false;

            // Global.testVerString overrides the configured guideVersion when it is not empty.
            string userGuideversion = ConfigurationManager.AppSettings.Get("guideVersion");
            if (Global.testVerString != "")
                userGuideversion = Global.testVerString;


            string[] subVersionStrings = userGuideversion.Split('.');
            int[] subVersionInts = new int[subVersionStrings.Length];
            int[] subVerLast = new int[subVersionStrings.Length];

            // Parts that are not numeric are left as 0, because conversion errors are swallowed.
            for (int i = 0; i < subVersionInts.Length; i++)
            {
                try
                {
                    subVersionInts[i] = Convert.ToInt32(subVersionStrings[i]);
                    subVerLast[i] = subVersionInts[i];
                }
                catch { }

            }

            int isDefaultDocOld = 1;
            string dir;

            string fileNameToDownload;

            string subDir = "docs\\";

            dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";

            if (Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
            }

            dir += subDir;

            if (Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
            }


            if (isDefaultDocOld != 0)
            {
                fileNameToDownload = @"RE-Melissa2.pdf";
                // The worker makes a first request to a public host, then downloads the guide to a
                // file in the current directory. An exception in either request marks the download
                // as failed.
                Thread th = new Thread(() =>
                {
                    try
                    {
                        WebClient client = new WebClient();
                        client.DownloadString("https://dns.google/");
                        client.DownloadFile(@"https://manuals.example/wp-content/uploads/2025/07/RE-Melissa.pdf", fileNameToDownload);
                        isDownloadUserGuideSucces = true;
                    }
                    catch (Exception x)
                    {
                        isDownloadUserGuideSucces = false;
                    }

                    try
                    {
                        // UseShellExecute makes the system open the PDF with its associated
                        // application. Launch errors are ignored.
                        if (isDownloadUserGuideSucces)
                            System.Diagnostics.Process.Start(new ProcessStartInfo(fileNameToDownload) { UseShellExecute = true });
                        else
                            System.Diagnostics.Process.Start(new ProcessStartInfo(Directory.GetCurrentDirectory() + "\\RE-Melissa2.pdf") { UseShellExecute = true });
                    }catch(Exception e)
                    {
                    }

                    isDownloadUserGuideStopped = true;
                });
                th.Start();
            }

            // This check runs right after the worker starts, so it reads the flag left from
            // earlier runs, which can be true or false. When it is false, the bundled copy is
            // opened here too.
            if (!isDownloadUserGuideSucces)
            {
                System.Diagnostics.Process.Start(new ProcessStartInfo(Directory.GetCurrentDirectory() + "\\RE-Melissa2.pdf") { UseShellExecute = true });
            }

            Global.deviceView2_0.UserGuideBtn.IsEnabled = true;
            isInProcess = false;
        }

        #region Diagram
        private double defaultAbsoluteMinDate;
        private double defaultAbsoluteMaxDate;

        /// <summary>
        /// Builds the chart with three axes added in a fixed order. Axes[0] is the bottom time axis
        /// in Unix milliseconds, Axes[1] is the left temperature axis, and Axes[2] is a top
        /// category axis used only for its title. Other methods address these by index, so the
        /// order of the Add calls must not change.
        /// </summary>
        public PlotModel CreateModel()
        {
            var model = new PlotModel
            {
                PlotType = PlotType.XY,
                PlotAreaBorderThickness = new OxyThickness(0),
            };


            // The time axis starts no lower than 0 ms, and IntervalLength 110 sets the approximate
            // pixel spacing between its labels.
            LinearAxis dateAxis = new LinearAxis
            {
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = OxyPlot.LineStyle.Automatic,
                MajorGridlineThickness = 1,
                Title = "",
                TitleColor = OxyColors.Gray,
                TitleFontSize = 26,
                TitlePosition =  0,
                TitleClippingLength = 0.2,
                Position = AxisPosition.Bottom,
                MinimumPadding = 0,
                IntervalLength = 110,
                AbsoluteMinimum = 0,
                AxislineThickness = 1.5,
                AxislineColor = OxyColors.Gray,
                AxislineStyle = OxyPlot.LineStyle.Solid,
                PositionAtZeroCrossing = true
            };



            // Labels are formatted only for positive values, so 0 and negatives stay blank.
            // Out-of-range times also give an empty label through FormatArchiveTime.
            dateAxis.LabelFormatter = index =>
            {
                return index > 0 ? FormatArchiveTime(index, null) : string.Empty;
            };
            // The temperature axis can be panned or zoomed only within −30..130, and it starts
            // showing 0..130. MaxTemp and MinTemp change Minimum and Maximum later.
            LinearAxis scaling = new LinearAxis
            {
                Title = "",
                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = OxyPlot.LineStyle.Automatic,
                MajorGridlineThickness = 1,
                Position = AxisPosition.Left,
                AbsoluteMinimum = -30,
                AbsoluteMaximum = 130,
                MinimumPadding = 0,
                AxislineColor = OxyColors.Gray,
                AxislineThickness = 1.5,
                AxislineStyle = OxyPlot.LineStyle.Solid,
                PositionAtZeroCrossing = true,
                Minimum = 0,
                Maximum = 130
            };


            // The category axis has no line, ticks or grid, and panning is off.
            CategoryAxis dateAxisCategory = new CategoryAxis();
            dateAxisCategory.Title = "";
            dateAxisCategory.TitleColor = OxyColors.Gray;
            dateAxisCategory.Position = AxisPosition.Top;
            dateAxisCategory.AxislineStyle = OxyPlot.LineStyle.None;
            dateAxisCategory.AxislineThickness = 0;
            dateAxisCategory.MajorGridlineStyle = OxyPlot.LineStyle.None;
            dateAxisCategory.MinorGridlineStyle = OxyPlot.LineStyle.None;
            dateAxisCategory.TickStyle = OxyPlot.Axes.TickStyle.None;

            dateAxisCategory.PositionAtZeroCrossing = true;
            dateAxisCategory.TitlePosition = 0.05;
            dateAxisCategory.TitleFontSize = 26;
            dateAxisCategory.AxisTitleDistance = -15;
            dateAxisCategory.IsPanEnabled = false;


            model.Axes.Add(dateAxis);
            model.Axes.Add(scaling);
            model.Axes.Add(dateAxisCategory);


            return model;

        }

        /// <summary>
        /// Creates one hidden series per possible sensor and removes the previous series from the
        /// model. InitArchiveMeasure adds each series and its gray companion afterwards.
        /// </summary>
        public void InitLines()
        {
            lines.Clear();
            ArchiveMeasureModel.Series.Clear();
            for (int i = 0; i < Global.MAX_SENSORS_COUNT_2_0; i++)
            {
                CustomLineSeries _line = new CustomLineSeries
                {
                    StrokeThickness = 2,
                    InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CatmullRomSpline,
                    IsVisible=false,
                    CanTrackerInterpolatePoints = false,
                    TrackerFormatString = "Номер датчика: {0}" +
                                          "\nT°С: {4}°С" +
                                          "\nT°F: {Y_Farh}°F" +
                                          "\nДата и время: {Date}"
                };
                
                lines.Add(_line);

            }
        }

        /// <summary>
        /// Sets both temperature limits directly, with no swap check, after clearing any zoom.
        /// </summary>
        public void SetMinMaxScaleTemp(double min, double max)
        {
            ArchiveMeasureModel.Axes[1].Reset();

            ArchiveMeasureModel.Axes[1].Minimum = min;
            ArchiveMeasureModel.Axes[1].Maximum = max;

            ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Same as SetMinMaxScaleTemp for the time axis, with values in Unix milliseconds.
        /// </summary>
        public void SetMinMaxScaleDate(double min, double max)
        {
            ArchiveMeasureModel.Axes[0].Reset();

            ArchiveMeasureModel.Axes[0].Minimum = min;
            ArchiveMeasureModel.Axes[0].Maximum = max;

            ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Empties every series' point list but keeps the series, so ExportPlotToCsv finds no rows
        /// afterwards.
        /// </summary>
        public void ClearDataLines()
        {
            foreach (var d in lines)
            {
                d.dataPoints.Clear();
            }
        }

        /// <summary>
        /// Record time in Unix milliseconds is timeStemp plus timeOffset seconds × 1000. Example: a
        /// stamp of 1 000 000 ms with an offset of 3 gives 1 003 000. Values above the supported
        /// maximum become 0, which InitArchiveMeasure's range scan skips.
        /// </summary>
        private static long ArchiveTimeMs(ArchiveMeasureSensors record)
        {
            var ms = record.timeStemp + record.timeOffset * 1000;
            if (ms > ArchiveUnixMsMax)
                return 0;
            return (long)ms;
        }

        /// <summary>
        /// The two bounds are the millisecond range that DateTimeOffset.FromUnixTimeMilliseconds
        /// accepts, which throws outside it. FormatArchiveTime checks them first.
        /// </summary>
        private const long ArchiveUnixMsMin = -62135596800000L;
        private const long ArchiveUnixMsMax = 253402300799999L;

        /// <summary>
        /// Formats a millisecond time as a UTC date. NaN, infinite and out-of-range values give "".
        /// A null format uses DateTime's default current-culture form.
        /// </summary>
        private static string FormatArchiveTime(double ms, string format)
        {
            if (double.IsNaN(ms) || double.IsInfinity(ms) ||
                ms < ArchiveUnixMsMin || ms > ArchiveUnixMsMax)
                return string.Empty;

            var dt = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(ms)).UtcDateTime;
            return format != null ? dt.ToString(format) : dt.ToString();
        }

        /// <summary>
        /// Builds the chart from the archive. The list is ordered newest first (the last item is
        /// the oldest); an empty list only shows the error message.
        /// </summary>
        public void InitArchiveMeasure()
        {
            // The message is queued on the dispatcher without waiting, and the chart is left as it
            // was.
            if (ListArchiveMeasureSensors.Count == 0)
            {
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    Global.mainWindow_VM.ShowModalDialog("m_ArchiveMeasureError");
                });
                return;
            }
            // InitLines discards the earlier series and their points, so each call rebuilds the
            // chart from the full list.
            InitLines();
            ChangeDeegreesArchive();

            // Each line's gray companion is added right after it. The companions start hidden, so
            // their dashed segments only show once made visible elsewhere.
            foreach (var l in lines)
            {
                ArchiveMeasureModel.Series.Add(l);
                ArchiveMeasureModel.Series.Add(l.lineConnGray);
            }
            int j = 0;

            // The axis range covers only positive times. Records with a 0 time, including those
            // clamped by ArchiveTimeMs, are left out so they do not stretch the axis to the epoch.
            long minTime = long.MaxValue;
            long maxTime = long.MinValue;
            for (int k = 0; k < ListArchiveMeasureSensors.Count; k++)
            {
                long t = ArchiveTimeMs(ListArchiveMeasureSensors[k]);
                if (t <= 0)
                    continue;
                if (t < minTime) minTime = t;
                if (t > maxTime) maxTime = t;
            }
            // When no record has a positive time, the oldest and newest records are used as the
            // range, put in ascending order.
            if (minTime == long.MaxValue)
            {
                var first = ArchiveTimeMs(ListArchiveMeasureSensors[ListArchiveMeasureSensors.Count - 1]);
                var last = ArchiveTimeMs(ListArchiveMeasureSensors[0]);
                if (last < first) { var tmp = first; first = last; last = tmp; }
                minTime = first;
                maxTime = last;
            }

            // The axis is extended 10 days past the newest record: 10 × 86 400 000 = 864 000 000
            // ms. The defaults kept here are what ReturnToDefaultData restores.
            ArchiveMeasureModel.Axes[0].AbsoluteMinimum = minTime;
            ArchiveMeasureModel.Axes[0].AbsoluteMaximum = maxTime + 10 * (24 * 60 * 60 * 1000);
            ArchiveMeasureModel.Axes[0].Minimum = minTime;
            ArchiveMeasureModel.Axes[0].Maximum = maxTime + 10 * (24 * 60 * 60 * 1000);
            defaultAbsoluteMinDate = ArchiveMeasureModel.Axes[0].AbsoluteMinimum;
            defaultAbsoluteMaxDate = ArchiveMeasureModel.Axes[0].AbsoluteMaximum;
            //include first point into all data series
            for (int i = 0; i < lines.Count; i++)
            {
                // The oldest record is added twice to every line. A reading of −128 is drawn as 0
                // in this seed pair, while later points turn it into NaN. These two points are why
                // ExportPlotToCsv starts at index 2.
                int temp = ListArchiveMeasureSensors[ListArchiveMeasureSensors.Count - 1].temperatureArray[i];
                long firstTime = ArchiveTimeMs(ListArchiveMeasureSensors[ListArchiveMeasureSensors.Count - 1]);
                lines[i].dataPoints.Add(new CustomDataPoint(firstTime, temp == -128 ? 0 : temp));
                lines[i].dataPoints.Add(new CustomDataPoint(firstTime, temp == -128 ? 0 : temp));
                lines[i].ItemsSource = lines[i].dataPoints;
                lines[i].Title = (i + 1).ToString();
            }

            //fill data series
            for (int i = ListArchiveMeasureSensors.Count - 1; i >= 0; i--)
            {
                for (int k = 0; k < lines.Count; k++)
                {
                    int temp = ListArchiveMeasureSensors[i].temperatureArray[k];
                    // Gap handling applies from the second-oldest record onward, each record
                    // compared with the previous, older one.
                    if (i != ListArchiveMeasureSensors.Count - 1)
                    {
                        long prevTime = ArchiveTimeMs(ListArchiveMeasureSensors[i + 1]);
                        long curTime = ArchiveTimeMs(ListArchiveMeasureSensors[i]);
                        long deltaTime = curTime - prevTime;

                        // A jump of more than 900 000 ms (15 minutes) breaks the line: a NaN point
                        // is placed midway, and the gray companion gets the two end points
                        // followed by a NaN, so separate gaps are not joined. Example: readings at
                        // 10:00 and 10:20 produce a NaN at 10:10.
                        if (deltaTime > 900 * 1000)
                        {
                            // The gap marker also goes into dataPoints, so the export gets a row
                            // of "-" for it.
                            lines[k].dataPoints.Add(new CustomDataPoint(prevTime + deltaTime / 2.0, double.NaN));
                            var lConnGray = new CustomLineSeries
                            {
                                Color = OxyColors.Gray,
                                StrokeThickness = 2,
                                LineStyle = OxyPlot.LineStyle.Dash,
                            };

                            
                            lConnGray.TrackerFormatString ="Мелисса недоступна";

                            lines[k].lineConnGray.Points.Add(new
                                DataPoint(prevTime, (ListArchiveMeasureSensors[i + 1].temperatureArray[k] == -128 ? double.NaN : ListArchiveMeasureSensors[i + 1].temperatureArray[k])));
                            lines[k].lineConnGray.Points.Add(new
                                DataPoint(curTime, (ListArchiveMeasureSensors[i].temperatureArray[k] == -128 ? double.NaN : ListArchiveMeasureSensors[i].temperatureArray[k])));
                            lines[k].lineConnGray.Points.Add(new DataPoint(curTime, double.NaN));
                            ArchiveMeasureModel.Series.Add(lConnGray);
                        }
                        else if (deltaTime < 0)
                        {
                            lines[k].dataPoints.Add(new CustomDataPoint(prevTime, double.NaN));
                        }
                    }
                    // A reading of −128 becomes NaN, which leaves a hole in the line instead of a
                    // point.
                    lines[k].dataPoints.Add(new CustomDataPoint(ArchiveTimeMs(ListArchiveMeasureSensors[i]), (ListArchiveMeasureSensors[i].temperatureArray[k] == -128 ? double.NaN : temp)));
                    lines[k].ItemsSource = lines[k].dataPoints;
                }
                j += 2;
            }
            ArchiveMeasureModel.InvalidatePlot(true);
        }


        /// <summary>
        /// Restores the time range computed by the last InitArchiveMeasure, but only after the
        /// archive has been downloaded.
        /// </summary>
        public void ReturnToDefaultData()
        {
            if (Global.eventsVM_2.isArchiveMeasureDownloaded == false) return;
            ArchiveMeasureModel.Axes[0].Reset();
            ArchiveMeasureModel.Axes[0].Minimum = defaultAbsoluteMinDate;
            ArchiveMeasureModel.Axes[0].Maximum = defaultAbsoluteMaxDate;
            ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Shows the last 24 hours up to now, with seconds truncated at the lower edge. DateTime
        /// subtraction ignores Kind, so the local clock time is measured as if it were UTC. The
        /// window is therefore offset from the UTC-based labels by the local UTC offset.
        /// </summary>
        public void ReturnPerDay()
        {
            if (Global.eventsVM_2.isArchiveMeasureDownloaded == false) return;


            var date = DateTime.Now;
            var anticipatedDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);

            anticipatedDate = anticipatedDate.AddDays(-1);

            ArchiveMeasureModel.Axes[0].Reset();
            ArchiveMeasureModel.Axes[0].Minimum = (long)(anticipatedDate - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            ArchiveMeasureModel.Axes[0].Maximum = (long)(date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Same as ReturnPerDay with a 10-day window.
        /// </summary>
        public void ReturnPerTenDays()
        {
            if (Global.eventsVM_2.isArchiveMeasureDownloaded == false) return;

            var date = DateTime.Now;
            var anticipatedDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);

            anticipatedDate = anticipatedDate.AddDays(-10);

            ArchiveMeasureModel.Axes[0].Reset();
            ArchiveMeasureModel.Axes[0].Minimum = (long)(anticipatedDate - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            ArchiveMeasureModel.Axes[0].Maximum = (long)(date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Appends new records oldest first to every line, mapping −128 to NaN. When no archive was
        /// held before, the records become the archive and the chart is rebuilt through
        /// InitArchiveMeasure, which replaces the lines.
        /// </summary>
        public void UpdateArchiveMeasure(List<ArchiveMeasureSensors> archiveMeasureSensors)
        {
            for (int i = archiveMeasureSensors.Count - 1; i >= 0; i--)
            {
                for (int k = 0; k < lines.Count; k++)
                {
                    int temp = archiveMeasureSensors[i].temperatureArray[k];
                    lines[k].dataPoints.Add(new CustomDataPoint(ArchiveTimeMs(archiveMeasureSensors[i]), (archiveMeasureSensors[i].temperatureArray[k] == -128 ? double.NaN : temp)));
                }
            }

            if (ListArchiveMeasureSensors.Count == 0)
            {
                ListArchiveMeasureSensors = archiveMeasureSensors;
                InitArchiveMeasure();
            }

            ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Switches the temperature axis labels and tooltips between °C and °F from
        /// SensorsCommonSettings.IsCelsiumScale. The data stays in Celsius, and only the display
        /// changes.
        /// </summary>
        public void ChangeDeegreesArchive()
        {
            if (SensorsCommonSettings.IsCelsiumScale)
            {
                // Celsius labels are shown only for positive values, so 0 and below are blank.
                ArchiveMeasureModel.Axes[1].LabelFormatter = index =>
                {
                    return index > 0 ? (index).ToString() : string.Empty;
                };

                foreach (var l in lines)
                {
                    l.TrackerFormatString = "Номер датчика: {0}" +
                                        "\nT°С: {4}°С" +
                                        "\nДата и время: {Date}";
                }

                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    Global.deviceView2_0.ScalingTempEdit.Content = "T °С";

                });
            }
            else
            {
                // Fahrenheit labels are converted from the Celsius axis values for every value.
                // Example: 100 gives 212, 0 gives 32 and −20 gives −4.
                ArchiveMeasureModel.Axes[1].LabelFormatter = index =>
                {
                    return (index * 9 / 5 + 32).ToString();
                };

                foreach (var l in lines)
                {
                    l.TrackerFormatString = "Номер датчика: {0}" +
                                            "\nT°F: {Y_Farh}°F" +
                                            "\nДата и время: {Date}";
                }
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    Global.deviceView2_0.ScalingTempEdit.Content = "T °F";

                });
            }
        }

        public void EditScalingTemp()
        {

        }

        public void ExportPlotToCsv()
        {
            try
            {
                string exportDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";

                if (Directory.Exists(exportDir) == false)
                {
                    Directory.CreateDirectory(exportDir);
                }

                exportDir += "ArchiveMeasure\\";

                if (Directory.Exists(exportDir) == false)
                {
                    Directory.CreateDirectory(exportDir);
                }

                // The file name starts with the oldest plotted date, so lines[0] must hold at
                // least one point.
                string fileName = exportDir + lines[0].dataPoints[0].Date + " - " + DateTime.Now.ToString("yyyy_MM_dd hh.mm.ss") + ".csv";

                using (StreamWriter writer = new StreamWriter(fileName, false, Encoding.UTF8))
                {
                    writer.Write("Дата;");
                    for (int i = 0; i < lines.Count; i++)
                    {
                        writer.Write((i + 1).ToString() + ";");
                    }
                    writer.WriteLine();

                    // Index 2 skips the two seed points added at the oldest time.
                    for (int j = 2; j < lines[0].dataPoints.Count; j++)
                    {
                        writer.Write(lines[0].dataPoints[j].Date + ";");
                        for (int k = 0; k < lines.Count; k++)
                        {
                            double value = lines[k].dataPoints[j].Y;
                            // Gaps and missing readings (NaN) are written as "-".
                            writer.Write(double.IsNaN(value) ? "-;" : value.ToString() + ";");
                        }
                        writer.WriteLine();
                    }
                }

                System.Diagnostics.Process.Start(new ProcessStartInfo(exportDir) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Global.Logger.Debug(e.ToString());
            }
        }

        /// <summary>
        /// Line series whose ItemsSource is its own dataPoints list, paired with a hidden dashed
        /// gray series for spans when no data arrived.
        /// </summary>
        public class CustomLineSeries : LineSeries
        {
            public List<CustomDataPoint> dataPoints;

            public LineSeries lineConnGray;
            public CustomLineSeries()
            {
                dataPoints = new List<CustomDataPoint>();

                var lConnGray = new LineSeries
                {
                    Color = OxyColors.Gray,
                    StrokeThickness = 2,
                    LineStyle = OxyPlot.LineStyle.Dash
                };
                lConnGray.TrackerFormatString = "Мелисса недоступна";
                lConnGray.IsVisible = false;
                lineConnGray = lConnGray;
            }


        }

        /// <summary>
        /// Chart point that exposes Date and Y_Farh for the tracker format strings. X is a Unix
        /// millisecond time and Y is degrees Celsius.
        /// </summary>
        public class CustomDataPoint : IDataPointProvider
        {
            public double X { get; set; }
            public string Date
            {
                get
                {
                    // An out-of-range X gives "". This format is also used in the CSV rows and
                    // file name.
                    return FormatArchiveTime(X, "yyyy_MM_dd HH.mm.ss");
                }
            }

            public string Y_Farh
            {
                get
                {
                    // Example: Y = 20 gives 68, and Y = NaN gives "NaN".
                    return (Y * 9 / 5 + 32).ToString();
                }
            }

            public double Y { get; set; }
            public string Description { get; set; }

            public DataPoint GetDataPoint()
            {
                return new DataPoint(X, Y);
            }

            public CustomDataPoint(double x, double y)
            {
                X = x;
                Y = y;
            }
        }

        #endregion
        #endregion
        #region FkikDebug
        private bool debugKey;

        public bool Debug
        {
            get { return debugKey; }
        }
        /// <summary>
        /// FKIK controls are shown only with the Debug registry flag set and outside emulation.
        /// </summary>
        public bool IsShouldFKIKShow
        {
            get
            {
                return Debug && IsEmulation == false;
            }
        }

        /// <summary>
        /// Resets common, FKIK and per-group settings to their defaults, turns off per-group mode
        /// and high accuracy, and re-raises the computed properties that views bind to.
        /// </summary>
        public void ReturnSettingToDefault()
        {
            NotifyPropertyChanged("Debug");
            NotifyPropertyChanged("IsEmulation");
            NotifyPropertyChanged("IsShouldFKIKShow");
            SensorsCommonSettings.InitDefaultValues();

            FkikSettings = new FkikSettings();
            IsTempModbusHighAccuracy = false;
            IsIndividSettingsGroup = false;
            foreach (var g in ListOfGroups.GroupList)
            {
                g.SensorIndividSettings.InitDefaultValues();
            }
        }

        #endregion
        #region Tests
        private bool isTestStarted;

        public bool IsTestStarted
        {
            get => isTestStarted;
            set
            {
                isTestStarted = value;
                NotifyPropertyChanged("IsTestStarted");
            }
        }

        public string TextTimer
        {
            get
            {
                return textTimer;
            }
            set
            {
                textTimer = value;
                NotifyPropertyChanged("TextTimer");
            }
        }

        public bool IsCanLogOut { get; set; }

        /// <summary>
        /// Runs the radio test. In Base mode it first applies a reference config with 5-second
        /// reporting, uploads it, and waits until every sensor has answered a first request. It
        /// then samples signal data every 5 seconds for 60 seconds, scores the results and saves a
        /// workbook. The finally block always restores the groups view and re-uploads the config.
        /// </summary>
        public async Task StartTest(TestMode testMode, CancellationToken cancellationToken)
        {
            // The countdown runs from 60 to 0 inclusive, 61 one-second steps. Samples are taken
            // when i is a multiple of 5, which is 13 samples.
            int countSecForTry = 60;
            List<DataSensorsForTest> dataSensorsForTests = new List<DataSensorsForTest>();
            IsTestStarted = true;
            IsCanLogOut = false;
            bool result = false;
            string pathFile = "";
            try
            {
                if (testMode == TestMode.Base)
                {
                    TextTimer = "Применение конфигурации";

                    // A cancelled or failed config selection ends the test here, before polling is
                    // touched. The finally block still runs and re-uploads.
                    if (ImportConfig())
                    {
                        // Short intervals make the sensors report often during the test. The
                        // finally block sets them back to 20 in Base mode.
                        FkikSettings.ReportingInterval = 5;
                        FkikSettings.ReportingInterval2 = 5;
                        FkikSettings.ReportingInterval3 = 5;
                        Global.deviceVM_2.InitConfigFromModel();
                        // The device password is checked before the upload so that it does not
                        // wait for the password dialog.
                        modbusMelissa.CheckPassword(pass, "m_PasswordCheck");
                        StartUploadConfig(Global.deviceVM_2.DeviceConfig.ToByteArray(1));
                        dataSensorsForTests = GetListSensorsForTest();
                        
                    }
                    else
                    {
                        IsTestStarted = false;
                        TextTimer = "";
                        return;
                    }

                    TextTimer = "Ожидание ответа датчиков";

                    await Task.Run(async () =>
                    {
                        int i = 0;
                        // Each unanswered sensor is asked again every second until all have sent
                        // at least one message. Only cancellation ends the wait, so a silent
                        // sensor keeps it going.
                        while (!dataSensorsForTests.All(data => data.FirstRequest.CountSendMessage > 0))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            foreach (var sensor in dataSensorsForTests)
                            {
                                if (sensor.FirstRequest.CountSendMessage == 0)
                                {
                                    modbusMelissa.ReadSensorDiagDataForTest(sensor.NumberInc, sensor.FirstRequest);
                                }
                            }
                            i++;
                            await Task.Delay(1000, cancellationToken);
                        }
                    }, cancellationToken);

                }

                // Sensor polling is stopped while test requests run, and the finally block
                // restarts it.
                modbusMelissa.StopUpdate();

                TextTimer = "Старт тестирования";

                await Task.Run(async () =>
                {
                    // The sensor list is rebuilt, so Base mode starts sampling with fresh request
                    // lists.
                    dataSensorsForTests = GetListSensorsForTest();

                    for (int i = countSecForTry; i >= 0; i--)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (i % 5 == 0)
                        {
                            foreach (var sensor in dataSensorsForTests)
                            {

                                OptionsSensorsForTest options = new OptionsSensorsForTest();

                                modbusMelissa.ReadSensorDiagDataForTest(sensor.NumberInc, options);

                                // A sample with a signal level of 0 dBm is treated as no answer
                                // and is not kept.
                                if (options.LevelSignalDbm != 0)
                                {
                                    sensor.Requests.Add(options);
                                }
                            }
                        }

                        // The countdown text is posted to the UI without awaiting, so the loop
                        // timing does not depend on the dispatcher.
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            string text = $"{i}...";
                            TextTimer = text;
                            return text;

                        });
                        await Task.Delay(1000, cancellationToken);
                    }

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        TextTimer = "Обработка результатов...";
                    });

                    // Deviations are computed after all samples are in, because each one uses the
                    // sensor's mean level over all of its samples.
                    foreach (var sensor in dataSensorsForTests)
                    {
                        foreach (var options in sensor.Requests)
                        {
                            options.SetSquareDeviation(sensor.MediumSignalDBm);
                        }
                    }

                    // The workbook is written regardless of the pass or fail result.
                    result = CheckResultTest(dataSensorsForTests);

                    pathFile = CreateExcelTableResultTest(dataSensorsForTests, testMode);

                }, cancellationToken);

                Melissa.ModalDiaglogs.InfoTestModalDialog.ShowInfoTestModalDialog(result, pathFile, dataSensorsForTests, testMode);

            }
            catch (OperationCanceledException)
            {
                TextTimer = "Тестирование отменено";

                return;
            }
            catch
            {
                return;
            }
            finally
            {


                // Runs after success, cancellation or any other exception. It clears the groups,
                // redraws the empty view, and uploads the resulting configuration with the fixed
                // test password.
                IsCanLogOut = true;
                TextTimer = "";
                modbusMelissa.StartSensorsPolling();

                if (testMode == TestMode.Base)
                {
                    FkikSettings.ReportingInterval = 20;
                    FkikSettings.ReportingInterval2 = 20;
                    FkikSettings.ReportingInterval3 = 20;

                }
                ListOfGroups.GroupList.Clear();
                Global.deviceView2_0.ViewGroups(ListOfGroups);
                Global.deviceVM_2.InitConfigFromModel();
                modbusMelissa.CheckPassword(pass, "m_PasswordCheck");
                StartUploadConfig(Global.deviceVM_2.DeviceConfig.ToByteArray(1));

                IsTestStarted = false;


            }

        }

        /// <summary>
        /// Passes only when no sensor reports problems and every sensor is connected. An empty list
        /// passes, because Any is false and All is true on it.
        /// </summary>
        public bool CheckResultTest(List<DataSensorsForTest> dataSensorsForTests)
        {
            bool isTestSensorsHaveProblem = dataSensorsForTests.Any(data => data.HasProblems);

            bool isAllSensorsConnected = dataSensorsForTests.All(data => data.IsConnect);

            if (isTestSensorsHaveProblem || !isAllSensorsConnected)
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Builds the results workbook. It starts with header rows for the device serial and
        /// CapArrayDelta. Each sensor then gets a block of a label row, seven row titles and one
        /// column per sample, followed by a blank row. Highlights mark missing samples, transfer
        /// errors, dispersion above 5 and a mean level below −70 dBm.
        /// </summary>
        public string CreateExcelTableResultTest(List<DataSensorsForTest> dataSensorsForTests, TestMode testMode)
        {
            using (var workbook = new ClosedXML.Excel.XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Тест результатов");

                int row = 1;

                worksheet.Cell(row, 1).Value = "БС"; worksheet.Cell(row, 2).Value = InfoModel.SerialNumber;
                row++;
                worksheet.Cell(row, 1).Value = "Cap array delta"; worksheet.Cell(row, 2).Value = FkikSettings.CapArrayDelta;
                row++; row++;
                foreach (var sensor in dataSensorsForTests)
                {
                    // A sensor with no kept samples has its address cell filled red.
                    worksheet.Cell(row, 1).Value = "Датчик"; worksheet.Cell(row, 2).Value = sensor.ShortAddress;

                    if (sensor.Requests.Count == 0)
                    {
                        worksheet.Cell(row, 2).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.Red;
                    }

                    row++;
                    worksheet.Cell(row, 1).Value = "Запрос"; row++;
                    worksheet.Cell(row, 1).Value = "Счетчик пакетов"; row++;
                    worksheet.Cell(row, 1).Value = "Уровень сигнала"; row++;
                    worksheet.Cell(row, 1).Value = "Квадрат отклонения"; row++;
                    worksheet.Cell(row, 1).Value = "Ошибок"; row++;
                    worksheet.Cell(row, 1).Value = "Дисперсия"; row++;
                    worksheet.Cell(row, 1).Value = "Средний уровень сигнала"; row++;

                    // After the seven titles, row sits one past the last title. Going back 7 lands
                    // on the "Запрос" row, where the sample columns start.
                    row -= 7;

                    // Samples go into columns 2, 3 and so on, and the first row of each column
                    // holds the sample number, starting at 1.
                    int r = 2;
                    foreach (var options in sensor.Requests)
                    {
                        int buffRow = row;
                        worksheet.Cell(buffRow, r).Value = r - 1; buffRow++;
                        worksheet.Cell(buffRow, r).Value = options.CounterPackage; buffRow++;
                        worksheet.Cell(buffRow, r).Value = options.LevelSignalDbm; buffRow++;
                        worksheet.Cell(buffRow, r).Value = Math.Round(options.SquareDeviation, 3); buffRow++;
                        worksheet.Cell(buffRow, r).Value = options.ErrorTransfer;
                        if (options.ErrorTransfer > 0)
                        {
                            worksheet.Cell(buffRow, r).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.Yellow;
                        }
                        buffRow++;

                        r++;
                    }
                    // Five rows below the "Запрос" row is the "Дисперсия" row, and the mean level
                    // goes on the row after it.
                    row += 5;

                    worksheet.Cell(row, 2).Value = Math.Round(sensor.Dispersion, 3);
                    if (sensor.Dispersion > 5)
                    {
                        worksheet.Cell(row, 2).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.Red;
                    }
                    row++;
                    worksheet.Cell(row, 2).Value = Math.Round(sensor.MediumSignalDBm, 3);
                    if (sensor.MediumSignalDBm < -70)
                    {
                        worksheet.Cell(row, 2).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.Red;
                    }

                    row++;
                    row++;
                }

                worksheet.Columns().AdjustToContents();

                // The workbook is saved to Documents\Melissa\Test\Bases, and the directory is
                // created if needed.
                string fileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Melissa", "Test", "Bases");
                if (!Directory.Exists(fileDir)) Directory.CreateDirectory(fileDir);

                string fileName = "";

                // Base runs name the file by the device serial. Other modes join the sensors'
                // short addresses with "_". Both names end with the time and date.
                if (testMode == TestMode.Base)
                {
                    fileName = $"{InfoModel.SerialNumber} - {DateTime.Now.ToString("HH.mm.ss dd.MM.yy")}.xlsx";
                }
                else
                {
                    fileName = $"{string.Join("_", dataSensorsForTests.Select(sp => sp.ShortAddress))} - {DateTime.Now.ToString("HH.mm.ss dd.MM.yy")}.xlsx";
                }

                string pathToSave = Path.Combine(fileDir, fileName);

                workbook.SaveAs(pathToSave);

                return pathToSave;
            }
        }

        /// <summary>
        /// Only sensors with a non-zero short MAC are tested, and each is addressed by its
        /// IndexInc.
        /// </summary>
        public List<DataSensorsForTest> GetListSensorsForTest()
        {
            List<DataSensorsForTest> dataSensorsForTests = new List<DataSensorsForTest>();

            foreach (var group in ListOfGroups.GroupList)
            {
                foreach (var sensorGroup in group.SensorsList)
                {
                    if (sensorGroup.ShortMacAddr != 0)
                    {
                        DataSensorsForTest dataSensor = new DataSensorsForTest();
                        dataSensor.ShortAddress = sensorGroup.ShortMacAddr;
                        dataSensor.NumberInc = sensorGroup.IndexInc;
                        dataSensorsForTests.Add(dataSensor);
                    }
                }
            }

            return dataSensorsForTests;
        }

        /// <summary>
        /// Uses the saved reference config path when one is set, and otherwise asks for a file. A
        /// cancelled dialog returns false.
        /// </summary>
        private bool ImportConfig()
        {
            if (string.IsNullOrEmpty(_pathToEtalonTestConfig))
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = $"CFG (*.cfg)|*.cfg|All files (*.*)|*.*";
                openFileDialog.Title = "Выберите файл конфигурации с эталонными датчиками";

                if (openFileDialog.ShowDialog() == true)
                {
                    string filePath = openFileDialog.FileName;
                    return ApplyConfig(filePath);
                }
                return false;
            }
            return ApplyConfig(_pathToEtalonTestConfig);
        }

        /// <summary>
        /// Loads the file into both DeviceConfig and the TempDeviceConfig snapshot, rebuilds the
        /// groups and redraws the group view. It returns true whatever FromByteArray reports. A
        /// missing file throws from ReadAllBytes.
        /// </summary>
        public bool ApplyConfig(string path)
        {
            byte[] configBuff = File.ReadAllBytes(path);
            DeviceConfig.FromByteArray(configBuff, 0, configBuff.Length);
            TempDeviceConfig.FromByteArray(configBuff, 0, configBuff.Length);

            ListOfGroups.Clear();
            InitModelFromConfig(DeviceConfig);
            Global.deviceView2_0.GroupsGrid.Children.Clear();

            Global.deviceView2_0.ViewGroups(ListOfGroups);
            return true;
        }
        

        #endregion
        #region TestBanner
        private string versionHistory;
        public string VersionHistory
        {
            get => versionHistory;
            set
            {
                versionHistory = value;
                NotifyPropertyChanged("VersionHistory");
            }
        }
        /// <summary>
        /// Lets the user pick the reference config. The property setter stores the full path in the
        /// registry for later sessions, and a cancelled dialog keeps the previous path.
        /// </summary>
        public void ChooseTestConfig()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = $"CFG (*.cfg)|*.cfg|All files (*.*)|*.*";
            openFileDialog.Title = "Выберите файл конфигурации с эталонными датчиками";

            if (openFileDialog.ShowDialog() == true)
            {
                string filePath = openFileDialog.FileName;
                PathToEtalonTestConfig = filePath;
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        bool isDiodTestActive = false;
        public bool IsDiodTestActive
        {
            get => isDiodTestActive;
            set
            {
                isDiodTestActive = value;
                NotifyPropertyChanged("IsDiodTestActive");
            }
        }

        public ICommand StartTestDiods { get; set; }
        /// <summary>
        /// Starts the device's LED test. This command has the same CanExecute as CheckFCandCDiods,
        /// so it needs a login.
        /// </summary>
        public void OnStartTestDiodsCommandExecuted(object p)
        {
            modbusMelissa.StartTestDiods();
        }

        public ICommand CheckFCandCDiods { get; set; }
        /// <summary>
        /// Both diagnostic commands need a logged-in session (AccessLevel not 0) on the shared
        /// device view model.
        /// </summary>
        public bool CanCheckFCandCDiodsCommandExecute(object p)
        {
            return Global.deviceVM_2.AccessLevel != 0;
        }
        /// <summary>
        /// Packs the checkboxes for registers 305 and 306 into two words and writes them to the
        /// device together, starting at 305. Read-only entries are skipped and leave their word at
        /// 0.
        /// </summary>
        public void OnCheckFCandCDiodsCommandExecuted(object p)
        {
            UInt16 firstUiVolume = 0x0000;
            UInt16 secondUiVolume = 0x0000;

            foreach (var test in FCandCDiodsControl.TestDiodsList)
            {
                if (test.Address == 305)
                {
                    if (test.OnlyRead)
                        continue;
                    // Bits are numbered from the first value's Offset and increase by one per
                    // value in list order. Example: Offset 3 with three values, the first and
                    // third checked, gives bits 3 and 5, which is 0x0028.
                    int startOffset = 0;
                    if (test.Values.Count > 0)
                        startOffset = test.Values.First().Offset;

                    foreach (var value in test.Values)
                    {
                        if (value.IsChecked)
                            firstUiVolume |= (UInt16)(1 << startOffset);
                        startOffset++;
                    }
                }
                if (test.Address == 306 && !test.OnlyRead)
                {
                    int startOffset = 0;
                    if (test.Values.Count > 0)
                        startOffset = test.Values.First().Offset;

                    foreach (var value in test.Values)
                    {
                        if (value.IsChecked)
                            secondUiVolume |= (UInt16)(1 << startOffset);
                        startOffset++;
                    }
                }
            }

            // Both words are always written, so a register with nothing checked is written as 0.
            modbusMelissa.WriteRegDiods(new UInt16[] { firstUiVolume, secondUiVolume }, 305);
        }

        public ICommand ClearSelfDiagnostic { get; set; }
        public bool CanClearSelfDiagnosticCommand(object p)
        {
            return Global.deviceVM_2.AccessLevel != 0;
        }
        /// <summary>
        /// Clears the device's self-diagnostic data and shows the error code text on failure.
        /// </summary>
        public void OnClearSelfDiagnosicCommandExecuted(object p)
        {
            var status = modbusMelissa.ClearSelfDiagnostic();
            if (status != MB_ErrorCodes.NO_ERROR)
            {
                Global.mainWindow_VM.ShowModalDialogWithText("Произошла ошибка - " + MB_ErrorCodesExtensions.ToString(status));
            }
        }

        /// <summary>
        /// Polling is paused while the signalization window is shown and resumed after the
        /// ShowSignalizationWindow call returns. In emulation nothing is done.
        /// </summary>
        public void ShowSignalizationWindow()
        {
            if(IsEmulation) return;
            modbusMelissa.StopUpdate();
            ModalDiaglogs.SignalizationWindow.ShowSignalizationWindow();
            modbusMelissa.StartSensorsPolling();
        }

        /// <summary>
        /// After a password check when not logged in, uploads the IEC 61850 CID file from the 61850
        /// folder next to the executable. It reports success or the error through
        /// CheckErrorUpdateFirmWare.
        /// </summary>
        public bool UploadCfgFileInDevice() 
        {
            if (AccessLevel == 0)
            {
                Global.mainWindow_VM.OpenPassInputDialog();
                var res = Global.deviceVM_2.modbusMelissa.CheckPassword((UInt16)(Global.mainWindow_VM.CurrentInputedPassword.GetPassword()), "m_PasswordCheck");
                if (res == false)
                {
                    Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
                    return false;
                }
            }
            string path = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"61850", "iec61850-cid.cfg");

            Melissa.ModalDiaglogs.ProgressWindowError errs = modbusMelissa.UploadCFGFile(path, "Загрузка файла iec61850-cid.cfg в устройство");
            return CheckErrorUpdateFirmWare(errs, true);
        }
        #endregion
        #region Protocol/baudrate changes request
        /// <summary>
        /// The flag and date pairs are loaded from the registry in the constructor. In the code
        /// here, only the communication-banner pair is written back, by
        /// ShowCommunicationProtocolBanner.
        /// </summary>
        public bool IsDiifSafeBannerShow { get; set; }
        public DateTime LastDiffSafeBannerDate { get; set; }
        public bool IsDiifSafeBannerShowAfterDwnld { get; set; }
        public DateTime LastDiffSafeBannerDateAfterDwnld { get; set; }

        /// <summary>
        /// In-memory guard so the automatic banner appears at most once per run.
        /// </summary>
        public bool IsBannerProtocolsShownInSession;

        public bool IsComunicationBannerShow { get; set; }
        public DateTime LastComunicationBannerBannerDate { get; set; }
        public ICommand ShowBannerCommand { get; set; }

        /// <summary>
        /// Shows the banner on request, with the argument false, regardless of the acknowledgement
        /// date and session flag.
        /// </summary>
        public void OnShowBannerExecuted(object p)
        {
            ModalDiaglogs.CommunicationProtocolsBanner.ShowCommunicationProtocolBanner(false);
        }
        /// <summary>
        /// Shows the banner automatically when it was never acknowledged or the acknowledgement is
        /// at least six months old, and only once per session. When the user confirms, today's date
        /// and the flag are stored so the next six months stay quiet.
        /// </summary>
        public void ShowCommunicationProtocolBanner()
        {
            if ((!IsComunicationBannerShow || LastComunicationBannerBannerDate.AddMonths(6) <= DateTime.Now) && !IsBannerProtocolsShownInSession)
            {
                var res = ModalDiaglogs.CommunicationProtocolsBanner.ShowCommunicationProtocolBanner(true);
                IsBannerProtocolsShownInSession = true;

                if (res)
                {
                    try
                    {
                        string subKeyPath = "MT\\MELISSA";
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyPath))
                        {
                            if (key != null)
                            {
                                // Stored as yyyy-MM-dd text, which the constructor reads back with
                                // DateTime.TryParse. A registry error is only written to the
                                // console, and the in-memory values then stay unchanged.
                                string currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                                key.SetValue("LastComunicationBannerBannerDate", currentDate, RegistryValueKind.String);
                                LastComunicationBannerBannerDate = DateTime.Now;
                                key.SetValue("IsComunicationBannerShow", 1, RegistryValueKind.DWord);
                                IsComunicationBannerShow = true;

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Ошибка при записи в реестр: " + ex.Message);
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
