/*
 * Defines the packed binary layout of a version-2 device configuration and a static container that
 * holds several copies of it, plus event-log bookkeeping. GenerateDefaultConfig fills a ConfigRaw
 * with fixed defaults and allocates the arrays its layout needs. ClearRaw zeroes only the two
 * group sections. ConvertConfig builds the v2 workCopy from ConfigContainerVer1.workCopy and then
 * mirrors it into tempCopy. InitLogInfo parses a log header from a byte buffer into logInfo, and
 * UpdatePrevLogInfo snapshots it into prevLogInfo. Every ConfigContainer member is static, so all
 * callers read and write the same shared copies.
 */
using System;
using System.Runtime.InteropServices;
using Melissa.Helpers;
using Melissa.Resources;

namespace Melissa.Model
{
    /// <summary>
    /// Implicit values follow REGULAR = 0, so ALMOST_OVERHEATED is 1 and OVERHEATED is 2; anything
    /// that stores the numeric value depends on this order.
    /// </summary>
    public enum StateEnum
    {
        REGULAR = 0,
        ALMOST_OVERHEATED,
        OVERHEATED
    }
    /// <summary>
    /// Температурные настройки системы
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct TempConfigSettings
    {
        public byte T1; ///< порог превышения температуры T1
        public byte T2; ///< порог превышения температуры T2
        public byte reportingInterval; ///< интервал опроса температурных датчиков в норме
        public byte reportingInterval2; ///< интервал опроса температурных датчиков при превышении температуры T1
        public byte reportingInterval3; ///< интервал опроса температурных датчиков при превышении температуры T2
        public byte pollingInterval; ///< период (в секундах) асинхронного опроса по 1-wire шине. от 5 до 10 секунд
    }

    /// <summary>
    /// Общая структура данных конфигурации второй версии
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct ConfigRaw
    {
        /// <summary>
        /// With sequential layout and Pack = 1, each section starts where the previous one ends:
        /// 164 + 436 = 600 and 1263 + 1386 = 2649. The two-byte crc then makes the block 2651
        /// bytes, and the sizes and offsets that GenerateDefaultConfig writes into the header agree
        /// with these.
        /// </summary>
        public DeviceHeader header;                                         // OFFSET(0), SIZE(164)
        public SystemConfig systemConfig;                                   // OFFSET(164), SIZE(436)
        public TempSensorSettingsList sensorsSettingsList;                  // OFFSET(600), SIZE(533)
        public ListOfTempSensorGroups listOfTempSensorGroups;               // OFFSET(1133), SIZE(130)
        public TempSensorGroupSettingsList tempSensorsGroupSettingsList;    // OFFSET(1263), SIZE(1386)
        public ushort crc;                                                  // OFFSET(2649), младший байт первым
    }

    /// <summary>
    /// Bookkeeping for downloading the device event journal; as a plain struct it is copied
    /// whenever it is assigned.
    /// </summary>
    public struct DesktopLogInfo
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
        /// Starts a fresh read of eventsCount records ending at lastRecordIndex, which is widened
        /// from uint to ulong. The read counters go to zero, the newest-events window collapses to
        /// that same index with nothing to read, and isDownloadedAllEvents is set.
        /// loadedEventsCount, isSavedCurrentState and eventsCountInJournal keep their values.
        /// </summary>
        public void Reset(uint eventsCount, uint lastRecordIndex)
        {
            currentEventsCountToRead = eventsCount;
            currentEventLastIndex = lastRecordIndex;
            currentReadedEventsCount = 0;
            newestEventCountToRead = 0;
            newestEventLastIndex =  lastRecordIndex;
            newestReadedEventsCount = 0;
            isDownloadedAllEvents = true;
        }
    }

	/// <summary>
	/// Класс с текущей конфигурацией прибора
	/// </summary>
	public static class ConfigContainer
    {
        /// <summary>
        /// Начальная конфигурация прибора. Используется для отображения изменений
        /// </summary>
        public static ConfigRaw original, workCopy, uploadCopy, tempCopy;
        /// <summary>
        /// Filled by InitLogInfo; prevLogInfo holds the earlier values copied by UpdatePrevLogInfo.
        /// </summary>
        public static MelissaLogInfo logInfo;
        public static MelissaLogInfo prevLogInfo;
        public static DesktopLogInfo desktopLogInfo;

        /// <summary>
        /// Очистить конфигурацию
        /// </summary>
        public static void ClearWorkCopy()
        {
            // Only the group sections of workCopy are reset; header, systemConfig and
            // sensorsSettingsList keep their contents.
            ClearRaw(ref workCopy);
        }

        /// <summary>
        /// Очистить сырую конфигурацию
        /// </summary>
        /// <param name="configRaw">конфигурация</param>
        public static void ClearRaw(ref ConfigRaw configRaw)
        {
            // Each section is reset by marshalling a zero-filled unmanaged buffer of the section's
            // marshalled size into the struct type, then freeing the buffer straight away. The
            // fields therefore come back as the marshaller builds them from zero bytes, not as an
            // unset default struct.
            int size = Marshal.SizeOf(typeof(ListOfTempSensorGroups));
            byte[] data = new byte[size];

            IntPtr pData = Marshal.AllocHGlobal(size);
            Marshal.Copy(data, 0, pData, size);
            configRaw.listOfTempSensorGroups = (ListOfTempSensorGroups)Marshal.PtrToStructure(pData, typeof(ListOfTempSensorGroups));
            Marshal.FreeHGlobal(pData);

            size = Marshal.SizeOf(typeof(TempSensorGroupSettingsList));
            data = new byte[size];
            pData = Marshal.AllocHGlobal(size);

            Marshal.Copy(data, 0, pData, size);
            configRaw.tempSensorsGroupSettingsList = (TempSensorGroupSettingsList)Marshal.PtrToStructure(pData, typeof(TempSensorGroupSettingsList));
            Marshal.FreeHGlobal(pData);

            // ioFunctions is then restored element by element from original. If either array is
            // null or original's is shorter, the exception ends the copy and is swallowed, leaving
            // the remaining elements as cleared.
            try
            {
                // чтобы не говнились переменные антидребезга
                for (int i=0; i < configRaw.tempSensorsGroupSettingsList.ioFunctions.Length; i++)
                {
                    configRaw.tempSensorsGroupSettingsList.ioFunctions[i] = original.tempSensorsGroupSettingsList.ioFunctions[i];
                }
            }
            catch (Exception e)
            {

            }
        }
        /// <summary>
        /// Reads the log header at fixed offsets: five 32-bit values at 0, 4, 8, 12 and 16, then
        /// two 64-bit values at 20 and 28. The buffer therefore needs at least 28 + 8 = 36 bytes.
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
        /// Copies the seven fields that InitLogInfo fills, so these values are still available
        /// after the next InitLogInfo overwrites logInfo.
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
        /// Takes the v1 workCopy, a struct copy whose array fields are still shared with
        /// ConfigContainerVer1. Only settings that exist in both versions are written into the v2
        /// workCopy, and every other v2 field keeps its old value. workCopy must therefore already
        /// be initialized, with its sensor and group settings arrays allocated, because both are
        /// indexed below.
        /// </summary>
        public static void ConvertConfig()
        {
            ConfigRawVer1 oldConfigRaw = ConfigContainerVer1.workCopy;

            // заполняются только те настройки, которые есть в версии 2

            //header
            workCopy.header.version = 2;

            // system config
            {
                // These are array references, so afterwards both versions share the same name
                // buffers.
                workCopy.systemConfig.objectName = oldConfigRaw.systemConfig.objectName;
                workCopy.systemConfig.deviceName = oldConfigRaw.systemConfig.deviceName;
                workCopy.systemConfig.organizationName = oldConfigRaw.systemConfig.organizationName;
                workCopy.systemConfig.cabinetName = oldConfigRaw.systemConfig.cabinetName;
                workCopy.systemConfig.commentName = oldConfigRaw.systemConfig.commentName;
            }

            //list of temp sensors groups
            {
                workCopy.listOfTempSensorGroups.allSensorCount = oldConfigRaw.listOfTempSensorGroups.allSensorCount;
                workCopy.listOfTempSensorGroups.allGroupCount = oldConfigRaw.listOfTempSensorGroups.allGroupCount;
            }

            //sensors settings
            {
                workCopy.sensorsSettingsList.B001 = 0;
            }

            //temp sensor groups settings
            {
                // groupCount is the count that was just copied from v1.
                int groupCount = workCopy.listOfTempSensorGroups.allGroupCount;

                // Assigning the arrays shares them with v1. At each group's offset, the flat list
                // stores the sensor count followed by that many sensor indices. For example, if
                // offsetSensorGroup[1] is 3 and the list holds 2, 5, 7 from position 3, then group
                // 1 has sensors 5 and 7.
                workCopy.listOfTempSensorGroups.offsetSensorGroup = oldConfigRaw.listOfTempSensorGroups.offsetSensorGroup;
                workCopy.listOfTempSensorGroups.listOfTempSensorGroups = oldConfigRaw.listOfTempSensorGroups.listOfTempSensorGroups;
                for (int i =0; i< groupCount; i ++)
                {
                    int curGroupOffset = oldConfigRaw.listOfTempSensorGroups.offsetSensorGroup[i];
                    int curSensorsCount = oldConfigRaw.listOfTempSensorGroups.listOfTempSensorGroups[curGroupOffset];
                    // Groups with a count of zero are skipped entirely, so their v2 group settings
                    // stay as they were.
                    if (curSensorsCount != 0)
                    {
                        workCopy.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupType = oldConfigRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupType;
                        workCopy.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupName = oldConfigRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].groupName;

                        for (int j =0; j< curSensorsCount; j++)
                        {
                            // The group-level values are rewritten on each pass of the sensor
                            // loop, with the same result as writing them once.
                            workCopy.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].dTmax = oldConfigRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].dTmax;
                            workCopy.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].tdTmax = oldConfigRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[i].tdTmax;

                            // The + 1 steps past the count entry. The value read there picks the
                            // sensor slot, so each sensor's settings land at the same index in
                            // both versions.
                            int curSensorIndex = oldConfigRaw.listOfTempSensorGroups.listOfTempSensorGroups[curGroupOffset+1+j];
                            workCopy.sensorsSettingsList.tempSensorSettingsList[curSensorIndex].extAddr = oldConfigRaw.sensorsSettingsList.tempSensorSettingsList[curSensorIndex].extAddr;
                            workCopy.sensorsSettingsList.tempSensorSettingsList[curSensorIndex].serialNumber = oldConfigRaw.sensorsSettingsList.tempSensorSettingsList[curSensorIndex].serialNumber;
                            workCopy.sensorsSettingsList.tempSensorSettingsList[curSensorIndex].Tmax_st = oldConfigRaw.sensorsSettingsList.tempSensorSettingsList[curSensorIndex].Tmax_st;
                            workCopy.sensorsSettingsList.tempSensorSettingsList[curSensorIndex].tTmax_st = oldConfigRaw.sensorsSettingsList.tempSensorSettingsList[curSensorIndex].tTmax_st;
                        }
                    }
                    
                }
            }

            // эти настройки есть только в новой версии

            {
                // v2 uses global thresholds instead of per-sensor and per-group ones, taken here
                // from v1 sensor 0 and group 0. Sensor 0's Tmax_st[0] and [1] become tMax_st1 and
                // tMax_st2, its tTmax_st values become the two signal times, and group 0's dTmax
                // and tdTmax become maxT_G and timeToSign_G.
                workCopy.systemConfig.B301 = oldConfigRaw.systemConfig.B301;

                workCopy.sensorsSettingsList.tMax_st1 = oldConfigRaw.sensorsSettingsList.tempSensorSettingsList[0].Tmax_st[0];
                workCopy.sensorsSettingsList.tMax_st2 = oldConfigRaw.sensorsSettingsList.tempSensorSettingsList[0].Tmax_st[1];
                workCopy.sensorsSettingsList.timeToSign_st1 = oldConfigRaw.sensorsSettingsList.tempSensorSettingsList[0].tTmax_st[0];
                workCopy.sensorsSettingsList.timeToSign_st2 = oldConfigRaw.sensorsSettingsList.tempSensorSettingsList[0].tTmax_st[1];

                workCopy.tempSensorsGroupSettingsList.maxT_G = oldConfigRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].dTmax;
                workCopy.tempSensorsGroupSettingsList.timeToSign_G = oldConfigRaw.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].tdTmax;
            }

            // Struct assignment copies the fields, but the arrays stay shared between tempCopy and
            // workCopy, so a write to an element through one is visible through the other.
            tempCopy = workCopy;
        }

        /// <summary>
        /// создать дефолтную конфигурацию
        /// </summary>
        /// <param name="configRaw"></param>
        public static void GenerateDefaultConfig(ref ConfigRaw configRaw)
        {
            // The header sizes and offsets reproduce the ConfigRaw layout: 164 + 436 = 600, 600 +
            // 533 = 1133, 1133 + 130 = 1263.
            configRaw.header.version = 2;
            configRaw.header.timestamp = 0;
            configRaw.header.sizeOfDeviceConfig = 436;
            configRaw.header.sizeOfListOfTempSensorGroupSettingsList = 1386;
            configRaw.header.sizeOfListOfTempSensorGroups = 130;
            configRaw.header.sizeOfTempSensorSettingsList = 533;
            configRaw.header.offsetOfDeviceConfig = 164;
            configRaw.header.offsetOfListOfTempSensorGroupSettingsList = 1263;
            configRaw.header.offsetOfListOfTempSensorGroups = 1133;
            configRaw.header.offsetOfTempSensorSettingsList = 600;

            //sensorsSettingsList 
            {
                // The global thresholds 40 and 60 equal the per-sensor Tmax_st defaults and T1/T2
                // below.
                configRaw.sensorsSettingsList.tMax_st1 = 40;
                configRaw.sensorsSettingsList.tMax_st2 = 60;

                // Each array is given its fixed length before use, since indexing a null array
                // throws. There are 32 sensor slots, each with two thresholds, two times and an
                // 8-byte extAddr.
                configRaw.sensorsSettingsList.tempSensorSettingsList = new TempSensorSettings[32];

                for (int i=0;i<32;i++)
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
                configRaw.sensorsSettingsList.timeToSign_st1 = 10;
                configRaw.sensorsSettingsList.timeToSign_st2 = 10;

                //TempSensorGroupSettingsList 
                {
                    // maxT_G 10 and timeToSign_G 5 equal the group 0 dTmax and tdTmax defaults set
                    // by the v1 generator.
                    configRaw.tempSensorsGroupSettingsList.maxT_G = 10;
                    configRaw.tempSensorsGroupSettingsList.timeToSign_G = 5;

                    configRaw.tempSensorsGroupSettingsList.ioFunctions = new uint[2];
                }

            }
            configRaw.header.pProgramVersion = new byte[20];

            //system config 
            {
                // Text buffers get fixed lengths (60, 60, 60, 60, 120, 21 and 50, plus 20 for the
                // program version) before CopyStringToByteBuff writes into them.
                configRaw.systemConfig.objectName = new byte[60];
                configRaw.systemConfig.organizationName = new byte[60];
                configRaw.systemConfig.deviceName = new byte[60];
                configRaw.systemConfig.cabinetName = new byte[60];
                configRaw.systemConfig.commentName = new byte[120];
                configRaw.systemConfig.attDeviceName = new byte[21];
                configRaw.header.pProjectName = new byte[50];

                // The program version is written as literal text here, whereas the v1 generator
                // builds it from the firmware version.
                ByteConvert.CopyStringToByteBuff(ref configRaw.header.pProgramVersion, "115");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.objectName, "");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.deviceName, "БС Мелисса");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.organizationName, "Организация Пример");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.cabinetName, "");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.commentName, "");
                ByteConvert.CopyStringToByteBuff(ref configRaw.systemConfig.attDeviceName, "");
                ByteConvert.CopyStringToByteBuff(ref configRaw.header.pProjectName, "ПО Мелисса 1.0");

                // This is a side effect outside configRaw: it switches the shared device view
                // model to the Celsius scale, so Global.deviceVM must exist when this runs.
                Global.deviceVM.IsCelsiumScale = true;
                byte busSensorsInstalled = 1;
                configRaw.systemConfig.B301 = busSensorsInstalled;
                configRaw.sensorsSettingsList.B001 = 0;
                configRaw.systemConfig.B40m = new uint[2];
                configRaw.systemConfig.B40m[0] = 0;
                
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
                // systemConfig.version matches header.version set above; reserve is 12 bytes,
                // against 14 in v1.
                configRaw.systemConfig.version = 2;
                configRaw.systemConfig.voltage = 1;
                configRaw.systemConfig.CapArrayDelta = 0;
                configRaw.systemConfig.CountCycles = 30;
                configRaw.systemConfig.reserve = new byte[12];

                //temp config settings
                {
                    // All three reporting intervals start at 20. pollingInterval 5 is the low end
                    // of the range noted on that field.
                    configRaw.systemConfig.tempConfigSettings.reportingInterval = 20;
                    configRaw.systemConfig.tempConfigSettings.reportingInterval2 = 20;
                    configRaw.systemConfig.tempConfigSettings.reportingInterval3 = 20;

                    configRaw.systemConfig.tempConfigSettings.T1 = 40;
                    configRaw.systemConfig.tempConfigSettings.T2 = 60;
                    configRaw.systemConfig.tempConfigSettings.pollingInterval = 5;
                }
            }
        }
    }
}
