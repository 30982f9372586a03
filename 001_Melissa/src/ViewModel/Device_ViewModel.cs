/*
 * Turns the device's binary configuration into groups of sensors with alarm thresholds and back,
 * compares the edited model with the last loaded copy, applies live polling data to sensors, plots
 * the archive of measurements and runs a signal-level test of sensors. Configuration bytes are
 * marshalled into three structures held by ConfigContainer (or ConfigContainerVer1 for the older
 * layout): original, workCopy and tempCopy. InitModelFromConfig fills ListOfGroups and
 * SensorsCommonSettings from one of them, and InitConfigFromModel writes the model back before an
 * upload or a comparison. Device traffic goes through the ModbusMelissa instance built by
 * InitModbus, so InitModbus has to run before the Start* wrappers that use it. Several flags and
 * the etalon config path persist as values under one registry key of the current user, and much
 * state is shared through static Global members, including the view, which many methods call
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Input;
using Melissa.Model;
using ModbusLib;
using System.Runtime.InteropServices;
using System.IO.Ports;
using Melissa.ModalDiaglogs;
using System.IO;
using Melissa.Controls;

using System.Configuration;
using Melissa.Helpers;
using Melissa.Command;

using ClosedXML.Excel;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Microsoft.Win32;
using System.Net;
using System.Diagnostics;
using NLog;
using System.ComponentModel;

namespace Melissa.ViewModel
{
    /// <summary>
    /// Notifier supplies NotifyPropertyChanged, and every property here raises it by a string name,
    /// so renaming a property means renaming its string too, or bindings stop updating.
    /// </summary>
    public class Device_ViewModel : Notifier
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created by InitModbus and replaced on each call; the Start* wrappers below dereference
        /// it without a null check, so InitModbus has to run first. UploadConfig_PassInputed and
        /// ResetSignalization use ?. and do nothing while it is null.
        /// </summary>
        public ModbusMelissa modbusMelissa;

        private bool isStopDownloadConfig;

        /// <summary>
        /// Filled only by FormFirsConnectedSensorsList with twelve synthetic sensors and emptied by
        /// Clear.
        /// </summary>
        public List<Sensor> FirstReqSensorsList;

        public List<Sensor> DeletetFromConfigSensors;
        /// <summary>
        /// Sensors the device reports; CheckConnectionOfSensorsInGroups matches group sensors
        /// against it by MAC address, and CreateTestConfig copies its first eight entries.
        /// </summary>
        public List<Sensor> AllSensorsList;
        /// <summary>
        /// Rebuilt from scratch by FormAssociateReqSensorsListFromRequest on every call and emptied
        /// by Clear.
        /// </summary>
        public List<Sensor> AssociateReqSensorsList;

        List<ArchiveMeasureSensors> listArchiveMeasureSensors;

        /// <summary>
        /// Must be assigned before InitArchiveMeasure or UpdateArchiveMeasure run, since both read
        /// its Count; the plot walks it from its last element back to its first.
        /// </summary>
        public List<ArchiveMeasureSensors> ListArchiveMeasureSensors
        {
            get { return listArchiveMeasureSensors; } 
            set { listArchiveMeasureSensors = value; NotifyPropertyChanged("ListArchiveMeasureSensors"); }
        }
        /// <summary>
        /// Reads Global.IsEmulation on every get; because that global raises no change event,
        /// several methods raise IsEmulation by name to refresh the bindings.
        /// </summary>
        public bool IsEmulation { get { return Global.IsEmulation; } }
        public SensorsCommonSettings groupCopy;

        PlotModel archiveMeasureModel;
        public PlotModel ArchiveMeasureModel
        {
            get { return archiveMeasureModel; }
            set { archiveMeasureModel = value; NotifyPropertyChanged("ArchiveMeasureModel"); }
        }
        /// <summary>
        /// Zero makes StartUploadConfig and RebootWithFKIK ask for a password first; any other
        /// value skips that prompt.
        /// </summary>
        int accessLevel = 0;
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
        /// Upper bound of the temperature axis, which is Axes[1] in the order CreateModel adds
        /// them. The getter truncates ActualMaximum, so 129.7 reads as 129, and the setter keeps
        /// Maximum above Minimum by swapping.
        /// </summary>
        public int MaxTemp
        {
            get
            {
                return (int)archiveMeasureModel.Axes[1].ActualMaximum;
            }
            set
            {
                // A maximum below the current minimum is swapped with it: with the axis at 0..130,
                // setting MaxTemp to -10 first sets MinTemp to -10 and then Maximum to 0, giving
                // -10..0.
                if (value < MinTemp)
                {
                    var temp = value;
                    value = MinTemp;
                    MinTemp = temp;
                }
                // Reset drops any zoom or pan so the new Maximum is what gets drawn;
                // InvalidatePlot(true) then redraws with the data refreshed.
                archiveMeasureModel.Axes[1].Reset();
                archiveMeasureModel.Axes[1].Maximum = value;
                archiveMeasureModel.InvalidatePlot(true);
                NotifyPropertyChanged("MaxTemp");
            }
        }

        /// <summary>
        /// Lower bound of the same temperature axis, the mirror of MaxTemp with the same truncation
        /// of ActualMinimum.
        /// </summary>
        public int MinTemp
        {
            get 
            {
                return (int)archiveMeasureModel.Axes[1].ActualMinimum;
            }
            set
            {
                // A minimum above the current maximum swaps the two: with 0..130, setting MinTemp
                // to 150 sets MaxTemp to 150 and then Minimum to 130. Setting MaxTemp here
                // re-enters its setter, whose own check passes because 150 is not below the old
                // minimum of 0.
                if (MaxTemp < value)
                {
                    var temp = MaxTemp;
                    MaxTemp = value;
                    value = temp;
                }
                archiveMeasureModel.Axes[1].Reset();
                archiveMeasureModel.Axes[1].Minimum = value;
                archiveMeasureModel.InvalidatePlot(true);
                NotifyPropertyChanged("MinTemp");
            }
        }

        /// <summary>
        /// Backing field; InitModelFromConfigVer1 and InitConfigFromModelVer1 use it directly, and
        /// it is the same object the ListOfGroups property returns.
        /// </summary>
        ListOfSensorsGroups listOfGroups;
        /// <summary>
        /// Backing field for SensorsCommonSettings; the Ver1 methods write through it directly
        /// rather than through the property.
        /// </summary>
        SensorsCommonSettings sensorsCommonSettings;
        public ListOfSensorsGroups ListOfGroups
        {
            get { return listOfGroups; }
            set { listOfGroups = value; NotifyPropertyChanged("ListOfGroups"); }
        }

        public SensorsCommonSettings SensorsCommonSettings
        {
            get { return sensorsCommonSettings; }
            set { sensorsCommonSettings = value; NotifyPropertyChanged("SensorsCommonSettings"); }
        }
        InfoModel infoModel;
        public InfoModel InfoModel
        {
            get { return infoModel; }
            set { infoModel = value; NotifyPropertyChanged("InfoModel"); }
        }

        bool isIndividSettingsGroup;

        /// <summary>
        /// True when each group carries its own thresholds. InitModelFromConfig sets it from B001
        /// == 1 and InitConfigFromModel writes it back as 1 or 0; it also decides how the B40m word
        /// is built.
        /// </summary>
        public bool IsIndividSettingsGroup
        {
            get { return isIndividSettingsGroup; }
            set { isIndividSettingsGroup = value; NotifyPropertyChanged("IsIndividSettingsGroup"); }
        }

        bool isFKIKEnabled;

        /// <summary>
        /// Whether the device runs in the FKIK mode started by RebootWithFKIK.
        /// </summary>
        public bool IsFKIKEnabled
        {
            get { return isFKIKEnabled; }
            set
            {
                // Only the change from true to false does extra work: the view's panels and
                // buttons are restored, no button stays pressed (-1), and FkikSettings receives
                // the values held in the view's tempFkikSettings. Setting false when already
                // false, or setting true, skips this.
                if (isFKIKEnabled != value && !value)
                {
                    // Invoke blocks until the UI thread has run the block, so the flag itself
                    // changes only after the view has been reset.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Global.deviceView.HideAllPanels();
                        Global.deviceView.EnableAllButtons();
                        Global.deviceView.pressedBtnIndex = -1;
                        FkikSettings.CopySettingsFkik(Global.deviceView.tempFkikSettings);
                    });
                }
                isFKIKEnabled = value; NotifyPropertyChanged("IsFKIKEnabled");
            }
        }
        FkikSettings fkikSettings = new FkikSettings();
        public FkikSettings FkikSettings
        {
            get { return fkikSettings; }
            set { fkikSettings = value; NotifyPropertyChanged("FkikSettings"); }
        }

        bool isShowSensorSignalLevel;
        public bool IsShowSensorSignalLevel
        {
            get { return isShowSensorSignalLevel; }
            // Every assignment, the one in the constructor included, writes the value back to the
            // registry.
            set { isShowSensorSignalLevel = value; SetDebugKey(value, "IsShowSensorSignalLevel"); NotifyPropertyChanged("IsShowSensorSignalLevel"); }
        }

        bool isCelsiumScale = true;
        public bool IsCelsiumScale
        {
            get { return isCelsiumScale; }
            // Persisted like IsShowSensorSignalLevel; ChangeCelsiumScale assigns it after flipping
            // the common settings, so the stored value follows the last toggle.
            set { isCelsiumScale = value; SetDebugKey(value, "IsCelsiumScale"); NotifyPropertyChanged("IsCelsiumScale"); }
        }

        /// <summary>
        /// Full path of the etalon configuration used by the base test; the registry value
        /// PathTestConfig holds the same path between runs.
        /// </summary>
        string _pathToEtalonTestConfig;
        public string PathToEtalonTestConfig
        {
            get
            {
                if (string.IsNullOrEmpty(_pathToEtalonTestConfig) == false)
                {
                    // Only the file name is exposed for display: a stored path dir\etalon.cfg
                    // reads as etalon.cfg. Null and empty both read as an empty string.
                    return _pathToEtalonTestConfig.Split('\\').Last();
                }
                else
                {
                    return "";
                }
            }
            // The setter stores and persists the whole path; the constructor fills the field
            // directly, so loading does not write the value back.
            set { _pathToEtalonTestConfig = value; SetDebugKeyString(value, "PathTestConfig"); NotifyPropertyChanged("PathToEtalonTestConfig"); }
        }

       



        /// <summary>
        /// Serial settings as edited on screen. CheckIsConfigChanged compares them with
        /// Global.MelissaData, and InitMelissaConnData copies them there.
        /// </summary>
        public RS485_Model rs485Model;

        public bool IsConfigLoaded;
        public float PassInputTimeOut;
        public float ConnectionTimeout;
        /// <summary>
        /// Accumulated by CheckAuthTimer from its time argument and set back to zero by
        /// RefreshAuth.
        /// </summary>
        public float AuthorizationTimer;
        /// <summary>
        /// Its entries are appended by reference to AssociateReqSensorsList on every rebuild of
        /// that list.
        /// </summary>
        public List<Sensor> ManualSensorsList = new List<Sensor>();
        bool wasTempConfigEmptyInited;
        bool wasDefaultCOnfigInited;
        /// <summary>
        /// Set once the expiry warning has been shown so it appears once per authorisation period;
        /// RefreshAuth clears it.
        /// </summary>
        bool wasAuthWarnDisplayed;

        /// <summary>
        /// Thirty-two series, one per sensor channel; index j of lines matches index j of each
        /// record's temperatureArray.
        /// </summary>
        public List<CustomLineSeries> lines = new List<CustomLineSeries>();

        Thread downloadUserDocThread;
        ModalDialogWindow downloadingUserDocDialog;
        /// <summary>
        /// With these two values the warning fires once 30 of the 60 allowed units have passed (60
        /// - 30), and permission drops at 60.
        /// </summary>
        float MAX_AUTH_TIME_SEC = 60;
        float SEC_TO_WARN = 30;
        bool isFirstRequest = true;

        bool isInProcess = false;
        bool isDownloadUserGuideStopped = true;
        bool isDownloadUserGuideSucces = true;

        /// <summary>
        /// Time range computed by InitArchiveMeasure and restored by ReturnToDefaultData.
        /// </summary>
        double defaultAbsoluteMinDate;
        double defaultAbsoluteMaxDate;

        const long ArchiveUnixMsMin = -62135596800000L;   // 0001-01-01Z in unix ms
        const long ArchiveUnixMsMax = 253402300799999L;   // 9999-12-31Z in unix ms

        ushort pass = 33015;
        bool debugKey;
        string textTimer = "";
        bool isTestStarted;
        /// <summary>
        /// Set after the protocol banner is shown, so ShowCommunicationProtocolBanner shows it at
        /// most once per run, whatever the registry holds.
        /// </summary>
        public bool IsBannerProtocolsShownInSession = false;
        /// <summary>
        /// Lists exist before anything can touch them, the registry reads run in an order that
        /// matters (see below), and ArchiveMeasureModel is built here because MaxTemp, MinTemp and
        /// the archive methods index its axes.
        /// </summary>
        public Device_ViewModel()
        {
            AssociateReqSensorsList = new List<Sensor>();
            AllSensorsList = new List<Sensor>();
            DeletetFromConfigSensors = new List<Sensor>();
            FirstReqSensorsList = new List<Sensor>();
            ListOfGroups = new ListOfSensorsGroups(32);
            SensorsCommonSettings = new SensorsCommonSettings();
            IsConfigLoaded = false;
            InfoModel = new InfoModel();
            rs485Model = new RS485_Model();
            // Going through the property writes the value back, and SetDebugKey creates the
            // registry key when absent, so the reads that follow find the key.
            IsShowSensorSignalLevel = GetDebugKey("IsShowSensorSignalLevel");
            debugKey = GetDebugKey("Debug");
            // On a first run the key exists by now but has no IsCelsiumScale value, so GetDebugKey
            // stores true and Celsius becomes the default.
            IsCelsiumScale = GetDebugKey("IsCelsiumScale");
            // Assigned to the field so the stored path is not written back.
            _pathToEtalonTestConfig = GetDebugKeyString("PathTestConfig");
            ArchiveMeasureModel = CreateModel();
            // False when never stored, which leaves the banner eligible on the first option
            // change.
            IsComunicationBannerShow = GetDebugKey("IsComunicationBannerShow");
            ShowBannerCommand = new LambdaCommand(OnShowBannerExecuted);
            // ShowCommunicationProtocolBanner writes the value as yyyy-MM-dd; an empty or
            // unparsable value gives DateTime.MinValue, and MinValue plus six months is in the
            // past, so the banner counts as due.
            if (DateTime.TryParse(GetDebugKeyString("LastComunicationBannerBannerDate"), out DateTime date))
            {
                LastComunicationBannerBannerDate = date.Date;
            }
            else
            {
                LastComunicationBannerBannerDate = DateTime.MinValue;
            }
            // A change of any serial option can bring up the communication protocol banner.
            rs485Model.AnyOptionChanged += ShowCommunicationProtocolBanner;
        }

        /// <summary>
        /// Values go under one subkey of HKEY_CURRENT_USER. With RegistryValueKind.DWord the bool
        /// is stored as 1 or 0, which GetDebugKey compares with 1.
        /// </summary>
        public void SetDebugKey(bool value,string keyName)
        {
            string _Key = @"PRIRONOR\MELISSA";
            // CreateSubKey opens the key with write access, creating it when missing.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_Key))
            {
                if (key != null)
                {
                    key.SetValue(keyName, value, RegistryValueKind.DWord);
                }
            }
        }

        public void SetDebugKeyString(string value, string keyName)
        {
            string _Key = @"PRIRONOR\MELISSA";
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_Key))
            {
                if (key != null)
                {
                    key.SetValue(keyName, value, RegistryValueKind.String );
                }
            }
        }

        /// <summary>
        /// Returns an empty string both when the key and when the value is missing, so callers
        /// treat an empty result as unset.
        /// </summary>
        public string GetDebugKeyString(string keyName)
        {
            string _Key = @"PRIRONOR\MELISSA";
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_Key))
            {
                if (key != null)
                {
                    var keyValue = key.GetValue(keyName);
                    if (keyValue != null)
                    {
                        return keyValue.ToString();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Reads a DWORD flag: 1 gives true, any other number false, and a missing key or value
        /// false.
        /// </summary>
        public bool GetDebugKey(string keyName)
        {
            string _Key = @"PRIRONOR\MELISSA";

            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_Key))
            {
                if (key != null)
                {
                    var keyValue = key.GetValue(keyName);
                    if (keyValue != null)
                    {
                        // The stored value is unboxed as int, which matches what SetDebugKey
                        // writes.
                        return ((int)keyValue) == 1 ? true : false;
                    }
                    else
                    {
                        // Only IsCelsiumScale defaults to true, and the default is written back so
                        // the next read finds it; this happens only when the key exists, since
                        // OpenSubKey returns null otherwise.
                        if (keyName == "IsCelsiumScale")
                        {
                            SetDebugKey(true, keyName);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resets per-device state before another device is opened: isFirstRequest is raised again,
        /// all sensor lists and groups are emptied, events are cleared, and the handler added by
        /// Init is removed.
        /// </summary>
        public void Clear()
        {
            isFirstRequest = true;
            AssociateReqSensorsList.Clear();
            ListOfGroups.Clear();
            FirstReqSensorsList.Clear();
            AllSensorsList.Clear();
            DeletetFromConfigSensors.Clear();
            Global.eventsVM.ClearEvents();
            Global.mainWindow_VM.PasswordIsInputed -= ClosePassDiag;
        }

        /// <summary>
        /// Init and Clear must be paired: each Init adds ClosePassDiag to PasswordIsInputed once
        /// more, and each Clear removes one.
        /// </summary>
        public void Init()
        {
            Global.mainWindow_VM.PasswordIsInputed += ClosePassDiag; 
            NotifyPropertyChanged("IsEmulation");
        }

        /// <summary>
        /// Copies the device's serial settings into rs485Model, turning the baud rate into its
        /// position in Global.baudRates.
        /// </summary>
        public void Init_RS485()
        {
            rs485Model.modbusAddress = (byte)Global.MelissaData.modbusAddr;
            // If the rate is the third entry of Global.baudRates the code becomes 2; a rate not in
            // the table leaves the previous baudRateCode unchanged.
            for (int i = 0; i < Global.baudRates.Length; i++)
            {
                if (Global.baudRates[i] == Global.MelissaData.baudRate)
                {
                    rs485Model.baudRateCode = (byte)i;
                }
            }
            rs485Model.stopBitCode = (byte)Global.MelissaData.stopBit;
            rs485Model.parityCode = (byte)Global.MelissaData.parity;
            // Stop bits and parity are taken over as codes; UpdateData is called once all four
            // fields are set.
            rs485Model.UpdateData();
            NotifyPropertyChanged("IsEmulation");
            // In emulation there is no device link, so the events view starts its own polling
            // thread here.
            if (Global.IsEmulation)
            {
                Global.eventsVM.StartThreadPoll();
            }
        }

        /// <summary>
        /// Inverse of Init_RS485: BaudRateCode is used as an index into Global.baudRates, so it
        /// must lie within that table.
        /// </summary>
        public void InitMelissaConnData()
        {
            Global.MelissaData.ModbusAddr = rs485Model.ModbusAddress;
            Global.MelissaData.baudRate = Global.baudRates[rs485Model.BaudRateCode];
            Global.MelissaData.stopBit = rs485Model.StopBitCode;
            Global.MelissaData.parity = rs485Model.ParityCode;
        }

        /// <summary>
        /// Saves where each group panel sits on screen, in a ViewConfigs folder under the user's
        /// documents, in a file named by the device serial number.
        /// </summary>
        public void SaveViewConfig_ToFile()
        {
            string mainPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";
            if (!System.IO.Directory.Exists(mainPath))
            {
                System.IO.Directory.CreateDirectory(mainPath);
            }

            // The compound assignment just appends the subfolder name to mainPath.
            mainPath = mainPath += "ViewConfigs\\";
            if (!System.IO.Directory.Exists(mainPath))
            {
                System.IO.Directory.CreateDirectory(mainPath);
            }

            // File.Create truncates an existing file, so each save replaces the previous layout
            // for this serial number.
            System.IO.FileStream writer = System.IO.File.Create(mainPath + Global.MelissaData.SerialNumber.ToString());
            int groupsCount = ListOfGroups.Count;
            // Layout: a 4-byte serial number, then 12 bytes per group (group index, left margin,
            // top margin); two groups give 4 + 24 = 28 bytes. The size comes from
            // ListOfGroups.Count while the loop walks GroupsGrid children, so the two counts have
            // to agree.
            int buffSize = 4 + groupsCount * 4 + groupsCount * 4*2;
            var buff = new byte[buffSize];
            int counter = 0;
            ByteConvert.WriteInt32ToBuff(ref buff, counter, Global.MelissaData.SerialNumber);
            counter += 4;
            for (int i = 0; i < Global.deviceView.GroupsGrid.Children.Count; i++)
            {
                // Each child of GroupsGrid is expected to be a SensorsGroupControl whose
                // DataContext is its SensorsGroup; the casts throw otherwise.
                SensorsGroupControl tempGroup = (SensorsGroupControl)Global.deviceView.GroupsGrid.Children[i];
                SensorsGroup groupModel = (SensorsGroup)tempGroup.DataContext;
                ByteConvert.WriteUint32ToBuff(ref buff, counter, groupModel.GroupIndex);
                counter += 4;
                // Margins are truncated by the int cast: a left margin of 120.6 is saved as 120.
                ByteConvert.WriteInt32ToBuff(ref buff, counter, (int)tempGroup.Margin.Left);
                counter += 4;
                ByteConvert.WriteInt32ToBuff(ref buff, counter, (int)tempGroup.Margin.Top);
                counter += 4;
            }
            writer.Write(buff, 0, buffSize);
            writer.Close();
        }

        /// <summary>
        /// Restores group panel positions saved by SaveViewConfig_ToFile; with no file for this
        /// serial number it returns without changing anything.
        /// </summary>
        public void LoadViewConfig_FromFile()
        {
            string mainPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";
            if (!System.IO.Directory.Exists(mainPath))
            {
                System.IO.Directory.CreateDirectory(mainPath);
            }

            mainPath = mainPath += "ViewConfigs\\";
            if (!System.IO.Directory.Exists(mainPath))
            {
                System.IO.Directory.CreateDirectory(mainPath);
            }

            if (!System.IO.File.Exists(mainPath + Global.MelissaData.SerialNumber.ToString()))
            {
                return;
            }

            System.IO.FileStream reader = System.IO.File.OpenRead(mainPath + Global.MelissaData.SerialNumber.ToString());
            if (reader != null)
            {
                // The whole file is read at once; the leading serial number is skipped, not
                // checked.
                var readSize = (int)reader.Length;
                var buff = new byte[readSize];
                reader.Read(buff, 0, readSize);
                // Walks 12-byte records from offset 4. The body adds 4, 4 and 3 and the loop adds
                // 1, so i moves 12 per record and records start at 4, 16, 28. The bound i <=
                // length - 12 stops before a record that would not fit; a 28-byte file gives
                // records at 4 and 16.
                for (int i = 4; i <= readSize - 4 * 3; i++)
                {
                    int groupIndex = ByteConvert.ReadInt32FromBuff(buff,i);
                    i += 4;
                    int leftMargin = ByteConvert.ReadInt32FromBuff(buff, i);
                    i += 4;
                    int topMargin = ByteConvert.ReadInt32FromBuff(buff, i);
                    i += 3;
                    for (int j = 0; j < Global.deviceView.GroupsGrid.Children.Count; j++)
                    {
                        SensorsGroupControl tempGroup = (SensorsGroupControl)Global.deviceView.GroupsGrid.Children[j];
                        // A record is applied to every panel whose group index matches; records
                        // for groups no longer present are ignored, and panels without a record
                        // keep their margin.
                        if ((long)((SensorsGroup)tempGroup.DataContext).GroupIndex == groupIndex)
                        {
                            // Only left and top come from the file; right and bottom are set to 0.
                            tempGroup.Margin = new Thickness(leftMargin, topMargin, 0, 0);
                        }
                    }
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Builds the Modbus client for the current connection and wraps it in a new ModbusMelissa;
        /// the previous instance is stopped first so two clients do not run at once.
        /// </summary>
        public void InitModbus()
        {
            if (modbusMelissa != null)
            {
                modbusMelissa.StopModbus();
            }
            ModbusClient melissaSerialClient;
            if (Global.MelissaData.TypeConnection == TypeConnection.BLE)
            {
                MelissaBaseDataBt btData = Global.MelissaData as MelissaBaseDataBt;
                // A Bluetooth connection needs a non-zero MAC; without one the client is built
                // from the serial port settings, as in the non-BLE branch.
                if (btData != null && btData.Mac != 0)
                {
                    // Over Bluetooth the Modbus address is DeviceSearch_VM.BleModbusAddress rather
                    // than the stored modbusAddr.
                    melissaSerialClient = new ModbusClient((byte)DeviceSearch_VM.BleModbusAddress, btData.Mac);
                }
                else
                {
                    // Parity and stop bits are stored as codes and cast straight to the
                    // System.IO.Ports enums, so the codes follow those enums' numbering.
                    melissaSerialClient = new ModbusClient((byte)Global.MelissaData.modbusAddr, Global.MelissaData.portName, Global.MelissaData.baudRate, (System.IO.Ports.Parity)Global.MelissaData.parity, (System.IO.Ports.StopBits)Global.MelissaData.stopBit);
                }

            }
            else 
            {
                melissaSerialClient = new ModbusClient((byte)Global.MelissaData.modbusAddr, Global.MelissaData.portName, Global.MelissaData.baudRate, (System.IO.Ports.Parity)Global.MelissaData.parity, (System.IO.Ports.StopBits)Global.MelissaData.stopBit);
            }

            // A read timeout of 2000 is applied to either kind of client before it is wrapped.
            melissaSerialClient.SetReadTimeout(2000);
            modbusMelissa = new ModbusMelissa(melissaSerialClient);
        }

        /// <summary>
        /// Nothing to stop in emulation; otherwise the current ModbusMelissa, if any, is stopped
        /// but kept in modbusMelissa.
        /// </summary>
        public void CloseModbus()
        {
            if (Global.IsEmulation)
            {
                return;
            }
            if (modbusMelissa != null)
            {
                modbusMelissa.StopModbus();
            }
        }



        /// <summary>
        /// Returns value when it lies in the inclusive range min..max, else defVal: with 40..120
        /// and default 80, 120 stays 120 and 121 becomes 80.
        /// </summary>
        private int SetCorrectValue(int min, int max, int value, int defVal)
        {
            if (min <= value && value <= max)
            {
                return value;
            }
            return defVal;

        }

        /// <summary>
        /// Fills InfoModel, ListOfGroups, SensorsCommonSettings and FkikSettings from a version-2
        /// raw configuration. Limits are chosen by firmware version first, because every clamp
        /// below reads them. ListOfGroups only grows here, so callers clear it first.
        /// </summary>
        public void InitModelFromConfig(ConfigRaw configRaw)
        {
            InfoModel.ObjectName = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.objectName);
            InfoModel.DeviceName = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.deviceName);
            InfoModel.OrganizationName = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.organizationName);
            InfoModel.CabinetName = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.cabinetName);
            InfoModel.Comment = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.commentName);

            // The counts are stored on Global.MelissaData too and then copied into InfoModel
            // alongside the serial number and dates already held there.
            Global.MelissaData.SensorsCount = configRaw.listOfTempSensorGroups.allSensorCount;
            Global.MelissaData.GroupCount = configRaw.listOfTempSensorGroups.allGroupCount;

            InfoModel.VersionConfig = (int)(configRaw.header.version);
            InfoModel.SerialNumber = Global.MelissaData.SerialNumber;
            InfoModel.SensorsCount = Global.MelissaData.SensorsCount;
            InfoModel.GroupCount = Global.MelissaData.GroupCount;
            InfoModel.FirmwareString = Global.MelissaData.FirmwareVersionStr;
            InfoModel.ProductionDate = Global.MelissaData.DateTimeStartExplStr;
            InfoModel.WarrantyDate = Global.MelissaData.DateTimeWarantyStr;

            int firmwareMajor,firmwareMinor;
            // FirmwareString is split as major.minor: 1.19 gives 1 and 19. A part that does not
            // parse becomes 0.
            int.TryParse(InfoModel.FirmwareString.Split('.')[0], out firmwareMajor);
            int.TryParse(InfoModel.FirmwareString.Split('.')[1], out firmwareMinor);

            // Upper limits apply when major is above 1, or else when minor is at least 19 whatever
            // the major: 2.0 and 1.19 get them, 1.18 gets the lower limits.
            if (firmwareMajor > 1)
            {
                SensorsCommonSettings.SetMaxSettingsForUpperVersion();
            }
            else if (firmwareMinor >= 19)
            {
                SensorsCommonSettings.SetMaxSettingsForUpperVersion();
            }
            else
            {
                SensorsCommonSettings.SetMaxSettingsForLowerVersion();
            }


            // These flags let the first group's relative values and the first sensor's thresholds
            // act as provisional common settings; the clamped assignments after the loop replace
            // all six.
            bool isCommonSettingInited = false;
            bool isRelativeOverheatInited = false;
            // B001 == 1 marks per-group settings; any other value means one set for all groups.
            IsIndividSettingsGroup = configRaw.sensorsSettingsList.B001 == 1;

            // The group count from ConfigContainer.workCopy is capped by both arrays it indexes,
            // so a corrupt count cannot run past them. Callers pass workCopy itself, so count and
            // data come from the same structure.
            int groupCount = Math.Min((int)Model.ConfigContainer.workCopy.listOfTempSensorGroups.allGroupCount,
                Math.Min(configRaw.listOfTempSensorGroups.offsetSensorGroup.Length, configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList.Length));
            int countAllSens = 0;
            for (int i = 0; i < groupCount; i++)
            {
                // offsetSensorGroup[i] points into a packed byte list where each group is its
                // sensor count followed by that many sensor indexes. Offsets 0 and 3 with list [2,
                // 0, 1, 1, 2] give group 0 sensors 0 and 1 and group 1 sensor 2. An offset outside
                // the list skips the group.
                int groupOffset = (int)configRaw.listOfTempSensorGroups.offsetSensorGroup[i];
                if (groupOffset >= configRaw.listOfTempSensorGroups.listOfTempSensorGroups.Length)
                {
                    continue;
                }
                // The stored count is cut to what is left after the count byte: at offset 3 of a
                // 5-byte list at most 1 sensor is read, even if the byte says 4.
                int groupSensCount = Math.Min((int)configRaw.listOfTempSensorGroups.listOfTempSensorGroups[groupOffset],
                    configRaw.listOfTempSensorGroups.listOfTempSensorGroups.Length - groupOffset - 1);
                // Groups with no sensors are not added, but index i still advances, so group
                // indexes in the model may have gaps.
                if (groupSensCount != 0)
                {
                    // Group type 1 marks a user group.
                    bool isGroupTypeUser = configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupType == 1;
                    // The name buffer is fixed-size and NUL-padded; a name starting with NUL
                    // becomes empty, and otherwise the loop below cuts at the first NUL, after
                    // which the shorter length ends the loop.
                    string groupName = Encoding.UTF8.GetString(configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupName);
                    if (groupName.Length == 0 || groupName[0] == 0)
                    {
                        groupName = "";
                    }
                    for (int j = 0; j < groupName.Length; j++)
                    {
                        if (groupName[j] == 0)
                        {
                            groupName = groupName.Substring(0, j);
                        }
                    }

                    // The group keeps index i from the file, not its position in ListOfGroups.
                    SensorsGroup tempGroup = new SensorsGroup((uint)(i), groupName, isGroupTypeUser, (uint)groupSensCount);
                    for (int j = 0; j < groupSensCount; j++)
                    {
                        if (!isRelativeOverheatInited)
                        {
                            SensorsCommonSettings.RelativeOverheat = configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].dTmax;
                            SensorsCommonSettings.RelativeTimeDelay = configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].tdTmax;
                            isRelativeOverheatInited = true;
                        }
                        // Sensor indexes in the packed list point into tempSensorSettingsList; an
                        // index out of range, or more sensors than that list holds, drops the
                        // sensor.
                        int sensorIndex = configRaw.listOfTempSensorGroups.listOfTempSensorGroups[groupOffset + 1 + j];
                        if (sensorIndex >= configRaw.sensorsSettingsList.tempSensorSettingsList.Length
                            || countAllSens >= configRaw.sensorsSettingsList.tempSensorSettingsList.Length)
                        {
                            continue;
                        }
                        TempSensorSettings temp = configRaw.sensorsSettingsList.tempSensorSettingsList[sensorIndex];
                        // The 8-byte extended address is read as a UInt64 in machine byte order,
                        // the reverse of BitConverter.GetBytes in InitConfigFromModel.
                        UInt64 extAddr = BitConverter.ToUInt64(temp.extAddr, 0);
                        // Index comes from the file and id is 0; isFromConfig marks sensors loaded
                        // rather than newly added.
                        Sensor tempSensor = new Sensor(sensorIndex, 0, temp.serialNumber, extAddr);
                        tempSensor.isFromConfig = true;
                        tempGroup.AddSensor(tempSensor);

                        if (!isCommonSettingInited)
                        {
                            isCommonSettingInited = true;
                            SensorsCommonSettings.OverheatWarning = temp.Tmax_st[0];
                            SensorsCommonSettings.OverheatEmergency = temp.Tmax_st[1];
                            SensorsCommonSettings.WarningTimeDelay = temp.tTmax_st[0];
                            SensorsCommonSettings.EmergencyTimeDelay = temp.tTmax_st[1];
                        }
                        // Group settings are read by the running sensor count countAllSens, not by
                        // sensorIndex; InitConfigFromModel numbers sensors in that same running
                        // order, so for files it wrote the two match. Each sensor rewrites the
                        // group's values, so the group ends with its last sensor's values, each
                        // clamped against the common limits or replaced by the default.
                        tempGroup.SensorIndividSettings.OverheatWarning = SetCorrectValue(SensorsCommonSettings.MinWarningOverheat,
                            SensorsCommonSettings.MaxWarningOverheat,
                            configRaw.sensorsSettingsList.tempSensorSettingsList[countAllSens].Tmax_st[0],
                            SensorsCommonSettings.DefaultWaringOverheat);
                        tempGroup.SensorIndividSettings.OverheatEmergency = SetCorrectValue(SensorsCommonSettings.MinEmergencyOverheat,
                            SensorsCommonSettings.MaxEmergencyOverheat,
                            configRaw.sensorsSettingsList.tempSensorSettingsList[countAllSens].Tmax_st[1],
                            SensorsCommonSettings.DefaultEmergencyOverheat);
                        tempGroup.SensorIndividSettings.WarningTimeDelay = SetCorrectValue(SensorsCommonSettings.MinWarningOverheatDelay_Minutes,
                            SensorsCommonSettings.MaxWarningOverheatDelay_Minutes,
                            configRaw.sensorsSettingsList.tempSensorSettingsList[countAllSens].tTmax_st[0],
                            SensorsCommonSettings.DefaultWarningOverheatDelay_Minutes);
                        tempGroup.SensorIndividSettings.EmergencyTimeDelay = SetCorrectValue(SensorsCommonSettings.MinEmergencyOverheatDelay_Minutes,
                            SensorsCommonSettings.MaxEmergencyOverheatDelay_Minutes,
                            configRaw.sensorsSettingsList.tempSensorSettingsList[countAllSens].tTmax_st[1],
                            SensorsCommonSettings.DefaultEmergencyOverheatDelay_Minutes);
                        // Relative overheat and its delay come from the group's own record, so
                        // every sensor of the group writes the same value.
                        tempGroup.SensorIndividSettings.RelativeOverheat = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheat,
                            SensorsCommonSettings.MaxRelativeOverheat,
                            configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].dTmax,
                            SensorsCommonSettings.DefaultRelativeOverheat);
                        tempGroup.SensorIndividSettings.RelativeTimeDelay = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheatDelay_Minutes,
                            SensorsCommonSettings.MaxRelativeOverheatDelay_Minutes,
                            configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].tdTmax,
                            SensorsCommonSettings.DefaultRelativeOverheatDelay_Minutes);
                        // The scale is a local preference read from the registry, not part of the
                        // file.
                        tempGroup.SensorIndividSettings.IsCelsiumScale = GetDebugKey("IsCelsiumScale");

                        tempSensor.DeegreesMeas = tempGroup.SensorIndividSettings.IsCelsiumScale ? "C" : "F";
                        // B40m[0] holds one bit per group, bit i for group i: the word 0b101
                        // enables groups 0 and 2, and zero disables every group.
                        if (configRaw.systemConfig.B40m[0] == 0)
                        {
                            tempGroup.SensorIndividSettings.IsB40mEnabled = false;
                        }
                        else
                        {
                            // GetBitFrame(value, 1, i) isolates bit i, giving 0 or 1.
                            tempGroup.SensorIndividSettings.IsB40mEnabled = GetBitFrame(configRaw.systemConfig.B40m[0], 1, i) == 1;
                        }

                        // countAllSens grows only for sensors that were added, matching the
                        // sequence InitConfigFromModel writes.
                        countAllSens++;
                    }
                    // The group's own limits are set after its values were clamped against the
                    // common limits chosen above, using the same firmware rule.
                    if (firmwareMajor > 1)
                    {
                        tempGroup.SensorIndividSettings.SetMaxSettingsForUpperVersion();
                    }
                    else if (firmwareMinor >= 19)
                    {
                        tempGroup.SensorIndividSettings.SetMaxSettingsForUpperVersion();
                    }
                    else
                    {
                        tempGroup.SensorIndividSettings.SetMaxSettingsForLowerVersion();
                    }
                    ListOfGroups.AddGroup(tempGroup);
                }
            }
            // Final common values come from the dedicated fields, clamped into the limits chosen
            // above, and replace the provisional ones from the loop.
            SensorsCommonSettings.OverheatWarning = SetCorrectValue(SensorsCommonSettings.MinWarningOverheat, SensorsCommonSettings.MaxWarningOverheat, configRaw.sensorsSettingsList.tMax_st1, SensorsCommonSettings.DefaultWaringOverheat);
            SensorsCommonSettings.OverheatEmergency = SetCorrectValue(SensorsCommonSettings.MinEmergencyOverheat, SensorsCommonSettings.MaxEmergencyOverheat, configRaw.sensorsSettingsList.tMax_st2, SensorsCommonSettings.DefaultEmergencyOverheat);
            SensorsCommonSettings.WarningTimeDelay = SetCorrectValue(SensorsCommonSettings.MinWarningOverheatDelay_Minutes, SensorsCommonSettings.MaxWarningOverheatDelay_Minutes, configRaw.sensorsSettingsList.timeToSign_st1, SensorsCommonSettings.DefaultWarningOverheatDelay_Minutes);
            SensorsCommonSettings.EmergencyTimeDelay = SetCorrectValue(SensorsCommonSettings.MinEmergencyOverheatDelay_Minutes, SensorsCommonSettings.MaxEmergencyOverheatDelay_Minutes, configRaw.sensorsSettingsList.timeToSign_st2, SensorsCommonSettings.DefaultEmergencyOverheatDelay_Minutes);
            SensorsCommonSettings.RelativeOverheat = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheat, SensorsCommonSettings.MaxRelativeOverheat, configRaw.tempSensorsGroupSettingsList.maxT_G, SensorsCommonSettings.DefaultRelativeOverheat);
            SensorsCommonSettings.RelativeTimeDelay = SetCorrectValue(SensorsCommonSettings.MinRelativeOverheatDelay_Minutes, SensorsCommonSettings.MaxRelativeOverheatDelay_Minutes, configRaw.tempSensorsGroupSettingsList.timeToSign_G, SensorsCommonSettings.DefaultRelativeOverheatDelay_Minutes);
            SensorsCommonSettings.IsCelsiumScale = GetDebugKey("IsCelsiumScale");
            SensorsCommonSettings.IsB301Enabled = configRaw.systemConfig.B301 == 0 ? false : true;

            // All 32 bits set is what InitConfigFromModel writes for B40m switched on in every
            // group.
            uint allGroupsMask = 0b_1111_1111_1111_1111_1111_1111_1111_1111;

            SensorsCommonSettings.TimeReportingInterval = SetCorrectValue(SensorsCommonSettings.MinReportingInteval_Seconds, SensorsCommonSettings.MaxReportingInteval_Seconds, configRaw.systemConfig.tempConfigSettings.reportingInterval, SensorsCommonSettings.DefaultReportingInteval_Seconds);
            // Only with common settings does the word decide the common flag: all ones turns it
            // on, zero turns it off, and a mixed word leaves the previous value.
            if (IsIndividSettingsGroup == false)
            {
                if (configRaw.systemConfig.B40m[0] == 0)
                {
                    SensorsCommonSettings.IsB40mEnabled = false;
                }
                else if (configRaw.systemConfig.B40m[0] == allGroupsMask)
                {
                    SensorsCommonSettings.IsB40mEnabled = true;
                }
            }

            // FKIK values are copied as stored, without range checks.
            FkikSettings.CountCycles = configRaw.systemConfig.CountCycles;
            FkikSettings.CapArrayDelta = configRaw.systemConfig.CapArrayDelta;
            FkikSettings.ReportingInterval = configRaw.systemConfig.tempConfigSettings.reportingInterval;
            FkikSettings.ReportingInterval2 = configRaw.systemConfig.tempConfigSettings.reportingInterval2;
            FkikSettings.ReportingInterval3 = configRaw.systemConfig.tempConfigSettings.reportingInterval3;
            FkikSettings.T1 = configRaw.systemConfig.tempConfigSettings.T1;
            FkikSettings.T2 = configRaw.systemConfig.tempConfigSettings.T2;
            FkikSettings.TLinkTimeout = configRaw.systemConfig.tLinkTimeout;
            FkikSettings.TLinkTimeoutSign = configRaw.systemConfig.tLinkTimeoutSign;

            // The view must exist here: its B301 control is re-initialised from the new settings
            // and the bound flags are refreshed.
            Global.deviceView.B301.Init();
            NotifyPropertyChanged("Debug");
            NotifyPropertyChanged("IsEmulation");
            NotifyPropertyChanged("IsShouldFKIKShow");
        }

        /// <summary>
        /// Same as InitModelFromConfig for the older layout, which carries no per-group flag, no
        /// B40m and no FKIK values: limits are the lower ones and every group shares one set of
        /// thresholds.
        /// </summary>
        public void InitModelFromConfigVer1(ConfigRawVer1 configRaw)
        {
            InfoModel.ObjectName = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.objectName);
            InfoModel.DeviceName = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.deviceName);
            InfoModel.OrganizationName = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.organizationName);
            InfoModel.CabinetName = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.cabinetName);
            InfoModel.Comment = ByteConvert.GetStringWithoutZeroes(configRaw.systemConfig.commentName);

            Global.MelissaData.SensorsCount = configRaw.listOfTempSensorGroups.allSensorCount;
            Global.MelissaData.GroupCount = configRaw.listOfTempSensorGroups.allGroupCount;

            InfoModel.VersionConfig = (int)(configRaw.header.version);
            InfoModel.SerialNumber = Global.MelissaData.SerialNumber;
            InfoModel.SensorsCount = Global.MelissaData.SensorsCount;
            InfoModel.GroupCount = Global.MelissaData.GroupCount;
            InfoModel.FirmwareString = Global.MelissaData.FirmwareVersionStr;
            InfoModel.ProductionDate = Global.MelissaData.DateTimeStartExplStr;
            InfoModel.WarrantyDate = Global.MelissaData.DateTimeWarantyStr;
            SensorsCommonSettings.SetMaxSettingsForLowerVersion();


            bool isCommonSettingInited = false;
            bool isRelativeOverheatInited = false;
            IsIndividSettingsGroup = false;
            // Same cap as the version-2 loader, taken from ConfigContainerVer1.workCopy.
            int groupCount = Math.Min((int)ConfigContainerVer1.workCopy.listOfTempSensorGroups.allGroupCount,
                Math.Min(configRaw.listOfTempSensorGroups.offsetSensorGroup.Length, configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList.Length));
            for (int i = 0; i < groupCount; i++)
            {
                int groupOffset = (int)configRaw.listOfTempSensorGroups.offsetSensorGroup[i];
                if (groupOffset >= configRaw.listOfTempSensorGroups.listOfTempSensorGroups.Length)
                {
                    continue;
                }
                int groupSensCount = Math.Min((int)configRaw.listOfTempSensorGroups.listOfTempSensorGroups[groupOffset],
                    configRaw.listOfTempSensorGroups.listOfTempSensorGroups.Length - groupOffset - 1);
                if (groupSensCount != 0)
                {
                    bool isGroupTypeUser = configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupType == 1;
                    string groupName = Encoding.UTF8.GetString(configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupName);
                    if (groupName.Length == 0 || groupName[0] == 0)
                    {
                        groupName = "";
                    }
                    for (int j = 0; j < groupName.Length; j++)
                    {
                        if (groupName[j] == 0)
                        {
                            groupName = groupName.Substring(0, j);
                        }
                    }

                    SensorsGroup tempGroup = new SensorsGroup((uint)(i), groupName, isGroupTypeUser, (uint)groupSensCount);
                    for (int j = 0; j < groupSensCount; j++)
                    {
                        if (!isRelativeOverheatInited)
                        {
                            sensorsCommonSettings.RelativeOverheat = configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].dTmax;
                            sensorsCommonSettings.RelativeTimeDelay = configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].tdTmax;
                            isRelativeOverheatInited = true;
                        }
                        int sensorIndex = configRaw.listOfTempSensorGroups.listOfTempSensorGroups[groupOffset + 1 + j];
                        // Only the sensor index is checked against the settings list here; this
                        // layout uses no running sensor count.
                        if (sensorIndex >= configRaw.sensorsSettingsList.tempSensorSettingsList.Length)
                        {
                            continue;
                        }
                        TempSensorSettingsVer1 temp = configRaw.sensorsSettingsList.tempSensorSettingsList[sensorIndex];
                        UInt64 extAddr = BitConverter.ToUInt64(temp.extAddr, 0);
                        Sensor tempSensor = new Sensor(sensorIndex, 0, temp.serialNumber, extAddr);
                        tempSensor.isFromConfig = true;
                        tempGroup.AddSensor(tempSensor);

                        // The first sensor supplies provisional thresholds and reads the scale;
                        // the block after the loop replaces the thresholds.
                        if (!isCommonSettingInited)
                        {
                            isCommonSettingInited = true;
                            sensorsCommonSettings.OverheatWarning = temp.Tmax_st[0];
                            sensorsCommonSettings.OverheatEmergency = temp.Tmax_st[1];
                            sensorsCommonSettings.WarningTimeDelay = temp.tTmax_st[0];
                            sensorsCommonSettings.EmergencyTimeDelay = temp.tTmax_st[1];
                            SensorsCommonSettings.IsCelsiumScale = GetDebugKey("IsCelsiumScale");
                            tempSensor.DeegreesMeas = SensorsCommonSettings.IsCelsiumScale ? "C" : "F";
                        }
                        // Every sensor shows C or F according to the common flag.
                        tempSensor.DeegreesMeas = SensorsCommonSettings.IsCelsiumScale ? "C" : "F";
                    }
                    listOfGroups.AddGroup(tempGroup);
                }
            }
            // The older layout keeps common thresholds in sensor slot 0 and group slot 0, and
            // InitConfigFromModelVer1 writes them there even with no sensors. Each is clamped or
            // replaced by its default as SetCorrectValue does.
            sensorsCommonSettings.OverheatWarning = SetCorrectValue(sensorsCommonSettings.MinWarningOverheat, sensorsCommonSettings.MaxWarningOverheat, configRaw.sensorsSettingsList.tempSensorSettingsList[0].Tmax_st[0], sensorsCommonSettings.DefaultWaringOverheat);
            sensorsCommonSettings.OverheatEmergency = SetCorrectValue(sensorsCommonSettings.MinEmergencyOverheat, sensorsCommonSettings.MaxEmergencyOverheat, configRaw.sensorsSettingsList.tempSensorSettingsList[0].Tmax_st[1], sensorsCommonSettings.DefaultEmergencyOverheat);
            sensorsCommonSettings.WarningTimeDelay = SetCorrectValue(sensorsCommonSettings.MinWarningOverheatDelay_Minutes, sensorsCommonSettings.MaxWarningOverheatDelay_Minutes, configRaw.sensorsSettingsList.tempSensorSettingsList[0].tTmax_st[0], sensorsCommonSettings.DefaultWarningOverheatDelay_Minutes);
            sensorsCommonSettings.EmergencyTimeDelay = SetCorrectValue(sensorsCommonSettings.MinEmergencyOverheatDelay_Minutes, sensorsCommonSettings.MaxEmergencyOverheatDelay_Minutes, configRaw.sensorsSettingsList.tempSensorSettingsList[0].tTmax_st[1], sensorsCommonSettings.DefaultEmergencyOverheatDelay_Minutes);
            sensorsCommonSettings.RelativeOverheat = SetCorrectValue(sensorsCommonSettings.MinRelativeOverheat, sensorsCommonSettings.MaxRelativeOverheat, configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].dTmax, sensorsCommonSettings.DefaultRelativeOverheat);
            sensorsCommonSettings.RelativeTimeDelay = SetCorrectValue(sensorsCommonSettings.MinRelativeOverheatDelay_Minutes, sensorsCommonSettings.MaxRelativeOverheatDelay_Minutes, configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].tdTmax, sensorsCommonSettings.DefaultRelativeOverheatDelay_Minutes);
            SensorsCommonSettings.IsCelsiumScale = GetDebugKey("IsCelsiumScale");
            sensorsCommonSettings.IsB301Enabled = configRaw.systemConfig.B301 == 0 ? false : true;
            Global.deviceView.B301.Init();
            NotifyPropertyChanged("Debug");
            NotifyPropertyChanged("IsShouldFKIKShow");
            NotifyPropertyChanged("IsEmulation");
        }


        /// <summary>
        /// Extracts length bits starting at shift: value 0b1010 with length 1 and shift 1 builds
        /// mask 0b10 and returns 1; with shift 0 it returns 0.
        /// </summary>
        int GetBitFrame(uint value, int length, int shift)
        {
            uint mask = (((uint)1 << length) - 1) << shift;
            return (int)((value & mask) >> shift);
        }
        /// <summary>
        /// Writes the model into a version-2 raw structure: group and sensor layout, thresholds,
        /// names, flags and FKIK values. It starts from ClearRaw so slots beyond the model stay
        /// zero; values are cast to byte, so anything above 255 wraps.
        /// </summary>
        public void InitConfigFromModel(ref ConfigRaw configRaw)
        {
            int sensGroupCount = Global.deviceVM.ListOfGroups.Count;
            int allSensCount = Global.deviceVM.ListOfGroups.GetSensorsCount();
            ConfigContainer.ClearRaw(ref configRaw);
            // Both counts are stored as single bytes.
            configRaw.listOfTempSensorGroups.allGroupCount = (byte)sensGroupCount;
            configRaw.listOfTempSensorGroups.allSensorCount = (byte)allSensCount;
            int currArrayOffset = 0;
            int allSensIndexInc = 0;
            uint bitMaskB40m = 0;
            for (int i = 0; i < sensGroupCount; i++)
            {
                SensorsGroup tempGroup = ListOfGroups.GetGroup(i);
                int groupSensorsCount = tempGroup.SensorsCount;
                // Groups are packed back to back, each taking one count byte plus one byte per
                // sensor: groups of 2 and 1 sensors get offsets 0 and 3 and the list [2, 0, 1, 1,
                // 2].
                configRaw.listOfTempSensorGroups.offsetSensorGroup[i] = (ushort)currArrayOffset;
                ByteConvert.CopyStringToByteBuff(ref configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupName, tempGroup.GroupName);
                byte groupType = 0;
                if (tempGroup.IsUserGroup)
                {
                    groupType = 1;
                }
                configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupType = groupType;
                configRaw.listOfTempSensorGroups.listOfTempSensorGroups[currArrayOffset] = (byte)groupSensorsCount;
                // Each group adds its own distinct bit, so the sum equals a bitwise OR: groups 0
                // and 2 enabled give 0b101.
                bitMaskB40m += (uint)(tempGroup.SensorIndividSettings.IsB40mEnabled ? (1 << i) : 0);
                for (int j = 0; j < groupSensorsCount; j++)
                {
                    Sensor tempSensor = tempGroup.GetSensor(j);
                    // Sensors are renumbered 0, 1, 2 in group order, whatever their Index in the
                    // model, and the settings slot of each sensor uses the same number.
                    configRaw.listOfTempSensorGroups.listOfTempSensorGroups[currArrayOffset + j + 1] = (byte)allSensIndexInc;
                    // The MAC is stored as its 8 machine-order bytes, which BitConverter.ToUInt64
                    // reads back on load.
                    byte[] extAddr = BitConverter.GetBytes(tempSensor.MacAddress);
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].extAddr = extAddr;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].serialNumber = tempSensor.SerialNumber;

                    // Every sensor of a group gets the group's individual thresholds, which is
                    // what InitModelFromConfig reads back per group.
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].Tmax_st[0] = (byte)tempGroup.SensorIndividSettings.OverheatWarning;

                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].Tmax_st[1] = (byte)tempGroup.SensorIndividSettings.OverheatEmergency;

                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].tTmax_st[0] = (byte)tempGroup.SensorIndividSettings.WarningTimeDelay;

                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].tTmax_st[1] = (byte)tempGroup.SensorIndividSettings.EmergencyTimeDelay;

                    // Group relative values are written inside the sensor loop, so a group with no
                    // sensors leaves them at zero.
                    configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].dTmax = (byte)tempGroup.SensorIndividSettings.RelativeOverheat;

                    configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].tdTmax = (byte)tempGroup.SensorIndividSettings.RelativeTimeDelay;
                    allSensIndexInc++;
                }
                // Moves past this group's count byte and its sensors.
                currArrayOffset += groupSensorsCount + 1;
            }
            // Common values go to their dedicated fields whatever IsIndividSettingsGroup is.
            configRaw.sensorsSettingsList.tMax_st1 = (byte)SensorsCommonSettings.OverheatWarning;
            configRaw.sensorsSettingsList.tMax_st2 = (byte)SensorsCommonSettings.OverheatEmergency;
            configRaw.sensorsSettingsList.timeToSign_st1 = (byte)SensorsCommonSettings.WarningTimeDelay;
            configRaw.sensorsSettingsList.timeToSign_st2 = (byte)SensorsCommonSettings.EmergencyTimeDelay;
            configRaw.tempSensorsGroupSettingsList.maxT_G = (byte)SensorsCommonSettings.RelativeOverheat;
            configRaw.tempSensorsGroupSettingsList.timeToSign_G = (byte)SensorsCommonSettings.RelativeTimeDelay;
            configRaw.systemConfig.tempConfigSettings.reportingInterval = (byte)SensorsCommonSettings.TimeReportingInterval;
            configRaw.systemConfig.tempConfigSettings.reportingInterval2 = (byte)SensorsCommonSettings.TimeReportingInterval;
            configRaw.systemConfig.tempConfigSettings.reportingInterval3 = (byte)SensorsCommonSettings.TimeReportingInterval;

            // When there is room, the offset after the last group is stored as an end marker: in
            // the example above, offsetSensorGroup[2] becomes 5.
            if (sensGroupCount < Global.MAX_GROUPS_COUNT)
            {
                configRaw.listOfTempSensorGroups.offsetSensorGroup[sensGroupCount] = (ushort)currArrayOffset;
            }

            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.objectName, Global.deviceVM.InfoModel.ObjectName);
            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.deviceName, Global.deviceVM.InfoModel.DeviceName);
            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.organizationName, Global.deviceVM.InfoModel.OrganizationName);
            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.cabinetName, Global.deviceVM.InfoModel.CabinetName);
            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.commentName, Global.deviceVM.InfoModel.Comment);

            // A fixed project name goes into the header; CheckIsConfigChanged writes the same name
            // into original, so the name alone never counts as a change.
            string projectName = "ПО Мелисса 1.0";
            ByteConvert.CopyStringToByteBuff(ref configRaw.header.pProjectName, projectName);
            byte isB301 = SensorsCommonSettings.IsB301Enabled == false ? (byte)0 : (byte)1;
            byte isIndividSetsValue = this.IsIndividSettingsGroup == false ? (byte)0 : (byte)1;
            configRaw.systemConfig.B301 = isB301;
            configRaw.sensorsSettingsList.B001 = isIndividSetsValue;
            configRaw.systemConfig.CountCycles = FkikSettings.CountCycles;
            configRaw.systemConfig.CapArrayDelta = FkikSettings.CapArrayDelta;
            configRaw.systemConfig.tempConfigSettings.reportingInterval = FkikSettings.ReportingInterval;
            configRaw.systemConfig.tempConfigSettings.reportingInterval2 = FkikSettings.ReportingInterval2;
            configRaw.systemConfig.tempConfigSettings.reportingInterval3 = FkikSettings.ReportingInterval3;
            configRaw.systemConfig.tempConfigSettings.T1 = FkikSettings.T1;
            configRaw.systemConfig.tempConfigSettings.T2 = FkikSettings.T2;
            configRaw.systemConfig.tLinkTimeout = FkikSettings.TLinkTimeout;
            configRaw.systemConfig.tLinkTimeoutSign = FkikSettings.TLinkTimeoutSign;
            // Common settings store all ones or zero for B40m; per-group settings store the mask
            // built in the loop.
            if (IsIndividSettingsGroup == false)
            {
                uint allGroupsMask = 0b_1111_1111_1111_1111_1111_1111_1111_1111;
                configRaw.systemConfig.B40m[0] = SensorsCommonSettings.IsB40mEnabled ? allGroupsMask : (uint)0;
            }
            else
            {
                configRaw.systemConfig.B40m[0] = bitMaskB40m;
            }
        }

        /// <summary>
        /// Older-layout counterpart of InitConfigFromModel: every sensor gets the common thresholds
        /// and every group the common relative values.
        /// </summary>
        public void InitConfigFromModelVer1(ref ConfigRawVer1 configRaw)
        {
            int sensGroupCount = Global.deviceVM.listOfGroups.Count;
            int allSensCount = Global.deviceVM.listOfGroups.GetSensorsCount();
            ConfigContainerVer1.ClearRaw(ref configRaw);
            configRaw.listOfTempSensorGroups.allGroupCount = (byte)sensGroupCount;
            configRaw.listOfTempSensorGroups.allSensorCount = (byte)allSensCount;
            int currArrayOffset = 0;
            int allSensIndexInc = 0;
            for (int i = 0; i < sensGroupCount; i++)
            {
                SensorsGroup tempGroup = listOfGroups.GetGroup(i);
                int groupSensorsCount = tempGroup.SensorsCount;
                configRaw.listOfTempSensorGroups.offsetSensorGroup[i] = (ushort)currArrayOffset;
                ByteConvert.CopyStringToByteBuff(ref configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupName, tempGroup.GroupName);
                byte groupType = 0;
                if (tempGroup.IsUserGroup)
                {
                    groupType = 1;
                }
                configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupType = groupType;
                configRaw.listOfTempSensorGroups.listOfTempSensorGroups[currArrayOffset] = (byte)groupSensorsCount;
                for (int j = 0; j < groupSensorsCount; j++)
                {
                    Sensor tempSensor = tempGroup.GetSensor(j);
                    configRaw.listOfTempSensorGroups.listOfTempSensorGroups[currArrayOffset + j + 1] = (byte)allSensIndexInc;
                    byte[] extAddr = BitConverter.GetBytes(tempSensor.MacAddress);
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].extAddr = extAddr;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].serialNumber = tempSensor.SerialNumber;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].Tmax_st[0] = (byte)sensorsCommonSettings.OverheatWarning;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].Tmax_st[1] = (byte)sensorsCommonSettings.OverheatEmergency;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].tTmax_st[0] = (byte)sensorsCommonSettings.WarningTimeDelay;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[allSensIndexInc].tTmax_st[1] = (byte)sensorsCommonSettings.EmergencyTimeDelay;
                    configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].dTmax = (byte)sensorsCommonSettings.RelativeOverheat;
                    configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].tdTmax = (byte)sensorsCommonSettings.RelativeTimeDelay;
                    allSensIndexInc++;
                }
                currArrayOffset += groupSensorsCount + 1;
            }

            // For this layout the scale is kept in the registry rather than in the file.
            SetDebugKey(SensorsCommonSettings.IsCelsiumScale, "IsCelsiumScale");
            // Slot 0 of both lists is rewritten with the common values so it holds them even when
            // no sensor or group was written; InitModelFromConfigVer1 reads the common thresholds
            // from there.
            configRaw.sensorsSettingsList.tempSensorSettingsList[0].Tmax_st[0] = (byte)sensorsCommonSettings.OverheatWarning;
            configRaw.sensorsSettingsList.tempSensorSettingsList[0].Tmax_st[1] = (byte)sensorsCommonSettings.OverheatEmergency;
            configRaw.sensorsSettingsList.tempSensorSettingsList[0].tTmax_st[0] = (byte)sensorsCommonSettings.WarningTimeDelay;
            configRaw.sensorsSettingsList.tempSensorSettingsList[0].tTmax_st[1] = (byte)sensorsCommonSettings.EmergencyTimeDelay;
            configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].dTmax = (byte)sensorsCommonSettings.RelativeOverheat;
            configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].tdTmax = (byte)sensorsCommonSettings.RelativeTimeDelay;

            if (sensGroupCount < Global.MAX_GROUPS_COUNT)
            {
                configRaw.listOfTempSensorGroups.offsetSensorGroup[sensGroupCount] = (ushort)currArrayOffset;
            }

            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.objectName, Global.deviceVM.infoModel.ObjectName);
            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.deviceName, Global.deviceVM.infoModel.DeviceName);
            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.organizationName, Global.deviceVM.infoModel.OrganizationName);
            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.cabinetName, Global.deviceVM.infoModel.CabinetName);
            ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.commentName, Global.deviceVM.infoModel.Comment);

            string projectName = "ПО Мелисса 1.0";
            ByteConvert.CopyStringToByteBuff(ref configRaw.header.pProjectName, projectName);
            byte isB301 = sensorsCommonSettings.IsB301Enabled == false ? (byte)0 : (byte)1;
            configRaw.systemConfig.B301 = isB301;
        }

        /// <summary>
        /// Tells whether the model differs from the configuration last read from the device or a
        /// file. The model is serialised into tempCopy and compared byte for byte with original,
        /// and the serial link settings are compared separately. Returns false when neither
        /// container holds a version 1 or 2 header.
        /// </summary>
        public bool CheckIsConfigChanged()
        {
            
            bool isChanged = false;
            // The version-2 container is checked first; the older one is used only when this one
            // is not version 2.
            if (ConfigContainer.original.header.version == 2)
            {
                string projectName = "ПО Мелисса 1.0";
                // The header name is forced to the one InitConfigFromModel writes, so a file with
                // another project name is not reported as changed.
                ByteConvert.CopyStringToByteBuff(ref ConfigContainer.original.header.pProjectName, projectName);
                InitConfigFromModel(ref ConfigContainer.tempCopy);
                // uploadCopy has the same type as the two structures compared, so its marshalled
                // size fits both.
                int size = Marshal.SizeOf(ConfigContainer.uploadCopy);
                byte[] arr1 = new byte[size];
                IntPtr ptr1 = Marshal.AllocHGlobal(size);

                // Both structures are marshalled to unmanaged memory and copied out as bytes; a
                // difference in any marshalled byte counts as a change.
                Marshal.StructureToPtr(ConfigContainer.tempCopy, ptr1, false);
                Marshal.Copy(ptr1, arr1, 0, size);
                Marshal.FreeHGlobal(ptr1);

                byte[] arr2 = new byte[size];
                IntPtr ptr2 = Marshal.AllocHGlobal(size);

                Marshal.StructureToPtr(ConfigContainer.original, ptr2, false);
                Marshal.Copy(ptr2, arr2, 0, size);
                Marshal.FreeHGlobal(ptr2);

                for (int i = 0; i < size; i++)
                {
                    if (arr1[i] != arr2[i])
                    {
                        isChanged = true;
                        break;
                    }
                }

                // A change in any of the four serial settings counts as a change even when the
                // structures match.
                if (Global.MelissaData.modbusAddr != rs485Model.ModbusAddress)
                {
                    isChanged = true;
                }
                // BaudRateCode indexes Global.baudRates, so it must lie within that table.
                if (Global.MelissaData.baudRate != Global.baudRates[rs485Model.BaudRateCode])
                {
                    isChanged = true;
                }
                if (Global.MelissaData.stopBit != rs485Model.StopBitCode)
                {
                    isChanged = true;
                }
                if (Global.MelissaData.parity != rs485Model.ParityCode)
                {
                    isChanged = true;
                }
            }
            else if (ConfigContainerVer1.original.header.version == 1)
            {
                // Same comparison for the older layout, through ConfigContainerVer1.
                string projectName = "ПО Мелисса 1.0";
                ByteConvert.CopyStringToByteBuff(ref ConfigContainerVer1.original.header.pProjectName, projectName);
                InitConfigFromModelVer1(ref ConfigContainerVer1.tempCopy);
                int size = Marshal.SizeOf(ConfigContainerVer1.uploadCopy);
                byte[] arr1 = new byte[size];
                IntPtr ptr1 = Marshal.AllocHGlobal(size);

                Marshal.StructureToPtr(ConfigContainerVer1.tempCopy, ptr1, false);
                Marshal.Copy(ptr1, arr1, 0, size);
                Marshal.FreeHGlobal(ptr1);

                byte[] arr2 = new byte[size];
                IntPtr ptr2 = Marshal.AllocHGlobal(size);

                Marshal.StructureToPtr(ConfigContainerVer1.original, ptr2, false);
                Marshal.Copy(ptr2, arr2, 0, size);
                Marshal.FreeHGlobal(ptr2);

                for (int i = 0; i < size; i++)
                {
                    if (arr1[i] != arr2[i])
                    {
                        isChanged = true;
                        break;
                    }
                }

                if (Global.MelissaData.modbusAddr != rs485Model.ModbusAddress)
                {
                    isChanged = true;
                }
                if (Global.MelissaData.baudRate != Global.baudRates[rs485Model.BaudRateCode])
                {
                    isChanged = true;
                }
                if (Global.MelissaData.stopBit != rs485Model.StopBitCode)
                {
                    isChanged = true;
                }
                if (Global.MelissaData.parity != rs485Model.ParityCode)
                {
                    isChanged = true;
                }
            }
            // Blocks the calling thread for 500 ms before returning, whatever the outcome.
            Thread.Sleep(500);
            NotifyPropertyChanged("IsEmulation");
            return isChanged;
        }

        public void ShowConfigChangeAnim()
        {
            Global.deviceView.ShowConfigChangeAnim();
        }

        public void HideConfigChangeAnim()
        {
            Global.deviceView.HideConfigChangeAnim();
        }

        /// <summary>
        /// The finalizer removes ClosePassDiag from the global event, the same removal Clear
        /// performs.
        /// </summary>
        ~Device_ViewModel()
        {
            Global.mainWindow_VM.PasswordIsInputed -= ClosePassDiag;
        }


        /// <summary>
        /// Last group in ListOfGroups; with no groups it asks ListOfGroups for index -1.
        /// </summary>
        public SensorsGroup LastGroup
        { get
            {
                return ListOfGroups.GetGroup(ListOfGroups.Count-1);
            }
        }

        public SensorsGroup GetGroup(int groupIndex)
        {
            return ListOfGroups.GetGroup(groupIndex);
        }

        /// <summary>
        /// Searches groups in order and returns the first sensor with this id, or null when none
        /// has it.
        /// </summary>
        public Sensor GetSensorById(int id)
        {
            Sensor resSensor = null;
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                resSensor = ListOfGroups.GetGroup(i).GetSensorById(id);
                if (resSensor != null)
                {
                    break;
                }
            }
            return resSensor;
        }

        public int GroupsCount
        {
            get { return ListOfGroups.Count; }
        }

        /// <summary>
        /// Adds a new group with placeholder sensors in edit mode. Refuses with a dialog when the
        /// group limit is reached or the total would pass 32 sensors: with 30 sensors, adding 3
        /// gives 33 and is refused, while adding 2 is accepted.
        /// </summary>
        public bool addSensorEditGroup(bool isUserGroup,int startSensorsCount)
        {
            if (ListOfGroups.Count >= Global.MAX_GROUPS_COUNT)
            {
                Global.mainWindow_VM.ShowModalDialog("m_AddGroupMaxError");
                return false;
            }
            if (ListOfGroups.GetSensorsCount() + startSensorsCount > 32)
            {
                Global.mainWindow_VM.ShowModalDialog("m_AddGroupError");
                return false;
            }
            // The new group's index is the current count, so a list of three groups gives index 3.
            SensorsGroup tempGroup = new SensorsGroup(ListOfGroups.Count, isUserGroup);
            for (int j = 0; j < startSensorsCount; j++)
            {
                // Placeholders have id -1 and zero MAC and serial; SetSensorFreeIndex gives each
                // an Index not yet in use before it joins the group.
                Sensor tempSens = new Sensor(0, 0, 0, 0);
                tempSens.id = -1;
                ListOfGroups.SetSensorFreeIndex(tempSens);
                tempSens.IsEdited = true;
                tempSens.isFromConfig = false;

                tempGroup.AddSensor(tempSens);
            }

            ListOfGroups.AddGroup(tempGroup);
            return true;
        }

        public void SetEditMode(bool isEdit)
        {
            ListOfGroups.SetEdit(isEdit);

		}

        /// <summary>
        /// Builds demo groups from AllSensorsList: one non-user group of 2 sensors and two user
        /// groups of 3 each, taking entries 0 to 7, so AllSensorsList needs at least 8 entries;
        /// FormFirsConnectedSensorsList provides 12. Test events are added at the end.
        /// </summary>
        public void CreateTestConfig()
        {
            int dataInc = 0;
            uint tempSensCount = 2;
            for (int i = 0; i < 1; i++)
            {
                SensorsGroup newGroup = new SensorsGroup(0, "Гр st " + i.ToString() + 1.ToString(), false, tempSensCount);
                for (uint j = 0; j < tempSensCount; j++)
                {
                    Sensor newSens = new Sensor(AllSensorsList[dataInc++]);
                    newGroup.AddSensor(newSens);
                }
                ListOfGroups.AddGroup(newGroup);
            }
            for (int i = 0; i < 2; i++)
            {
                SensorsGroup newGroup = new SensorsGroup(1, "Группа " + (i + 1).ToString(), true, 0);
                for (uint j = 0; j < 3; j++)
                {
                    Sensor newSens = new Sensor(AllSensorsList[dataInc++]);
                    newGroup.AddSensor(newSens);
                }
                ListOfGroups.AddGroup(newGroup);
            }
            Global.eventsVM.AddTestEvents();
        }

        public void CreateTestConfig_FromAllSensrosList()
        {
        }



        /// <summary>
        /// Adds twelve synthetic sensors with index and serial 0..11 and MAC (i + 1) * 10, so MACs
        /// run 10, 20 up to 120; AllSensorsList gets a copy of each made by the copy constructor.
        /// </summary>
        public void FormFirsConnectedSensorsList()
        {
            for (uint i = 0; i < 12; i++)
            {
                Sensor tempSens = new Sensor((int)i, 0, i, ((i + 1) * 10));
                FirstReqSensorsList.Add(tempSens);
                AllSensorsList.Add(new Sensor(FirstReqSensorsList[(int)(i)]));
            }
        }

        public int GetSensorsCount()
        {
            return ListOfGroups.GetSensorsCount();
        }

        /// <summary>
        /// The array is indexed by each sensor's Index, so it must cover the highest Index in any
        /// group.
        /// </summary>
        public void UpdateLogicB40MSensors(bool[] isLogicB40M)
        {
            foreach (var item in ListOfGroups.GroupList)
            {
                foreach (var sens in item.SensorsList)
                {
                    sens.isLogicB40M = isLogicB40M[sens.Index];
                }
            }
        }

        /// <summary>
        /// Same indexing by Index as UpdateLogicB40MSensors; a true entry marks the sensor's lost
        /// connection as active.
        /// </summary>
        public void UpdateLostConnectionSensors(bool[] isLostConnection)
        {
            foreach (var item in ListOfGroups.GroupList)
            {
                foreach (var sens in item.SensorsList)
                {
                    sens.isActiveLostConn = isLostConnection[sens.Index];
                }
            }
        }

        /// <summary>
        /// Marks group sensors connected when their MAC appears in AllSensorsList. All binding
        /// flags are cleared first, so a sensor that dropped out of AllSensorsList ends unbound and
        /// disconnected.
        /// </summary>
        public void CheckConnectionOfSensorsInGroups()
        {
            ListOfGroups.ClearConnectFlags();
            for (int j = 0; j < AllSensorsList.Count; j++)
            {
                AllSensorsList[j].IsBindedToGroup = false;
            }
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
               SensorsGroup tempGroup =  ListOfGroups.GetGroup(i);
               for (int j = 0; j < tempGroup.SensorsCount; j++)
               {
                   Sensor tempSens = tempGroup.SensorsList[j];
                   bool tempIsConn = false;
                   // Linear search over AllSensorsList for each group sensor; duplicate MACs mark
                   // every match.
                   for (int k = 0; k < AllSensorsList.Count; k++)
                    {
                        if (tempSens.MacAddress == AllSensorsList[k].MacAddress)
                        {
                            AllSensorsList[k].IsBindedToGroup = true;
                            tempSens.IsConnected = true;
                            tempSens.IsBindedToGroup = true;
                            tempIsConn = true;
                            // A connected sensor shows its temperature instead of its MAC.
                            tempSens.TempVisible = Visibility.Visible;
                            tempSens.MacAddressVisible = Visibility.Hidden;
                        }
                    }

                    if (!tempIsConn)
                    {
                        tempSens.IsConnected = false;
                    }
                }
                // The group colour is reset to empty after every check.
                tempGroup.GroupTempColor = "";
            }
        }

        public void DeleteGroup(SensorsGroup group)
        {
            ListOfGroups.DeleteGroup(group);
        }

        /// <summary>
        /// Closes the gap left by removing the sensor at startIndex: with indexes 0, 1, 2, 3 and
        /// startIndex 1, 2 becomes 1 and 3 becomes 2, while 0 and 1 stay.
        /// </summary>
        public void DecrementIndexesFrom(int startIndex)
        {
            for(int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup tempGroup = ListOfGroups.GetGroup(i);
                for (int j = 0; j < tempGroup.SensorsCount; j++)
                { 
                    if (tempGroup.SensorsList[j].Index > startIndex)
                    {
                        tempGroup.SensorsList[j].Index--;
                    }
                }
            }
        }


        /// <summary>
        /// Removes the first occurrence of this exact object (reference equality) and returns its
        /// group, or null when no group holds it.
        /// </summary>
        public SensorsGroup RemoveSensorFromGroup(Sensor sensor)
        {
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                var tempGroup = ListOfGroups.GetGroup(i);
                for (int j = 0; j < tempGroup.SensorsList.Count; j++)
                {
                    if (tempGroup.SensorsList[j] == sensor)
                    {
                        tempGroup.SensorsList.RemoveAt(j);
                        return tempGroup;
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

                var tempGroup = ListOfGroups.GetGroup(i);
                for (int j = 0; j < tempGroup.SensorsList.Count; j++)
                {
                    if (tempGroup.SensorsList[j] == sensor)
                    {
                        return tempGroup;
                    }
                }
               
            }
            return null;
        }

        /// <summary>
        /// Re-checks the password after the expiry prompt. On failure, permissions are cleared and
        /// edit mode is left. In both cases the warning flag and the timer are reset. Unsubscribes
        /// first so that the handler runs once per prompt.
        /// </summary>
        void RefreshAuth()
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
                Global.deviceVM.SetEditMode(false);
                Global.mainWindow_VM.ClearPermission();
            }
            wasAuthWarnDisplayed = false;
            AuthorizationTimer = 0;
        }

        /// <summary>
        /// Clears the stored password and opens the prompt; RefreshAuth then runs when a password
        /// is entered and removes itself from the event.
        /// </summary>
        void ResetPermission()
        {
            Global.mainWindow_VM.ClearPassword();
            Global.mainWindow_VM.OpenPassInputDialog();
            Global.mainWindow_VM.PasswordIsInputed += RefreshAuth;
        }

        /// <summary>
        /// The cancel choice of the expiry warning does nothing, so wasAuthWarnDisplayed stays true
        /// and the warning is not shown again until RefreshAuth resets it.
        /// </summary>
        void IgnoreAuthWarnign()
        {

        }

        /// <summary>
        /// Adds time to AuthorizationTimer and acts on the thresholds; with PermissionIndex 0
        /// nothing is counted. Returns true in every case.
        /// </summary>
        public bool CheckAuthTimer(float time)
        {
            if (Global.MelissaData.PermissionIndex == 0)
            {
                return true;
            }
            // Warns once when the timer would reach 30 (60 - 30): with 29.5 accumulated and time
            // 1, 30.5 brings up the prompt that offers ResetPermission.
            if (AuthorizationTimer + time >= MAX_AUTH_TIME_SEC - SEC_TO_WARN && !wasAuthWarnDisplayed)
            {
                Global.mainWindow_VM.ShowModalLikeMessage_ConfirmCanel(MessageIds.AUTH_LIMIT_MSG, ResetPermission, IgnoreAuthWarnign);
                wasAuthWarnDisplayed = true;
            }
            // At 60 or more, permission drops to view only and the entered password is cleared.
            if (AuthorizationTimer + time >= MAX_AUTH_TIME_SEC)
            {
                Global.MelissaData.devicePermission = PermissionType.VIEW_ONLY;
                Global.mainWindow_VM.CurrentInputedPassword.ClearPass();
                Global.mainWindow_VM.ShowModalLikeMessage(MessageIds.AUTH_EXPIRED_MSG);
            }
            // The time is added after the checks, which already included it in their sums.
            AuthorizationTimer += time;
            return true;
        }

        public void ClosePassDiag()
        {
        }

        public void StartDownloadConfig()
        {
            modbusMelissa.StartDownloadConfig();
        }

        public void StartMainModbusThread()
        {
            modbusMelissa.StartMainModbusThread();
        }

        /// <summary>
        /// Puts the configuration to send into uploadCopy and then starts the upload, asking for a
        /// password first when AccessLevel is 0. A byte array, when given, must have exactly the
        /// size of ConfigRaw, or a dialog is shown and nothing is sent.
        /// </summary>
        public void StartUploadConfig(byte[] sourceArr = null)
        {

            if (sourceArr != null)
            {
                int confSize = Marshal.SizeOf(ConfigContainer.workCopy);
                if (sourceArr.Length != confSize)
                {
                    Global.mainWindow_VM.ShowModalDialog("m_IncorrectConfigFile");
                    return;
                }
                IntPtr bufPtr = Marshal.AllocHGlobal(confSize);
                // The buffer is filled from workCopy and then fully overwritten with the given
                // bytes before being read back as a ConfigRaw, so uploadCopy holds exactly the
                // bytes passed in.
                Marshal.StructureToPtr(ConfigContainer.workCopy, bufPtr, false);
                Marshal.Copy(sourceArr, 0, bufPtr, confSize);
                ConfigContainer.uploadCopy = (ConfigRaw)Marshal.PtrToStructure(bufPtr, typeof(ConfigRaw));
                Marshal.FreeHGlobal(bufPtr);

            }
            else if (ConfigContainer.original.header.version == 2)
            {
                // For a loaded version-2 configuration uploadCopy becomes a marshalled round trip
                // of workCopy: a separate structure with the same contents.
                int confSize = Marshal.SizeOf(ConfigContainer.workCopy);
                byte[] sourceArr2 = new byte[confSize];
                IntPtr bufPtr = Marshal.AllocHGlobal(confSize);
                Marshal.StructureToPtr(ConfigContainer.workCopy, bufPtr, false);
                Marshal.Copy(bufPtr, sourceArr2, 0, confSize);
                ConfigContainer.uploadCopy = (ConfigRaw)Marshal.PtrToStructure(bufPtr, typeof(ConfigRaw));
                Marshal.FreeHGlobal(bufPtr);

            }
            else if (ConfigContainerVer1.original.header.version == 1)
            {
                // Older layout: the same round trip from ConfigContainerVer1.workCopy into its
                // uploadCopy.
                int confSize = Marshal.SizeOf(ConfigContainerVer1.workCopy);
                byte[] sourceArr2 = new byte[confSize];
                IntPtr bufPtr = Marshal.AllocHGlobal(confSize);
                Marshal.StructureToPtr(ConfigContainerVer1.workCopy, bufPtr, false);
                Marshal.Copy(bufPtr, sourceArr2, 0, confSize);
                ConfigContainerVer1.uploadCopy = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr, typeof(ConfigRawVer1));
                Marshal.FreeHGlobal(bufPtr);
            }
            else
            {
                string firmware = Global.MelissaData.FirmwareVersionStr;
                int.TryParse(firmware.Split('.')[0], out int firmwareMajor);
                int.TryParse(firmware.Split('.')[1], out int firmwareMinor);
                if (firmwareMajor > 1 || firmwareMinor > 13)
                {
                    int confSize = Marshal.SizeOf(ConfigContainer.workCopy);
                    byte[] sourceArr2 = new byte[confSize];
                    IntPtr bufPtr = Marshal.AllocHGlobal(confSize);
                    Marshal.StructureToPtr(ConfigContainer.workCopy, bufPtr, false);
                    Marshal.Copy(bufPtr, sourceArr2, 0, confSize);
                    Marshal.FreeHGlobal(bufPtr);
                }
                else
                {
                    int confSize = Marshal.SizeOf(ConfigContainerVer1.workCopy);
                    byte[] sourceArr2 = new byte[confSize];
                    IntPtr bufPtr = Marshal.AllocHGlobal(confSize);
                    Marshal.StructureToPtr(ConfigContainerVer1.workCopy, bufPtr, false);
                    Marshal.Copy(bufPtr, sourceArr2, 0, confSize);
                    Marshal.FreeHGlobal(bufPtr);
                }
            }

            // With AccessLevel 0 the upload waits for the password prompt;
            // UploadConfig_PassInputed removes itself, so one entry starts one upload.
            if (AccessLevel == 0)
            {
                Global.mainWindow_VM.PasswordIsInputed += UploadConfig_PassInputed;
                Global.mainWindow_VM.OpenPassInputDialog();
            }
            else
            {
                UploadConfig_PassInputed();
            }
        }

        /// <summary>
        /// Runs once per subscription and does nothing while modbusMelissa is null.
        /// </summary>
        void UploadConfig_PassInputed()
        {
            Global.mainWindow_VM.PasswordIsInputed -= UploadConfig_PassInputed;
            modbusMelissa?.StartUploadConfig();
        }

        public void StartTimeSync()
        {
            if (!Global.IsEmulation)
            {
                modbusMelissa.StartTimeSync();
            }
        }

        public void StartSensorsPolling()
        {
            modbusMelissa.StartSensorsPolling();
        }

        /// <summary>
        /// Rebuilds the association list from the device's answer. sensorsMac and assocReqCount are
        /// parallel, so assocReqCount needs at least as many entries. Sensors already in a group
        /// are marked bound, and manual sensors are added after the reported ones.
        /// </summary>
        public void FormAssociateReqSensorsListFromRequest(UInt64[] sensorsMac, UInt16[] assocReqCount)
        {
            AssociateReqSensorsList.Clear();
            for (int i = 0; i < sensorsMac.Length; i++)
            {
                // Reported sensors are new objects with index -1 and only the MAC known.
                Sensor tempSensor = new Sensor(-1, 0, 0, sensorsMac[i]);
                tempSensor.isFromConfig = false;
                tempSensor.isInAssocList = true;
                tempSensor.AssocReqCount = assocReqCount[i];
                AssociateReqSensorsList.Add(tempSensor);
                if(ListOfGroups.FindSensorByMac(sensorsMac[i])!=null)
                {
                    tempSensor.IsBindedToGroup = true;
                }
            }

            if (ManualSensorsList.Count > 0)
            {
                foreach(var sens in ManualSensorsList)
                {
                    AssociateReqSensorsList.Add(sens);
                }
            }
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup tempGroup = ListOfGroups.GetGroup(i);
                for (int j = 0; j < tempGroup.SensorsList.Count; j++)
                {
                    Sensor tempSens = tempGroup.GetSensor(j);

                    for (int s = 0; s < sensorsMac.Length; s++)
                    {
                        if (tempSens.MacAddress == sensorsMac[s])
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies lost-connection bits to sensors. The bit position is id + 2 counted across
        /// 16-bit words: id 13 gives position 15, word 0 bit 15; id 14 gives position 16, word 1
        /// bit 0. A set bit means lost. A length mismatch changes nothing.
        /// </summary>
        public void SetConnectionsFlags(UInt16[] sensConnFlags, UInt32 length)
        {
            if (sensConnFlags.Length != length)
            {
                return;
            }
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
               SensorsGroup tempGroup =  ListOfGroups.GetGroup(i);
               for (int j = 0; j < tempGroup.SensorsCount; j++)
               {
                    Sensor tempSens = tempGroup.GetSensor(j);
                    if (tempSens.IsValidSensor())
                    {
                        int bitFrameIndex = (tempSens.id + 2) / 16;
                        int shiftVal = (tempSens.id + 2) % 16;
                        // A sensor needing word 5 or later ends the whole update, so sensors after
                        // it in group order keep their old state; ids up to 77 fit words 0 to 4.
                        if (bitFrameIndex > 4)
                        {
                            return;
                        }
                        int lostConnBit = sensConnFlags[bitFrameIndex] & (1 << shiftVal);

                        // A clear bit shows the temperature; a set bit shows the MAC address in
                        // its place.
                        tempSens.IsConnected = (lostConnBit == 0);
                        tempSens.TempVisible = (lostConnBit == 0) ? Visibility.Visible : Visibility.Hidden;
                        tempSens.MacAddressVisible = (lostConnBit != 0) ?  Visibility.Visible : Visibility.Hidden;
                    }
               }
            }
        }

        /// <summary>
        /// tempList is indexed by sensor id, so it must reach the highest id of any valid sensor.
        /// </summary>
        public void SetTemperatureOfSensors(float[] tempList, UInt32 length)
        {
            if (tempList.Length != length)
            {
                return;
            }
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup tempGroup = ListOfGroups.GetGroup(i);
                for (int j = 0; j < tempGroup.SensorsCount; j++)
                {
                    Sensor tempSens = tempGroup.GetSensor(j);
                    if (tempSens.IsValidSensor())
                    {
                        tempSens.Temperature = (tempList[tempSens.id]);
                    }
               }
            }
        }

        /// <summary>
        /// Sets each valid sensor's alarm state from two bit maps in one word array, both at
        /// position id + 2: overheat bits from word 0 and failure bits from word 4. For id 3 the
        /// position is 5, so word 0 bit 5 and word 4 bit 5 are read.
        /// </summary>
        public void SetOverheatSignOfSensors(ushort[] data, uint length)
        {
            if (data.Length != length)
            {
                return;
            }
            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup tempGroup = ListOfGroups.GetGroup(i);
                for (int j = 0; j < tempGroup.SensorsCount; j++)
                {
                    Sensor tempSens = tempGroup.GetSensor(j);
                    if (tempSens.IsValidSensor())
                    {
                        int bitFrameIndex = (tempSens.id + 2) / 16;
                        int shiftVal = (tempSens.id + 2) % 16;

                        if (bitFrameIndex > data.Length - 1)
                        {
                            return;
                        }
                        int overheatBit = data[bitFrameIndex] & ((1) << (shiftVal));//overheat sign
                        

                        bitFrameIndex = 4 + (tempSens.id + 2) / 16;
                        shiftVal = (tempSens.id + 2) % 16;
                        int failureBit = data[bitFrameIndex] & ((1) << (shiftVal));//failure sign
                        
                        // Failure wins over overheat: a failure bit gives EMERGENCY, an overheat
                        // bit alone gives WARNING, and neither gives NONE.
                        if ((overheatBit) > 0 && (failureBit) == 0)
                        {
                            tempSens.SignType = SignalizationType.WARNING;
                        }
                        if ((failureBit) > 0)
                        {
                            tempSens.SignType = SignalizationType.EMERGENCY;
                        }
                        if ((overheatBit) == 0 && (failureBit) == 0)
                        {
                            tempSens.SignType = SignalizationType.NONE;
                        }
                        
                    }
                }
            }
        }

        public void Update_BlinkerEvents(ushort[] data)
        {
        }

        /// <summary>
        /// Downloads the event log once: nothing in emulation, and nothing while isEventsDownloaded
        /// is true. The progress dialog gets CloseProgressDialog as its close callback.
        /// </summary>
        public void GetEventsLog()
        {
            if (Global.IsEmulation)
            {
                return;
            }
            if (!Global.eventsVM.isEventsDownloaded)
            {
                modbusMelissa.StartDownloadLog();
                Global.mainWindow_VM.ShowProgressBarDialog("m_DownloadingMessagesLog", modbusMelissa.CloseProgressDialog);
            }
        }

        /// <summary>
        /// Same one-time download for the measurement archive, guarded by
        /// isArchiveMeasureDownloaded.
        /// </summary>
        public void GetArchiveMeasure()
        {
            if (Global.IsEmulation)
            {
                return;
            }
            if (!Global.eventsVM.isArchiveMeasureDownloaded)
            {
                modbusMelissa.StartDownloadArchiveMeasure();
                Global.mainWindow_VM.ShowProgressBarDialog("m_DownloadingArchiveMeasure", modbusMelissa.CloseProgressDialog);
            }
        }

      

        /// <summary>
        /// Starts the FKIK reboot unless already in that mode. Returns false in emulation, on a
        /// wrong password or when the device refuses, and true when the mode starts or was already
        /// on.
        /// </summary>
        public bool RebootWithFKIK()
        {
            if (Global.IsEmulation)
                return false;
            if (!IsFKIKEnabled)
            {
                if (AccessLevel == 0)
                {
                    // With AccessLevel 0 the prompt opens and the password held in
                    // CurrentInputedPassword is then checked on the device.
                    Global.mainWindow_VM.OpenPassInputDialog();
                    var result = Global.deviceVM.modbusMelissa.CheckPassword((ushort)Global.mainWindow_VM.CurrentInputedPassword.GetPassword(), "m_PasswordCheck");
                    if (!result)
                    {
                        Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
                        return false;
                    }
                }
                if (modbusMelissa.RebootWithFkik() == false)
                {
                    Global.mainWindow_VM.ShowModalDialog("m_FkikNotStart");
                    return false;
                }
                else
                {
                    // Setting true does not run the panel reset in the setter, which acts only on
                    // the change to false.
                    IsFKIKEnabled = true;
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// The diagnostic download is started before the stats dialog for this sensor index opens.
        /// </summary>
        public void GetSensorsDiagStats(UInt16 index)
        {
            modbusMelissa.StartDownloadSensorsDiag(index);
            Global.mainWindow_VM.ShowSensorStatsDialog(index);
        }

        /// <summary>
        /// GetEventsLog downloads only while isEventsDownloaded is false.
        /// </summary>
        public void RefreshEvents()
        {
            Global.eventsVM.ClearEvents();
            GetEventsLog();
        }


        public void GetDeviceTime()
        {
            
        }




        /// <summary>
        /// Flips between Celsius and Fahrenheit everywhere: common settings, each group, each
        /// sensor's unit letter, the archive plot, the view and the events.
        /// </summary>
        public void ChangeCelsiumScale()
        {
            SensorsCommonSettings.IsCelsiumScale = !SensorsCommonSettings.IsCelsiumScale;

            for (int i = 0; i < ListOfGroups.Count; i++)
            {
                SensorsGroup temp = ListOfGroups.GetGroup(i);
                // Each group's flag is flipped on its own, so a group whose flag differed from the
                // common one keeps differing.
                temp.SensorIndividSettings.IsCelsiumScale = !temp.SensorIndividSettings.IsCelsiumScale;
                for (int j = 0; j < temp.SensorsCount; j++)
                {
                    // Unit letters follow the common flag, not the group flag.
                    temp.GetSensor(j).DeegreesMeas = SensorsCommonSettings.IsCelsiumScale ? "C" : "F";
                }
            }
            // Assigning the property persists the new scale to the registry.
            IsCelsiumScale = SensorsCommonSettings.IsCelsiumScale;
            ChangeDeegreesArchive();
            ArchiveMeasureModel.InvalidatePlot(true);
            Global.deviceView.ChangeDeegreesScale();
            Global.eventsVM.ChangeDegrees();
        }

        public void ChangeB301()
        {
            SensorsCommonSettings.IsB301Enabled = !SensorsCommonSettings.IsB301Enabled;
        }

        /// <summary>
        /// Sets the device-wide alarm indicator from the journal words; the array needs at least 29
        /// words, since words 12 and 28 are read.
        /// </summary>
        public void SetJournalSignalizationState(ushort[] wordArray, uint length)
        {
            if (wordArray.Length != length)
            {
                return;
            }
            // Word 12 holds overheat (bit 0) and warning (bit 1); word 28 bit 2 marks a sensor
            // failure and takes precedence. Word 12 = 3 with word 28 = 0 shows overheat; word 28 =
            // 4 shows failure whatever word 12 holds.
            ushort signWord = wordArray[12];
            ushort statusWord = wordArray[28];
            int overheatBit = signWord & (1 << 0);
            int warningBit = signWord & (1 << 1);
            if ((statusWord & (1 << 2)) > 0) //Анализ слова признака несправности датчиков
            {
                Global.deviceView.SetFailureSign();
            }
            else if (overheatBit > 0)
            {
                Global.deviceView.SetOverheatSign();
            }
            else if (warningBit > 0)
            {
                Global.deviceView.SetWarningSign();
            }
            else
            {
                Global.deviceView.SetNoneSignalization();
            }
        }

        /// <summary>
        /// Removes itself from PasswordIsInputed first, so when subscribed as a password handler it
        /// runs once; then asks the device to reset the alarms if a Modbus instance exists.
        /// </summary>
        public void ResetSignalization()
        {
            Global.mainWindow_VM.PasswordIsInputed -= Global.deviceVM.ResetSignalization;
            modbusMelissa?.StartResetSignalization();
        }

        /// <summary>
        /// Saves workCopy as raw bytes to a fixed file name in a Configs folder under the user's
        /// documents. When that folder holds 10 or more files, the one with the oldest write time
        /// is deleted first.
        /// </summary>
        public void SaveConfigToFile()
        {
            string mainPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";
            if (!System.IO.Directory.Exists(mainPath))
            {
                System.IO.Directory.CreateDirectory(mainPath);
            }

            mainPath = mainPath += "Configs\\";
            if (!System.IO.Directory.Exists(mainPath))
            {
                System.IO.Directory.CreateDirectory(mainPath);
            }

            string[] filePaths = Directory.GetFiles(mainPath);
            int oldFilesIndex = 0;
            DateTime oldestDateFile = DateTime.Now;
            if (filePaths.Length >= 10)
            {
                for (int i = 0; i < filePaths.Length; i++)
                {
                    DateTime tempDateTime = File.GetLastWriteTime(filePaths[i]);
                    // The search starts from the current time, so only files written earlier can
                    // be picked; if none is earlier, the first path is deleted.
                    if (DateTime.Compare(oldestDateFile, tempDateTime) > 0)
                    {
                        oldestDateFile = tempDateTime;
                        oldFilesIndex = i;
                    }
                }
                File.Delete(filePaths[oldFilesIndex]);
            }

            // The name is fixed, so each save overwrites the previous file of that name.
            string filename = mainPath + "Melisa.cfg";
            try
            {
                using (System.IO.FileStream fs2 = System.IO.File.Create(filename))
                {
                    // workCopy is marshalled as it is; callers that want the model included
                    // refresh workCopy first, as ConfigToByte does.
                    int size = Marshal.SizeOf(typeof(ConfigRaw));
                    byte[] buff = new byte[size];
                    IntPtr bufPtr = Marshal.AllocHGlobal(size);
                    Marshal.StructureToPtr(ConfigContainer.workCopy, bufPtr, false);
                    Marshal.Copy(bufPtr, buff, 0, size);
                    Marshal.FreeHGlobal(bufPtr);
                    fs2.Write(buff, 0, size);
                }
            }
            catch
            {
                // Any failure to create or write the file is ignored.
                return;
            }
        }

        /// <summary>
        /// Refreshes workCopy from the model and returns its marshalled bytes, the format
        /// ByteToConfig reads back.
        /// </summary>
        public byte[] ConfigToByte()
        {
            InitConfigFromModel(ref ConfigContainer.workCopy);
            int size = Marshal.SizeOf(typeof(ConfigRaw));
            byte[] buff = new byte[size];
            IntPtr bufPtr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(ConfigContainer.workCopy, bufPtr, false);
            Marshal.Copy(bufPtr, buff, 0, size);
            Marshal.FreeHGlobal(bufPtr);
            return buff;
        }

        /// <summary>
        /// Older-layout counterpart of ConfigToByte.
        /// </summary>
        public byte[] ConfigToByteVer1()
        {
            InitConfigFromModelVer1(ref ConfigContainerVer1.workCopy);
            int size = Marshal.SizeOf(typeof(ConfigRawVer1));
            byte[] buff = new byte[size];
            IntPtr bufPtr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(ConfigContainerVer1.workCopy, bufPtr, false);
            Marshal.Copy(bufPtr, buff, 0, size);
            Marshal.FreeHGlobal(bufPtr);
            return buff;
        }

        /// <summary>
        /// Loads a version-2 configuration from bytes: the same bytes become original, workCopy and
        /// tempCopy as three independent structures, so editing workCopy leaves original intact for
        /// CheckIsConfigChanged. Then the group list is rebuilt. configBuff must hold at least the
        /// size of ConfigRaw; extra bytes are ignored.
        /// </summary>
        public void ByteToConfig(byte[] configBuff)
		{
			try
			{
				// Errors while clearing are ignored; each structure is replaced below in any case.
				ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
				ConfigContainer.ClearRaw(ref ConfigContainer.original);
				ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
			}
			catch (Exception ex)
			{

			}
			int size = Marshal.SizeOf(typeof(ConfigRaw));
			IntPtr bufPtr1 = Marshal.AllocHGlobal(size);
			IntPtr bufPtr2 = Marshal.AllocHGlobal(size);
			IntPtr bufPtr3 = Marshal.AllocHGlobal(size);
			// Each copy gets its own unmanaged buffer, and all three are freed once the structures
			// are built.
			Marshal.Copy(configBuff, 0, bufPtr1, size);
			ConfigContainer.original = (ConfigRaw)Marshal.PtrToStructure(bufPtr1, typeof(ConfigRaw));

			Marshal.Copy(configBuff, 0, bufPtr2, size);
			ConfigContainer.workCopy = (ConfigRaw)Marshal.PtrToStructure(bufPtr2, typeof(ConfigRaw));

			Marshal.Copy(configBuff, 0, bufPtr3, size);
			ConfigContainer.tempCopy = (ConfigRaw)Marshal.PtrToStructure(bufPtr3, typeof(ConfigRaw));

			Marshal.FreeHGlobal(bufPtr1);
			Marshal.FreeHGlobal(bufPtr2);
			Marshal.FreeHGlobal(bufPtr3);

			// Groups are cleared before the rebuild, since InitModelFromConfig only adds.
			ListOfGroups.Clear();
			InitModelFromConfig(ConfigContainer.workCopy);
        }

        /// <summary>
        /// Like ByteToConfig, but tempCopy is replaced only in emulation, and every group and
        /// sensor is then flagged as edited.
        /// </summary>
        public void ImportByteToConfig(byte[] configBuff)
        {
	        try
	        {
		        ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
		        ConfigContainer.ClearRaw(ref ConfigContainer.original);
		        if (Global.IsEmulation)
					ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
	        }
	        catch (Exception ex)
	        {

	        }
	        
            int size = Marshal.SizeOf(typeof(ConfigRaw));
            IntPtr bufPtr1 = Marshal.AllocHGlobal(size);
            IntPtr bufPtr2 = Marshal.AllocHGlobal(size);
            IntPtr bufPtr3 = Marshal.AllocHGlobal(size);
            Marshal.Copy(configBuff, 0, bufPtr1, size);
            ConfigContainer.original = (ConfigRaw)Marshal.PtrToStructure(bufPtr1, typeof(ConfigRaw));

            Marshal.Copy(configBuff, 0, bufPtr2, size);
            ConfigContainer.workCopy = (ConfigRaw)Marshal.PtrToStructure(bufPtr2, typeof(ConfigRaw));

			if (Global.IsEmulation)
			{
				Marshal.Copy(configBuff, 0, bufPtr3, size);
				ConfigContainer.tempCopy = (ConfigRaw)Marshal.PtrToStructure(bufPtr3, typeof(ConfigRaw));
			}

            Marshal.FreeHGlobal(bufPtr1);
            Marshal.FreeHGlobal(bufPtr2);
            Marshal.FreeHGlobal(bufPtr3);

            // The model is rebuilt from the new workCopy before the edit flags are set on it.
            ListOfGroups.Clear();
            InitModelFromConfig(ConfigContainer.workCopy);
            foreach(var group in ListOfGroups.GroupList)//needed for ParceMelissaMemory upload method
            {
                group.IsEdited = true;
                foreach(Sensor sens in group.SensorsList)
                {
                    sens.IsEdited = true;
                }
            }
        }

        /// <summary>
        /// Older-layout counterpart of ByteToConfig.
        /// </summary>
        public void ByteToConfigVer1(byte[] configBuff)
        {
            try
            {
                ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.workCopy);
                ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.original);
                ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.tempCopy);
            }
            catch (Exception ex)
            {

            }
            int size = Marshal.SizeOf(typeof(ConfigRawVer1));
            IntPtr bufPtr1 = Marshal.AllocHGlobal(size);
            IntPtr bufPtr2 = Marshal.AllocHGlobal(size);
            IntPtr bufPtr3 = Marshal.AllocHGlobal(size);
            Marshal.Copy(configBuff, 0, bufPtr1, size);
            ConfigContainerVer1.original = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr1, typeof(ConfigRawVer1));

            Marshal.Copy(configBuff, 0, bufPtr2, size);
            ConfigContainerVer1.workCopy = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr2, typeof(ConfigRawVer1));

            Marshal.Copy(configBuff, 0, bufPtr3, size);
            ConfigContainerVer1.tempCopy = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr3, typeof(ConfigRawVer1));

            Marshal.FreeHGlobal(bufPtr1);
            Marshal.FreeHGlobal(bufPtr2);
            Marshal.FreeHGlobal(bufPtr3);

            ListOfGroups.Clear();
            InitModelFromConfigVer1(ConfigContainerVer1.workCopy);
        }

        /// <summary>
        /// Older-layout counterpart of ImportByteToConfig, without the edit flags.
        /// </summary>
        public void ImportByteToConfigVer1(byte[] configBuff)
        {
            try
            {
                ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.workCopy);
                ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.original);
                if (Global.IsEmulation)
                    ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.tempCopy);
            }
            catch (Exception ex)
            {

            }

            int size = Marshal.SizeOf(typeof(ConfigRawVer1));
            IntPtr bufPtr1 = Marshal.AllocHGlobal(size);
            IntPtr bufPtr2 = Marshal.AllocHGlobal(size);
            IntPtr bufPtr3 = Marshal.AllocHGlobal(size);
            Marshal.Copy(configBuff, 0, bufPtr1, size);
            ConfigContainerVer1.original = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr1, typeof(ConfigRawVer1));

            Marshal.Copy(configBuff, 0, bufPtr2, size);
            ConfigContainerVer1.workCopy = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr2, typeof(ConfigRawVer1));

            if (Global.IsEmulation)
            {
                Marshal.Copy(configBuff, 0, bufPtr3, size);
                ConfigContainerVer1.tempCopy = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr3, typeof(ConfigRawVer1));
            }
            Marshal.FreeHGlobal(bufPtr1);
            Marshal.FreeHGlobal(bufPtr2);
            Marshal.FreeHGlobal(bufPtr3);

            ListOfGroups.Clear();
            InitModelFromConfigVer1(ConfigContainerVer1.workCopy);
        }

        /// <summary>
        /// Reads older-layout bytes into the workCopy and tempCopy of ConfigContainerVer1, leaving
        /// its original as it was, then calls ConfigContainer.ConvertConfig and builds the model
        /// from the version-2 ConfigContainer.workCopy.
        /// </summary>
        public void ByteToConfigConverter(byte[] configBuff)
        {
            int size = Marshal.SizeOf(typeof(ConfigRawVer1));
            IntPtr bufPtr1 = Marshal.AllocHGlobal(size);
            IntPtr bufPtr2 = Marshal.AllocHGlobal(size);
            IntPtr bufPtr3 = Marshal.AllocHGlobal(size);
            Marshal.Copy(configBuff, 0, bufPtr2, size);
            ConfigContainerVer1.workCopy = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr2, typeof(ConfigRawVer1));

            Marshal.Copy(configBuff, 0, bufPtr3, size);
            ConfigContainerVer1.tempCopy = (ConfigRawVer1)Marshal.PtrToStructure(bufPtr3, typeof(ConfigRawVer1));
            
            
            Marshal.FreeHGlobal(bufPtr1);
            Marshal.FreeHGlobal(bufPtr2);
            Marshal.FreeHGlobal(bufPtr3);

            ListOfGroups.Clear();
            ConfigContainer.ConvertConfig();
            InitModelFromConfig(ConfigContainer.workCopy);
        }

        /// <summary>
        /// Integer division: 115200 gives 5, 19200 gives 30, 9600 gives 60, and 38400 gives 15
        /// because 115200 / 38400 is 3. Rates above 115200 give 0, and a zero rate throws
        /// DivideByZeroException.
        /// </summary>
        public float GetDisconnectTime()
        {
            return 5 * (115200 / Global.MelissaData.baudRate);
        }

        /// <summary>
        /// Fixed value of 60.
        /// </summary>
        public float GetPassTimeoutTime()
        {
            return 60;
        }

        private void  DownloadUserGuideFromWeb(string remoteUri, string dir, string fileName, bool isFileAlreadyExist = false)
        {
            var myWebClient = new WebClient();
            string myStringWebResource = remoteUri + fileName;
            Console.WriteLine("Downloading File \"{0}\" from \"{1}\" .......\n\n", fileName, myStringWebResource);
            isDownloadUserGuideSucces = false;
            isDownloadUserGuideStopped = false;
            string userGuideDefName = "userGuide.pdf";
            if (!isFileAlreadyExist)
            {
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        myWebClient.DownloadFile(myStringWebResource, dir + fileName);
                        isDownloadUserGuideSucces = true;
                    }
                    catch (Exception ex)
                    {
                        isDownloadUserGuideSucces = false;
                    }
                    if (isDownloadUserGuideSucces)
                    {
                        
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();

                        });
                        if (File.Exists(dir + userGuideDefName))
                        {
                            try
                            {
                                File.Delete(dir + userGuideDefName);
                                File.Copy(dir + fileName, dir + userGuideDefName);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            File.Copy(dir + fileName, dir + userGuideDefName);
                        }
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            PdfViewer pdfViewer= new PdfViewer();
                            pdfViewer.ShowDialog();
                        });
                    }
                    else
                    {
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();
                            Global.mainWindow_VM.ShowModalDialog("m_userGuideDownloadError");
                        });
                    }
                    isDownloadUserGuideStopped = true;
                }).Start();

                Global.mainWindow_VM.CloseModalDialog();
                Global.mainWindow_VM.ShowModalDialog("m_userGuideDownload");
            }
        }

        /// <summary>
        /// Opens the user guide. A background thread checks connectivity, downloads the guide into
        /// the working directory and opens it through the shell, falling back to the copy in the
        /// working directory when the download fails. isInProcess and the disabled button block a
        /// second call only until this method returns, not until the thread ends.
        /// </summary>
        public void ShowUserGuide()
        {
            if (isInProcess)
            {
                return;
            }
            isInProcess = true;
            Global.deviceView.UserGuideBtn.IsEnabled = false;
            string guideVersion = ConfigurationManager.AppSettings.Get("guideVersion");
            if (Global.testVerString != "")
            {
                guideVersion = Global.testVerString;
            }
            var tempVerArr = guideVersion.Split('.');
            
            int[] numberVerOnline = new int[tempVerArr.Length];
            int[] numberVerOffline = new int[tempVerArr.Length];

            for (int i = 0; i < numberVerOnline.Length; i++)
            {
                try
                {
                    numberVerOnline[i] = System.Convert.ToInt32(tempVerArr[i]);
                    numberVerOffline[i] = numberVerOnline[i];
                }
                catch
                {

                }
            }

            int isGuideActual = 1;
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            path = path + "docs\\";

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            string fileNameToDownload;
            if (isGuideActual == 1 )
            {
                fileNameToDownload = "RE-Melissa.pdf";
                // The thread carries the download; its outcome lands in isDownloadUserGuideSucces
                // and isDownloadUserGuideStopped.
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        var myWebClient = new WebClient();
                        myWebClient.DownloadString("https://dns.google/");//for check connection
                        myWebClient.DownloadFile("https://vendor.example/wp-content/uploads/2022/12/RE-Melissa.pdf", fileNameToDownload);
                        isDownloadUserGuideSucces = true;
                    }
                    catch (Exception ex)
                    {
                        isDownloadUserGuideSucces = false;
                    }
                    try
                    {
                        if (isDownloadUserGuideSucces)
                        {
                            // UseShellExecute hands the file to the program associated with its
                            // type.
                            Process.Start(new ProcessStartInfo(fileNameToDownload) { UseShellExecute = true });
                        }
                        else
                        {
                            Process.Start(new ProcessStartInfo(Directory.GetCurrentDirectory() + "\\RE-Melissa.pdf") { UseShellExecute = true });
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    isDownloadUserGuideStopped = true;
                }).Start();
                

            }
            if (!isDownloadUserGuideSucces)
            {
                Process.Start(new ProcessStartInfo(Directory.GetCurrentDirectory() + "\\RE-Melissa.pdf") { UseShellExecute = true });
            }

            Global.deviceView.UserGuideBtn.IsEnabled = true;
            isInProcess = false;
        }

        /// <summary>
        /// Builds the archive plot with three axes in a fixed order: Axes[0] time at the bottom,
        /// Axes[1] temperature on the left, Axes[2] a category axis on top used for its title.
        /// Other methods index the axes by number, so the order of Add matters.
        /// </summary>
        public PlotModel CreateModel()
        {
            var model = new PlotModel
            {
                PlotType = PlotType.XY,
                PlotAreaBorderThickness = new OxyThickness(0),
            };

            // X values are Unix milliseconds; labels come from FormatArchiveTime, and values of
            // zero or less get no label.
            LinearAxis horizontalAxis = new LinearAxis()
            {
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Automatic,
                MajorGridlineThickness = 1,
                Title = "",
                TitleColor = OxyColors.Gray,
                TitleFontSize = 26,
                TitlePosition = 0,
                TitleClippingLength = 0.2,
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                MinimumPadding = 0,
                IntervalLength = 110,
                AbsoluteMinimum = 0,
                AxislineThickness = 1.5,
                AxislineColor = OxyColors.Gray,
                AxislineStyle = LineStyle.Solid,
                PositionAtZeroCrossing = true,
                LabelFormatter = (index) => index > 0 ? FormatArchiveTime(index, null) : string.Empty,
            };

            // Temperature can be panned or zoomed only within -30..130 and starts at 0..130.
            LinearAxis verticalAxis = new LinearAxis()
            {
                Title = "",
                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Automatic,
                MajorGridlineThickness = 1,
                Position = OxyPlot.Axes.AxisPosition.Left,
                AbsoluteMinimum = -30,
                AbsoluteMaximum = 130,
                MinimumPadding = 0,
                AxislineColor = OxyColors.Gray,
                AxislineThickness = 1.5,
                AxislineStyle = LineStyle.Solid,
                PositionAtZeroCrossing = true,
                Minimum = 0,
                Maximum = 130,
            };

            // No line, ticks or grid and no panning; only its title shows.
            var otherAxis = new CategoryAxis()
            {
                Title = "",
                TitleColor = OxyColors.Gray,
                Position = OxyPlot.Axes.AxisPosition.Top,
                AxislineStyle = LineStyle.None,
                AxislineThickness = 0,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                TickStyle = OxyPlot.Axes.TickStyle.None,
                PositionAtZeroCrossing = true,
                TitlePosition = 0.05,
                TitleFontSize = 26,
                AxisTitleDistance = -15,
                IsPanEnabled = false,                        
            };

            // Added in this order so the indexes 0, 1 and 2 used elsewhere hit time, temperature
            // and title.
            model.Axes.Add(horizontalAxis);
            model.Axes.Add(verticalAxis);
            model.Axes.Add(otherAxis);
            return model;
        }

        /// <summary>
        /// Replaces all series with 32 fresh hidden lines, one per sensor channel;
        /// InitArchiveMeasure adds them to the model and fills them.
        /// </summary>
        public void InitLines()
        {
            lines.Clear();
            ArchiveMeasureModel.Series.Clear();
            for (int i = 0; i < 32; ++i)
            {
                // The tracker text uses {Y_Farh} and {Date}, which are properties of
                // CustomDataPoint; ChangeDeegreesArchive replaces this text for the current scale.
                CustomLineSeries lineSerie = new CustomLineSeries
                {
                    StrokeThickness = 2,
                    InterpolationAlgorithm = InterpolationAlgorithms.CatmullRomSpline,
                    IsVisible = false,
                    CanTrackerInterpolatePoints = false,
                    TrackerFormatString = "Номер датчика: {0}\nT°С: {4}°С\nT°F: {Y_Farh}°F\nДата и время: {Date}"
                };
                lines.Add(lineSerie);
            }
        }

        /// <summary>
        /// Reset drops any zoom before the new bounds on the temperature axis apply.
        /// </summary>
        public void SetMinMaxScaleTemp(double min, double max)
        {
            archiveMeasureModel.Axes[1].Reset();
            archiveMeasureModel.Axes[1].Minimum = min;
            archiveMeasureModel.Axes[1].Maximum = max;
            archiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Same for the time axis, whose bounds are Unix milliseconds.
        /// </summary>
        public void SetMinMaxScaleDate(double min, double max)
        {
            archiveMeasureModel.Axes[0].Reset();
            archiveMeasureModel.Axes[0].Minimum = min;
            archiveMeasureModel.Axes[0].Maximum = max;
            archiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Empties the point lists but keeps the series and their gray companions.
        /// </summary>
        public void ClearDataLines()
        {
            foreach(var serie in this.lines)
            {
                serie.dataPoints.Clear();
            }
        }

        /// <summary>
        /// Record time in Unix milliseconds: timeStemp plus timeOffset seconds, so timeStemp
        /// 1,000,000 with offset 3 gives 1,003,000. A sum past the upper limit returns 0, which
        /// InitArchiveMeasure treats as no valid time.
        /// </summary>
        private static long ArchiveTimeMs(ArchiveMeasureSensors record)
        {
            ulong ms = record.timeStemp + record.timeOffset * 1000UL;
            if (ms > (ulong)ArchiveUnixMsMax) return 0;   // > 9999-12-31Z → clamp to epoch
            return (long)ms;
        }

        /// <summary>
        /// Formats Unix milliseconds as UTC text; NaN, infinities and values outside the DateTime
        /// range give an empty string. 0 with format yyyy_MM_dd HH.mm.ss gives 1970_01_01 00.00.00;
        /// a null format uses the current culture's default.
        /// </summary>
        private static string FormatArchiveTime(double ms, string format)
        {
            if (double.IsNaN(ms) || double.IsInfinity(ms)
                || ms < ArchiveUnixMsMin || ms > ArchiveUnixMsMax)
                return string.Empty;
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(ms)).UtcDateTime;
            return format != null ? dt.ToString(format) : dt.ToString();
        }

        /// <summary>
        /// Draws the whole archive from ListArchiveMeasureSensors. The list is walked from its last
        /// record to its first, so the last record is the earliest point. An empty list shows an
        /// error dialog and draws nothing.
        /// </summary>
        public void InitArchiveMeasure()
        {
            if (ListArchiveMeasureSensors.Count == 0)
            {
                // BeginInvoke queues the dialog on the UI thread and returns at once.
                Application.Current?.Dispatcher.BeginInvoke((Action)(() => {
                    Global.mainWindow_VM.ShowModalDialog("m_ArchiveMeasureError");
                }));
                return;
            }

            // Fresh lines are built and their tracker text set for the current scale before any
            // data goes in.
            InitLines();
            ChangeDeegreesArchive();
            int step = 0;

            // Each line and its gray dashed companion are both added, giving 64 series.
            foreach (var serie in this.lines)
            {
                archiveMeasureModel.Series.Add(serie);
                archiveMeasureModel.Series.Add(serie.lineConnGray);
            }

            // При некорректных UnixMs (12.03.2001 и т.п.) берём диапазон из фактических данных,
            // иначе X=0 схлопывает датчики в одну точку слева.
            long minMs = long.MaxValue;
            long maxMs = long.MinValue;
            // The range is taken from valid times only; times of 0 or less, including the 0 from
            // ArchiveTimeMs, are skipped.
            for (int i = 0; i < ListArchiveMeasureSensors.Count; ++i)
            {
                long ms = ArchiveTimeMs(ListArchiveMeasureSensors[i]);
                if (ms <= 0) continue;
                if (ms < minMs) minMs = ms;
                if (ms > maxMs) maxMs = ms;
            }

            // With no valid time at all, the ends of the list are used instead, swapped when in
            // reverse order.
            if (minMs == long.MaxValue)
            {
                // все даты вне диапазона DateTimeOffset — подстраховка старой логикой
                minMs = ArchiveTimeMs(ListArchiveMeasureSensors[ListArchiveMeasureSensors.Count - 1]);
                maxMs = ArchiveTimeMs(ListArchiveMeasureSensors[0]);
                if (maxMs < minMs) { var t = minMs; minMs = maxMs; maxMs = t; }
            }

            // The time axis starts at the earliest time and runs 10 days past the latest: 1000 *
            // 60 * 60 * 24 * 10 = 864,000,000 ms, which still fits an int.
            archiveMeasureModel.Axes[0].AbsoluteMinimum = minMs;
            archiveMeasureModel.Axes[0].AbsoluteMaximum = maxMs + 1000 * 60 * 60 * 24 * 10;
            archiveMeasureModel.Axes[0].Minimum = minMs;
            archiveMeasureModel.Axes[0].Maximum = maxMs + 1000 * 60 * 60 * 24 * 10;

            // Saved so ReturnToDefaultData can restore this view.
            defaultAbsoluteMinDate = archiveMeasureModel.Axes[0].AbsoluteMinimum;
            defaultAbsoluteMaxDate = archiveMeasureModel.Axes[0].AbsoluteMaximum;

            // Each line starts with two equal points at the earliest record; a reading of -128
            // becomes 0 here rather than a gap. ExportPlotToCsv skips these first two points.
            for (int i = 0; i < lines.Count; ++i)
            {
                int tempVal = ListArchiveMeasureSensors[ListArchiveMeasureSensors.Count - 1].temperatureArray[i];
                long firstMs = ArchiveTimeMs(ListArchiveMeasureSensors[ListArchiveMeasureSensors.Count - 1]);
                lines[i].dataPoints.Add(new CustomDataPoint(firstMs, tempVal == -128 ? 0 : tempVal));
                lines[i].dataPoints.Add(new CustomDataPoint(firstMs, tempVal == -128 ? 0 : tempVal));
                lines[i].ItemsSource = lines[i].dataPoints;
                lines[i].Title = (i + 1).ToString();
            }
            // From the earliest record to the latest, every line gets one point per record plus
            // the same gap points, so all lines end with the same number of points.
            for (int i = ListArchiveMeasureSensors.Count - 1; i >= 0; i--)
            {
                for (int j = 0; j < lines.Count; j++)
                {
                    int tempZeroVal = ListArchiveMeasureSensors[i].temperatureArray[j];
                    if (i != ListArchiveMeasureSensors.Count - 1)
                    {
                        // A step from 10:00 to 10:20 is 1,200,000 ms, above the 900,000 ms (15
                        // minutes) limit.
                        long prevMs = ArchiveTimeMs(ListArchiveMeasureSensors[i + 1]);
                        long currMs = ArchiveTimeMs(ListArchiveMeasureSensors[i]);
                        long stepValue = currMs - prevMs;
                        if (stepValue > 1000 * 60 * 15)
                        {
                            // A NaN point midway breaks the line across the gap, and the gray
                            // companion gets the values on either side followed by NaN, so its
                            // dashed segment bridges only this gap. The companion starts hidden,
                            // as CustomLineSeries builds it.
                            lines[j].dataPoints.Add(new CustomDataPoint(prevMs + stepValue / 2.0, double.NaN));
                            CustomLineSeries dashedLine = new CustomLineSeries
                            {
                                Color = OxyColors.Gray,
                                StrokeThickness = 2,
                                LineStyle = LineStyle.Dash,
                                TrackerFormatString = "Мелисса недоступна"
                            };
                            lines[j].lineConnGray.Points.Add(new DataPoint(prevMs, ListArchiveMeasureSensors[i + 1].temperatureArray[j] == -128 ? double.NaN : ListArchiveMeasureSensors[i + 1].temperatureArray[j]));
                            lines[j].lineConnGray.Points.Add(new DataPoint(currMs, ListArchiveMeasureSensors[i].temperatureArray[j] == -128 ? double.NaN : ListArchiveMeasureSensors[i].temperatureArray[j]));
                            lines[j].lineConnGray.Points.Add(new DataPoint(currMs, double.NaN));

                            archiveMeasureModel.Series.Add(dashedLine);
                        }
                        else if (stepValue < 0)
                        {
                            // Time going backwards also breaks the line, with a NaN at the
                            // previous time.
                            lines[j].dataPoints.Add(new CustomDataPoint(prevMs, double.NaN));
                        }
                    }
                    // -128 marks a missing reading and becomes a gap (NaN).
                    lines[j].dataPoints.Add(new CustomDataPoint(ArchiveTimeMs(ListArchiveMeasureSensors[i]), ListArchiveMeasureSensors[i].temperatureArray[j] == -128 ? double.NaN : tempZeroVal));
                    lines[j].ItemsSource = lines[j].dataPoints;
                }
                step += 2;
            }
            archiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Restores the time range computed by the last InitArchiveMeasure; does nothing before the
        /// archive is downloaded.
        /// </summary>
        public void ReturnToDefaultData()
        {
            if (!Global.eventsVM.isArchiveMeasureDownloaded)
            {
                return;
            }
            archiveMeasureModel.Axes[0].Reset();
            archiveMeasureModel.Axes[0].Minimum = defaultAbsoluteMinDate;
            archiveMeasureModel.Axes[0].Maximum = defaultAbsoluteMaxDate;
            archiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Shows the last 24 hours ending now. Both ends are milliseconds from the 1970 epoch by
        /// DateTime subtraction, and the start has its sub-second part dropped.
        /// </summary>
        public void ReturnPerDay()
        {
            if (!Global.eventsVM.isArchiveMeasureDownloaded)
            {
                return;
            }
            DateTime endDate = DateTime.Now;
            var dateTime = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, endDate.Second);
            dateTime = dateTime.AddDays(-1);
            archiveMeasureModel.Axes[0].Reset();
            archiveMeasureModel.Axes[0].Minimum = (long)(dateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            archiveMeasureModel.Axes[0].Maximum = (long)(endDate - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            archiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Same as ReturnPerDay with a window of ten days.
        /// </summary>
        public void ReturnPerTenDays()
        {
            if (!Global.eventsVM.isArchiveMeasureDownloaded)
            {
                return;
            }
            DateTime endDate = DateTime.Now;
            var dateTime = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, endDate.Second);
            dateTime = dateTime.AddDays(-10);
            archiveMeasureModel.Axes[0].Reset();
            archiveMeasureModel.Axes[0].Minimum = (long)(dateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            archiveMeasureModel.Axes[0].Maximum = (long)(endDate - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            archiveMeasureModel.InvalidatePlot(true);

        }

        /// <summary>
        /// Appends newer records to every line, last element first as in InitArchiveMeasure. When
        /// no archive was loaded yet, the list is adopted and InitArchiveMeasure rebuilds every
        /// line, which discards the points just appended and redraws from the list.
        /// </summary>
        public void UpdateArchiveMeasure(List<ArchiveMeasureSensors> archiveMeasureSensors)
        {
            for (int i = archiveMeasureSensors.Count - 1; i >= 0; --i)
            {
                for (int j = 0; j < lines.Count; ++j)
                {
                    int tempVal = archiveMeasureSensors[i].temperatureArray[j];
                    lines[j].dataPoints.Add(new CustomDataPoint(ArchiveTimeMs(archiveMeasureSensors[i]), archiveMeasureSensors[i].temperatureArray[j] == -128 ? double.NaN : tempVal));
                }
            }
            if (ListArchiveMeasureSensors.Count == 0)
            {
                ListArchiveMeasureSensors = archiveMeasureSensors;
                InitArchiveMeasure();
            }

            archiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Switches axis labels, tracker text and the unit caption between Celsius and Fahrenheit
        /// according to SensorsCommonSettings.IsCelsiumScale. Data stay in Celsius; only the text
        /// changes.
        /// </summary>
        public void ChangeDeegreesArchive()
        {
            if (SensorsCommonSettings.IsCelsiumScale == true)
            {
                // In Celsius, zero and negative ticks get no label.
                archiveMeasureModel.Axes[1].LabelFormatter = (index) => index > 0 ? index.ToString() : string.Empty;
                foreach (CustomLineSeries lineSeries in lines)
                {
                    lineSeries.TrackerFormatString = "Номер датчика: {0}\nT°С: {4}°С\nДата и время: {Date}";
                }
                // The caption is a view control, so it is set on the UI thread.
                Application.Current?.Dispatcher.BeginInvoke((Action)(() => {
                    Global.deviceView.ScalingTempEdit.Content = "T °С";
                }));
            }
            else
            {
                // In Fahrenheit every tick is converted as C * 9 / 5 + 32: 100 shows 212, 0 shows
                // 32 and -30 shows -22.
                archiveMeasureModel.Axes[1].LabelFormatter = (index) => ((index) * 9f / 5f + 32).ToString();
                foreach (CustomLineSeries lineSeries in lines)
                {
                    lineSeries.TrackerFormatString = "Номер датчика: {0}\nT°F: {Y_Farh}°F\nДата и время: {Date}";
                }
                Application.Current?.Dispatcher.BeginInvoke((Action)(() =>
                {
                    Global.deviceView.ScalingTempEdit.Content = "T °F";
                }));
            }
        }
        public void EditScalingTemp()
        {
        }

        /// <summary>
        /// Writes all lines to a semicolon-separated UTF-8 file in an ArchiveMeasure folder under
        /// the user's documents and opens that folder. Any failure is only logged at debug level.
        /// </summary>
        public void ExportPlotToCsv()
        {
            try
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Melissa\\";
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                path = path + "ArchiveMeasure\\";

                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                // The file name joins the first point's date with the current time, where hh is
                // the 12-hour clock. lines[0] must have points, or the indexing throws and is
                // logged.
                using (var writer = new StreamWriter(path + $"{lines[0].dataPoints[0].Date} - {DateTime.Now.ToString("yyyy_MM_dd hh.mm.ss")}.csv", false, Encoding.UTF8))
                {
                    writer.Write("Дата;");
                    for (int i = 0; i < lines.Count; i++)
                    {
                        writer.Write(((i + 1).ToString() + ";"));
                    }
                    writer.WriteLine();
                    // Rows start at point 2 to skip the two seed points from InitArchiveMeasure;
                    // every line has the same count, so row i lines up across the columns.
                    for (int i = 2; i < lines[0].dataPoints.Count; i++)
                    {
                        writer.Write(lines[0].dataPoints[i].Date + ";");
                        for(int j = 0; j < lines.Count; j++)
                        {
                            double val = lines[j].dataPoints[i].Y;
                            // Gaps are written as -, numbers in the current culture's format.
                            writer.Write(double.IsNaN(val) ? "-;" : val + ";");
                        }
                        writer.WriteLine();
                    }
                }
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Global.Logger.Debug(ex.ToString());
            }
        }

        /// <summary>
        /// A line series whose points live in dataPoints, used as ItemsSource, with a gray dashed
        /// companion for gaps that starts hidden.
        /// </summary>
        public class CustomLineSeries : LineSeries
        {
            public List<CustomDataPoint> dataPoints;
            public LineSeries lineConnGray;
            public CustomLineSeries() : base()
            {
                dataPoints = new List<CustomDataPoint>();
                lineConnGray = new OxyPlot.Series.LineSeries
                {
                    Color = OxyColors.Gray,
                    StrokeThickness = 2,
                    LineStyle = LineStyle.Dash,
                    TrackerFormatString = "Мелисса недоступна",
                    IsVisible = false
                };
            }
        }

        /// <summary>
        /// Point type for the archive lines; OxyPlot reads X and Y through GetDataPoint, and the
        /// tracker reads Date and Y_Farh by name.
        /// </summary>
        public class CustomDataPoint : IDataPointProvider
        {
            public double X { get; set;}
            public string Date
            {
                // X is Unix milliseconds; FormatArchiveTime gives an empty string for out-of-range
                // values.
                get { return FormatArchiveTime(X, "yyyy_MM_dd HH.mm.ss"); }
            }
            public string Y_Farh
            { 
                // Y is Celsius: 25 gives 77.
                get {  return (Y * 9 / 5 + 32).ToString(); }
            }
            public double Y { get; set;}
            public string Description { get; set; }

            public DataPoint GetDataPoint()
            {
                return new DataPoint(X, Y);
            }

            public CustomDataPoint(double x, double y) 
            { 
                this.X = x; 
                this.Y = y; 
            }
        }

        /// <summary>
        /// Read from the registry once, in the constructor.
        /// </summary>
        public bool Debug
        {
            get { return debugKey;}
        }
        /// <summary>
        /// FKIK controls show only with the debug flag, outside emulation, and with firmware whose
        /// major is above 1 or whose minor is at least 19: 1.19 and 2.0 qualify, 1.18 does not.
        /// </summary>
        public bool IsShouldFKIKShow
        {
            get
            {
                bool temp = false;
                if (InfoModel.FirmwareString != null)
                {
                    int.TryParse(InfoModel.FirmwareString.Split('.')[0], out int firmwareMajor);
                    int.TryParse(InfoModel.FirmwareString.Split('.')[1], out int firmwareMinor);

                    if (firmwareMajor > 1)
                    {
                        temp = true;
                    }
                    else if (firmwareMinor >= 19)
                    {
                        temp = true;
                    }
                }
                return (Debug && !IsEmulation) && temp;
            }
        }
        
        /// <summary>
        /// Puts thresholds, FKIK values and every group's individual settings back to defaults and
        /// turns per-group settings off; registry flags are left as they are.
        /// </summary>
        public void ReturnSettingToDefault()
        {
            NotifyPropertyChanged("Debug");
            NotifyPropertyChanged("IsEmulation");
            NotifyPropertyChanged("IsShouldFKIKShow");
            SensorsCommonSettings.InitDefaultValues();
            FkikSettings = new FkikSettings();
            IsIndividSettingsGroup = false;
            foreach (var sens in ListOfGroups.GroupList)
            {
                sens.SensorIndividSettings.InitDefaultValues();
            }
        }
        

        public bool IsTestStarted
        {
            get 
            {
                return isTestStarted; 
            }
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
        public bool IsCanLogOut
        { get; set; }
        /// <summary>
        /// Runs a signal-level test of the configured sensors and saves a workbook of results. In
        /// Base mode the etalon configuration is applied and uploaded first with reporting
        /// intervals of 5, and the test waits until each sensor has answered. Then normal updates
        /// stop and samples are taken every 5 seconds for 60 seconds. The finally block restores
        /// polling, sets the intervals to 20 in Base mode, empties the groups and uploads the
        /// resulting configuration.
        /// </summary>
        public async Task StartTest(TestMode testMode,CancellationToken cancellationToken)
        {
            // The countdown runs from 60 down to 0, 61 steps one second apart.
            int countSecForTry = 60;
            List<DataSensorsForTest> dataSensorsForTests = new List<DataSensorsForTest>();
            IsTestStarted = true;
            IsCanLogOut = false;
            var result = false;
            var pathFile = "";

            try
            {
                if (testMode == TestMode.Base)
                {
                    TextTimer = "Применение конфигурации";
                    // Loads the etalon file chosen earlier or picked now; false ends the test
                    // through the cancel path, which still runs the finally block.
                    var resultApply = ImportConfig();
                    if (resultApply == true)
                    {
                        FkikSettings.ReportingInterval = 5;
                        FkikSettings.ReportingInterval2 = 5;
                        FkikSettings.ReportingInterval3 = 5;
                        // workCopy must include the shortened intervals before the upload reads
                        // it.
                        InitConfigFromModel(ref ConfigContainer.workCopy);
                        // The device password check runs before StartUploadConfig.
                        modbusMelissa.CheckPassword(pass, "m_PasswordCheck");
                        StartUploadConfig();
                        // Only sensors with a non-zero short address take part.
                        dataSensorsForTests = GetListSensorsForTest();
                    }
                    else
                    {
                        IsTestStarted = false;
                        TextTimer = "";
                        throw new OperationCanceledException();
                    }


                    TextTimer = "Ожидание ответа датчиков";
                    await Task.Run(async () =>
                    {
                        int countError = 0;
                        // Polls once a second until each sensor's first request counts a sent
                        // message, skipping sensors that already answered. When countError reaches
                        // 30, on the 31st round, an error dialog is shown and the test is
                        // cancelled.
                        while (!dataSensorsForTests.All(data => data.FirstRequest.CountSendMessage > 0))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            foreach (var sens in dataSensorsForTests)
                            {
                                if (sens.FirstRequest.CountSendMessage == 0)
                                {
                                    modbusMelissa.ReadSensorDiagDataForTest(sens.NumberInc, sens.FirstRequest);
                                }
                            }
                            if (countError == 30)
                            {
                                Application.Current.Dispatcher.Invoke(() => { Global.mainWindow_VM.ShowModalDialog("m_TestSensNotFoundError"); });
                                throw new OperationCanceledException();
                            }
                            countError++;
                            await Task.Delay(1000, cancellationToken);
                        }
                    }, cancellationToken);
                }


                // Normal updates stop for the sampling; the finally block restarts sensor polling.
                modbusMelissa.StopUpdate();
                TextTimer = "Старт тестирования";
                await Task.Run(async () =>
                {
                    // The list is rebuilt here, so first-request data from Base mode are not
                    // carried into the samples.
                    dataSensorsForTests = GetListSensorsForTest();
                    for (int i = countSecForTry; i >= 0; i--)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Samples are taken at 60, 55 and so on down to 0, so up to 13 per sensor;
                        // a reading with LevelSignalDbm 0 is not kept.
                        if (i % 5 == 0)
                        {
                            foreach (var sens in dataSensorsForTests)
                            {
                                OptionsSensorsForTest op = new OptionsSensorsForTest();
                                modbusMelissa.ReadSensorDiagDataForTest(sens.NumberInc, op);
                                if (op.LevelSignalDbm != 0)
                                    sens.Requests.Add(op);
                            }
                        }
                        // TextTimer is updated on the UI thread without waiting for it.
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            return TextTimer = $"{i}...";
                        });
                        await Task.Delay(1000, cancellationToken);
                    }
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        TextTimer = "Обработка результатов...";
                    });
                    // Each sample's square deviation is computed from its own sensor's mean
                    // signal.
                    foreach (var sens in dataSensorsForTests)
                    {
                        foreach (var op in sens.Requests)
                        {
                            op.SetSquareDeviation(sens.MediumSignalDBm);
                        }
                    }
                    // Evaluation and the workbook both run on the worker thread; the workbook path
                    // comes back for the result dialog.
                    result = CheckResultTest(dataSensorsForTests);
                    pathFile = CreateExcelTableResultTest(dataSensorsForTests,testMode);
                }, cancellationToken);
                InfoTestModalDialog.ShowInfoTestModalDialog(result, pathFile, dataSensorsForTests,testMode);
            }
            catch (OperationCanceledException)
            {
                // The finally block clears this text right afterwards.
                TextTimer = "Тестирование отменено";
            }
            finally
            {
                IsCanLogOut = true;
                TextTimer = "";
                // Polling resumes whether the test finished, failed or was cancelled.
                modbusMelissa.StartSensorsPolling();
                if (testMode == TestMode.Base)
                {
                    FkikSettings.ReportingInterval = 20;
                    FkikSettings.ReportingInterval2 = 20;
                    FkikSettings.ReportingInterval3 = 20;
                }

                // The group list is emptied and the view redrawn, so the configuration uploaded
                // next has no groups.
                ListOfGroups.GroupList.Clear();
                Global.deviceView.ViewGroups(ListOfGroups);
                InitConfigFromModel(ref ConfigContainer.workCopy);
                modbusMelissa.CheckPassword(pass, "m_PasswordCheck");
                StartUploadConfig();

                IsTestStarted = false;
            }
        }

        /// <summary>
        /// Passes only when no sensor has problems and all are connected; an empty list passes.
        /// </summary>
        public bool CheckResultTest(List<DataSensorsForTest> dataSensorsForTests)
        {
            bool hasProblems = dataSensorsForTests.Any(data => data.HasProblems);
            bool allConnected = dataSensorsForTests.All(data => data.IsConnect);

            if (hasProblems || allConnected == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one worksheet: the base serial number and cap array delta at the top, then a
        /// block of rows per sensor with one column per sample. Saves under a Test\Bases or
        /// Test\Sensors folder in the user's documents and returns the file path.
        /// </summary>
        public string CreateExcelTableResultTest(List<DataSensorsForTest> dataSensorsForTests, TestMode testMode)
        {
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Тест результатов");

                // Заголовок таблицы 
                int cell = 1;
                // Row 1 holds the serial number and row 2 the cap array delta, each label in
                // column 1 and value in column 2.
                worksheet.Cell(cell, 1).Value = "БС";
                worksheet.Cell(cell, 2).Value = InfoModel.SerialNumber;
                cell++;
                worksheet.Cell(cell, 1).Value = "Cap array delta";
                worksheet.Cell(cell, 2).Value = FkikSettings.CapArrayDelta;
                cell++;

                // Row 3 stays empty, so the first sensor block starts at row 4.
                cell++;
                foreach (var sens in dataSensorsForTests)
                {
                    worksheet.Cell(cell, 1).Value = "Датчик";
                    worksheet.Cell(cell, 2).Value = sens.ShortAddress;
                    // The address cell turns red when the sensor gave no samples.
                    if (sens.Requests.Count == 0)
                    {
                        worksheet.Cell(cell, 2).Style.Fill.BackgroundColor = XLColor.Red;
                    }
                    cell++;

                    worksheet.Cell(cell, 1).Value = "Запрос";
                    cell++;
                    worksheet.Cell(cell, 1).Value = "Уровень сигнала";
                    cell++;
                    worksheet.Cell(cell, 1).Value = "Квадрат отклонения";
                    cell++;
                    worksheet.Cell(cell, 1).Value = "Ошибок";
                    cell++;
                    worksheet.Cell(cell, 1).Value = "Дисперсия";
                    cell++;
                    worksheet.Cell(cell, 1).Value = "Средний уровень сигнала";
                    cell++;

                    // Labels fill the six rows below the header; stepping back six returns to the
                    // first of them. For a block at row 4, labels sit on rows 5..10, samples fill
                    // rows 5..8 from column 2, dispersion goes on row 9, the mean on row 10, and
                    // the next block starts at row 12.
                    cell -= 6;
                    int j = 2;
                    foreach (var req in sens.Requests)
                    {
                        int cellPassage = cell;
                        // Column 2 holds sample 1, column 3 sample 2, and so on.
                        worksheet.Cell(cellPassage, j).Value = j - 1;
                        cellPassage++;
                        worksheet.Cell(cellPassage, j).Value = req.LevelSignalDbm;
                        cellPassage++;
                        worksheet.Cell(cellPassage, j).Value = Math.Round(req.SquareDeviation, 3);
                        cellPassage++;
                        worksheet.Cell(cellPassage, j).Value = req.ErrorTransfer;
                        if (req.ErrorTransfer > 0)
                        {
                            // Any transfer error marks the cell yellow.
                            worksheet.Cell(cellPassage, j).Style.Fill.BackgroundColor = XLColor.Yellow;
                        }
                        cellPassage++;
                        j++;
                    }
                    cell += 4;
                    worksheet.Cell(cell, 2).Value = Math.Round(sens.Dispersion, 3);
                    // Red marks a dispersion above 5; the mean below gets red when under -70.
                    if (sens.Dispersion > 5)
                    {
                        worksheet.Cell(cell, 2).Style.Fill.BackgroundColor = XLColor.Red;
                    }
                    cell++;
                    worksheet.Cell(cell, 2).Value = Math.Round(sens.MediumSignalDBm, 3);
                    if (sens.MediumSignalDBm < -70)
                    {
                        worksheet.Cell(cell, 2).Style.Fill.BackgroundColor = XLColor.Red;
                    }
                    cell++;
                    cell++;
                }

                worksheet.Columns().AdjustToContents();

                string mainPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string folderName;
                if (testMode == TestMode.Base)
                    folderName = Path.Combine(mainPath, "Melissa", "Test", "Bases");
                else
                    folderName = Path.Combine(mainPath, "Melissa", "Test", "Sensors");

                if (!Directory.Exists(folderName))
                    Directory.CreateDirectory(folderName);

                string fileName = "";
                if (testMode == TestMode.Base)
                {
                    // Base results are named by serial number and time, sensor results by their
                    // short addresses joined with underscores and time; HH is the 24-hour clock.
                    fileName = $"{InfoModel.SerialNumber} - {DateTime.Now.ToString("HH.mm.ss dd.MM.yy")}.xlsx";
                }
                else
                {
                    fileName = String.Join("_", dataSensorsForTests.Select(sp => sp.ShortAddress)) + $" - {DateTime.Now.ToString("HH.mm.ss dd.MM.yy")}.xlsx";
                }
                string pathFile = Path.Combine(folderName, fileName);
                workbook.SaveAs(pathFile);

                return pathFile;
            }
        }

        /// <summary>
        /// One entry per group sensor with a non-zero short address, in group order, carrying the
        /// address and the IndexInc used for diagnostic reads.
        /// </summary>
        public List<DataSensorsForTest> GetListSensorsForTest()
        {
            List<DataSensorsForTest> list = new List<DataSensorsForTest>();
            foreach (var gr in ListOfGroups.GroupList)
            {
                foreach (var sens in gr.SensorsList)
                {
                    if (sens.ShortMacAddr == 0)
                        continue;
                    {
                        DataSensorsForTest dataAboutSensor = new DataSensorsForTest();
                        dataAboutSensor.ShortAddress = sens.ShortMacAddr;
                        dataAboutSensor.NumberInc = sens.IndexInc;
                        list.Add(dataAboutSensor);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Uses the stored etalon path when set, otherwise asks for a file; cancelling the dialog
        /// returns false.
        /// </summary>
        bool ImportConfig()
        {
            if (string.IsNullOrEmpty(_pathToEtalonTestConfig))
            {
                OpenFileDialog op = new OpenFileDialog();
                op.Filter = "CFG (*.cfg)|*.cfg|All files (*.*)|*.*";
                op.Title = "Выберите файл конфигурации с эталонными датчиками";
                if (op.ShowDialog() == true)
                {
                    string path = op.FileName;
                    return ApplyConfig(path);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return ApplyConfig(_pathToEtalonTestConfig);
            }
        }

        /// <summary>
        /// The last two bytes of the file must be the CRC16 of everything before them, low byte
        /// first as BitConverter gives it. Only files whose first byte is 2 (version 2) are
        /// accepted. A file shorter than 2 bytes is refused.
        /// </summary>
        public bool ApplyConfig(string path)
        {
            // ReadAllBytes throws for a missing file, and the exception goes to the caller.
            byte[] configBuff = File.ReadAllBytes(path);
            uint length = (uint)configBuff.Length;
            Crc crcFunc = new Crc();
            // For a 1026-byte file the CRC covers bytes 0..1023 and must equal bytes 1024 (low)
            // and 1025 (high).
            byte[] crcBuffer = BitConverter.GetBytes(crcFunc.crc16(configBuff, length >= 2 ? length - 2 : 0));
            if (length < 2 || configBuff[length - 2] != crcBuffer[0] || configBuff[length - 1] != crcBuffer[1])
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Global.mainWindow_VM.CloseModalDialog();
                    Global.mainWindow_VM.ShowModalDialog("m_ImportFileError");
                });
                return false;
            }
            if (configBuff[0] == 2)
            {
                 // ImportByteToConfig reads only the first ConfigRaw-sized bytes, so the trailing
                 // CRC does not reach the structures.
                 ImportByteToConfig(configBuff);
                // Only an accepted file is remembered as the etalon path and persisted.
                PathToEtalonTestConfig = path;
            }
            else
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Global.mainWindow_VM.CloseModalDialog();
                    Global.mainWindow_VM.ShowModalDialog("m_ImportFileErrorVersion");
                });
                return false;
            }

            // The view is rebuilt from the new groups on the calling thread, so ApplyConfig has to
            // be called on the thread that owns the view.
            Global.deviceView.GroupsGrid.Children.Clear();
            Global.deviceView.ViewGroups(Global.deviceVM.ListOfGroups);
            return true;
        }
        
        /// <summary>
        /// Only stores the chosen path; the file is read when the base test starts.
        /// </summary>
        public void ChooseTestConfig()
        {
            OpenFileDialog op = new OpenFileDialog();
            op.Filter = "CFG (*.cfg)|*.cfg|All files (*.*)|*.*";
            op.Title = "Выберите файл конфигурации с эталонными датчиками";
            if (op.ShowDialog() == true)
            {
                string path = op.FileName;                
                PathToEtalonTestConfig = path;
            }
        }

        public ICommand ShowBannerCommand { get; set; }
        /// <summary>
        /// Shows the banner on demand with false; ShowCommunicationProtocolBanner passes true.
        /// </summary>
        public void OnShowBannerExecuted(object p)
        {
            CommunicationProtocolsBanner.ShowCommunicationProtocolBanner(false);
        }

        public bool IsComunicationBannerShow { get; set; }
        public DateTime LastComunicationBannerBannerDate { get; set; }
        /// <summary>
        /// Shows the protocol banner at most once per run, when it was never acknowledged or the
        /// last acknowledgement is six months old or more. When the dialog returns true, the date
        /// and the acknowledged flag are stored.
        /// </summary>
        public void ShowCommunicationProtocolBanner()
        {
            // With LastComunicationBannerBannerDate at MinValue the six-month test is already
            // true.
            if ((IsComunicationBannerShow == false || LastComunicationBannerBannerDate.AddMonths(6) <= DateTime.Now) && (IsBannerProtocolsShownInSession == false))
            {
                var res = CommunicationProtocolsBanner.ShowCommunicationProtocolBanner(true);
                IsBannerProtocolsShownInSession = true;
                if (res == true)
                {
                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey("PRIRONOR\\MELISSA"))
                        {
                            if (key != null)
                            {
                                // The date is written as yyyy-MM-dd, which the constructor parses
                                // back with DateTime.TryParse, and the flag as DWORD 1, which
                                // GetDebugKey reads as true.
                                string formattedDate = DateTime.Now.ToString("yyyy-MM-dd");
                                key.SetValue("LastComunicationBannerBannerDate", formattedDate, RegistryValueKind.String);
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
    }
}
