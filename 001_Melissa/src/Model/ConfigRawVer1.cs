/*
 * Defines the version-1 packed configuration layout and a static container shaped like the v2 one:
 * four shared copies of a ConfigRawVer1, log header state and download bookkeeping.
 * GenerateDefaultConfig fills a v1 config with fixed defaults and allocates its arrays. ClearRaw
 * zeroes the group sections while restoring ioFunctions from original, and InitLogInfo and
 * UpdatePrevLogInfo parse and snapshot the log header. ConfigContainer.ConvertConfig reads
 * ConfigContainerVer1.workCopy, so the fields here are the source when converting to version 2.
 */
using System;
using System.Runtime.InteropServices;
using Melissa.Helpers;
using Melissa.Resources;

namespace Melissa.Model
{
    /// <summary>
    /// Температурные настройки системы
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct TempConfigSettingsVer1
    {
        public byte T1; ///< порог превышения температуры T1
        public byte T2; ///< порог превышения температуры T2
        public byte reportingInterval1; ///< интервал опроса температурных датчиков в норме
        public byte reportingInterval2; ///< интервал опроса температурных датчиков при превышении температуры T1
        public byte reportingInterval3; ///< интервал опроса температурных датчиков при превышении температуры T2
        public byte pollingInterval; ///< период (в секундах) асинхронного опроса по 1-wire шине. от 5 до 10 секунд
    }

    /// <summary>
    /// Общая структура данных конфигурации
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct ConfigRawVer1
    {
        /// <summary>
        /// Sections sit back to back. The header written by GenerateDefaultConfig places them at
        /// 164, 592, 1120 and 1250, and crc follows at 1250 + 1384 = 2634.
        /// </summary>
        public DeviceHeader header;

        public SystemConfigVer1 systemConfig;
        public TempSensorSettingsListVer1 sensorsSettingsList;
        public ListOfTempSensorGroupsVer1 listOfTempSensorGroups;
        public TempSensorGroupSettingsListVer1 tempSensorsGroupSettingsList;
        public ushort crc;
    }

    /// <summary>
    /// Same fields and Reset behaviour as DesktopLogInfo.
    /// </summary>
    public struct DesktopLogInfoVer1
    {
        public int loadedEventsCount;
        public ulong newestEventLastIndex;
        public uint newestEventCountToRead;
        public uint newestReadedEventsCount;
        public ulong currentEventLastIndex;
        public uint currentEventsCountToRead;
        public uint currentReadedEventsCount;
        public bool isSavedCurrentState;
        public bool isDownloadedAllEvents;
        public uint eventsCountInJournal;
        /// <summary>
        /// Read counters go to zero and both index fields take lastRecordIndex. loadedEventsCount,
        /// isSavedCurrentState and eventsCountInJournal are kept.
        /// </summary>
        public void Reset(uint eventsCount, uint lastRecordIndex)
        {
            currentEventsCountToRead = eventsCount;
            currentEventLastIndex = lastRecordIndex;
            currentReadedEventsCount = 0;
            newestEventCountToRead = 0;
            newestEventLastIndex = lastRecordIndex;
            newestReadedEventsCount = 0;
            isDownloadedAllEvents = true;
        }
    }

    /// <summary>
    /// Класс с конфигурацией прибора первой версии
    /// </summary>
    public static class ConfigContainerVer1
    {
        /// <summary>
        /// Static and shared; workCopy is what ConfigContainer.ConvertConfig reads.
        /// </summary>
        public static ConfigRawVer1 original, workCopy, uploadCopy, tempCopy;
        public static MelissaLogInfoVer1 logInfo;
        public static MelissaLogInfoVer1 prevLogInfo;
        public static DesktopLogInfoVer1 desktopLogInfo;

        /// <summary>
        /// Очистить конфигурацию
        /// </summary>
        public static void ClearWorkCopy()
        {
            ClearRaw(ref workCopy);
        }

        /// <summary>
        /// Очистить сырую конфигурацию
        /// </summary>
        /// <param name="configRaw">конфигурация</param>
        public static void ClearRaw(ref ConfigRawVer1 configRaw)
        {
            // Same zeroing as the v2 ClearRaw: a zero-filled unmanaged buffer is marshalled into
            // each group section type and then freed. header, systemConfig and sensorsSettingsList
            // keep their values.
            int size = Marshal.SizeOf(typeof(ListOfTempSensorGroupsVer1));
            byte[] zeros = new byte[size];

            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(zeros, 0, buffer, size);
            configRaw.listOfTempSensorGroups = (ListOfTempSensorGroupsVer1)Marshal.PtrToStructure(buffer, typeof(ListOfTempSensorGroupsVer1));
            Marshal.FreeHGlobal(buffer);

            size = Marshal.SizeOf(typeof(TempSensorGroupSettingsListVer1));
            zeros = new byte[size];
            buffer = Marshal.AllocHGlobal(size);

            Marshal.Copy(zeros, 0, buffer, size);
            configRaw.tempSensorsGroupSettingsList = (TempSensorGroupSettingsListVer1)Marshal.PtrToStructure(buffer, typeof(TempSensorGroupSettingsListVer1));
            Marshal.FreeHGlobal(buffer);

            // ioFunctions is copied back from original. A null array, or an original array shorter
            // than this one, ends the copy through the swallowed exception and leaves the
            // remaining elements as cleared.
            try
            {
                for (int i = 0; i < configRaw.tempSensorsGroupSettingsList.ioFunctions.Length; i++)
                {
                    configRaw.tempSensorsGroupSettingsList.ioFunctions[i] = original.tempSensorsGroupSettingsList.ioFunctions[i];
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same fixed-offset parse as the v2 InitLogInfo: 32-bit values at 0 through 16 and 64-bit
        /// values at 20 and 28, so data needs at least 36 bytes.
        /// </summary>
        public static void InitLogInfo(byte[] data)
        {
            logInfo.version = ByteConvert.ReadUInt32FromBuff(data, 0);
            logInfo.programmVersion = ByteConvert.ReadUInt32FromBuff(data, 4);
            logInfo.recordSize = ByteConvert.ReadUInt32FromBuff(data, 8);

            logInfo.maxEventsCount = ByteConvert.ReadUInt32FromBuff(data, 12);
            logInfo.eventsCount = ByteConvert.ReadUInt32FromBuff(data, 16);
            logInfo.lastRecordIndex = ByteConvert.ReadUInt64FromBuff(data, 20);
            logInfo.lastRecortimeStamp = ByteConvert.ReadUInt64FromBuff(data, 28);
        }

        /// <summary>
        /// Copies the seven fields that InitLogInfo fills.
        /// </summary>
        public static void UpdatePrevLogInfo()
        {
            prevLogInfo.version = logInfo.version;
            prevLogInfo.programmVersion = logInfo.programmVersion;
            prevLogInfo.recordSize = logInfo.recordSize;
            prevLogInfo.maxEventsCount = logInfo.maxEventsCount;
            prevLogInfo.eventsCount = logInfo.eventsCount;
            prevLogInfo.lastRecordIndex = logInfo.lastRecordIndex;
            prevLogInfo.lastRecortimeStamp = logInfo.lastRecortimeStamp;
        }

        /// <summary>
        /// создать дефолтную конфигурацию
        /// </summary>
        /// <param name="configRaw"></param>
        public static void GenerateDefaultConfig(ref ConfigRawVer1 configRaw)
        {
            // The offsets follow from the v1 section sizes: 164 + 428 = 592, 592 + 528 = 1120,
            // 1120 + 130 = 1250. Each size is smaller than its v2 counterpart (436, 533, 1386).
            configRaw.header.version = 1;
            configRaw.header.timestamp = 0;
            configRaw.header.sizeOfDeviceConfig = 428;
            configRaw.header.sizeOfListOfTempSensorGroupSettingsList = 1384;
            configRaw.header.sizeOfListOfTempSensorGroups = 130;
            configRaw.header.sizeOfTempSensorSettingsList = 528;
            configRaw.header.offsetOfDeviceConfig = 164;
            configRaw.header.offsetOfListOfTempSensorGroupSettingsList = 1250;
            configRaw.header.offsetOfListOfTempSensorGroups = 1120;
            configRaw.header.offsetOfTempSensorSettingsList = 592;

            //sensorsSettingsList 
            {
                // The 32 sensor slots get their arrays, thresholds of 40 and 60 and times of 10
                // and 10, the same values the v2 generator uses.
                configRaw.sensorsSettingsList.tempSensorSettingsList = new TempSensorSettingsVer1[32];

                for (int i = 0; i < 32; i++)
                {
                    configRaw.sensorsSettingsList.tempSensorSettingsList[i].Tmax_st = new byte[2];
                    configRaw.sensorsSettingsList.tempSensorSettingsList[i].Tmax_st[0] = 40;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[i].Tmax_st[1] = 60;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[i].tTmax_st = new byte[2];
                    configRaw.sensorsSettingsList.tempSensorSettingsList[i].tTmax_st[0] = 10;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[i].tTmax_st[1] = 10;
                    configRaw.sensorsSettingsList.tempSensorSettingsList[i].extAddr = new byte[8];
                }
                configRaw.sensorsSettingsList.ioFunctionsStep1 = new uint[2];
                configRaw.sensorsSettingsList.ioFunctionsStep2 = new uint[2];
                configRaw.tempSensorsGroupSettingsList.ioFunctions = new uint[2];
            }
            configRaw.header.pProgramVersion = new byte[20];

            //system config 
            {
                configRaw.systemConfig.objectName = new byte[60];
                configRaw.systemConfig.organizationName = new byte[60];
                configRaw.systemConfig.deviceName = new byte[60];
                configRaw.systemConfig.cabinetName = new byte[60];
                configRaw.systemConfig.commentName = new byte[120];
                configRaw.systemConfig.attDeviceName = new byte[21];
                configRaw.header.pProjectName = new byte[50];

                // The version text joins the first two dot-separated parts of the firmware
                // version, so "1.15" or "1.15.2" gives "115". A version string with no dot makes
                // the [1] index throw.
                ByteConvert.CopyStringToByteBuff(ref configRaw.header.pProgramVersion, Global.MelissaData.FirmwareVersionStr.Split('.')[0] + Global.MelissaData.FirmwareVersionStr.Split('.')[1]);
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.objectName, "");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.deviceName, "БС Мелисса");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.organizationName, "Организация Пример");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.cabinetName, "");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.commentName, "");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.attDeviceName, "");
                ByteConvert.CopyStringToByteBuff(ref configRaw.header.pProjectName, "ПО Мелисса 1.0");

                // Also switches the shared device view model to Celsius, which requires
                // Global.deviceVM to exist.
                Global.deviceVM.IsCelsiumScale = true;
                byte busSensorsInstalled = 1;
                configRaw.systemConfig.B301 = busSensorsInstalled;

                configRaw.systemConfig.coordShortAddr = 43707;
                configRaw.systemConfig.mbusCalibPwd = 28172;
                configRaw.systemConfig.mbusPwd = 1234;
                configRaw.systemConfig.modbusMinPermLivetime = 100;
                configRaw.systemConfig.panID = 1;
                configRaw.systemConfig.numChannel = 3;
                configRaw.systemConfig.tLinkTimeout = 2;
                configRaw.systemConfig.tLinkTimeoutSign = 10;
                configRaw.systemConfig.time_r1 = 200;
                configRaw.systemConfig.time_r2 = 1200;
                configRaw.systemConfig.trackingDelayTime = 12;
                configRaw.systemConfig.transmitPowerSensor = 12;
                // version 1 matches header.version; reserve is 14 bytes, two more than in v2.
                configRaw.systemConfig.version = 1;
                configRaw.systemConfig.voltage = 1;
                configRaw.systemConfig.reserve = new byte[14];

                //temp config settings
                {
                    // Same temperature defaults as v2, but in this layout the first interval field
                    // is named reportingInterval1.
                    configRaw.systemConfig.tempConfigSettings.reportingInterval1 = 20;
                    configRaw.systemConfig.tempConfigSettings.reportingInterval2 = 20;
                    configRaw.systemConfig.tempConfigSettings.reportingInterval3 = 20;

                    configRaw.systemConfig.tempConfigSettings.T1 = 40;
                    configRaw.systemConfig.tempConfigSettings.T2 = 60;
                    configRaw.systemConfig.tempConfigSettings.pollingInterval = 5;
                }
            }

            //TempSensorGroupSettingsList 
            {
                // Sensor 0 thresholds are set again to the loop values; ConvertConfig uses sensor
                // 0's thresholds as the v2 global ones.
                configRaw.sensorsSettingsList.tempSensorSettingsList[0].Tmax_st[0] = 40;
                configRaw.sensorsSettingsList.tempSensorSettingsList[0].Tmax_st[1] = 60;

                configRaw.tempSensorsGroupSettingsList.ioFunctions = new uint[2];
                // The group array is sized by Global.MAX_GROUPS_COUNT. Group 0's dTmax 10 and
                // tdTmax 5 are what ConvertConfig carries into the v2 maxT_G and timeToSign_G.
                configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList = new TempSensorGroupSettingsVer1[Global.MAX_GROUPS_COUNT];
                configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].dTmax = 10;
                configRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].tdTmax = 5;
            }
        }
    }
}
