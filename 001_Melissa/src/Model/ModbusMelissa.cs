/*
 * Runs Modbus exchanges with the device, mostly from one background worker thread. The public
 * Start methods only set the shared task field. MainModbusFunc connects, then loops over task and
 * runs the matching routine: config download or upload, full event-log or archive download, sensor
 * diagnostics, time sync, password change or signalization reset. Most of these routines fall back
 * to SENSORS_REQUEST, which polls status registers about once a second until task changes. Long
 * transfers are split into chunks and recheck task between chunks, so setting a new task also
 * cancels the running one. Progress and results reach the view models through the WPF dispatcher,
 * and finished jobs are announced by the static CompleteTaskEvent, whose handlers read
 * CompletedTask and CompletedTaskCode.
 */
using System;
using System.Threading;
using System.Windows;
using Melissa;
using System.Diagnostics;
using NLog;
using System.Windows.Controls;
using ModbusLib;
using ModbusLib.Utility;
using Melissa.Helpers;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Melissa.Resources;
using Melissa.ViewModel;
using static Melissa.Global;

namespace Melissa.Model
{
    /// <summary>
    /// One instance owns a single ModbusClient. The worker thread uses it inside MainModbusFunc,
    /// while public helpers such as RebootWithFkik, CheckIsFKIKEnabled or GetMelissaData call it
    /// directly instead of going through task.
    /// </summary>
    public class ModbusMelissa : IDisposable
    {
        #region EVENTS
        /// <summary>
        /// Signature of CompleteTaskEvent. Handlers take no arguments and learn which job ended,
        /// and how, from the static CompletedTask and CompletedTaskCode.
        /// </summary>
        public delegate void CompleteTask();
        /// <summary>
        /// Событие при удачном завершении задачи(чтения или записи)
        /// </summary>
        
        public delegate void SuccesDownloadConfig();

        #endregion

        #region VARIABLES

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared client for every register read, register write and user function in this class,
        /// from the worker loop and from the directly called public methods alike.
        /// </summary>
        private ModbusLib.ModbusClient modbus;
        /// <summary>
        /// Worker created by StartMainModbusThread to run MainModbusFunc. StopModbus joins it with
        /// a timeout.
        /// </summary>
        private Thread mainThread;
        /// <summary>
        /// Current request for the worker. Start methods and CloseProgressDialog write it from
        /// outside, and the worker switch reads it on each pass. The chunked routines recheck it
        /// before every request, so writing a new value both queues the next job and aborts the one
        /// in progress.
        /// </summary>
        private ModbusTask task;
        private Mutex mutex;
        const int sleepMs = 250;
        /// <summary>
        /// Static outcome of the last finished job, read by CompleteTaskEvent handlers. The
        /// DOWNLOAD_CONFIG case sets CompletedTask back to NONE right after invoking the event on
        /// the dispatcher.
        /// </summary>
        public static ModbusTask CompletedTask;
        public static TaskCompleteCode CompletedTaskCode;
        /// <summary>
        /// True from the first line of MainModbusFunc until it returns, whether through a failed
        /// connect or through the end of the worker loop.
        /// </summary>
        public bool IsThreadIsRunning
        {
            get { return isThreadIsRunning; }
        }
        /// <summary>
        /// Raw copy of the 9 time registers starting at 264 (18 bytes). DownloadConfig and the
        /// READ_DEVICE_TIME case fill it. TimeSync uses it as the template for the registers it
        /// does not overwrite, so it still holds zeros if neither has run yet.
        /// </summary>
        byte[] deviceTime;
        public static bool isSuccess = true;
        /// <summary>
        /// Connection indicator. SensorsRequest clears it at the start of each cycle, and the reads
        /// that succeed in that cycle set it again. Failed key exchanges, failed config writes and
        /// the end of the worker without a successful upload set it false.
        /// </summary>
        public bool hasConnection = false;
        bool isThreadIsRunning = false;
        /// <summary>
        /// Ends the worker loop once true. StopModbus sets it, and so does a successful config
        /// upload in the UPLOAD_CONFIG case. The chunk loops also skip dispatcher updates while it
        /// is set.
        /// </summary>
        bool ShouldStopMainModbusThread = false;
        /// <summary>
        /// Counts consecutive worker passes spent in NONE. Three in a row switch the worker to
        /// SENSORS_REQUEST, and most other cases reset it to 0.
        /// </summary>
        uint taskNoneCount = 0;
        public static event CompleteTask CompleteTaskEvent;
        public static event SuccesDownloadConfig CompleteDownloadConfig;
        /// <summary>
        /// Pause at the end of every SensorsRequest cycle. It also bounds how long a newly set task
        /// waits before the polling loop notices it.
        /// </summary>
        int sensorsRequestPeriod_Ms = 1000;
        
        ushort[] puskOrgans;
        /// <summary>
        /// Sensor slot for diagnostics. ReadSensorDiagData turns it into a register offset of 32 *
        /// sensorIndex.
        /// </summary>
        ushort sensorIndex;
        /// <summary>
        /// Payload limit used to size event batches as 248 / recordSize with integer division. For
        /// example, a recordSize of 62 gives 4 records per request and 52 gives 4 as well.
        /// </summary>
        const int MODBUS65_MAX_REQUEST_DATA_SIZE = 248;
        const int MAX_READ_EVENTS_PER_REQUEST = 5;
        /// <summary>
        /// Number of header bytes at the front of each USER_DL_CFG_READ response. DownloadConfig
        /// skips them and stores only the bytes after them as configuration data.
        /// </summary>
        const int MODBUS65_READ_CFG_RESPONSE_OFFSET = 4; //80 00 C0 M0
        /// <summary>
        /// Length of the CRC16 kept in the last two bytes of a configuration image. The CRC is
        /// computed over configSize minus these two bytes.
        /// </summary>
        const int MODBUS65_CRC16_SIZE = 2;
        #endregion

        byte[] downloadedConfigBuff;

        #region Methods

        /// <summary>
        /// Only stores the client and sets up state. No connection is opened here: the worker's
        /// TryConnectSerial does that after StartMainModbusThread.
        /// </summary>
        public ModbusMelissa(ModbusLib.ModbusClient modbusClient)
        { 
            task = ModbusTask.NONE;
            taskNoneCount = 0;
            modbus = modbusClient;
            deviceTime = new byte[18];
            mutex = new Mutex();
        }
        public void Dispose()
        {
        }
        public void CloseSerial()
        {
            modbus.Disconnect();
        }
        /// <summary>
        /// task is set to DOWNLOAD_CONFIG before the thread starts, so the worker's first pass
        /// after connecting downloads the configuration and then moves on to sensor polling.
        /// </summary>
        public void StartMainModbusThread()
        {
            task = ModbusTask.DOWNLOAD_CONFIG;
            mainThread = new Thread(MainModbusFunc);
            mainThread.Start();
            hasConnection = true;
        }
        /// <summary>
        /// Like the other Start methods, this only writes task. The worker reacts when the running
        /// routine next checks task, which inside SensorsRequest is at the top of each roughly
        /// one-second cycle.
        /// </summary>
        public void StartDownloadConfig()
        {
            task = ModbusTask.DOWNLOAD_CONFIG;
        }
        public void StartChangingPassword()
        {
            task = ModbusTask.CHANGING_PASSWORD;
        }
        public void StartTimeSync()
        {
            task = ModbusTask.TIME_SYNC_REQUEST;
        }
        /// <summary>
        /// Used as the cancel callback of the upload progress dialog. Changing task makes the chunk
        /// loop stop at its next check, and the CANCEL code lets the worker tell a user cancel
        /// apart from a link failure, as in the DOWNLOAD_LOG case.
        /// </summary>
        public void CloseProgressDialog()
        {
            task = ModbusTask.SENSORS_REQUEST;
            CompletedTaskCode = TaskCompleteCode.CANCEL;
        }
        //---------------------
        public void StartUploadConfig()
        {
            task = ModbusTask.UPLOAD_CONFIG;
            //Перед выполнением обмена пробного вычитывания авторизовываемся спросом пароля
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                Global.mainWindow_VM.CloseModalDialog();
                Global.mainWindow_VM.ShowModalDialog("m_PasswordCheck");
            }));
        }
        public void StartSensorsPolling()
        {
            task = ModbusTask.SENSORS_REQUEST;

        }
        public void StartDownloadLog()
        {
            task = ModbusTask.DOWNLOAD_LOG;
        }
        public void StartDownloadArchiveMeasure()
        {
            task = ModbusTask.DOWNLOAD_ARCHIVE_MEASURE;
        }
        /// <summary>
        /// sensorIndex is written before task, so when the worker enters SENSORS_DIAG_READ the
        /// index for the requested sensor is already in place.
        /// </summary>
        public void StartDownloadSensorsDiag(ushort sensorIndex_)
        {
            sensorIndex = sensorIndex_;
            task = ModbusTask.SENSORS_DIAG_READ;
        }
        public void GetDeviceTime_Request()
        {
            task = ModbusTask.READ_DEVICE_TIME;
        }
        /// <summary>
        /// The STOP_UPDATE case only sleeps one second per pass and never changes task. Polling
        /// therefore stays paused until another Start method or StopModbus is called.
        /// </summary>
        public void StopUpdate()
        {
            task = ModbusTask.STOP_UPDATE;
        }
        /// <summary>
        /// Runs on the caller's thread. It writes command value 12 to register 1, and only if that
        /// write succeeds reads register 284. It returns true only when the second byte of that
        /// single register is 1, and false on a failed write, failed read or any other value.
        /// </summary>
        public bool RebootWithFkik()
        {
            bool res = false;
            ushort rebootWithFkikCommand = 12;
            if (modbus.WriteSingleRegisters(registerAddress: 1, values: rebootWithFkikCommand) == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                modbus.ReadHoldingRegisters(
                        startingAddress: 284,
                    quantityRegisters: 1,
                       bufferReceived: out byte[] registers);
                if (registers != null)
                    if (registers[1] == 1)
                        res = true;
            }
            return res;
        }

        /// <summary>
        /// Unlike RebootWithFkik, it reads register 284 whatever the write returned. When the read
        /// succeeds and its second byte is 0, it clears IsFKIKEnabled and resets AccessLevel to 0
        /// in the device view model.
        /// </summary>
        public void RebootWithoutFkik()
        {
            ushort rebootWithoutFkikCommand = 13;

            modbus.WriteSingleRegisters(registerAddress: 1, values: rebootWithoutFkikCommand);

            if (modbus.ReadHoldingRegisters(
                    startingAddress: 284,
                quantityRegisters: 1,
                   bufferReceived: out byte[] registers) == ModbusLib.MB_ErrorCodes.NO_ERROR
                && registers[1] == 0)
            {
                Global.deviceVM.IsFKIKEnabled = false;
                Global.deviceVM.AccessLevel = 0;
            }
        }
        /// <summary>
        /// Builds the 6-byte RS485 block that UploadConfig sends with USER_UL_CFG_STORE: interface
        /// number, baud code, a zero byte, stop-bit code, parity byte and Modbus address, all taken
        /// from the device view model's rs485Model.
        /// </summary>
        private byte[] RS485_Settings()
        {
            byte[] buff = new byte[6];

            buff[0] = Global.deviceVM.rs485Model.InterfaceNumber;
            // The stored baud code is sent one higher. For example, a BaudRateCode of 2 goes out
            // as 3.
            buff[1] = Global.deviceVM.rs485Model.BaudRateCode; buff[1]++;
            buff[2] = 0;
            buff[3] = Global.deviceVM.rs485Model.StopBitCode;

            // Parity codes 0, 1 and 2 map to None, Odd and Even. Any other code leaves buff[4] at
            // the array's default of 0.
            if (Global.deviceVM.rs485Model.ParityCode == 0)
                buff[4] = (byte)Func0x41.UserTypes.Parity.None;
            if (Global.deviceVM.rs485Model.ParityCode == 1)
                buff[4] = (byte)Func0x41.UserTypes.Parity.Odd;
            if (Global.deviceVM.rs485Model.ParityCode == 2)
                buff[4] = (byte)Func0x41.UserTypes.Parity.Even;

            buff[5] = Global.deviceVM.rs485Model.ModbusAddress;

            return buff;
        }
        /// <summary>
        /// Called once per polling cycle after the full log has been downloaded. It fetches the log
        /// info, compares the device's newest record index with the last one held on the desktop,
        /// and pulls at most one batch of new events per call. Calls continue until the whole gap
        /// has been read, then the desktop marker advances. Failures leave the counters unchanged,
        /// so the same request is simply retried on the next cycle.
        /// </summary>
        private void DownloadNewEvents()
        {
            byte[] bufferReceived;
            byte eventLogTag = 1;

            byte[] buffForRequest = new byte[1] { eventLogTag };

            ModbusLib.MB_ErrorCodes response = this.modbus.ExecuteUserFunction(
                subFuncCode: ModbusLib.MB_SubFunctions.USER_GET_EVENT_LOG_INFO,
                   arrayForTX: buffForRequest,
                     arrayRX: out bufferReceived);

            if (response == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                uint countEventsFromResponse = 0;
                int countEventsToRead = 0;
                byte[] tempArray = new byte[1];

                // The reply must match the marshalled size of MelissaLogInfo exactly. Any other
                // length skips the whole update for this cycle.
                if(bufferReceived != null && bufferReceived.Length == Marshal.SizeOf(typeof(MelissaLogInfo)))
                {
                    this.hasConnection = true;
                    // The previous snapshot is kept before InitLogInfo overwrites logInfo with the
                    // new reply, so the two stay one poll apart.
                    ConfigContainer.UpdatePrevLogInfo();
                    ConfigContainer.InitLogInfo(bufferReceived);

                    uint MAX_EVENTS_PER_REQUEST = (uint)MODBUS65_MAX_REQUEST_DATA_SIZE / (ConfigContainer.logInfo.recordSize);

                    // Equal indexes mean nothing new has been logged since the last completed
                    // batch, so no entry request is sent.
                    if (ConfigContainer.desktopLogInfo.newestEventLastIndex != ConfigContainer.logInfo.lastRecordIndex)
                    {
                        // A new batch starts only after the previous one finished. For example,
                        // with newestEventLastIndex 120 and device lastRecordIndex 127, the batch
                        // size becomes 7 and the read counter returns to 0.
                        if (ConfigContainer.desktopLogInfo.isDownloadedAllEvents)
                        {
                            int eventsCnt = (int)ConfigContainer.logInfo.lastRecordIndex - (int)ConfigContainer.desktopLogInfo.newestEventLastIndex;
                            ConfigContainer.desktopLogInfo.newestEventCountToRead = (uint)eventsCnt;
                            ConfigContainer.desktopLogInfo.isDownloadedAllEvents = false;
                            ConfigContainer.desktopLogInfo.newestReadedEventsCount = 0;
                        }

                        // While fewer events than planned have been read, one more request is
                        // sent. Once the counts match, the else branch closes the batch.
                        if (ConfigContainer.desktopLogInfo.newestReadedEventsCount != ConfigContainer.desktopLogInfo.newestEventCountToRead)
                        {
                            // Takes the smaller of the per-request limit and the events still
                            // missing. With a limit of 4 and a batch of 7, the first call reads 4
                            // and the next reads 3.
                            countEventsToRead = (int)((MAX_EVENTS_PER_REQUEST < ConfigContainer.desktopLogInfo.newestEventCountToRead - ConfigContainer.desktopLogInfo.newestReadedEventsCount) ? 
                                    MAX_EVENTS_PER_REQUEST : ConfigContainer.desktopLogInfo.newestEventCountToRead - ConfigContainer.desktopLogInfo.newestReadedEventsCount);

                            // Entry request layout: the log tag byte, then a 4-byte start offset,
                            // then a 4-byte count. The start offset is the number already read in
                            // this batch.
                            buffForRequest = new byte[1 + 4 + 4] { eventLogTag, 0, 0, 0, 0, 0, 0, 0, 0 };
                            uint eventIndexToStarRead = ConfigContainer.desktopLogInfo.newestReadedEventsCount;
                            ByteConvert.WriteUint32ToBuff(ref buffForRequest, 1, eventIndexToStarRead);
                            ByteConvert.WriteUint32ToBuff(ref buffForRequest, 1 + 4, (uint)countEventsToRead);

                            response = this.modbus.ExecuteUserFunction(
                                subFuncCode: ModbusLib.MB_SubFunctions.USER_GET_EVENT_LOG_ENTRIES,
                                    arrayForTX: buffForRequest,
                                    arrayRX: out bufferReceived);

                            if (bufferReceived != null && response == ModbusLib.MB_ErrorCodes.NO_ERROR)
                            {
                                hasConnection = true;

                                // The device echoes the number of records it actually returned at
                                // offset 4, and the records begin at offset 8.
                                countEventsFromResponse = ByteConvert.ReadUInt32FromBuff(bufferReceived, 4);

                                // Only a reply with exactly the requested count is applied. Any
                                // other count leaves newestReadedEventsCount untouched, so the
                                // next cycle repeats the same request.
                                if (countEventsFromResponse == countEventsToRead)
                                {

                                    if (countEventsFromResponse != 0)
                                    {
                                        // The first record's number, read from offset 8 in
                                        // reversed byte order. It is used to find where this
                                        // batch's temperature and time values sit.
                                        var timeCode = ByteConvert.ReadUInt64FromBuff_Reverse(bufferReceived, 8);

                                        ulong indexForSearching = ConfigContainer.logInfo.lastRecordIndex - timeCode;
                                        // Each event owns two registers in the TEMP_TIME_SENSORS
                                        // area. For example, lastRecordIndex 500 and first record
                                        // 497 give index 3, so the read starts at base + 6 and
                                        // covers 2 registers per event.
                                        ushort readIndexstartAddress = (ushort)((ushort)Modbus_Addresses.TEMP_TIME_SENSORS + indexForSearching * 2);
                                        modbus.ReadHoldingRegisters(readIndexstartAddress, (ushort)(countEventsFromResponse * 2), 
                                                               out tempArray);
                                    }

                                    // The counter is advanced before the UI insert, so an
                                    // exception swallowed by the catch below still counts these
                                    // events as read.
                                    ConfigContainer.desktopLogInfo.newestReadedEventsCount += countEventsFromResponse;

                                    try
                                    {
                                        // Invoke blocks the worker until the UI thread has
                                        // inserted the events at the batch's start offset together
                                        // with their temperature registers.
                                        Application.Current?.Dispatcher.Invoke(new Action(() =>
                                        {
                                            Global.eventsVM.AddEventsFromBuff_InsertToIndex(
                                                bufferReceived, countEventsFromResponse,
                                                ConfigContainer.logInfo.recordSize, (int)eventIndexToStarRead,
                                                tempArray);
                                        }));
                                    }
                                    catch { }
                                }
                            }
                        }
                        else
                        {
                            // Closes the batch: the desktop marker moves forward by the batch size
                            // (120 + 7 = 127 in the example above), and the next change on the
                            // device starts a new batch.
                            ConfigContainer.desktopLogInfo.newestEventLastIndex = ConfigContainer.desktopLogInfo.newestEventLastIndex + ConfigContainer.desktopLogInfo.newestEventCountToRead;
                            ConfigContainer.desktopLogInfo.isDownloadedAllEvents = true;
                        }
                    }
                }
            }
        }

        private float GetPassInputMaxTimout()
        {
            return 60f;
        }

        /// <summary>
        /// Downloads the whole event log in chunks for the DOWNLOAD_LOG job and reports progress to
        /// the modal bar. It returns false when the job is cancelled by a change of task, on a
        /// failed request, or on a reply whose record count differs from the request. In the last
        /// two cases it sets CompletedTaskCode to NULL_RESPONSE or
        /// INCORRECT_RESPONSE_LOG_EVENTS_COUNT.
        /// </summary>
        private bool DownloadLog()
        {
            bool isSuccessLoad = true;
            byte[] bufferReceived;
            byte downloadLogTag = (byte)1;
            byte[] tempArr;

            uint countEventsToRead;
            uint countEventsFromResponse;
            uint countOfReadEvents;

            byte[] buffForRequest = new byte[1] { downloadLogTag };

            ModbusLib.MB_ErrorCodes response = this.modbus.ExecuteUserFunction(
                subFuncCode: ModbusLib.MB_SubFunctions.USER_GET_EVENT_LOG_INFO,
                   arrayForTX: buffForRequest,
                     arrayRX: out bufferReceived);

            if (response == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                tempArr = new byte[20];
                ushort[] puskOrg = new ushort[1];

                if(bufferReceived != null && bufferReceived.Length == Marshal.SizeOf(typeof(MelissaLogInfo)))
                {
                    ConfigContainer.InitLogInfo(bufferReceived);

                    uint MAX_EVENTS_PER_REQUEST = 0;

                    countOfReadEvents = 0;
                    countEventsFromResponse = 0;
                    // The whole stored log is requested, so eventsCount from the fresh log info
                    // sets both the loop target and the progress bar maximum.
                    countEventsToRead = ConfigContainer.logInfo.eventsCount;


                    MAX_EVENTS_PER_REQUEST = (uint)MODBUS65_MAX_REQUEST_DATA_SIZE / (ConfigContainer.logInfo.recordSize);

                    bool isAdditionalIteration = false;

                    try
                    {
                        Application.Current?.Dispatcher.Invoke(new Action(() => { Global.mainWindow_VM.SetModalProgressBarMax((float)countEventsToRead); }));
                    }
                    catch { }


                    // The 12 PUSK_ORGANS registers are read once before the events so the events
                    // view can resolve them. Only a full 24-byte reply replaces the default
                    // one-element array.
                    modbus.ReadHoldingRegisters((ushort)Modbus_Addresses.PUSK_ORGANS, 12, out bufferReceived);

                    if (bufferReceived != null && bufferReceived.Length == 24)
                    {
                        hasConnection = true;

                        puskOrg = new ushort[12];
                        for (int i = 0; i < 12; i++)
                            puskOrg[i] = ByteConvert.ReadUInt16FromBuff(bufferReceived, i * 2);

                    }
                    Global.eventsVM.Update_PuskOrgans(puskOrg, 12);


                    do
                    {
                        // A task change, for instance through CloseProgressDialog, aborts here
                        // without any further request. The worker then inspects CompletedTaskCode
                        // to decide whether to clear the partial events.
                        if (task != ModbusTask.DOWNLOAD_LOG)
                            return false;

                        // The chunk that would pass the total is trimmed to the remainder and
                        // marked as the last. For example, 10 events with a limit of 4 are read as
                        // 4, 4 and then 2.
                        if ((countOfReadEvents + MAX_EVENTS_PER_REQUEST) > countEventsToRead)
                        {
                            MAX_EVENTS_PER_REQUEST = countEventsToRead - countOfReadEvents;
                            isAdditionalIteration = true;

                            // Before the final chunk, the desktop log info is reset to the
                            // device's current count and last index. That becomes the baseline
                            // DownloadNewEvents compares against later.
                            ConfigContainer.desktopLogInfo.Reset(
                                eventsCount: ConfigContainer.logInfo.eventsCount,
                                lastRecordIndex: (uint)ConfigContainer.logInfo.lastRecordIndex);
                        }

                        // Same request layout as in DownloadNewEvents: tag, then the 4-byte start
                        // index (the events read so far), then the 4-byte count for this chunk.
                        buffForRequest = new byte[1 + 4 + 4] { downloadLogTag, 0, 0, 0, 0, 0, 0, 0, 0 };
                        ByteConvert.WriteUint32ToBuff(ref buffForRequest, 1, countOfReadEvents);
                        ByteConvert.WriteUint32ToBuff(ref buffForRequest, 1 + 4, MAX_EVENTS_PER_REQUEST);

                        response = this.modbus.ExecuteUserFunction(
                            subFuncCode: ModbusLib.MB_SubFunctions.USER_GET_EVENT_LOG_ENTRIES,
                               arrayForTX: buffForRequest,
                               arrayRX: out bufferReceived);

                        if (response != ModbusLib.MB_ErrorCodes.NO_ERROR)
                        {
                            CompletedTaskCode = TaskCompleteCode.NULL_RESPONSE;
                            isAdditionalIteration = true;
                            isSuccessLoad = false;
                            break;
                        }

                        countEventsFromResponse = ByteConvert.ReadUInt32FromBuff(bufferReceived, 4);

                        // A short or over-long reply stops the download instead of skipping ahead,
                        // so event positions never drift from their indexes on the device.
                        if (countEventsFromResponse != MAX_EVENTS_PER_REQUEST)
                        {
                            CompletedTaskCode = TaskCompleteCode.INCORRECT_RESPONSE_LOG_EVENTS_COUNT;
                            isSuccessLoad = false;
                            break;
                        }
                        countOfReadEvents += countEventsFromResponse;

                        // The temperature and time registers for this chunk are located the same
                        // way as in DownloadNewEvents: base + 2 * (lastRecordIndex - first record
                        // number), with 2 registers per event.
                        if (countEventsFromResponse != 0)
                        {
                            var timeCode = ByteConvert.ReadUInt64FromBuff_Reverse(bufferReceived, 8);

                            ulong indexForSearching = ConfigContainer.logInfo.lastRecordIndex - timeCode;

                            ushort readIndexstartAddress = (ushort)((ushort)Modbus_Addresses.TEMP_TIME_SENSORS + indexForSearching * 2);
                            modbus.ReadHoldingRegisters(readIndexstartAddress, (ushort)(countEventsFromResponse * 2),
                                                   out tempArr);
                        }

                        // UI updates are skipped once a stop is requested, so a shutdown does not
                        // block on the dispatcher.
                        if (ShouldStopMainModbusThread == false)
                            try
                            {
                                Application.Current?.Dispatcher.Invoke(new Action(() =>
                                {
                                    Global.eventsVM.AddEventsFromBuff(bufferReceived, countEventsFromResponse,
                                                                      ConfigContainer.logInfo.recordSize, tempArr, false);

                                    Global.mainWindow_VM.SetModalProgressBarVal(countOfReadEvents);
                                }));
                            }
                            catch { }

                    } while (isAdditionalIteration == false || ShouldStopMainModbusThread == true);
                }
            }
         
            return isSuccessLoad;
        }

        /// <summary>
        /// Downloads the whole measurement archive (tag 3) in chunks and builds the list locally.
        /// The device view model's list is replaced only after the loop ends normally. It returns
        /// false when task changes, the info reply is missing or has the wrong size, a request
        /// fails, or a reply's record count differs from the request.
        /// </summary>
        public bool DownloadArchiveMeasure()
        {
            bool isFinished = false;
            bool isSuccessLoad = true;

            byte archiveMeasureTag = 3;
            byte[] buffForRequest = new byte[1] { archiveMeasureTag };
            List<ArchiveMeasureSensors> tempMeasureList = new List<ArchiveMeasureSensors>(); 

            if (
              this.modbus.ExecuteUserFunction(
                  subFuncCode: MB_SubFunctions.USER_GET_EVENT_LOG_INFO,
                  arrayForTX : buffForRequest,
                  arrayRX    : out byte[] response
              ) == MB_ErrorCodes.NO_ERROR
              && response != null
              && response.Length == Marshal.SizeOf(typeof(MelissaLogInfo))
            )
            {
                ConfigContainer.InitLogInfo(response);

                uint countOfReadEvents = 0;
                uint countEventsFromResponse = 0;
                uint countEventsToRead = ConfigContainer.logInfo.eventsCount;
                // The per-request count uses the recordSize announced in the log info, while the
                // parser below steps through 52-byte records. For example, 248 / 52 gives 4
                // records per request.
                uint MAX_EVENTS_PER_REQUEST = (uint)MODBUS65_MAX_REQUEST_DATA_SIZE / (ConfigContainer.logInfo.recordSize);

                do
                {
                    if (task != ModbusTask.DOWNLOAD_ARCHIVE_MEASURE)
                        return false;

                    // The last chunk is trimmed to the remainder and ends the loop, as in
                    // DownloadLog.
                    if ((countOfReadEvents + MAX_EVENTS_PER_REQUEST) > countEventsToRead)
                    {
                        MAX_EVENTS_PER_REQUEST = countEventsToRead - countOfReadEvents;
                        isFinished = true;
                    }

                    try
                    {
                        Application.Current?.Dispatcher.Invoke(new Action(() => { Global.mainWindow_VM.SetModalProgressBarMax((float)countEventsToRead); }));
                    }
                    catch { }

                    buffForRequest = new byte[1 + 4 + 4] { archiveMeasureTag, 0, 0, 0, 0, 0, 0, 0, 0 };
                    ByteConvert.WriteUint32ToBuff(ref buffForRequest, 1, countOfReadEvents);
                    ByteConvert.WriteUint32ToBuff(ref buffForRequest, 1 + 4, MAX_EVENTS_PER_REQUEST);

                    if (
                        this.modbus.ExecuteUserFunction(
                            subFuncCode: ModbusLib.MB_SubFunctions.USER_GET_EVENT_LOG_ENTRIES,
                            arrayForTX: buffForRequest,
                            arrayRX: out response)
                        != MB_ErrorCodes.NO_ERROR 
                        || response == null
                    )
                    {
                        CompletedTaskCode = TaskCompleteCode.NULL_RESPONSE;
                        isFinished = true;
                        isSuccessLoad = false;
                        break;
                    }

                    countEventsFromResponse = ByteConvert.ReadUInt32FromBuff(response, 4);

                    if (countEventsFromResponse != MAX_EVENTS_PER_REQUEST)
                    {
                        CompletedTaskCode = TaskCompleteCode.INCORRECT_RESPONSE_LOG_EVENTS_COUNT;
                        isSuccessLoad = false;
                        break;
                    }

                    // Records start after the 8-byte reply header. Each record is laid out as an
                    // 8-byte record number, an 8-byte timestamp, a 2-byte time offset, 32 signed
                    // temperature bytes and a 2-byte CRC, 52 bytes in all, with multi-byte fields
                    // read in reversed byte order.
                    int offset = 8;

                    for (int eventIndex = 0; eventIndex < countEventsFromResponse; eventIndex++)
                    {

                        ArchiveMeasureSensors measureTemp = new ArchiveMeasureSensors();

                        ulong recordNumber = ByteConvert.ReadUInt64FromBuff_Reverse(response, offset);
                        offset += 8;

                        ulong timestemp = ByteConvert.ReadUInt64FromBuff_Reverse(response, offset);
                        offset += 8;

                        ushort timeOffset = ByteConvert.ReadUInt16FromBuff_Reverse(response, offset);
                        offset += 2;

                        sbyte[] temperature = new sbyte[32];
                        Buffer.BlockCopy(response, offset, temperature, 0, temperature.Length);
                        offset += 32; 

                        ushort crc16 = ByteConvert.ReadUInt16FromBuff_Reverse(response, offset);
                        offset += 2;

                        measureTemp.recordNumber = recordNumber;
                        measureTemp.timeStemp = timestemp;
                        measureTemp.timeOffset = timeOffset;
                        measureTemp.temperatureArray = temperature;
                        measureTemp.Crc16 = crc16;

                        tempMeasureList.Add(measureTemp);
                    }

                    countOfReadEvents += countEventsFromResponse;

                    if (!ShouldStopMainModbusThread)
                    {
                        try
                        {
                            Application.Current?.Dispatcher.Invoke(new Action(() =>
                            {
                                Global.mainWindow_VM.SetModalProgressBarVal(countOfReadEvents);
                            }));
                        }
                        catch { }
                    }
                } while (isFinished == false || ShouldStopMainModbusThread == true);
                
                // Assigned only on the normal path. Early returns and breaks from the loop leave
                // the previous list untouched; after a break the method returns false.
                Global.deviceVM.ListArchiveMeasureSensors = tempMeasureList;
            }
            else
            {
                isSuccessLoad = false;
            }

            return isSuccessLoad;
        }

        /// <summary>
        /// Writes the configuration image to the device in chunks and commits it with the RS485
        /// settings. The result is reported through CompletedTaskCode and modal dialogs rather than
        /// a return value; MainModbusFunc stops the worker when the code ends as SUCCESS.
        /// </summary>
        private void UploadConfig()
        {
            // Starts as an error code, so every exit path that does not explicitly record SUCCESS
            // reports a failure.
            CompletedTaskCode = TaskCompleteCode.UPLOAD_CONFIG_ERROR;
            uint configSize = 0;
            bool isFinished = false;
            hasConnection = false;
            byte[] bufferReceived;
            byte[] resp;
            
            if (modbus.ExecuteUserFunction(ModbusLib.MB_SubFunctions.USER_DL_CFG_GET_SIZE, new byte[0] { }, out resp) != ModbusLib.MB_ErrorCodes.NO_ERROR
                || resp == null)
            {
                CompletedTaskCode = TaskCompleteCode.DOWNLOAD_CONFIG_ERROR;
                return;
            }
            // The device's announced config size sets the buffer length and the chunk plan, unless
            // the defaulted branch below replaces it.
            configSize = (uint)ByteConvert.ReadInt32FromBuff(resp);

             //Загрузка всех необходимых данных с устройства для получения размерности структуры конфигурации
            //Считывание кол-ва данных для выполнения передачи
            //Формирование размерности массива данных в конфигурации
            try
            {
                Application.Current?.Dispatcher.Invoke(new Action(() =>
                {
                    Global.mainWindow_VM.SetModalProgressBarMax(configSize);
                    Global.mainWindow_VM.SetModalProgressBarVal(0);
                }));
            }
            catch { }

            // Sized from the device. The marshalled structures below are copied into it starting
            // at byte 0.
            byte[] arrForPreload = new byte[configSize];

            uint MAX_BYTES_PER_REQUEST = 240;
            uint countOfWriteBytes = 0;
            int sizeOfBuff;


                // Source of the image: the version 2 upload copy if the downloaded original is
                // version 2, otherwise the version 1 copy if its original is version 1, otherwise
                // a freshly generated default chosen by firmware version.
                if (ConfigContainer.original.header.version == 2)
                {
                    sizeOfBuff = Marshal.SizeOf(ConfigContainer.uploadCopy);
                    IntPtr ptrPrecreating = Marshal.AllocHGlobal(sizeOfBuff);
                    Marshal.StructureToPtr(ConfigContainer.uploadCopy, ptrPrecreating, false);
                    Marshal.Copy(ptrPrecreating, arrForPreload, 0, sizeOfBuff);
                    Marshal.FreeHGlobal(ptrPrecreating);
                }
                else if(ConfigContainerVer1.original.header.version == 1)
                {
                    sizeOfBuff = Marshal.SizeOf(ConfigContainerVer1.uploadCopy);
                    IntPtr ptrPrecreating = Marshal.AllocHGlobal(sizeOfBuff);
                    Marshal.StructureToPtr(ConfigContainerVer1.uploadCopy, ptrPrecreating, false);
                    Marshal.Copy(ptrPrecreating, arrForPreload, 0, sizeOfBuff);
                    Marshal.FreeHGlobal(ptrPrecreating);
                }
                else
                {
                    // Expects FirmwareVersionStr to have at least two dot-separated parts. A part
                    // that does not parse becomes 0.
                    string[] firmwareVersionStr = Global.MelissaData.FirmwareVersionStr.Split('.');
                    int.TryParse(firmwareVersionStr[0], out int firmwareMajor);
                    int.TryParse(firmwareVersionStr[1], out int firmwareMinor);

                    // For example, "1.14" or "2.0" take the newer ConfigRaw default, while "1.13"
                    // takes the ConfigRawVer1 default. In both cases configSize becomes the
                    // structure size.
                    if (firmwareMajor > 1 || firmwareMinor > 13)
                    {
                        ConfigContainer.GenerateDefaultConfig(ref ConfigContainer.uploadCopy);
                        sizeOfBuff = Marshal.SizeOf(ConfigContainer.uploadCopy);
                        IntPtr ptrPrecreating = Marshal.AllocHGlobal(sizeOfBuff);
                        Marshal.StructureToPtr(ConfigContainer.uploadCopy, ptrPrecreating, false);
                        configSize = (uint)sizeOfBuff;
                        arrForPreload = new byte[sizeOfBuff];
            
                        Marshal.Copy(ptrPrecreating, arrForPreload, 0, sizeOfBuff);
                        Marshal.FreeHGlobal(ptrPrecreating);
                    }
                    else
                    {
                        ConfigContainerVer1.GenerateDefaultConfig(ref ConfigContainerVer1.uploadCopy);
                        sizeOfBuff = Marshal.SizeOf(ConfigContainerVer1.uploadCopy);
                        IntPtr ptrPrecreating = Marshal.AllocHGlobal(sizeOfBuff);
                        Marshal.StructureToPtr(ConfigContainerVer1.uploadCopy, ptrPrecreating, false);
                        configSize = (uint)sizeOfBuff;
                        arrForPreload = new byte[sizeOfBuff];
                
                        Marshal.Copy(ptrPrecreating, arrForPreload, 0, sizeOfBuff);
                        Marshal.FreeHGlobal(ptrPrecreating);
                    }
                }


            // The CRC covers everything except the last two bytes. Its two bytes are stored there
            // in BitConverter order, matching what DownloadConfig checks on the way back.
            Crc crc16Class = new Crc();
            var crcBytes = BitConverter.GetBytes(crc16Class.crc16(arrForPreload, configSize - MODBUS65_CRC16_SIZE));
            arrForPreload[(int)configSize - MODBUS65_CRC16_SIZE] = crcBytes[0];
            arrForPreload[(int)configSize - 1] = crcBytes[1];

            //Запись конфигурации
            do
            {
                if (task != ModbusTask.UPLOAD_CONFIG)
                {
                    CompletedTaskCode = TaskCompleteCode.DOWNLOAD_CONFIG_ERROR;
                    return;
                }

                // Writes go out in chunks of up to 240 bytes. For example, a 600-byte image goes
                // as 240, 240 and 120, and the last chunk sets isFinished.
                if ((countOfWriteBytes + MAX_BYTES_PER_REQUEST) > configSize)
                {
                    MAX_BYTES_PER_REQUEST = configSize - countOfWriteBytes;
                    isFinished = true;
                }

                // Write request layout: the 4-byte total size, the 4-byte offset of this chunk,
                // then the chunk bytes.
                byte[] buffForRequest = new byte[8 + MAX_BYTES_PER_REQUEST];
                ByteConvert.WriteUint32ToBuff(ref buffForRequest, 0, configSize);
                ByteConvert.WriteUint32ToBuff(ref buffForRequest, 4, countOfWriteBytes);
                Array.Copy(arrForPreload, (long)countOfWriteBytes, buffForRequest, 8, MAX_BYTES_PER_REQUEST);

                // A failed write ends the upload at once. The error dialog replaces the progress
                // dialog and task becomes NONE, so the worker idles for a few passes before it
                // resumes polling.
                if (
                this.modbus.ExecuteUserFunction(
                    subFuncCode: ModbusLib.MB_SubFunctions.USER_UL_CFG_WRITE,
                    arrayForTX: buffForRequest,
                    arrayRX: out bufferReceived)
                != ModbusLib.MB_ErrorCodes.NO_ERROR)
                {
                    hasConnection = false;
                    CompletedTaskCode = TaskCompleteCode.DOWNLOAD_CONFIG_ERROR;
                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {
                        Global.mainWindow_VM.CloseModalDialog();
                        Global.mainWindow_VM.ShowModalDialog("m_WriteSettingsError");
                    }));

                    task = ModbusTask.NONE;
                    return;
                }
                hasConnection = true;
                countOfWriteBytes += MAX_BYTES_PER_REQUEST;
                try
                {
                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                   {
                       Global.mainWindow_VM.SetModalProgressBarVal(countOfWriteBytes);
                   }));
                }
                catch { }

                // The first reply byte is a status. NO_ERROR ends the transfer: the device has
                // accepted the image and its next 4 bytes carry a configuration error code. Any
                // other status leaves the loop running with the next chunk.
                if (bufferReceived[0] == (byte)MD65_USER_DL_ERRORS.NO_ERROR)
                {
                    uint err = ByteConvert.ReadUInt32FromBuff(bufferReceived, 1);

                    // Only an image the device reports as error-free is committed. Any other code
                    // shows the upload-error dialog and leaves CompletedTaskCode as an error.
                    if (err == (uint)Struct_cfg_err.CFG_ERR_NONE)
                    {
                        // The commit carries the RS485 block from RS485_Settings, so the serial
                        // parameters in the device view model are applied together with the image.
                        byte[] buff = RS485_Settings();

                        this.modbus.ExecuteUserFunction(ModbusLib.MB_SubFunctions.USER_UL_CFG_STORE, buff, out bufferReceived);
                        if (bufferReceived != null)
                        {
                            hasConnection = true;
                            try
                            {
                                // An empty reply to the store command counts as success. A
                                // non-empty reply shows the write-error dialog and keeps the error
                                // code set at the top.
                                if (bufferReceived.Length == 0)
                                {
                                    CompletedTaskCode = TaskCompleteCode.SUCCESS;
                                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        Global.mainWindow_VM.CloseModalDialog();
                                    }));
                                }
                                else
                                {
                                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                                    {
                                        Global.mainWindow_VM.CloseModalDialog();
                                        Global.mainWindow_VM.ShowModalDialog("m_WriteSettingsError");
                                    }));
                                }
                            }
                            catch
                            {
                                Application.Current?.Dispatcher.Invoke(new Action(() =>
                                {
                                    Global.mainWindow_VM.CloseModalDialog();
                                    Global.mainWindow_VM.ShowModalDialog("m_WriteSettingsError");
                                }));
                            }
                            break;
                        }
                        else
                        {
                            // A store call that returns no buffer at all is also recorded as
                            // SUCCESS, but with hasConnection cleared.
                            hasConnection = false;
                            CompletedTaskCode = TaskCompleteCode.SUCCESS;
                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                Global.mainWindow_VM.CloseModalDialog();
                            }));
                            return;
                        }
                    }
                    else
                    {
                        try
                        {
                            Application.Current?.Dispatcher.Invoke(new Action(() =>
                            {
                                Global.mainWindow_VM.CloseModalDialog();
                                Global.mainWindow_VM.ShowModalDialog("m_UploadConfig_Error");
                            }));
                            
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                    }

                    isFinished = true;
                }
                else if (bufferReceived[0] == (byte)MD65_USER_DL_ERRORS.ERROR_RESPONSE_SIZE)
                {
                    continue;
                }

            } while (isFinished == false && task == ModbusTask.UPLOAD_CONFIG && ShouldStopMainModbusThread == false);
        }
        /// <summary>
        /// Reads the device configuration in chunks, verifies its CRC, and loads it into the
        /// ConfigContainer or ConfigContainerVer1 copies according to its version byte. It then
        /// reads the device clock. It returns false on a bad size, an interrupted or malformed
        /// transfer, a CRC mismatch, or a small image that only resets the upload copy; the reason
        /// is in CompletedTaskCode.
        /// </summary>
        private bool DownloadConfig()
        {
            byte[] resp;
            uint configSize = 0;
            bool isFinished = false;
            bool isSuccessLoad = true;
            bool needMigration = false;


            modbus.ExecuteUserFunction(ModbusLib.MB_SubFunctions.USER_DL_CFG_GET_SIZE, new byte[0] { }, out resp);

            CompletedTaskCode = TaskCompleteCode.SUCCESS;
            // Needs at least 4 reply bytes and a size of 2 or more, since the last two bytes of
            // any image are its CRC.
            if (resp == null || resp.Length < 4 || ByteConvert.ReadInt32FromBuff(resp) < 2)
            {
                CompletedTaskCode = TaskCompleteCode.DOWNLOAD_CONFIG_ERROR;
                return false;
            }

            configSize = (uint)ByteConvert.ReadInt32FromBuff(resp);

            // Images above 2600 bytes are parsed into the stored copies below. Smaller ones take
            // the branch that only resets the upload copy.
            needMigration = configSize > 2600;

            byte[] arrForPostload;
            System.IO.MemoryStream receivedConfig = new System.IO.MemoryStream();

            // Reads go out in chunks of up to 244 bytes. For example, a 600-byte image is read as
            // 244, 244 and 112.
            uint MAX_BYTES_PER_REQUEST = 244;
            uint countOfReadBytes = 0;
            byte[] requestArr = new byte[5];

            try
            {
                Application.Current?.Dispatcher.Invoke(new Action(() => { Global.mainWindow_VM.SetModalProgressBarMax(configSize); }));
            }
            catch { }

            do
            {
                if (task != ModbusTask.DOWNLOAD_CONFIG)
                {
                    CompletedTaskCode = TaskCompleteCode.DOWNLOAD_CONFIG_ERROR;
                    isSuccessLoad = false;
                    break;
                }

                //Если последняя итерация выравниваем кол-во считываемых байт
                if ((countOfReadBytes + MAX_BYTES_PER_REQUEST) > configSize)
                {
                    MAX_BYTES_PER_REQUEST = configSize - countOfReadBytes;
                    isFinished = true;
                }

                // Read request layout: the 4-byte offset, then one byte for the length. A cast to
                // byte is enough because the chunk never exceeds 244.
                ByteConvert.WriteUint32ToBuff(ref requestArr, 0, countOfReadBytes);
                requestArr[4] = (byte)MAX_BYTES_PER_REQUEST;
                this.modbus.ExecuteUserFunction(MB_SubFunctions.USER_DL_CFG_READ, requestArr, out resp);
                // A reply shorter than its 4-byte header, or carrying more data than remains of
                // the image, aborts with DOWNLOAD_CONFIG_ERROR.
                if (resp == null || resp.Length < 4 || (uint)(resp.Length - MODBUS65_READ_CFG_RESPONSE_OFFSET) > configSize - countOfReadBytes)
                {
                    CompletedTaskCode = TaskCompleteCode.DOWNLOAD_CONFIG_ERROR;
                    isSuccessLoad = false;
                    break;
                }

                receivedConfig.Write(resp, MODBUS65_READ_CFG_RESPONSE_OFFSET, resp.Length - MODBUS65_READ_CFG_RESPONSE_OFFSET);
                // The offset advances by the bytes actually received. A short reply therefore
                // moves the next request back to the true position, but a total that ends up below
                // configSize after the planned last chunk fails the length test below and is
                // reported as INVALID_CRC.
                countOfReadBytes += (uint)(resp.Length-MODBUS65_READ_CFG_RESPONSE_OFFSET);

                try
                {
                    Application.Current?.Dispatcher.Invoke(new Action(() => { Global.mainWindow_VM.SetModalProgressBarVal(countOfReadBytes); }));
                }
                catch { }

            } while (isFinished == false && (task == ModbusTask.DOWNLOAD_CONFIG || ShouldStopMainModbusThread == true));

            arrForPostload = receivedConfig.ToArray();
            downloadedConfigBuff = new byte[arrForPostload.Length];

            bool crcIsValid =  false;
            // The CRC is checked only when the transfer ended without an error code and delivered
            // exactly configSize bytes. Any other outcome leaves crcIsValid false.
            if(CompletedTaskCode == TaskCompleteCode.SUCCESS && arrForPostload.Length == configSize)
            {
                Crc crc16Class = new Crc();
                UInt16 calculatedCrc = crc16Class.crc16(arrForPostload, configSize - MODBUS65_CRC16_SIZE);
                UInt16 readedCrc = ByteConvert.ReadСrc16FromBuff(arrForPostload, (short)(configSize - MODBUS65_CRC16_SIZE));
                crcIsValid = calculatedCrc == readedCrc;
            }

            if (crcIsValid == false)
            {
                CompletedTaskCode = TaskCompleteCode.INVALID_CRC;
                isSuccessLoad = false;
            }
            else
            {
                if (needMigration)
                {
                    // The first image byte selects the layout: 2 for ConfigRaw, 1 for
                    // ConfigRawVer1. The image must be at least as long as the marshalled
                    // structure.
                    if(arrForPostload[0] == 2 && arrForPostload.Length >= Marshal.SizeOf(typeof(ConfigRaw)))
                    {
                    int sizeStruct = Marshal.SizeOf(typeof(ConfigRaw));
                    IntPtr ptrForOriginalPostload = Marshal.AllocHGlobal(sizeStruct);
                    IntPtr ptrForWorkPostload = Marshal.AllocHGlobal(sizeStruct);
                    IntPtr ptrForTempPostload = Marshal.AllocHGlobal(sizeStruct);
                    
                    Marshal.Copy(arrForPostload, 0, ptrForOriginalPostload, sizeStruct);
                    // original, workCopy and tempCopy are each unmarshalled from their own buffer,
                    // so they start as identical but independent values.
                    ConfigContainer.original = (ConfigRaw)Marshal.PtrToStructure(ptrForOriginalPostload, typeof(ConfigRaw));
                    Marshal.Copy(arrForPostload, 0, ptrForWorkPostload, sizeStruct);
                    ConfigContainer.workCopy = (ConfigRaw)Marshal.PtrToStructure(ptrForWorkPostload, typeof(ConfigRaw));
                    
                    Marshal.Copy(arrForPostload, 0, ptrForTempPostload, sizeStruct);
                
                    ConfigContainer.tempCopy = (ConfigRaw)Marshal.PtrToStructure(ptrForTempPostload, typeof(ConfigRaw));
                
                    Marshal.FreeHGlobal(ptrForOriginalPostload);
                    Marshal.FreeHGlobal(ptrForWorkPostload);
                    Marshal.FreeHGlobal(ptrForTempPostload);
                    // Called only after all three copies are filled from the new image.
                    Global.deviceVM.SaveConfigToFile();
                    
                    }
                    else if(arrForPostload[0] == 1 && arrForPostload.Length >= Marshal.SizeOf(typeof(ConfigRawVer1)))
                    {
                        int sizeStruct = Marshal.SizeOf(typeof(ConfigRawVer1));
                        IntPtr ptrOfOriginal = Marshal.AllocHGlobal(sizeStruct);
                        IntPtr ptrOfWorkCopy = Marshal.AllocHGlobal(sizeStruct);
                        IntPtr ptrOfTempCopy = Marshal.AllocHGlobal(sizeStruct);
                        Marshal.Copy(arrForPostload, 0, ptrOfOriginal, sizeStruct);
                        ConfigContainerVer1.original = (ConfigRawVer1)Marshal.PtrToStructure(ptrOfOriginal, typeof(ConfigRawVer1));
                        Marshal.Copy(arrForPostload, 0, ptrOfWorkCopy, sizeStruct);
                        ConfigContainerVer1.workCopy = (ConfigRawVer1)Marshal.PtrToStructure(ptrOfWorkCopy, typeof(ConfigRawVer1));
                        Marshal.Copy(arrForPostload, 0, ptrOfTempCopy, sizeStruct);
                        ConfigContainerVer1.tempCopy = (ConfigRawVer1)Marshal.PtrToStructure(ptrOfTempCopy, typeof(ConfigRawVer1));
                        Marshal.FreeHGlobal(ptrOfOriginal);
                        Marshal.FreeHGlobal(ptrOfWorkCopy);
                        Marshal.FreeHGlobal(ptrOfTempCopy);
                        Global.deviceVM.SaveConfigToFile();
                    }
                }
                else
                {
                    // For images of 2600 bytes or less, the received bytes are not kept. The
                    // firmware version only chooses which upload copy is rebuilt from a new
                    // zero-filled buffer, and the config-change animation is shown.
                    string[] firmwareVersionStr = Global.MelissaData.FirmwareVersionStr.Split('.');
                    int.TryParse(firmwareVersionStr[0], out int firmwareMajor);
                    int.TryParse(firmwareVersionStr[1], out int firmwareMinor);


                    // Any major version above 1 or minor above 13 selects ConfigRaw. Older
                    // firmware selects ConfigRawVer1, the same split UploadConfig uses.
                    if (firmwareMajor > 1)
                    {
                        //запись во временный буфер
                        int sizeStruct = Marshal.SizeOf(typeof(ConfigRaw));
                        IntPtr ptrForUploadCopy = Marshal.AllocHGlobal(sizeStruct);
                        arrForPostload = new byte[sizeStruct];
                        Marshal.Copy(arrForPostload, 0, ptrForUploadCopy, sizeStruct);
                        ConfigContainer.uploadCopy = (ConfigRaw)Marshal.PtrToStructure(ptrForUploadCopy, typeof(ConfigRaw));

                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Global.deviceVM.ShowConfigChangeAnim();
                        }));
                        isSuccessLoad = false;
                    }
                    else if (firmwareMinor > 13)
                    {
                        int sizeStruct = Marshal.SizeOf(typeof(ConfigRaw));
                        IntPtr ptrForUploadCopy = Marshal.AllocHGlobal(sizeStruct);
                        arrForPostload = new byte[sizeStruct];
                        Marshal.Copy(arrForPostload, 0, ptrForUploadCopy, sizeStruct);
                        ConfigContainer.uploadCopy = (ConfigRaw)Marshal.PtrToStructure(ptrForUploadCopy, typeof(ConfigRaw));

                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Global.deviceVM.ShowConfigChangeAnim();
                        }));
                        isSuccessLoad = false;
                    }
                    else
                    {
                        int sizeStruct = Marshal.SizeOf(typeof(ConfigRawVer1));
                        IntPtr ptrForUploadCopy = Marshal.AllocHGlobal(sizeStruct);
                        arrForPostload = new byte[sizeStruct];
                        Marshal.Copy(arrForPostload, 0, ptrForUploadCopy, sizeStruct);
                        ConfigContainerVer1.uploadCopy = (ConfigRawVer1)Marshal.PtrToStructure(ptrForUploadCopy, typeof(ConfigRawVer1));

                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Global.deviceVM.ShowConfigChangeAnim();
                           
                        }));
                        isSuccessLoad = false;
                    }
                }
            }

            //Считывание времени устройства
            this.modbus.ReadHoldingRegisters(264, 9, out resp);

            // The clock is read whatever the config outcome was. Only a complete 18-byte reply for
            // the 9 registers is used.
            if (resp != null && resp.Length == 18)
            {
                hasConnection = true;
                try
                {
                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {
                        // Register 0 is skipped (j starts at 2) and register 4 is skipped after
                        // the hour. The rest are second, minute, hour, day, month, year and an
                        // offset in minutes.
                        int j = 2;
                        int sec = ByteConvert.ReadInt16FromBuff(resp, j); j += 2;
                        int min = ByteConvert.ReadInt16FromBuff(resp, j); j += 2;
                        int hour = ByteConvert.ReadInt16FromBuff(resp, j); j += 2;
                        j += 2;
                        int day = ByteConvert.ReadInt16FromBuff(resp, j); j += 2;
                        int month = ByteConvert.ReadInt16FromBuff(resp, j); j += 2;
                        int year = ByteConvert.ReadInt16FromBuff(resp, j); j += 2;
                        int timeOffset = ByteConvert.ReadInt16FromBuff(resp, j); j += 2;

                        try
                        {
                            // Invalid fields, such as a month of 0, make the DateTime constructor
                            // throw. That is caught, so the displayed time stays as it was. For
                            // example, 10:15:30 with an offset of 180 becomes 13:15:30.
                            DateTime dt = new DateTime(year, month, day, hour, min, sec);
                            dt = dt.AddMinutes(timeOffset);

                            TimeOffset = (short)timeOffset;

                            Global.SetTimeMelissa(dt);
                        }
                        catch (Exception e)
                        {
                            
                        }

                        // The raw registers are copied even when parsing failed, so TimeSync still
                        // has a template for the fields it does not overwrite.
                        for (int i = 0; i < 18; i++)
                        {
                            deviceTime[i] = resp[i];
                        }
                    }));
                }
                catch { }
            }

            return isSuccessLoad;
        }
        /// <summary>
        /// Tries Connect up to 5 times, disconnecting and waiting 500 ms after each failure, so a
        /// dead port gives up after about 2.5 s plus the connect attempts.
        /// </summary>
        private bool TryConnectSerial()
        {
            int iterations = 5;
            bool state = false;
            for (int i = 0; i < iterations; i++)
            {
                state = this.modbus.Connect();
                if (state == true) break;   

                modbus.Disconnect();
                Thread.Sleep(500);
            }

            
            if (state == false)
            {
                hasConnection = false;
            }

            return state;
        }

        /// <summary>
        /// Polling loop for SENSORS_REQUEST. Each cycle reads association requests, FKIK and access
        /// level, discrete and logic signals, temperatures, sensor links, pusk organs,
        /// acknowledgements, signal levels and new log or archive entries, pushes the results to
        /// the view models, then sleeps about one second. It exits when task changes or a stop is
        /// requested.
        /// </summary>
        private void SensorsRequest()
        {
            // Declared outside the loop and passed by ref, so a failed read in one cycle leaves
            // the previous cycle's values in place for the UI push.
            ushort[] logicOutWords = new ushort[1];
            ushort[] sensConnFlagsList = new ushort[1];
            ushort[] sensorsOverheatData = new ushort[1];
            ushort[] quitEventsArray = new ushort[1];
            ushort[] pusk_organs_array = new ushort[1];

            do
            {
                if (task != ModbusTask.SENSORS_REQUEST)
                    break;

                // Cleared first, so the flag ends the cycle true only if one of the reads below
                // set it again.
                hasConnection = false;

                AccociateReadInfo();
                byte[] registers;
                // Second byte of register 284: 1 means FKIK is enabled, any other value means
                // disabled.
                if (modbus.ReadHoldingRegisters(startingAddress: 284, quantityRegisters: 1, out registers) == ModbusLib.MB_ErrorCodes.NO_ERROR)
                {
                    Global.deviceVM.IsFKIKEnabled = registers[1] == 1;
                }
                if (modbus.ReadHoldingRegisters(startingAddress: (ushort)Modbus_Addresses.PERMISSION_LEVEL, quantityRegisters: 1, out registers) == ModbusLib.MB_ErrorCodes.NO_ERROR)
                {
                    Global.deviceVM.AccessLevel = registers[1];
                }

                StateSignals();
                LogicOutSignals(ref logicOutWords, ref sensConnFlagsList, ref sensorsOverheatData);
                CheckTempSens();
                CheckLogicB40M();
                SensorsConn();
                PuskOrgans(ref pusk_organs_array);
                QuitEvents(ref quitEventsArray);
                GetTempTimeSens();
                GetDBMSens();
                GetTempTimeSens();
                UpdateArchiveMeasure();

                // New events are fetched only after a full DOWNLOAD_LOG has set
                // isEventsDownloaded. Before that, DownloadNewEvents would have no baseline.
                if(Global.eventsVM.isEventsDownloaded == true)
                {
                    DownloadNewEvents();
                }

                try
                {
                    // The connection, overheat, signalization and acknowledgement words are handed
                    // over together in one blocking dispatcher call, using the lengths 5, 14, 29,
                    // 29 and 63 the readers produce.
                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {
                        Global.deviceVM.SetConnectionsFlags(sensConnFlagsList, 5);
                        Global.deviceVM.SetOverheatSignOfSensors(sensorsOverheatData, 14);
                        Global.deviceVM.SetJournalSignalizationState(logicOutWords, 29);
                        Global.eventsVM.Update_EventsActiveState(logicOutWords, 29); 
                        Global.eventsVM.Update_QuitState_Events(quitEventsArray, 63);
                    }));
                }catch(Exception exc)
                {
                }

                
                Thread.Sleep(sensorsRequestPeriod_Ms);
            } while (task == ModbusTask.SENSORS_REQUEST && !ShouldStopMainModbusThread);
        }

        /// <summary>
        /// Reads the list of sensors asking to be associated. Reply layout: a 2-byte count, then
        /// 10-byte entries, each an 8-byte MAC and a 2-byte request counter, decoded with
        /// BitConverter in platform byte order.
        /// </summary>
        private void AccociateReadInfo()
        {
            ushort assocSensorsCount = 0;
            byte[] resp;

            if (modbus.ExecuteUserFunction(ModbusLib.MB_SubFunctions.USER_RSP_ASSOC_READ, new byte[0] { }, out resp) ==
                ModbusLib.MB_ErrorCodes.NO_ERROR && resp != null && resp.Length >= 2)
            {
                hasConnection = true;
                assocSensorsCount = BitConverter.ToUInt16(resp, 0);
                // The announced count is capped by what the reply really holds. For example, a
                // 22-byte reply allows (22 - 2) / 10 = 2 entries, even if the count says 5.
                assocSensorsCount = (ushort)Math.Min((int)assocSensorsCount, (resp.Length - 2) / 10);

                ulong[] sensorsMacList = new ulong[assocSensorsCount];
                ushort[] assocReqCount = new ushort[assocSensorsCount];
                for (int i = 0; i < assocSensorsCount; i++)
                {
                    int firstMacIndex = 2 + (i * 10);
                    sensorsMacList[i] = BitConverter.ToUInt64(resp, firstMacIndex);
                    assocReqCount[i] = BitConverter.ToUInt16(resp, 10 + (10 * i));
                }

                try
                {
                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {
                        Global.deviceVM.FormAssociateReqSensorsListFromRequest(sensorsMacList, assocReqCount);
                        Global.deviceView.ViewNotBindedSensors(Global.deviceVM.AssociateReqSensorsList);
                    }));
                }catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Reads two registers: the first is the discrete-input word and the second the
        /// discrete-output word. They are passed unchanged to the main window's indicator fill.
        /// </summary>
        private void StateSignals()
        {
            if (this.modbus.ReadHoldingRegisters(
                startingAddress    : (ushort)Modbus_Addresses.DISCRETE_SIGNALS,
                quantityRegisters   : 2,
                bufferReceived     : out byte[] registers) == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                this.hasConnection = true;

                ushort discreteInput = ByteConvert.ReadUInt16FromBuff(registers, 0);
                ushort discreteOutput = ByteConvert.ReadUInt16FromBuff(registers, 2);

                try
                {
                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {
                        Global.mainWindowView.SetDiscreteInputsDiodFill(discreteInput);
                        Global.mainWindowView.SetDiscreteOutputsDiodFill(discreteOutput);
                    }));
                }catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Reads 29 logic-output words. Words 24 to 28 become the 5 connection flags, and words 12
        /// to 25 become the 14 overheat words, so words 24 and 25 appear in both. On a failed read,
        /// all three ref arrays keep what the caller passed in.
        /// </summary>
        private void LogicOutSignals(ref ushort[] wordArray, ref ushort[] sensConnFlagsList, ref ushort[] sensorsOverheatData)
        {
            if (this.modbus.ReadHoldingRegisters(
                startingAddress: (ushort)Modbus_Addresses.LOGIC_OUT_SIGNALS,
                quantityRegisters: 29,
                bufferReceived: out byte[] registers) == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                this.hasConnection = true;
                wordArray = new ushort[29];
                sensConnFlagsList = new ushort[5];

                for (int i = 0; i < 29; i++)
                    wordArray[i] = ByteConvert.ReadUInt16FromBuff(registers, i * 2);

                for (int i = 0; i < 5; i++)
                    sensConnFlagsList[i] = wordArray[24 + i];

                sensorsOverheatData = new ushort[14];
                for (int i = 0; i < 14; i++)
                    sensorsOverheatData[i] = wordArray[12 + i];
            }
        }

        /// <summary>
        /// Reads 64 signed registers starting at 512 as hundredths of a degree. For example, 2345
        /// becomes 23.45 and 0xFF6A (-150) becomes -1.5.
        /// </summary>
        private void CheckTempSens()
        {
            if (this.modbus.ReadHoldingRegisters(
                       startingAddress:512,
                       quantityRegisters : 64,
                       bufferReceived: out byte[] registers) == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                this.hasConnection = true;
                float[] tempList = new float[64];
                for (int i = 0; i < 64; i++)
                    tempList[i] = ByteConvert.ReadInt16FromBuff(registers, i * 2) / 100f;

                try
                {
                    Application.Current?.Dispatcher.Invoke(new Action(() => {Global.deviceVM.SetTemperatureOfSensors(tempList, 64); }));
                }catch(Exception exc)
                {
                }
            }
        }

        /// <summary>
        /// Two registers give 32 state bits: bit i of the first register is sensor i, and bit i of
        /// the second is sensor 16 + i. For example, a first register of 0x0005 marks sensors 0 and
        /// 2.
        /// </summary>
        private void CheckLogicB40M()
        {
            if (this.modbus.ReadHoldingRegisters(
                        startingAddress:(ushort)Modbus_Addresses.LOGIC_B40M_OUT_SIGNALS,
                        quantityRegisters: 2,
                        bufferReceived:out byte[] registers) == ModbusLib.MB_ErrorCodes.NO_ERROR) 
            {
                bool[] sensorsStates = new bool[32];

                #region modbuslib form byte

                var mbSwap = ModbusConvert.ToUInt16(registers, 0, SwapFormat.BigEndian);
                for(int i = 0; i < 16; i ++)
                {
                    sensorsStates[i] = (mbSwap & (1 << i)) != 0; 
                }
                var mbSwap2 = ModbusConvert.ToUInt16(registers, 2, SwapFormat.BigEndian);
                for(int i = 0; i < 16; i ++)
                {
                    sensorsStates[i + 16] = (mbSwap2 & (1 << i)) != 0;
                }
                #endregion
                
                Global.deviceVM.UpdateLogicB40MSensors(sensorsStates);
            }
        }

        /// <summary>
        /// Bits 2 to 15 of the first register map to sensors 0 to 13, all 16 bits of the second map
        /// to sensors 14 to 29, and bits 0 and 1 of the third map to sensors 30 and 31.
        /// </summary>
        private void SensorsConn()
        {
            if (this.modbus.ReadHoldingRegisters(
                        startingAddress: (ushort)Modbus_Addresses.SENSORS_CONN,
                        quantityRegisters: 3,
                        bufferReceived: out byte[] registers) == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                bool[] sensorsStates = new bool[32];
                var mbSwap = ModbusConvert.ToUInt16(registers, 0, SwapFormat.BigEndian);
                for (int i = 0; i < 14; i++)
                {
                    sensorsStates[i] = (mbSwap & (1 << (i + 2))) != 0;
                }
                var mbSwap2 = ModbusConvert.ToUInt16(registers, 2, SwapFormat.BigEndian);
                for (int i = 0; i < 16; i++)
                {
                    sensorsStates[i + 14] = (mbSwap2 & (1 << i)) != 0;
                }
                var mbSwap3 = ModbusConvert.ToUInt16(registers, 4, SwapFormat.BigEndian);
                for(int i = 0; i < 2; i ++)
                {
                   sensorsStates[i + 30] = (mbSwap3 & (1 << i)) != 0;
                }


                Global.deviceVM.UpdateLostConnectionSensors(sensorsStates);
            }
        }
        /// <summary>
        /// Reads the 12 PUSK_ORGANS words. It updates the events view both through the ref array
        /// and through Update_PuskOrgans_AndEventsState on the calling thread.
        /// </summary>
        public void PuskOrgans(ref ushort[] puskOrgans)
        {
            if (this.modbus.ReadHoldingRegisters(
                        startingAddress: (ushort)Modbus_Addresses.PUSK_ORGANS,
                        quantityRegisters: 12,
                        bufferReceived: out byte[] registers) == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                this.hasConnection = true;

                puskOrgans = new ushort[12];
                for (int i = 0; i < 12; i++)
                    puskOrgans[i] = ByteConvert.ReadUInt16FromBuff(registers, i * 2);

                Global.eventsVM.Update_PuskOrgans_AndEventsState(puskOrgans, 12);
            }
        }

        /// <summary>
        /// Reads 63 acknowledgement words. A failed read leaves the caller's array unchanged, and
        /// that array is pushed to Update_QuitState_Events later in the cycle.
        /// </summary>
        public void QuitEvents(ref ushort[] quitEventsArray)
        {
            if (this.modbus.ReadHoldingRegisters((ushort)Modbus_Addresses.QUIT_EVENTS, 63, out byte[] registers) == ModbusLib.MB_ErrorCodes.NO_ERROR)
            {
                this.hasConnection = true;
                quitEventsArray = new ushort[63];
                for (int i = 0; i < 63; i++)
                    quitEventsArray[i] = ByteConvert.ReadUInt16FromBuff(registers, i * 2);
            }
        }

        //Согласно массиву читаем время и температуру (для журнальных событий с ненулевой температурой и большим активной конфигурацией)
        private void GetTempTimeSens()
        {
            const int maxRequestCount = 5;

            if (Global.eventsVM.readTempFinalQueue.Count == 0)
            {
                return;
            }

            for(int i = 0; i < maxRequestCount; i ++)
            {
                if (i >= Global.eventsVM.readTempFinalQueue.Count)
                    break;

                var indexAddr = Global.eventsVM.GetIndexInTemperatureJournal_Final(i);
                
                // Only journal indexes below 700 are read. The entry at this position is still
                // removed below.
                if (indexAddr < 700)
                {
                    modbus.ReadHoldingRegisters(
                        startingAddress: (ushort)((ushort)Modbus_Addresses.TEMP_TIME_SENSORS + indexAddr * 2),
                        quantityRegisters: 2,
                        bufferReceived: out byte[] response);

                    var evLogRecord = Global.eventsVM.GetEventByRecordNumber(Global.eventsVM.readTempFinalQueue[i]);

                    // The update needs the matching event record and a full 4-byte reply: byte 0
                    // is the maximum sensor temperature, byte 1 the temperature difference in the
                    // group, and bytes 2 to 3 the active time.
                    if (evLogRecord != null && response != null && response.Length == 4)
                    {
                        // Marked before the dispatcher call, so the record is flagged even if the
                        // UI update later throws.
                        evLogRecord.isFinalValuesWrited = true;

                        Application.Current?.Dispatcher.Invoke(new Action(() =>
                        {
                            evLogRecord.maxSensorTemp = response[0];
                            evLogRecord.deltaTemparatureInGroup = response[1];
                            evLogRecord.activeTime = ByteConvert.ReadUInt16FromBuff(response, 2);
                            evLogRecord.ChangeMessage();
                        }));
                    }
                }

                // Entries are removed whether or not the read succeeded or the index was in range,
                // so a failed entry is not retried.
                Global.eventsVM.readTempFinalQueue.RemoveAt(i); 
                i--;
            }
        }

        /// <summary>
        /// Reads one register per sensor slot at VALUE_DB_SENS + 32 * i for 32 slots. The value is
        /// cast to short, so 0xFFB5 becomes -75. Slots beyond the view model's sensor count or
        /// without a sensor are skipped.
        /// </summary>
        private void GetDBMSens()
        {
            for (int i = 0; i < 32; i++)
            {
                ushort address = (ushort)((ushort)Modbus_Addresses.VALUE_DB_SENS + (32 * i));
                byte[] response;
                modbus.ReadHoldingRegisters(startingAddress: address, quantityRegisters: 1,
                                        bufferReceived: out response);
                if (response != null)
                {
                    ushort DBm = ByteConvert.ReadUInt16FromBuff(response, 0);
                    if (i < Global.deviceVM.GetSensorsCount() && Global.deviceVM.GetSensorById(i) != null)
                    {
                        Global.deviceVM.GetSensorById(i).DBm = (short)DBm;
                    }
                }
            }
        }

        /// <summary>
        /// Runs only for version 2 configurations after the full archive has been downloaded once.
        /// It fetches archive records one at a time from offset 0 until it meets the newest record
        /// already in the list, then prepends the new ones.
        /// </summary>
        private void UpdateArchiveMeasure()
        {
            
            if (
                ConfigContainer.original.header.version == 2 &&
                (Global.deviceVM.ListArchiveMeasureSensors != null &&
                Global.eventsVM.isArchiveMeasureDownloaded)
            )
            {
                bool isFinished = false;
                byte measureArchiveTag = 3;
                byte[] buffForRequest = new byte[1] { measureArchiveTag };
                List<ArchiveMeasureSensors> tempMeasureList = new List<ArchiveMeasureSensors>();

                if (
                    this.modbus.ExecuteUserFunction(
                        ModbusLib.MB_SubFunctions.USER_GET_EVENT_LOG_INFO,
                        buffForRequest,
                        out byte[] response)
                    == MB_ErrorCodes.NO_ERROR
                )
                {
                    this.hasConnection = true;

                    uint countOfReadEvents = 0;
                    uint countEventsFromResponse = 0;
                    uint MAX_EVENTS_PER_REQUEST = 0;
                    // Records are requested one per call, so the check against the stored head
                    // happens for each record.
                    MAX_EVENTS_PER_REQUEST = 1;

                    do
                    {
                        buffForRequest = new byte[1 + 4 + 4] { measureArchiveTag, 0, 0, 0, 0, 0, 0, 0, 0 };
                        ByteConvert.WriteUint32ToBuff(ref buffForRequest, 1, countOfReadEvents);
                        ByteConvert.WriteUint32ToBuff(ref buffForRequest, 1 + 4, MAX_EVENTS_PER_REQUEST);

                        if (
                            this.modbus.ExecuteUserFunction(
                                ModbusLib.MB_SubFunctions.USER_GET_EVENT_LOG_ENTRIES,
                                buffForRequest,
                                out response)
                            != MB_ErrorCodes.NO_ERROR
                        )
                        {
                            CompletedTaskCode = TaskCompleteCode.NULL_RESPONSE;
                            isFinished = true;
                            hasConnection = false;
                            break;
                        }

                        countEventsFromResponse = ByteConvert.ReadUInt32FromBuff(response, 4);

                        if (countEventsFromResponse != MAX_EVENTS_PER_REQUEST)
                        {
                            CompletedTaskCode = TaskCompleteCode.INCORRECT_RESPONSE_LOG_EVENTS_COUNT;
                            break;
                        }

                        int offset = 8;

                        ArchiveMeasureSensors measureTemp = new ArchiveMeasureSensors();

                        ulong recordNumber = ByteConvert.ReadUInt64FromBuff_Reverse(response, offset);
                        offset += 8;

                        ulong timestemp = ByteConvert.ReadUInt64FromBuff_Reverse(response, offset);
                        offset += 8;

                        ushort timeOffset = ByteConvert.ReadUInt16FromBuff_Reverse(response, offset);
                        offset += 2;

                        sbyte[] temperature = new sbyte[32];
                        Buffer.BlockCopy(response, offset, temperature, 0, temperature.Length);
                        offset += 32;

                        ushort crc16 = ByteConvert.ReadUInt16FromBuff_Reverse(response, offset);
                        offset += 2;

                        measureTemp.recordNumber = recordNumber;
                        measureTemp.timeStemp = timestemp;
                        measureTemp.timeOffset = timeOffset;
                        measureTemp.temperatureArray = temperature;
                        measureTemp.Crc16 = crc16;

                        // The loop stops at the first record whose number equals the stored list's
                        // head. Only records before it are collected.
                        if (Global.deviceVM.ListArchiveMeasureSensors.Count > 0)
                            if (Global.deviceVM.ListArchiveMeasureSensors[0].recordNumber == measureTemp.recordNumber)
                                break;
                            else
                                tempMeasureList.Add(measureTemp);

                        countOfReadEvents += countEventsFromResponse;
                    } while (isFinished == false || ShouldStopMainModbusThread == true);

                    if (tempMeasureList.Count != 0)
                    {
                        // Inserting from the end at index 0 keeps the device order. For example,
                        // new records 102 and 101 in front of stored 100 give 102, 101, 100.
                        for (int i = tempMeasureList.Count - 1; i >= 0; i--)
                            Global.deviceVM.ListArchiveMeasureSensors.Insert(0, tempMeasureList[i]);

                        Global.deviceVM.UpdateArchiveMeasure(tempMeasureList);
                        tempMeasureList.Clear();
                        
                    }
                }
                else
                {
                    this.hasConnection = false;
                }
            }

            
        }

        /// <summary>
        /// Подтягивание данных с датчика для выстал=вления статуса, а также диагностики
        /// </summary>
        public void ReadSensorDiagData()
        {
            // Repeatedly reads one sensor's diagnostic block until task changes: registers 4096 to
            // 4119 and 4126 to 4127, shifted by 32 * sensorIndex, one register per request. The 26
            // values go into funcResp (two slots stay unused), and each failed read stores 0.
            ushort[] funcResp = new ushort[24 + 4];
           
            do
            {
                if (task != ModbusTask.SENSORS_DIAG_READ)
                    break;

                int index = 0;

                // For example, sensorIndex 3 gives a base of 96, so registers 4192 to 4215 and
                // 4222 to 4223 are read.
                for (int i = 4096; i <= 4119; i++)
                {
                    if (task != ModbusTask.SENSORS_DIAG_READ)
                        break;

                    ushort startAddr = (ushort)(32 * sensorIndex);
                    ushort addr = (ushort)i;

                    addr += startAddr;

                    if (
                        modbus.ReadHoldingRegisters(
                            startingAddress: addr,
                            quantityRegisters: 1,
                            bufferReceived: out byte[] registers)
                        == MB_ErrorCodes.NO_ERROR
                    )
                    {
                        funcResp[index] = ByteConvert.ReadUInt16FromBuff(registers, 0);
                    }
                    else
                        funcResp[index] = 0;

                    index++;
                }

                for (int i = 4126; i <= 4127; i++)
                {
                    if (task != ModbusTask.SENSORS_DIAG_READ)
                        break;

                    ushort startAddr = (ushort)(32 * sensorIndex);
                    ushort addr = (ushort)i;

                    addr += startAddr;

                    if (
                        modbus.ReadHoldingRegisters(
                            startingAddress: addr,
                            quantityRegisters: 1,
                            bufferReceived: out byte[] registers)
                        == MB_ErrorCodes.NO_ERROR
                    )
                    {
                        funcResp[index] = ByteConvert.ReadUInt16FromBuff(registers, 0);
                    }
                    else
                        funcResp[index] = 0;

                    index++;
                }

                try
                {
                    Application.Current?.Dispatcher.Invoke(new Action(() => { Global.mainWindow_VM.SetSensDiag(funcResp, sensorIndex); }));
                }catch (Exception e)
                {
                   
                }

                // The one-second pause sets the refresh rate. A task change during the sleep is
                // seen only by the loop check that follows.
                Thread.Sleep(1000);
            } while (task == ModbusTask.SENSORS_DIAG_READ);
        }

        /// <summary>
        /// num is 1-based: num 1 reads registers 4098 and 4099, and num 3 adds 64, giving 4162 and
        /// 4163. The same offset is added to VALUE_DB_SENS for the signal level. Fields of
        /// dataSensor whose read fails keep their values.
        /// </summary>
        public void ReadSensorDiagDataForTest(int num, OptionsSensorsForTest dataSensor)
        {
            ushort startAddr = 4098;
            ushort devNum = (ushort)(32 * (num - 1));
            startAddr += devNum;
            if (
                        modbus.ReadHoldingRegisters(
                            startingAddress: startAddr,
                            quantityRegisters: 2,
                            bufferReceived: out byte[] registers)
                        == MB_ErrorCodes.NO_ERROR
                    )
            {
                dataSensor.CountTryToSendMessage = ByteConvert.ReadUInt16FromBuff(registers, 0);
                dataSensor.CountSendMessage = ByteConvert.ReadUInt16FromBuff(registers, 2);
            }
            startAddr = (ushort)Modbus_Addresses.VALUE_DB_SENS;
            startAddr += devNum;
            if (
                        modbus.ReadHoldingRegisters(
                            startingAddress: startAddr,
                            quantityRegisters: 1,
                            bufferReceived: out byte[] registers1)
                        == MB_ErrorCodes.NO_ERROR
                    )
            {
                dataSensor.LevelSignalDbm = ByteConvert.ReadInt16FromBuff(registers1, 0);
            }
        }

        /// <summary>
        /// Writes the PC clock to the 9 device time registers starting at 264. deviceTime supplies
        /// the registers not overwritten (0 and 4), so DownloadConfig or READ_DEVICE_TIME should
        /// have filled it first.
        /// </summary>
        public void TimeSync()
        {
            DateTime dt = DateTime.UtcNow;
            // The displayed time is UTC plus TimeOffset, the offset parsed from the device in
            // DownloadConfig and reached through the static import of Global.
            Global.SetTimeMelissa(dt.AddMinutes(TimeOffset));
            ushort[] tempArr = new ushort[9];

            for (int i = 0; i < 9; i++)
            {
                tempArr[i] = ByteConvert.ReadUInt16FromBuff(deviceTime, i * 2);
            }

            // Register order matches the read in DownloadConfig: 1 second, 2 minute, 3 hour, 5
            // day, 6 month, 7 year.
            tempArr[1] = (ushort)dt.Second;
            tempArr[2] = (ushort)dt.Minute;
            tempArr[3] = (ushort)dt.Hour;
            tempArr[5] = (ushort)dt.Day;
            tempArr[6] = (ushort)dt.Month;
            tempArr[7] = (ushort)dt.Year;

            // Register 8 gets the PC's local offset from UTC in minutes. For example, +180 is
            // written as 180, and a negative offset such as -300 wraps to 65236 in the ushort.
            int timeZone = (int)DateTimeOffset.Now.Offset.TotalMinutes;
            tempArr[8] = (ushort)timeZone;//9 офсет

            this.modbus.WriteMultipleRegisters(
                startingAddress:264,
                values: tempArr) ;
        }
        #endregion

        /// <summary>
        /// Pass counter of the worker loop, printed to the console on every pass.
        /// </summary>
        int count = 0;

        /// <summary>
        /// Бесконечная функция потока, выполняетсяя запросы в зависимости от состояния task
        /// </summary>
        public void MainModbusFunc()
        {
            // Worker body. It connects and shows the connection-settings dialog if that fails. It
            // then switches on task until ShouldStopMainModbusThread is set, and finally
            // disconnects and either announces a successful upload or clears hasConnection.
            hasConnection = true;
            isThreadIsRunning = true;

            if (TryConnectSerial() == false)
            {
                Application.Current?.Dispatcher.Invoke(new Action(() =>
                {
                    Global.mainWindow_VM.CloseModalDialog();
                    Global.mainWindow_VM.ShowModalDialog("m_ConnectionSettings");
                }));
                
                hasConnection = false;
                isThreadIsRunning = false;
                return;
            }
          
            


            // Most cases end by setting task to SENSORS_REQUEST, so the worker returns to polling
            // after each one-off job.
            while (ShouldStopMainModbusThread == false)
            {
                Console.WriteLine("Количество циклов потока : " + count);
                count++;
                switch (task)
                {
                    case ModbusTask.DOWNLOAD_CONFIG:
                        {
                            taskNoneCount = 0;
                            // Any failure, including INVALID_CRC, is reported here as
                            // DOWNLOAD_CONFIG_ERROR. Events polling still starts and the worker
                            // still moves on to sensor polling.
                            if (DownloadConfig() == false)
                            {
                                hasConnection = false;

                                if (Application.Current != null)
                                {
                                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        Global.deviceVM.ShowConfigChangeAnim();
                                    }));
                                }
                                
                                CompletedTaskCode = TaskCompleteCode.DOWNLOAD_CONFIG_ERROR;
                            }

                            CompletedTask = ModbusTask.DOWNLOAD_CONFIG;

                            Global.eventsVM.StartThreadPoll();
                            task = ModbusTask.SENSORS_REQUEST;

                            try
                            {
                                // The event is raised on the UI thread, and CompletedTask is reset
                                // to NONE only after the handlers have run.
                                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    CompleteTaskEvent?.Invoke();
                                    CompletedTask = ModbusTask.NONE;
                                }));
                            }
                            catch { }
                        }
                        break;

                    case ModbusTask.DOWNLOAD_LOG:
                        {
                            taskNoneCount = 0;
                            if (DownloadLog() == false)
                            {
                                // A cancelled download clears the partly filled events list. Any
                                // other failure is treated as a lost connection.
                                if (CompletedTaskCode != TaskCompleteCode.CANCEL)
                                {
                                    hasConnection = false;
                                }
                                else
                                {
                                    Application.Current?.Dispatcher.Invoke(new Action(() => { 
                                   
                                        Global.eventsVM.ClearEvents();
                                    }));
                                }
                            }

                            else
                            {
                                try
                                {
                                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                                    {
                                        // On success, events are marked complete and the event is
                                        // raised on the UI thread before isEventsDownloaded
                                        // enables incremental updates in SensorsRequest.
                                        Global.eventsVM.MarkCompletedEvents();
                                        CompletedTask = ModbusTask.DOWNLOAD_LOG;
                                        CompleteTaskEvent?.Invoke();
                                    }));
                                    Global.eventsVM.StartThreadPoll();
                                    Global.eventsVM.isEventsDownloaded = true;
                                    task = ModbusTask.SENSORS_REQUEST;
                                }
                                catch{ }

                            }

                            task = ModbusTask.SENSORS_REQUEST;

                        }
                        break;
                    case ModbusTask.DOWNLOAD_ARCHIVE_MEASURE:
                        {
                            // Archive download runs only with a version 2 configuration. Otherwise
                            // the request falls straight back to sensor polling.
                            if (ConfigContainer.original.header.version == 2)
                            {
                                taskNoneCount = 0;
                                if (DownloadArchiveMeasure() == false)
                                {
                                    if (CompletedTaskCode != TaskCompleteCode.CANCEL)
                                    {
                                        hasConnection = false;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        Application.Current?.Dispatcher.Invoke(new Action(() =>
                                        {
                                            CompletedTask = ModbusTask.DOWNLOAD_ARCHIVE_MEASURE;
                                            CompleteTaskEvent?.Invoke();
                                        }));
                                        Global.eventsVM.StartThreadPoll();
                                        Global.eventsVM.isArchiveMeasureDownloaded = true;
                                        Global.deviceVM.InitArchiveMeasure();
                                        task = ModbusTask.SENSORS_REQUEST;
                                    }
                                    catch (Exception e) { }
                                }
                            }
                            task = ModbusTask.SENSORS_REQUEST;
                        }
                        break;

                    case ModbusTask.SENSORS_DIAG_READ:
                        {
                            taskNoneCount = 0;
                            // Blocks until task changes. The event is then raised directly on the
                            // worker thread, not through the dispatcher.
                            ReadSensorDiagData();
                            CompletedTask = ModbusTask.SENSORS_DIAG_READ;
                            task = ModbusTask.SENSORS_REQUEST;
                            CompleteTaskEvent?.Invoke();
                        }
                        break;

                    case ModbusTask.SENSORS_REQUEST:
                        {
                            taskNoneCount = 0;
                            // SensorsRequest keeps running its own cycle, so the worker stays here
                            // until task changes or a stop is requested.
                            SensorsRequest();
                        }
                        break;

                    case ModbusTask.TIME_SYNC_REQUEST:

                        {
                            taskNoneCount = 0;
                            // TimeSync runs on the worker thread. The completion event and the
                            // switch back to polling happen on the UI thread through a blocking
                            // Invoke.
                            TimeSync();
                            try
                            {
                                Application.Current?.Dispatcher.Invoke(new Action(() =>
                                {
                                    CompletedTask = ModbusTask.TIME_SYNC_REQUEST;
                                    task = ModbusTask.SENSORS_REQUEST;
                                    CompleteTaskEvent?.Invoke();
                                }));
                            }
                            catch { }
                        }

                        break;

                    case ModbusTask.UPLOAD_CONFIG:
                        taskNoneCount = 0;

                        // The password is checked only when the current access level is 0. A
                        // failed check returns to polling without writing anything.
                        if (Global.deviceVM.AccessLevel == 0 &&
                            CheckPassword((ushort)Global.mainWindow_VM.CurrentInputedPassword.GetPassword()) == false)
                        {
                            task = ModbusTask.SENSORS_REQUEST;
                            break;
                        }

                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();
                            // CloseProgressDialog is registered as the dialog's close callback, so
                            // closing it switches task and aborts UploadConfig at its next chunk.
                            Global.mainWindow_VM.ShowProgressBarDialog("m_UploadingConfig", new ModalDialogWindow.CloseDialogEvent(CloseProgressDialog));
                        }));

                        UploadConfig();

                        CompletedTask = ModbusTask.UPLOAD_CONFIG;
                        // A successful upload stops the worker, and the post-loop code raises the
                        // completion event. Any other code resumes polling.
                        if (CompletedTaskCode == TaskCompleteCode.SUCCESS)
                            ShouldStopMainModbusThread = true;
                        else
                            task = ModbusTask.SENSORS_REQUEST;
                        break;

                    case ModbusTask.RESET_SIGNALIZATION:
                        taskNoneCount = 0;
                        ResetSignalization();
                        CompletedTask = ModbusTask.RESET_SIGNALIZATION;
                        task = ModbusTask.SENSORS_REQUEST;
                        break;

                    // The current password is verified first. The new one is then written to
                    // USER_PASSWORD and verified by logging in with it after 100 ms. A failed
                    // current-password check returns to polling, with CheckPassword having shown
                    // its own dialogs.
                    case ModbusTask.CHANGING_PASSWORD:
                        taskNoneCount = 0;

                        if (CheckPassword((ushort)Global.mainWindow_VM.CurrentInputedPassword.GetPassword()))
                        {
                            ushort newPassword = (ushort)Global.mainWindow_VM.NewPasswordConfirm.GetPassword();

                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                Global.mainWindow_VM.CloseModalDialog();
                            }));

                            MB_ErrorCodes writeChange = modbus.WriteSingleRegisters(registerAddress: (ushort)Modbus_Addresses.USER_PASSWORD, values: newPassword);
                            Thread.Sleep(100);

                            if (writeChange == MB_ErrorCodes.NO_ERROR)
                            {
                                if (CheckPassword((ushort)Global.mainWindow_VM.NewPasswordConfirm.GetPassword(), "m_PassCheckNew"))
                                {
                                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        Global.mainWindow_VM.CloseModalDialog();
                                        Global.mainWindow_VM.ShowModalDialog("m_PassСhangeSuccess");
                                    }));
                                }
                                else
                                {
                                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        Global.mainWindow_VM.CloseModalDialog();
                                        Global.mainWindow_VM.ShowModalDialog("m_PassСhangeFail");
                                    }));
                                }
                            }
                            else
                            {
                                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    Global.mainWindow_VM.CloseModalDialog();
                                    Global.mainWindow_VM.ShowModalDialog("m_PassСhangeFail");
                                }));
                            }
                        }
                        task = ModbusTask.SENSORS_REQUEST;
                        break;

                    case ModbusTask.READ_DEVICE_TIME:
                        taskNoneCount = 0;
                        // Only a complete 18-byte reply replaces deviceTime. The completion event
                        // fires either way, on the worker thread.
                        if (this.modbus.ReadHoldingRegisters(264, 9, out byte[] timeResp) == MB_ErrorCodes.NO_ERROR
                            && timeResp != null && timeResp.Length == 18)
                        {
                            hasConnection = true;
                            Array.Copy(timeResp, deviceTime, 18);
                        }
                        CompletedTask = ModbusTask.READ_DEVICE_TIME;
                        task = ModbusTask.SENSORS_REQUEST;
                        CompleteTaskEvent?.Invoke();
                        break;

                    case ModbusTask.NONE:
                        taskNoneCount++;
                        // Three consecutive passes here switch to polling. These passes do not
                        // sleep, so the switch follows almost immediately.
                        if (taskNoneCount >= 3)
                        {
                            task = ModbusTask.SENSORS_REQUEST;
                        }
                        break;
                    case ModbusTask.STOP_UPDATE:
                        Thread.Sleep(1000);
                        break;
                }
            }

            Logger.Debug("Поток modbus заврешился, последняя операция : ModbusTask{0}, CompletedTask{1}, TaskCompleteCode{2}", task, CompletedTask, CompletedTaskCode);
            modbus.Disconnect();
            isThreadIsRunning = false;
            // After a successful upload, the completion event is posted to the UI thread with task
            // set to NONE. Any other ending marks the connection as lost.
            if (CompletedTask == ModbusTask.UPLOAD_CONFIG && CompletedTaskCode == TaskCompleteCode.SUCCESS)
            {
                try
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CompletedTask = ModbusTask.UPLOAD_CONFIG;
                        task = ModbusTask.NONE;
                        CompleteTaskEvent?.Invoke();
                    }));
                }
                catch { }
            }
                

            else
            {
                hasConnection = false;
            }
        }


        /// <summary>
        /// Останавливает поток modbus.
        /// </summary>
        public void StopModbus()
        {
            // Sets task to NONE and raises the stop flag, so the current routine exits at its next
            // check and the worker loop ends.
            task = ModbusTask.NONE;
            ShouldStopMainModbusThread = true;
            hasConnection = false;

            
            var threadToStop = mainThread; // ссылка на поток modbus
            // A call from the worker thread itself skips the join, which could never complete, and
            // only disconnects.
            if (threadToStop != null && threadToStop.IsAlive && threadToStop != Thread.CurrentThread)
            {
                // ждём до 12 секунд завершения потока
                if (!threadToStop.Join(12000))
                {
                    // если не завершился - форсированно закрываем соединение
                    this.modbus?.Disconnect();
                }
            }
            else
            {
                this.modbus?.Disconnect();
            }
        }

        /// <summary>
        /// Logs in by writing pass to PASSWORD_INPUT, then reads PERMISSION_LEVEL into AccessLevel.
        /// It succeeds only when the resulting level is nonzero. Failures close the current dialog
        /// and show the incorrect-password dialog, except for a zero password, which only closes
        /// the dialog.
        /// </summary>
        public bool CheckPassword(ushort pass, string checkMessageRes = "m_PasswordCheck")
        {
            Global.deviceVM.PassInputTimeOut = 0;
            bool isPasswordChecked = false;

            // A zero password is rejected without any device access.
            if (pass == 0)
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.mainWindow_VM.CloseModalDialog();
                }));

                return false;
            }

            // Sleeps ten times for 100 ms before the write, about one second in all.
            int iterations = 0;
            while (isPasswordChecked == false)
            {
                if (iterations >= 10)
                    break;

                Thread.Sleep(100);
                iterations++;
            }

            MB_ErrorCodes writeChange = modbus.WriteSingleRegisters(registerAddress: (ushort)Modbus_Addresses.PASSWORD_INPUT, values: pass);

            if (writeChange != MB_ErrorCodes.NO_ERROR)
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.mainWindow_VM.CloseModalDialog();
                    Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
                }));

                return false;
            }

            // If this read fails, AccessLevel keeps its earlier value, and the test below uses
            // that value.
            if (modbus.ReadHoldingRegisters(
                    startingAddress: (ushort)Modbus_Addresses.PERMISSION_LEVEL,
                quantityRegisters: 1,
                   bufferReceived: out byte[] registers) == MB_ErrorCodes.NO_ERROR)
            {
                Global.deviceVM.AccessLevel = registers[1];
            }

            if (Global.deviceVM.AccessLevel == 0)
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.mainWindow_VM.CloseModalDialog();
                    Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
                }));

                return false;
            }

            hasConnection = true;
            return true;
        }

        /// <summary>
        /// The password is not passed in here: ResetSignalization reads it from the main view model
        /// when the worker runs the task.
        /// </summary>
        public void StartResetSignalization()
        {
            task = ModbusTask.RESET_SIGNALIZATION;
        }

        /// <summary>
        /// After a successful password check, writes command value 10 to RESET_SIGNALIZATION and
        /// reports success or failure in a modal dialog. A failed check shows no extra dialog
        /// beyond those from CheckPassword.
        /// </summary>
        private void ResetSignalization()
        {

            if (CheckPassword((ushort)Global.mainWindow_VM.CurrentInputedPassword.GetPassword())
                == true)
            {
                ushort resetSignalizationCommand = 10;

                if (modbus.WriteSingleRegisters(registerAddress: (ushort)Modbus_Addresses.RESET_SIGNALIZATION, values: resetSignalizationCommand)
                    == ModbusLib.MB_ErrorCodes.NO_ERROR)
                {
                    try
                    {
                        Application.Current?.Dispatcher.Invoke(new Action(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();
                            Global.mainWindow_VM.ShowModalDialog("m_ResetSignOk");
                        }));
                    }
                    catch (Exception e)
                    {

                    }
                }
                else
                {
                    try
                    {
                        Application.Current?.Dispatcher.Invoke(new Action(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();
                            Global.mainWindow_VM.ShowModalDialog("m_ResetSignErr");
                        }));
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when register 284 reads successfully and its second byte is 1. A
        /// failed read returns false.
        /// </summary>
        public bool CheckIsFKIKEnabled()
        {
            bool res = false;
            if (modbus.ReadHoldingRegisters(
                        startingAddress: 284,
                        quantityRegisters: 1,
                        bufferReceived: out byte[] registers) == MB_ErrorCodes.NO_ERROR)
                res = registers[1] == 1;
            return res;
        }

        /// <summary>
        /// Writes CapArrayDelta from the FKIK settings to register 3 on the caller's thread,
        /// without checking the result.
        /// </summary>
        public void ApplyFkikSettingsInDevice()
        {
            modbus.WriteSingleRegisters(registerAddress: 3, values: (ushort)Global.deviceVM.FkikSettings.CapArrayDelta);
        }

        /// <summary>
        /// Writes the sensor index to register 302 on the caller's thread. The result of the write
        /// is not checked.
        /// </summary>
        public void SendRequestForConfigSensor(int SensIndex)
        {
            modbus.WriteSingleRegisters(
                    registerAddress: 302,
                    values: (ushort)SensIndex);
        }

        /// <summary>
        /// Calls USER_RST_SENS_CONF. A reply whose first two bytes read as -1 (0xFFFF) gives null;
        /// otherwise bytes 19 and 20 are returned as a 2-byte array. A failed call also gives null.
        /// </summary>
        public byte[] GetVersionSensor()
        {
            if (this.modbus.ExecuteUserFunction(ModbusLib.MB_SubFunctions.USER_RST_SENS_CONF, new byte[0] { }, out byte[] mac) == MB_ErrorCodes.NO_ERROR)
            {
                if (BitConverter.ToInt16(mac, 0) == -1)
                {
                    return null;
                }

                return new byte[2] { mac[19], mac[20] };
            }

            return null;


        }

        /// <summary>
        /// Maps a baud rate to a wait in milliseconds: 50 from 19200 upward, 150 at 14400, 200 at
        /// 9600, 300 at 4800 and 400 at 2400. Any other value, including rates not listed, gives
        /// 1000.
        /// </summary>
        private int GetWaitTimeResp(int baudRate)
        {
            if (baudRate == 115200) return 50;
            if (baudRate == 57600) return 50;
            if (baudRate == 38400) return 50;
            if (baudRate == 19200) return 50;
            if (baudRate == 14400) return 150;
            if (baudRate == 9600) return 200;
            if (baudRate == 4800) return 300;
            if (baudRate == 2400) return 400;
            return 1000;
        }

        /// <summary>
        /// Opens its own connection and builds a 512-byte summary. It holds 43 registers from 256,
        /// then two data bytes from a first config read, then the data from a second config read
        /// and a USER_SYS_SGN_STATUS reply. additionalData receives 17 warning and overheat
        /// registers. The connection is closed afterwards, and null is returned unless the steps
        /// checked here succeeded.
        /// </summary>
        public byte[] GetMelissaData(out ushort[] additionalData, out int configOffset)
        {
            byte[] buff = null;
            configOffset = 0;
            byte[] resultMelissa = new byte[512];
            // This local hides the static isSuccess field of the same name, so the field is not
            // changed here.
            bool isSuccess = false;

            additionalData = new ushort[17];
            if (modbus.Connect() == true)
            {
                ushort readedSize = 43;
                // configOffset tells the caller where the config bytes start: 43 registers * 2 =
                // 86.
                configOffset = readedSize * 2;
                //READ OK
                if (modbus.ReadHoldingRegisters(
                    startingAddress: 256,
                    quantityRegisters: readedSize,
                    bufferReceived: out buff) != MB_ErrorCodes.NO_ERROR)
                {
                    isSuccess = false;
                }
                else
                {
                    isSuccess = true;

                    for (int i = 0; i < buff.Length; i++)
                    {
                        resultMelissa[i] = buff[i];
                    }

                    MB_ErrorCodes resp;
                    byte[] configReadRequest;
                    //EV_CODE:1133
                    configReadRequest = new byte[0];
                    // The 4-byte value 1133 is sent with its BitConverter bytes reversed, followed
                    // by a length byte, matching the offset-plus-length layout used by
                    // DownloadConfig.
                    configReadRequest = configReadRequest.Concat(BitConverter.GetBytes(1133).Reverse()).ToArray();
                    //MP_CODE:2
                    configReadRequest = configReadRequest.Concat(new byte[1] { 0x02 }).ToArray();

                    resp = this.modbus.ExecuteUserFunction(ModbusLib.MB_SubFunctions.USER_DL_CFG_READ, configReadRequest, out buff);
                    if (resp == MB_ErrorCodes.NO_ERROR)
                    {

                        int offset = readedSize * 2;
                        // Data starts after the 4-byte response header, so bytes 4 and 5 go to
                        // positions 86 and 87.
                        resultMelissa[offset++] = buff[4];
                        resultMelissa[offset++] = buff[5];
                        configReadRequest = new byte[0];
                        //EV_NUMBER:171, 16 Event
                        configReadRequest = configReadRequest.Concat(BitConverter.GetBytes(171).Reverse()).ToArray();
                        //ACT_LVL: 60, 16 Event
                        configReadRequest = configReadRequest.Concat(new byte[1] { 0x3c }).ToArray();

                        resp = this.modbus.ExecuteUserFunction(ModbusLib.MB_SubFunctions.USER_DL_CFG_READ, configReadRequest, out buff);
                        if (resp == MB_ErrorCodes.NO_ERROR)
                        {

                            // Everything after the 4-byte header of the second read is appended
                            // from offset 88. The status reply that follows is appended in full.
                            for (int k = 4; k < buff.Length; k++)
                            {
                                resultMelissa[offset++] = buff[k];
                            }

                            configReadRequest = new byte[2] { 5, 20 };
                            resp = this.modbus.ExecuteUserFunction(ModbusLib.MB_SubFunctions.USER_SYS_SGN_STATUS, configReadRequest, out buff);
                            if (resp == MB_ErrorCodes.NO_ERROR)
                            {

                                for (int k = 0; k < buff.Length; k++)
                                {
                                    resultMelissa[offset++] = buff[k];

                                }
                            }
                        }
                    }
                    else { isSuccess = false; }

                    ushort countOfRegisters = 17;

                    // The 17 registers are decoded big-endian into additionalData. A failed read
                    // marks the whole result as failed.
                    if (modbus.ReadHoldingRegisters(
                    startingAddress: (ushort)Modbus_Addresses.WARNING_AND_OVERHEAT_SENSORS,//0x014C,
                    quantityRegisters: countOfRegisters,
                    bufferReceived: out buff) == MB_ErrorCodes.NO_ERROR)
                    {
                        for (int i = 0; i < countOfRegisters; i++)
                            additionalData[i] = ModbusConvert.ToUInt16(buff, i * 2, SwapFormat.BigEndian);
                    }
                    else isSuccess = false;
                }

                
                // A failing disconnect is logged as a warning and also makes the method return
                // null.
                try
                {
                    modbus?.Disconnect();
                }
                catch (Exception e)
                {
                    Logger.Warn(e);
                    isSuccess = false;
                }
            }

            if (isSuccess)
            {
                return resultMelissa;
            }
            else
            {
                additionalData[0] = 0;//FirmwareVersion = 0
                return null;
            }
        }

        /// <summary>
        /// Fixed byte layout packed to 1 byte, with no padding. It is a 4-byte version, an 8-byte
        /// timestamp and eight 4-byte offset and size fields (44 bytes), followed by name and
        /// version arrays of 50, 20 and 50 bytes, so Marshal.SizeOf gives 164.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct TestStruct
        {
            public uint version;
            public UInt64 timestamp;
            public uint offsetOfDeviceConfig;
            public uint sizeOfDeviceConfig;
            public uint offsetOfTempSensorSettingsList;
            public uint sizeOfTempSensorSettingsList;
            public uint offsetOfListOfTempSensorGroups;
            public uint sizeOfListOfTempSensorGroups;
            public uint offsetOfListOfTempSensorGroupSettingsList;
            public uint sizeOfListOfTempSensorGroupSettingsList;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
            public byte[] pProgramName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] pProgramVersion;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
            public byte[] pProjectName;
        }
    }
}
