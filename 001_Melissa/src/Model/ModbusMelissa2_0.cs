/*
 * Runs one background thread that connects to the device and then loops, choosing the next
 * operation from the shared task field. The Start* methods set that field from other threads.
 * Polling (SensorsRequest) is the state most operations fall back to. Long operations (config
 * download and upload, events log, measurement archive) are split into requests sized to fit a
 * user-function payload. They recheck task between requests so a cancel or stop ends them early.
 * Results reach the global view models through the dispatcher without waiting, and completion is
 * reported through the static CompletedTask/CompletedTaskCode pair and CompleteTaskEvent. The
 * public journal, firmware, connection-setting and diode methods send their requests directly on
 * the same ModbusClient, outside the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Melissa.Helpers;
using Melissa.ModalDiaglogs;
using Melissa.Model.ConfigMelissa2_0;
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;
using static Melissa.Global;

namespace Melissa.Model
{
    /// <summary>
    /// Обмен с прибором Мелисса 2.0: поток задач как в ModbusMelissa, конфигурация в формате DeviceConfig,
    /// журналы, файлы, версии ПО и параметры связи через функцию 0x41
    /// </summary>
    public class ModbusMelissa2_0
    {
        #region EVENTS
        public delegate void CompleteTask();
        public delegate void SuccesDownloadConfig();
        /// <summary>
        /// Событие при завершении задачи (чтения или записи), задача в CompletedTask
        /// </summary>
        public static event CompleteTask CompleteTaskEvent;
        /// <summary>
        /// Raised from Complete only when DOWNLOAD_CONFIG finishes with CompletedTaskCode SUCCESS,
        /// after CompleteTaskEvent.
        /// </summary>
        public static event SuccesDownloadConfig CompleteDownloadConfig;
        /// <summary>
        /// Появились новые записи в журнале сообщений или телеуправления
        /// </summary>
        public event Action MessageLogsChanged;
        #endregion

        #region VARIABLES
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// SetModbusClient replaces this client. Each access to Func0x41 builds a new UserFunctions
        /// around whatever client is current at that moment.
        /// </summary>
        private ModbusClient modbus;
        private Thread mainThread;
        /// <summary>
        /// The thread's current operation. Start* methods write it from caller threads. The loop
        /// reads it to choose a branch, and long operations reread it to abort: for example,
        /// ReadConfig returns null as soon as task is no longer DOWNLOAD_CONFIG.
        /// </summary>
        private ModbusTask task;
        /// <summary>
        /// Static, so window handlers can read which operation ended and with which code after
        /// CompleteTaskEvent.
        /// </summary>
        public static ModbusTask CompletedTask;
        public static TaskCompleteCode CompletedTaskCode;
        /// <summary>
        /// Set true by every successful ReadWords and AccociateReadInfo. Each polling cycle first
        /// sets it false, so after a cycle it shows whether at least one read in that cycle
        /// succeeded.
        /// </summary>
        public bool hasConnection = false;
        /// <summary>
        /// Ends the loop. Set by StopModbus, and by the thread itself after a successful config
        /// upload, because the device reboots.
        /// </summary>
        bool ShouldStopMainModbusThread = false;
        /// <summary>
        /// Sensor index used by ReadSensorDiagData. StartDownloadSensorsDiag sets it before
        /// switching task.
        /// </summary>
        ushort sensorIndex;
        /// <summary>
        /// The last nine words read from the clock registers 264..272. TimeSync copies them, so the
        /// words it does not set (indices 0 and 4) are written back as last read, or as 0 if the
        /// clock was never read.
        /// </summary>
        ushort[] deviceTime = new ushort[9];
        /// <summary>
        /// The last seen newest-record numbers: index 0 for JournalMessage, index 1 for
        /// TeleControl. They start at 0, so the first poll that finds any record reports a change.
        /// </summary>
        ulong[] lastJournalRecords = new ulong[2];
        /// <summary>
        /// The record data limit per log request. Records per request = 248 / recordSize with
        /// integer division; for example, recordSize 40 gives 6 records (240 bytes).
        /// </summary>
        const int MODBUS65_MAX_REQUEST_DATA_SIZE = 248;
        const ushort SIGNAL_WORDS = 37;             // слова сигналов 320..356
        const byte EVENTS_LOG_TAG = 1;              // журнал событий
        const byte ARCHIVE_MEASURE_TAG = 3;         // архив измерений
        /// <summary>
        /// The version identifier read both by the device search and by GetActualFirmWareVersions.
        /// </summary>
        const DeviceIdentificationVersionPo BASE_VERSION = DeviceIdentificationVersionPo.MainCpuSoftwareVersion;
        #endregion

        public ModbusMelissa2_0(ModbusClient modbusClient)
        {
            modbus = modbusClient;
        }

        /// <summary>
        /// Настройки RS-485 (0xFA/0xFB), параметры интерфейсов и протоколов (0xF3/0xF4)
        /// </summary>
        public UserFunctions Func0x41 => new UserFunctions(modbus);

        #region Tasks
        /// <summary>
        /// task is set before the thread starts, so the first loop pass sees it. hasConnection is
        /// set true at once and is reset to false if TryConnect fails.
        /// </summary>
        public void StartMainModbusThread(ModbusTask startTask)
        {
            task = startTask;
            mainThread = new Thread(MainModbusFunc);
            mainThread.Start();
            hasConnection = true;
        }
        /// <summary>
        /// These setters only change task. The loop picks up the new value after the current
        /// operation returns; polling checks it at the end of each one-second cycle.
        /// </summary>
        public void StartDownloadConfig() => task = ModbusTask.DOWNLOAD_CONFIG;
        public void StartChangingPassword() => task = ModbusTask.CHANGING_PASSWORD;
        public void StartTimeSync() => task = ModbusTask.TIME_SYNC_REQUEST;
        public void StartSensorsPolling() => task = ModbusTask.SENSORS_REQUEST;
        public void StartDownloadLog() => task = ModbusTask.DOWNLOAD_LOG;
        public void StartDownloadArchiveMeasure() => task = ModbusTask.DOWNLOAD_ARCHIVE_MEASURE;
        public void StartResetSignalization() => task = ModbusTask.RESET_SIGNALIZATION;
        public void StopUpdate() => task = ModbusTask.STOP_UPDATE;
        /// <summary>
        /// The index is stored before task changes, so the diagnostic loop never starts with the
        /// previous sensor.
        /// </summary>
        public void StartDownloadSensorsDiag(ushort sensorIndex_)
        {
            sensorIndex = sensorIndex_;
            task = ModbusTask.SENSORS_DIAG_READ;
        }
        /// <summary>
        /// Used as the cancel callback of the progress dialogs. Moving task away from the running
        /// operation makes ReadConfig, DownloadLog, DownloadArchiveMeasure and UploadConfig stop at
        /// their next check. The CANCEL code lets the DOWNLOAD_LOG branch clear the partly loaded
        /// events.
        /// </summary>
        public void CloseProgressDialog()
        {
            task = ModbusTask.SENSORS_REQUEST;
            CompletedTaskCode = TaskCompleteCode.CANCEL;
        }
        /// <summary>
        /// Shows the password dialog. The UPLOAD_CONFIG branch of the loop then checks the password
        /// only when AccessLevel is 0.
        /// </summary>
        public void StartUploadConfig()
        {
            task = ModbusTask.UPLOAD_CONFIG;
            //Перед записью конфигурации авторизовываемся паролем
            ShowMessage("m_PasswordCheck");
        }

        /// <summary>
        /// Функция потока, выполняет запросы в зависимости от состояния task
        /// </summary>
        private void MainModbusFunc()
        {
            // TryConnect makes up to five attempts; if all fail, the thread ends here without
            // entering the loop.
            if (TryConnect() == false)
            {
                ShowMessage("m_ConnectionSettings");
                hasConnection = false;
                return;
            }

            // Each branch either runs one operation and returns task to SENSORS_REQUEST, or, for
            // polling and diagnostics, loops internally until task changes.
            while (ShouldStopMainModbusThread == false)
            {
                switch (task)
                {
                    // The download result becomes hasConnection. Event polling is started even
                    // after a failed download, and task is reset before Complete queues the
                    // notification.
                    case ModbusTask.DOWNLOAD_CONFIG:
                        hasConnection = DownloadConfig();
                        Global.eventsVM_2.StartThreadPoll();
                        task = ModbusTask.SENSORS_REQUEST;
                        Complete(ModbusTask.DOWNLOAD_CONFIG);
                        break;

                    // On success, the loaded events are marked completed. On cancel, they are
                    // cleared, because AddEventsFromBuff has already added the chunks read so far.
                    // CompletedTaskCode is read when the dispatcher runs the lambda.
                    case ModbusTask.DOWNLOAD_LOG:
                        bool isLogDownloaded = DownloadLog();
                        UI(() =>
                        {
                            if (isLogDownloaded)
                                Global.eventsVM_2.MarkCompletedEvents();
                            else if (CompletedTaskCode == TaskCompleteCode.CANCEL)
                                Global.eventsVM_2.ClearEvents();
                        });
                        task = ModbusTask.SENSORS_REQUEST;
                        Complete(ModbusTask.DOWNLOAD_LOG);
                        break;

                    // The archive view is initialised only after a complete download. On failure,
                    // the list in deviceVM_2 is left as it was.
                    case ModbusTask.DOWNLOAD_ARCHIVE_MEASURE:
                        if (DownloadArchiveMeasure())
                            UI(() => Global.deviceVM_2.InitArchiveMeasure());
                        task = ModbusTask.SENSORS_REQUEST;
                        Complete(ModbusTask.DOWNLOAD_ARCHIVE_MEASURE);
                        break;

                    // No task reset here: ReadSensorDiagData returns only after task has already
                    // been changed by someone else.
                    case ModbusTask.SENSORS_DIAG_READ:
                        ReadSensorDiagData();
                        break;

                    case ModbusTask.SENSORS_REQUEST:
                        SensorsRequest();
                        break;

                    // TimeSync sends one write and does not report its result, so Complete runs
                    // whatever the device answered.
                    case ModbusTask.TIME_SYNC_REQUEST:
                        TimeSync();
                        task = ModbusTask.SENSORS_REQUEST;
                        Complete(ModbusTask.TIME_SYNC_REQUEST);
                        break;

                    // A user who is already logged in (non-zero AccessLevel) uploads without a new
                    // password check. A failed check has already shown "m_IncorrectPassword", so
                    // the branch only returns to polling.
                    case ModbusTask.UPLOAD_CONFIG:
                        if (Global.deviceVM_2.AccessLevel == 0 &&
                            CheckPassword((ushort)Global.mainWindow_VM.CurrentInputedPassword.GetPassword()) == false)
                        {
                            task = ModbusTask.SENSORS_REQUEST;
                            break;
                        }
                        // Replaces the password dialog with the upload progress bar, whose cancel
                        // button calls CloseProgressDialog.
                        UI(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();
                            Global.mainWindow_VM.ShowProgressBarDialog("m_UploadingConfig", CloseProgressDialog);
                        });
                        UploadConfig();
                        // Set directly rather than through Complete, so the code after the loop
                        // can see that the last operation was an upload.
                        CompletedTask = ModbusTask.UPLOAD_CONFIG;
                        //после записи прибор перезагружается: поток завершается, окно перезапускается
                        if (CompletedTaskCode == TaskCompleteCode.SUCCESS)
                            ShouldStopMainModbusThread = true;
                        else
                            task = ModbusTask.SENSORS_REQUEST;
                        break;

                    case ModbusTask.RESET_SIGNALIZATION:
                        ResetSignalization();
                        task = ModbusTask.SENSORS_REQUEST;
                        break;

                    case ModbusTask.CHANGING_PASSWORD:
                        ChangePassword();
                        task = ModbusTask.SENSORS_REQUEST;
                        break;

                    // Idles without any requests, waking every 250 ms to see whether task has
                    // changed.
                    case ModbusTask.STOP_UPDATE:
                        Thread.Sleep(250);
                        break;

                    // Covers NONE and any other value; without it an unknown task would spin the
                    // loop without pausing.
                    default:
                        task = ModbusTask.SENSORS_REQUEST;
                        break;
                }
            }

            // Reached when ShouldStopMainModbusThread is set, either by StopModbus or after a
            // successful upload.
            Logger.Debug("Поток modbus завершился, последняя операция : ModbusTask{0}, CompletedTask{1}, TaskCompleteCode{2}", task, CompletedTask, CompletedTaskCode);
            modbus.Disconnect();
            // Only a successful upload is reported after disconnecting; every other exit just
            // marks the connection as lost.
            if (CompletedTask == ModbusTask.UPLOAD_CONFIG && CompletedTaskCode == TaskCompleteCode.SUCCESS)
                Complete(ModbusTask.UPLOAD_CONFIG);
            else
                hasConnection = false;
        }

        /// <summary>
        /// Останавливает поток modbus (ждём до 12 секунд, затем закрываем соединение)
        /// </summary>
        public void StopModbus()
        {
            // task NONE makes the long operations stop at their next check, and the stop flag ends
            // the loop.
            task = ModbusTask.NONE;
            ShouldStopMainModbusThread = true;
            hasConnection = false;

            // Waits up to 12 s for the thread, which disconnects the client itself on exit. The
            // client is closed here instead when there is no live thread, when the caller is the
            // exchange thread itself (it cannot wait for its own end), or when the wait times out.
            if (mainThread == null || !mainThread.IsAlive || mainThread == Thread.CurrentThread || !mainThread.Join(12000))
                modbus.Disconnect();
        }

        /// <summary>
        /// Up to five attempts 500 ms apart. A failed attempt is followed by Disconnect so the next
        /// Connect starts from a closed client.
        /// </summary>
        private bool TryConnect()
        {
            for (int i = 0; i < 5; i++)
            {
                if (modbus.Connect())
                    return true;
                modbus.Disconnect();
                Thread.Sleep(500);
            }
            return false;
        }

        // Действие в потоке интерфейса без ожидания: поток обмена не блокируется (StopModbus ждёт его),
        // ошибки остаются в операции диспетчера
        private static void UI(Action action)
        {
            // When Application.Current is null, the action is dropped without running.
            Application.Current?.Dispatcher.InvokeAsync(action);
        }

        // Закрыть модальное окно и показать сообщение key (null - только закрыть)
        private static void ShowMessage(string key) => UI(() =>
        {
            // The current modal dialog is always closed before any new message is shown.
            Global.mainWindow_VM.CloseModalDialog();
            if (key != null)
                Global.mainWindow_VM.ShowModalDialog(key);
        });

        // Сообщить окну о завершении задачи
        private static void Complete(ModbusTask completedTask) => UI(() =>
        {
            // Stored on the UI thread just before the event, so handlers see the value that
            // belongs to this notification.
            CompletedTask = completedTask;
            CompleteTaskEvent?.Invoke();
            if (completedTask == ModbusTask.DOWNLOAD_CONFIG && CompletedTaskCode == TaskCompleteCode.SUCCESS)
                CompleteDownloadConfig?.Invoke();
        });

        // Чтение регистров в слова (старший байт первым)
        private MB_ErrorCodes ReadWords(ushort address, ushort count, out ushort[] words)
        {
            // words stays null on any error, so callers must check the returned code before
            // touching it. For example, count 2 gives 4 register bytes; word i is built from bytes
            // 2i and 2i+1.
            MB_ErrorCodes err = modbus.ReadHoldingRegisters(address, count, out byte[] registers);
            words = null;
            if (err == MB_ErrorCodes.NO_ERROR)
            {
                hasConnection = true;
                words = Enumerable.Range(0, count).Select(i => ByteConvert.ReadUInt16FromBuff(registers, i * 2)).ToArray();
            }
            return err;
        }
        #endregion

        #region Config
        /// <summary>
        /// The error code is preset so every early return leaves DOWNLOAD_CONFIG_ERROR, unless
        /// ReadConfig has already replaced it with INVALID_CRC. The clock is read first so
        /// deviceTime is filled before any TimeSync. DeviceConfig and TempDeviceConfig are both
        /// parsed from the same bytes, so the edit copy starts equal to the device copy.
        /// </summary>
        private bool DownloadConfig()
        {
            CompletedTaskCode = TaskCompleteCode.DOWNLOAD_CONFIG_ERROR;
            ReadDeviceTime();
            byte[] config = ReadConfig(true);
            if (config == null
                || Global.deviceVM_2.DeviceConfig.FromByteArray(config, 0, config.Length) != CfgResultCode.SUCCESS
                || Global.deviceVM_2.TempDeviceConfig.FromByteArray(config, 0, config.Length) != CfgResultCode.SUCCESS)
                return false;

            CompletedTaskCode = TaskCompleteCode.SUCCESS;
            return true;
        }

        /// <summary>
        /// Чтение файла конфигурации: размер, затем порции (смещение, количество) с проверкой CRC
        /// </summary>
        private byte[] ReadConfig(bool showProgress)
        {
            // The size reply must hold at least the 4-byte size.
            if (modbus.ExecuteUserFunction(MB_SubFunctions.USER_DL_CFG_GET_SIZE, new byte[0], out byte[] resp) != MB_ErrorCodes.NO_ERROR
                || resp.Length < 4)
                return null;

            uint configSize = ModbusConvert.ToUInt32(resp, 0);
            if (showProgress)
                UI(() => Global.mainWindow_VM.SetModalProgressBarMax(configSize));

            MemoryStream config = new MemoryStream();
            byte[] request = new byte[5];
            // Each request is a 4-byte offset plus a 1-byte count of at most 244. For example, a
            // 500-byte file is read as 244, 244 and 12 bytes at offsets 0, 244 and 488.
            while (config.Length < configSize)
            {
                // Cancelling or stopping changes task, which ends the read with null.
                // GetMelissaData sets DOWNLOAD_CONFIG before calling this so the search path
                // passes this check.
                if (task != ModbusTask.DOWNLOAD_CONFIG)
                    return null;

                ModbusConvert.PutBytes(request, 0, (uint)config.Length);
                request[4] = (byte)Math.Min(244, configSize - config.Length);
                //перед данными в ответе 4 байта (80 00 C0 M0)
                if (modbus.ExecuteUserFunction(MB_SubFunctions.USER_DL_CFG_READ, request, out resp) != MB_ErrorCodes.NO_ERROR
                    || resp.Length <= 4 || resp.Length - 4 > configSize - config.Length)
                    return null;

                // Only the bytes after the 4-byte header are appended.
                config.Write(resp, 4, resp.Length - 4);
                // The length is copied into a local so the queued lambda shows the progress of
                // this step, not a later value.
                long readBytes = config.Length;
                if (showProgress)
                    UI(() => Global.mainWindow_VM.SetModalProgressBarVal(readBytes));
            }

            byte[] data = config.ToArray();
            // The last two bytes are the CRC of everything before them. Data shorter than two
            // bytes is treated as a CRC failure.
            if (data.Length < 2 || new Crc().crc16(data, (uint)(data.Length - 2)) != ByteConvert.ReadСrc16FromBuff(data, (short)(data.Length - 2)))
            {
                CompletedTaskCode = TaskCompleteCode.INVALID_CRC;
                return null;
            }
            return data;
        }

        /// <summary>
        /// Запись конфигурации DeviceConfig порциями (размер, смещение, данные), затем сохранение
        /// </summary>
        private void UploadConfig()
        {
            // Preset so any exit other than a confirmed store leaves UPLOAD_CONFIG_ERROR, or
            // CANCEL if CloseProgressDialog set it.
            CompletedTaskCode = TaskCompleteCode.UPLOAD_CONFIG_ERROR;
            byte[] config = Global.deviceVM_2.DeviceConfig.ToByteArray(1);
            uint configSize = (uint)config.Length;
            UI(() =>
            {
                Global.mainWindow_VM.SetModalProgressBarMax(configSize);
                Global.mainWindow_VM.SetModalProgressBarVal(0);
            });

            uint offset = 0;
            // The loop also ends when the progress dialog is cancelled (task changes) or
            // StopModbus sets the stop flag.
            while (offset < configSize && task == ModbusTask.UPLOAD_CONFIG && ShouldStopMainModbusThread == false)
            {
                // Each request is total size (4) + offset (4) + up to 240 data bytes. For example,
                // a 1000-byte config goes out as four 240-byte chunks at 0, 240, 480 and 720, then
                // 40 bytes at 960.
                uint count = Math.Min(240, configSize - offset);
                byte[] request = new byte[8 + count];
                ModbusConvert.PutBytes(request, 0, configSize);
                ModbusConvert.PutBytes(request, 4, offset);
                Array.Copy(config, offset, request, 8, count);

                // A failed request ends the upload at once, with the message and code
                // UPLOAD_CONFIG_ERROR.
                if (modbus.ExecuteUserFunction(MB_SubFunctions.USER_UL_CFG_WRITE, request, out byte[] resp) != MB_ErrorCodes.NO_ERROR)
                {
                    hasConnection = false;
                    ShowMessage("m_WriteSettingsError");
                    return;
                }
                hasConnection = true;
                offset += count;
                // Copied for the lambda so it shows the progress of this step.
                uint writtenBytes = offset;
                UI(() => Global.mainWindow_VM.SetModalProgressBarVal(writtenBytes));

                //NO_ERROR - конфигурация принята целиком, далее код ошибки её проверки
                if (resp[0] != (byte)MD65_USER_DL_ERRORS.NO_ERROR)
                    continue;

                // Bytes 1..4 of the reply carry the device's validation result for the whole
                // configuration; any value other than CFG_ERR_NONE stops before the store.
                if (ByteConvert.ReadUInt32FromBuff(resp, 1) != (uint)Struct_cfg_err.CFG_ERR_NONE)
                {
                    ShowMessage("m_UploadConfig_Error");
                    return;
                }

                //сохранение вместе с текущими настройками RS-485
                Func_0xFA.GetRsConfig(modbus, 0, out RsConfig rsConfig);
                // The store request carries the RS-485 settings of interface 0, read just before
                // it.
                modbus.ExecuteUserFunction(MB_SubFunctions.USER_UL_CFG_STORE, rsConfig.GetBytes(), out resp);
                //прибор может уйти в перезагрузку не ответив
                if (resp == null || resp.Length == 0)
                {
                    // Only an empty or missing reply counts as success; any non-empty reply is
                    // reported as a write error.
                    CompletedTaskCode = TaskCompleteCode.SUCCESS;
                    ShowMessage(null);
                }
                else
                    ShowMessage("m_WriteSettingsError");
                // The method returns after the store attempt whatever its outcome, so the loop
                // never sends data past the chunk that completed the configuration.
                return;
            }
        }
        #endregion

        #region Polling
        /// <summary>
        /// Runs one cycle per second while task stays SENSORS_REQUEST. Each cycle starts with
        /// hasConnection false, so it ends true only if a read in that cycle succeeded.
        /// </summary>
        private void SensorsRequest()
        {
            do
            {
                hasConnection = false;

                AccociateReadInfo();
                // Register 284 holds the FKIK flag; only the value 1 counts as enabled.
                if (ReadWords(284, 1, out ushort[] fkik) == MB_ErrorCodes.NO_ERROR)
                    Global.deviceVM_2.IsFKIKEnabled = fkik[0] == 1;
                if (ReadWords((ushort)Modbus_Addresses.PERMISSION_LEVEL, 1, out ushort[] access) == MB_ErrorCodes.NO_ERROR)
                    Global.deviceVM_2.AccessLevel = (byte)access[0];

                // These reads may leave their arrays null on error; the UI lambda below checks
                // each array before use.
                ReadWords((ushort)Modbus_Addresses.DISCRETE_SIGNALS, 2, out ushort[] discrete);                                       //дискретный вход и выходы
                ReadWords((ushort)Modbus_Addresses.LOGIC_OUT_SIGNALS, SIGNAL_WORDS, out ushort[] words);                               //слова сигналов
                // Each word is a signed temperature in hundredths of a degree.
                ReadWords(512, (ushort)Global.MAX_SENSORS_COUNT_2_0, out ushort[] temperatures); //температуры, сотые доли
                // The pusk-organ words update events only when the read succeeded.
                if (ReadWords((ushort)Modbus_Addresses.PUSK_ORGANS, 12, out ushort[] puskOrgans) == MB_ErrorCodes.NO_ERROR)
                    Global.eventsVM_2.Update_PuskOrgans_AndEventsState(puskOrgans, 12);
                ReadWords((ushort)Modbus_Addresses.QUIT_EVENTS, 63, out ushort[] quitEvents);                                   //квитированные события

                GetTempTimeSens();
                GetDBMSens();
                UpdateArchiveMeasure();
                // New events are fetched only once the full log has been downloaded, because
                // DownloadNewEvents builds on the state DownloadLog leaves.
                if (Global.eventsVM_2.isEventsDownloaded)
                    DownloadNewEvents();
                // Without subscribers, the two journal requests are skipped and lastJournalRecords
                // is not updated.
                if (MessageLogsChanged != null && JournalsChanged())
                    MessageLogsChanged();

                UI(() =>
                {
                    if (discrete != null)
                    {
                        Global.mainWindowView.SetDiscreteInputsDiodFill(discrete[0]);
                        Global.mainWindowView.SetDiscreteOutputsDiodFill(discrete[1]);
                    }
                    if (temperatures != null)
                        Global.deviceVM_2.SetTemperatureOfSensors(temperatures.Select(t => (short)t / 100f).ToArray(), (uint)temperatures.Length);
                    if (words != null)
                    {
                        // Words 24..28 hold connection flags and words 12..25 hold overheat flags.
                        Global.deviceVM_2.SetConnectionsFlags(words.Skip(24).Take(5).ToArray(), 5);
                        Global.deviceVM_2.SetOverheatSignOfSensors(words.Skip(12).Take(14).ToArray(), 14);
                        Global.deviceVM_2.SetJournalSignalizationState(words, SIGNAL_WORDS);
                        Global.eventsVM_2.Update_EventsActiveState(words, SIGNAL_WORDS);
                        // Lost-connection bits start at bit 2 of word 24, i.e. register 344. The
                        // B40M bits start at bit 0 of word 32, i.e. register 352.
                        Global.deviceVM_2.UpdateLostConnectionSensors(SensorsBits(words, 24, 2));   //344.., с бита 2
                        Global.deviceVM_2.UpdateLogicB40MSensors(SensorsBits(words, 32, 0));        //352..
                    }
                    if (quitEvents != null)
                        Global.eventsVM_2.Update_QuitState_Events(quitEvents, 63);
                });

                // Pauses a second between cycles; task is checked only after this pause.
                Thread.Sleep(1000);
            } while (task == ModbusTask.SENSORS_REQUEST && !ShouldStopMainModbusThread);
        }

        // Флаги датчиков по порядку битов слов сигналов, начиная с бита firstBit слова firstWord
        private static bool[] SensorsBits(ushort[] words, int firstWord, int firstBit) =>
            Enumerable.Range(firstBit, Global.MAX_SENSORS_COUNT_2_0).Select(bit => (words[firstWord + bit / 16] & (1 << (bit % 16))) != 0).ToArray();

        /// <summary>
        /// Reply: a 16-bit sensor count, then 10 bytes per sensor (8-byte MAC, 16-bit request
        /// count). BitConverter reads these in the host byte order.
        /// </summary>
        private void AccociateReadInfo()
        {
            if (modbus.ExecuteUserFunction(MB_SubFunctions.USER_RSP_ASSOC_READ, new byte[0], out byte[] resp) != MB_ErrorCodes.NO_ERROR
                || resp.Length < 2)
                return;

            hasConnection = true;
            //количество датчиков, затем по 10 байт: MAC и число запросов привязки
            int count = Math.Min(BitConverter.ToUInt16(resp, 0), (resp.Length - 2) / 10);
            ulong[] sensorsMacList = new ulong[count];
            ushort[] assocReqCount = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                sensorsMacList[i] = BitConverter.ToUInt64(resp, 2 + i * 10);
                // The request count follows the 8-byte MAC, hence offset 10 + 10i rather than 2 +
                // 10i.
                assocReqCount[i] = BitConverter.ToUInt16(resp, 10 + i * 10);
            }

            UI(() =>
            {
                Global.deviceVM_2.FormAssociateReqSensorsListFromRequest(sensorsMacList, assocReqCount);
                Global.deviceView2_0.ViewNotBindedSensors(Global.deviceVM_2.AssociateReqSensorsList);
            });
        }

        //Итоговые максимальная температура, перепад и время для событий из очереди (не более 5 за цикл)
        private void GetTempTimeSens()
        {
            // Handles at most five queued record numbers per poll so one cycle stays short.
            List<ulong> queue = Global.eventsVM_2.readTempFinalQueue;
            for (int i = 0; i < 5 && queue.Count > 0; i++)
            {
                ulong indexAddr = Global.eventsVM_2.GetIndexInTemperatureJournal_Final(0);
                var evLogRecord = Global.eventsVM_2.GetEventByRecordNumber(queue[0]);
                // Each event has two registers at TEMP_TIME_SENSORS + index × 2, four bytes in
                // all: byte 0 is the maximum temperature, byte 1 the group temperature difference,
                // bytes 2–3 the active time. Indexes of 700 or more are not read.
                if (indexAddr < 700 && evLogRecord != null
                    && modbus.ReadHoldingRegisters((ushort)((ushort)Modbus_Addresses.TEMP_TIME_SENSORS + indexAddr * 2), 2, out byte[] response) == MB_ErrorCodes.NO_ERROR)
                {
                    // Set on the exchange thread before the values are filled in on the UI thread.
                    evLogRecord.isFinalValuesWrited = true;
                    UI(() =>
                    {
                        evLogRecord.maxSensorTemp = response[0];
                        evLogRecord.deltaTemparatureInGroup = response[1];
                        evLogRecord.activeTime = ByteConvert.ReadUInt16FromBuff(response, 2);
                        evLogRecord.ChangeMessage();
                    });
                }
                // The head of the queue is removed whether or not the read succeeded, so a failed
                // read is not retried.
                queue.RemoveAt(0);
            }
        }

        /// <summary>
        /// Each sensor owns a 32-register block, so sensor i's dBm register is VALUE_DB_SENS + 32i;
        /// for example, sensor 2 is at +64. The value is signed.
        /// </summary>
        private void GetDBMSens()
        {
            for (int i = 0; i < Global.deviceVM_2.GetSensorsCount(); i++)
            {
                Sensor sensor = Global.deviceVM_2.GetSensorById(i);
                if (sensor != null && ReadWords((ushort)((ushort)Modbus_Addresses.VALUE_DB_SENS + 32 * i), 1, out ushort[] dBm) == MB_ErrorCodes.NO_ERROR)
                    sensor.DBm = (short)dBm[0];
            }
        }

        /// <summary>
        /// Подтягивание данных с датчика для статуса и диагностики (4096..4119 и 4126..4127 датчика)
        /// </summary>
        private void ReadSensorDiagData()
        {
            // Repeats every second until task changes. The 28-word result holds registers
            // start..start+23 in words 0–23 and start+30..start+31 in words 24–25; words 26–27
            // stay 0. A failed read leaves its part at 0. For example, sensorIndex 3 gives start
            // 4192 and a second read of 4222–4223.
            while (task == ModbusTask.SENSORS_DIAG_READ)
            {
                ushort[] funcResp = new ushort[24 + 4];
                ushort startAddr = (ushort)(4096 + 32 * sensorIndex);
                if (ReadWords(startAddr, 24, out ushort[] diag) == MB_ErrorCodes.NO_ERROR)
                    diag.CopyTo(funcResp, 0);
                if (ReadWords((ushort)(startAddr + 30), 2, out diag) == MB_ErrorCodes.NO_ERROR)
                    diag.CopyTo(funcResp, 24);

                UI(() => Global.mainWindow_VM.SetSensDiag(funcResp, sensorIndex));
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// num is 1-based: num 1 reads the block at 4096. Registers +2 and +3 hold the send-attempt
        /// and sent-message counts, and +30 the signed signal level. A failed read leaves the
        /// matching fields unchanged.
        /// </summary>
        public void ReadSensorDiagDataForTest(int num, OptionsSensorsForTest dataSensor)
        {
            ushort startAddr = (ushort)(4096 + 32 * (num - 1));
            if (ReadWords((ushort)(startAddr + 2), 2, out ushort[] counts) == MB_ErrorCodes.NO_ERROR)
            {
                dataSensor.CountTryToSendMessage = counts[0];
                dataSensor.CountSendMessage = counts[1];
            }
            if (ReadWords((ushort)(startAddr + 30), 1, out ushort[] level) == MB_ErrorCodes.NO_ERROR)
                dataSensor.LevelSignalDbm = (short)level[0];
        }
        #endregion

        #region Events log and archive
        // Заголовок журнала событий или архива (MelissaLogInfo) в ConfigContainer.logInfo
        private bool ReadLogInfo(byte tag)
        {
            // The reply must be exactly the size of MelissaLogInfo: five uints plus two ulongs =
            // 36 bytes. The header goes into the shared ConfigContainer.logInfo, so reading the
            // archive header overwrites the events header and the reverse.
            bool isRead = modbus.ExecuteUserFunction(MB_SubFunctions.USER_GET_EVENT_LOG_INFO, new byte[] { tag }, out byte[] info) == MB_ErrorCodes.NO_ERROR
                && info.Length == Marshal.SizeOf(typeof(MelissaLogInfo));
            if (isRead)
                ConfigContainer.InitLogInfo(info);
            return isRead;
        }

        // Записи журнала: в ответе номер первой записи и количество записей (по 4 байта), затем записи
        private bool ReadLogEntries(byte tag, uint start, uint count, out byte[] entries) =>
            Func_0x19.ReadJournal(modbus, (TypeJournal)tag, start, count, out entries) == MB_ErrorCodes.NO_ERROR
            && entries.Length >= 8 && ModbusConvert.ToUInt32(entries, 4) == count;

        // Температуры событий из журнала температур (8320..) по номеру первой записи
        private byte[] ReadEventsTemperatures(byte[] events, uint count)
        {
            // The index in the temperature journal is the distance of the chunk's first record
            // (bytes 8..15, right after the 8-byte reply header) from the newest record. For
            // example, newest 100 and first 97 give index 3, so reading starts at register
            // TEMP_TIME_SENSORS + 6, two registers per event.
            ulong index = ConfigContainer.logInfo.lastRecordIndex - ModbusConvert.ToUInt64(events, 8);
            modbus.ReadHoldingRegisters((ushort)((ushort)Modbus_Addresses.TEMP_TIME_SENSORS + index * 2), (ushort)(count * 2), out byte[] temperatures);
            return temperatures;
        }

        /// <summary>
        /// NULL_RESPONSE is preset, so a missing header or a failed chunk ends with that code,
        /// unless a cancel has set CANCEL.
        /// </summary>
        private bool DownloadLog()
        {
            CompletedTaskCode = TaskCompleteCode.NULL_RESPONSE;
            if (!ReadLogInfo(EVENTS_LOG_TAG))
                return false;

            uint recordSize = ConfigContainer.logInfo.recordSize;
            uint eventsCount = ConfigContainer.logInfo.eventsCount;
            uint maxPerRequest = MODBUS65_MAX_REQUEST_DATA_SIZE / recordSize;
            UI(() => Global.mainWindow_VM.SetModalProgressBarMax(eventsCount));

            if (ReadWords((ushort)Modbus_Addresses.PUSK_ORGANS, 12, out ushort[] puskOrgans) == MB_ErrorCodes.NO_ERROR)
                Global.eventsVM_2.Update_PuskOrgans(puskOrgans, 12);

            // readCount is both the number loaded so far and the start offset of the next chunk.
            for (uint readCount = 0; readCount < eventsCount; )
            {
                // A cancel or stop ends the download with false; the DOWNLOAD_LOG branch then
                // clears the chunks added so far if the code is CANCEL.
                if (task != ModbusTask.DOWNLOAD_LOG)
                    return false;

                uint count = Math.Min(maxPerRequest, eventsCount - readCount);
                if (!ReadLogEntries(EVENTS_LOG_TAG, readCount, count, out byte[] events))
                    return false;
                byte[] temperatures = ReadEventsTemperatures(events, count);
                readCount += count;
                // Copied for the lambda so each progress update shows the count after this chunk.
                uint progress = readCount;
                UI(() =>
                {
                    Global.eventsVM_2.AddEventsFromBuff(events, count, recordSize, temperatures, false);
                    Global.mainWindow_VM.SetModalProgressBarVal(progress);
                });
            }

            // Hands the downloaded count and the newest record number to desktopLogInfo, the state
            // that DownloadNewEvents later works from.
            ConfigContainer.desktopLogInfo.Reset(eventsCount, (uint)ConfigContainer.logInfo.lastRecordIndex);
            CompletedTaskCode = TaskCompleteCode.SUCCESS;
            return true;
        }

        /// <summary>
        /// Дочитывание новых событий во время опроса: новые записи идут с начала журнала
        /// </summary>
        private void DownloadNewEvents()
        {
            // Works as a state machine across poll cycles and reads at most one chunk per call. A
            // failed chunk is retried on the next cycle because the counters advance only on
            // success.
            if (!ReadLogInfo(EVENTS_LOG_TAG))
                return;

            // A ref to the struct, so the changes below are made on ConfigContainer.desktopLogInfo
            // itself, not on a copy.
            ref DesktopLogInfo logState = ref ConfigContainer.desktopLogInfo;
            if (logState.newestEventLastIndex == ConfigContainer.logInfo.lastRecordIndex)
                return;

            // Starts a new batch. For example, a known newest number of 100 and a device value of
            // 103 give 3 records to read from offset 0.
            if (logState.isDownloadedAllEvents)
            {
                logState.newestEventCountToRead = (uint)(ConfigContainer.logInfo.lastRecordIndex - logState.newestEventLastIndex);
                logState.isDownloadedAllEvents = false;
                logState.newestReadedEventsCount = 0;
            }

            // Runs on the call after the last chunk: it moves the baseline forward and marks the
            // batch done, so the next call compares with the device again.
            if (logState.newestReadedEventsCount == logState.newestEventCountToRead)
            {
                logState.newestEventLastIndex += logState.newestEventCountToRead;
                logState.isDownloadedAllEvents = true;
                return;
            }

            uint recordSize = ConfigContainer.logInfo.recordSize;
            uint start = logState.newestReadedEventsCount;
            uint count = Math.Min(MODBUS65_MAX_REQUEST_DATA_SIZE / recordSize, logState.newestEventCountToRead - start);
            if (ReadLogEntries(EVENTS_LOG_TAG, start, count, out byte[] events))
            {
                byte[] temperatures = ReadEventsTemperatures(events, count);
                logState.newestReadedEventsCount += count;
                // Inserting at index start keeps the new records in journal order, newest first.
                UI(() => Global.eventsVM_2.AddEventsFromBuff_InsertToIndex(events, count, recordSize, (int)start, temperatures));
            }
        }

        // Запись архива: номер (8), время (8), смещение времени (2), температуры датчиков, CRC (2)
        private static ArchiveMeasureSensors ParseArchiveMeasure(byte[] records, int offset)
        {
            // One signed byte per sensor starting at offset + 18, then a 2-byte CRC. With N
            // sensors a record spans 18 + N + 2 bytes and the CRC starts at offset + 18 + N.
            sbyte[] temperatures = new sbyte[Global.MAX_SENSORS_COUNT_2_0];
            Buffer.BlockCopy(records, offset + 18, temperatures, 0, temperatures.Length);
            return new ArchiveMeasureSensors
            {
                recordNumber = ByteConvert.ReadUInt64FromBuff_Reverse(records, offset),
                timeStemp = ByteConvert.ReadUInt64FromBuff_Reverse(records, offset + 8),
                timeOffset = ByteConvert.ReadUInt16FromBuff_Reverse(records, offset + 16),
                temperatureArray = temperatures,
                Crc16 = ByteConvert.ReadUInt16FromBuff_Reverse(records, offset + 18 + temperatures.Length)
            };
        }

        /// <summary>
        /// Like DownloadLog, but for the archive. The list is handed to deviceVM_2 only when every
        /// record has been read, so a cancel or failed chunk leaves the previous list in place.
        /// </summary>
        private bool DownloadArchiveMeasure()
        {
            CompletedTaskCode = TaskCompleteCode.NULL_RESPONSE;
            if (!ReadLogInfo(ARCHIVE_MEASURE_TAG))
                return false;

            uint recordSize = ConfigContainer.logInfo.recordSize;
            uint recordsCount = ConfigContainer.logInfo.eventsCount;
            uint maxPerRequest = MODBUS65_MAX_REQUEST_DATA_SIZE / recordSize;
            List<ArchiveMeasureSensors> measures = new List<ArchiveMeasureSensors>();
            UI(() => Global.mainWindow_VM.SetModalProgressBarMax(recordsCount));

            while (measures.Count < recordsCount)
            {
                if (task != ModbusTask.DOWNLOAD_ARCHIVE_MEASURE)
                    return false;

                uint count = Math.Min(maxPerRequest, recordsCount - (uint)measures.Count);
                if (!ReadLogEntries(ARCHIVE_MEASURE_TAG, (uint)measures.Count, count, out byte[] records))
                    return false;
                for (int i = 0; i < count; i++)
                    measures.Add(ParseArchiveMeasure(records, 8 + i * (int)recordSize));

                int progress = measures.Count;
                UI(() => Global.mainWindow_VM.SetModalProgressBarVal(progress));
            }

            Global.deviceVM_2.ListArchiveMeasureSensors = measures;
            CompletedTaskCode = TaskCompleteCode.SUCCESS;
            return true;
        }

        /// <summary>
        /// Дочитывание архива во время опроса: записи с начала архива до последней известной
        /// </summary>
        private void UpdateArchiveMeasure()
        {
            // Reads one record at a time from offset 0 (newest) until it meets the record number
            // already at the head of the known list. When nothing is new, this costs a single
            // request per poll. A failed read also stops the scan.
            List<ArchiveMeasureSensors> measures = Global.deviceVM_2.ListArchiveMeasureSensors;
            if (measures == null || measures.Count == 0 || !Global.eventsVM_2.isArchiveMeasureDownloaded)
                return;

            List<ArchiveMeasureSensors> newMeasures = new List<ArchiveMeasureSensors>();
            for (uint i = 0; ReadLogEntries(ARCHIVE_MEASURE_TAG, i, 1, out byte[] record); i++)
            {
                ArchiveMeasureSensors measure = ParseArchiveMeasure(record, 8);
                if (measure.recordNumber == measures[0].recordNumber)
                    break;
                newMeasures.Add(measure);
            }

            if (newMeasures.Count != 0)
            {
                // Prepends to the same list object deviceVM_2 holds, then passes only the new
                // records to the view model.
                measures.InsertRange(0, newMeasures);
                UI(() => Global.deviceVM_2.UpdateArchiveMeasure(newMeasures));
            }
        }
        #endregion

        #region Journals
        /// <summary>
        /// Номер последней записи журнала: номер первой (самой новой) записи, в начале записи журнала
        /// </summary>
        public MB_ErrorCodes GetEventLogInfo(TypeJournal code, out InfoJournal info)
        {
            // Reads one record from offset 0; its record number is at bytes 8..15, after the
            // 8-byte header. A reply shorter than 16 bytes returns NO_ERROR with a null info, so
            // callers must check both.
            MB_ErrorCodes err = Func_0x19.ReadJournal(modbus, code, 0, 1, out byte[] data);
            info = err == MB_ErrorCodes.NO_ERROR && data.Length >= 16 ? new InfoJournal { IdLastRecord = ModbusConvert.ToUInt64(data, 8) } : null;
            return err;
        }

        /// <summary>
        /// count записей журнала сообщений начиная с offset (0 - самая новая), до записи lastId
        /// </summary>
        public MB_ErrorCodes DownloadLogsInRange(TypeJournal code, uint offset, uint count, ulong lastId, out ObservableCollection<EventMessageElement> list) =>
            Func_0x19.ReadJournalMessage(modbus, code, offset, count, lastId, out list);

        /// <summary>
        /// Sends the same request as DownloadLogsInRange.
        /// </summary>
        public MB_ErrorCodes GetUpdatedMessageLog(TypeJournal code, uint offset, uint count, ulong lastId, out ObservableCollection<EventMessageElement> list) =>
            DownloadLogsInRange(code, offset, count, lastId, out list);

        // Сверка номеров последних записей журналов сообщений и телеуправления с прошлым опросом
        private bool JournalsChanged()
        {
            // Both journals are checked on every call, so both baselines stay current even when
            // the first one has already changed.
            bool isChanged = false;
            TypeJournal[] journals = { TypeJournal.JournalMessage, TypeJournal.TeleControl };
            for (int i = 0; i < journals.Length; i++)
            {
                if (GetEventLogInfo(journals[i], out InfoJournal info) == MB_ErrorCodes.NO_ERROR && info != null
                    && info.IdLastRecord != lastJournalRecords[i])
                {
                    lastJournalRecords[i] = info.IdLastRecord;
                    isChanged = true;
                }
            }
            return isChanged;
        }

        public MB_ErrorCodes DownloadTeleControlLogsInRange(TypeJournal code, uint offset, uint count, ulong lastId, out ObservableCollection<EventTeleControlElement> list) =>
            Func_0x19.ReadTeleControlJournal(modbus, code, offset, count, lastId, out list);

        /// <summary>
        /// Sends the same request as DownloadTeleControlLogsInRange.
        /// </summary>
        public MB_ErrorCodes GetUpdatedTeleControlLog(TypeJournal code, uint offset, uint count, ulong lastId, out ObservableCollection<EventTeleControlElement> list) =>
            DownloadTeleControlLogsInRange(code, offset, count, lastId, out list);
        #endregion

        #region Time, password, signalization, FKIK
        // Часы прибора 264..272: -, сек, мин, час, -, день, месяц, год, смещение в минутах
        private void ReadDeviceTime()
        {
            // deviceTime is replaced even when the date turns out to be invalid, so TimeSync
            // reuses the raw words.
            if (ReadWords(264, 9, out ushort[] time) != MB_ErrorCodes.NO_ERROR)
                return;
            deviceTime = time;
            try
            {
                // Invalid words (for example month 0) throw ArgumentOutOfRangeException, which is
                // caught, so neither the clock nor TimeOffset changes. The offset word is signed
                // minutes: 10:00 with 180 is shown as 13:00.
                DateTime dt = new DateTime(time[7], time[6], time[5], time[3], time[2], time[1]).AddMinutes((short)time[8]);
                Global.TimeOffset = (short)time[8];
                UI(() => Global.SetTimeMelissa(dt));
            }
            catch (ArgumentOutOfRangeException) { }
        }

        private void TimeSync()
        {
            // The device gets UTC plus the local offset in minutes. A negative offset wraps when
            // cast: −300 is written as 65236, and ReadDeviceTime turns it back into −300 with its
            // short cast.
            DateTime dt = DateTime.UtcNow;
            short timeZone = (short)DateTimeOffset.Now.Offset.TotalMinutes;
            Global.TimeOffset = timeZone;
            UI(() => Global.SetTimeMelissa(dt.AddMinutes(timeZone)));

            // A clone, so deviceTime keeps the values as read; words 0 and 4 are written back
            // unchanged.
            ushort[] time = (ushort[])deviceTime.Clone();
            time[1] = (ushort)dt.Second;
            time[2] = (ushort)dt.Minute;
            time[3] = (ushort)dt.Hour;
            time[5] = (ushort)dt.Day;
            time[6] = (ushort)dt.Month;
            time[7] = (ushort)dt.Year;
            time[8] = (ushort)timeZone;
            modbus.WriteMultipleRegisters(264, time);
        }

        /// <summary>
        /// Ввод пароля (298) и чтение уровня доступа (297)
        /// </summary>
        public bool CheckPassword(ushort pass, string checkMessageRes = "m_PasswordCheck")
        {
            // A password of 0 closes the dialog and fails without any request.
            Global.deviceVM_2.PassInputTimeOut = 0;
            if (pass == 0)
            {
                ShowMessage(null);
                return false;
            }

            // A rejected write to the password register is reported as a wrong password.
            if (modbus.WriteSingleRegisters((ushort)Modbus_Addresses.PASSWORD_INPUT, pass) != MB_ErrorCodes.NO_ERROR)
            {
                ShowMessage("m_IncorrectPassword");
                return false;
            }

            // If this read fails, the AccessLevel value from before the call decides the result.
            if (ReadWords((ushort)Modbus_Addresses.PERMISSION_LEVEL, 1, out ushort[] access) == MB_ErrorCodes.NO_ERROR)
                Global.deviceVM_2.AccessLevel = (byte)access[0];
            if (Global.deviceVM_2.AccessLevel == 0)
            {
                ShowMessage("m_IncorrectPassword");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the current password, writes the new one, waits 100 ms, then logs in with the new
        /// password. Success is reported only if that login works.
        /// </summary>
        private void ChangePassword()
        {
            if (CheckPassword((ushort)Global.mainWindow_VM.CurrentInputedPassword.GetPassword()) == false)
                return;

            ushort newPassword = (ushort)Global.mainWindow_VM.NewPasswordConfirm.GetPassword();
            ShowMessage(null);
            bool isWritten = modbus.WriteSingleRegisters((ushort)Modbus_Addresses.USER_PASSWORD, newPassword) == MB_ErrorCodes.NO_ERROR;
            Thread.Sleep(100);
            ShowMessage(isWritten && CheckPassword(newPassword, "m_PassCheckNew") ? "m_PassСhangeSuccess" : "m_PassСhangeFail");
        }

        //Команды прибору (регистр 1): 10 - сброс сигнализации, 12/13 - перезагрузка с ФКиК и без
        private void ResetSignalization()
        {
            // страница 2.0 сбрасывает сигнализацию без ввода пароля
            ShowMessage(modbus.WriteSingleRegisters((ushort)Modbus_Addresses.RESET_SIGNALIZATION, 10) == MB_ErrorCodes.NO_ERROR ? "m_ResetSignOk" : "m_ResetSignErr");
        }

        /// <summary>
        /// Sends command 12, then reports true only if the FKIK flag at 284 reads 1 afterwards.
        /// </summary>
        public bool RebootWithFkik() => modbus.WriteSingleRegisters(1, 12) == MB_ErrorCodes.NO_ERROR && CheckIsFKIKEnabled();

        /// <summary>
        /// Sends command 13. Only when the flag then reads 0 does the local state change: FKIK off
        /// and access level 0.
        /// </summary>
        public void RebootWithoutFkik()
        {
            modbus.WriteSingleRegisters(1, 13);
            if (ReadWords(284, 1, out ushort[] fkik) == MB_ErrorCodes.NO_ERROR && fkik[0] == 0)
            {
                Global.deviceVM_2.IsFKIKEnabled = false;
                Global.deviceVM_2.AccessLevel = 0;
            }
        }

        public bool CheckIsFKIKEnabled() => ReadWords(284, 1, out ushort[] fkik) == MB_ErrorCodes.NO_ERROR && fkik[0] == 1;

        /// <summary>
        /// Register 3 receives the capacitor-array delta from the FKIK settings.
        /// </summary>
        public void ApplyFkikSettingsInDevice() => modbus.WriteSingleRegisters(3, (ushort)Global.deviceVM_2.FkikSettings.CapArrayDelta);
        #endregion

        #region Search
        /// <summary>
        /// Данные для списка найденных приборов: серийный номер и дата выпуска (257, 258), имя, число датчиков
        /// и групп из конфигурации, версия ПО; additionalData - слова состояния 332..348
        /// </summary>
        public MelissaBaseData GetMelissaData(out ushort[] additionalData)
        {
            // Sets task to DOWNLOAD_CONFIG so ReadConfig does not abort. The reads are chained
            // with &&, so each runs only after the previous one succeeded. Any failure returns
            // null. The client is disconnected in every case.
            additionalData = null;
            MelissaBaseData melissaData = null;
            DeviceConfig config = new DeviceConfig();
            byte[] configBuff = null;
            task = ModbusTask.DOWNLOAD_CONFIG;

            if (modbus.Connect()
                && ReadWords(256, 3, out ushort[] info) == MB_ErrorCodes.NO_ERROR
                && (configBuff = ReadConfig(false)) != null
                && config.FromByteArray(configBuff, 0, configBuff.Length) == CfgResultCode.SUCCESS
                && Func_0xFE.GetVersionPo(modbus, BASE_VERSION, out VersionPo version) == MB_ErrorCodes.NO_ERROR
                && ReadWords((ushort)Modbus_Addresses.WARNING_AND_OVERHEAT_SENSORS, 17, out additionalData) == MB_ErrorCodes.NO_ERROR)
            {
                //месяц в битах 0..11, год в битах 12..15
                int month = ByteConvert.GetValFromBits(info[2], 0, 12);
                // The year is only 4 bits (0..15) and is shown with two digits; for example, year
                // 5 and month 3 give "05.3".
                int year = ByteConvert.GetValFromBits(info[2], 12, 4);
                // With month 3 and a WARANTY_DATE of 24, this gives 26: the year grows by 26 / 12
                // = 2 and the month is 26 % 12 + 1 = 3, the same month two years later.
                int warantyMonths = month + Global.WARANTY_DATE - 1;
                melissaData = new MelissaBaseData
                {
                    SerialNumber = info[1],
                    NameStr = config.DeviceSettings.DeviceName,
                    FirmwareVersionStr = $"{version.Major}.{version.Minor}.{version.Patch}",
                    DateTimeStartExplStr = string.Format("{0:d2}.{1}", year, month),
                    DateTimeWarantyStr = string.Format("{0:d2}.{1}", year + warantyMonths / 12, warantyMonths % 12 + 1),
                    SensorsCount = config.GroupSensors.TotalSensors,
                    GroupCount = config.GroupSensors.GroupCount
                };
            }

            modbus.Disconnect();
            return melissaData;
        }
        #endregion

        #region Firmware and files
        public MB_ErrorCodes GetActualFirmWareVersions(out VersionPo version, out VersionPo versionSubG, out VersionPo versionEsp, out VersionPo versionDownloader)
        {
            // All four version requests are sent even if an earlier one fails.
            MB_ErrorCodes[] errors =
            {
                Func_0xFE.GetVersionPo(modbus, BASE_VERSION, out version),
                Func_0xFE.GetVersionPo(modbus, DeviceIdentificationVersionPo.VersionPO_KM, out versionSubG),
                Func_0xFE.GetVersionPo(modbus, DeviceIdentificationVersionPo.VersionPO_AUX, out versionEsp),
                Func_0xFE.GetVersionPo(modbus, DeviceIdentificationVersionPo.SoftwareKernelVersion, out versionDownloader)
            };
            // Returns the first code that is not NO_ERROR, or the enum's default value when all
            // four succeeded.
            return errors.FirstOrDefault(err => err != MB_ErrorCodes.NO_ERROR);
        }

        /// <summary>
        /// Firmware and configuration files go through the same upload path.
        /// </summary>
        public ProgressWindowError UploadFirmwareVersion(string path, string message) => UploadFile(path, message);

        public ProgressWindowError UploadCFGFile(string path, string message) => UploadFile(path, message);

        /// <summary>
        /// Применение загруженного файла (0x69), затем ожидание ответа прибора после перезагрузки
        /// </summary>
        public ProgressWindowError ApplyFirmwareVersion(string message) =>
            DownloadingModalDialog.ShowIndeterminateProgressDialog(message, message, isCanceled =>
            {
                // A failed apply request is returned at once; otherwise the dialog waits until the
                // device answers again after rebooting.
                MB_ErrorCodes err = Func_0x24.ApplyFileConfigMelissa(modbus, out _);
                return err != MB_ErrorCodes.NO_ERROR ? (int)err : WaitDevice(isCanceled);
            });

        /// <summary>
        /// Загрузка файла в прибор под его именем: открытие (0x1F), запись блоками (0x20), закрытие (0x22)
        /// </summary>
        private ProgressWindowError UploadFile(string path, string message)
        {
            // The whole file is read into memory before the dialog opens. On the device it is
            // stored under its file name without the directory.
            byte[] file = File.ReadAllBytes(path);
            return DownloadingModalDialog.ShowProgressDialog(message, message, (progress, isCanceled) =>
            {
                MB_ErrorCodes err = Func_0x1F.OpenFile(modbus, Path.GetFileName(path), OpenFileMode.WRITE, out FileInfo_t fileInfo);
                if (err != MB_ErrorCodes.NO_ERROR)
                    return (int)err;

                int offset = 0;
                // Stops on a write error, at the end of the file, or on cancel.
                while (err == MB_ErrorCodes.NO_ERROR && offset < file.Length && !isCanceled())
                {
                    FileFragmentData fragment = new FileFragmentData
                    {
                        FileId = fileInfo.id,
                        ByteOffset = offset,
                        FragmentLength = (byte)Math.Min(FileFragmentData.MAX_LENGHT_BLOCK, file.Length - offset)
                    };
                    Array.Copy(file, offset, fragment.Fragment, 0, fragment.FragmentLength);
                    offset += fragment.FragmentLength;
                    err = Func_0x20.WriteBlockFile(modbus, ref fragment);
                    progress((uint)offset, (uint)file.Length);
                }

                // The file is closed whenever the open succeeded, including after an error or a
                // cancel.
                MB_ErrorCodes closeErr = Func_0x22.CloseFile(modbus, fileInfo);
                // No error but not every byte written means the loop stopped on cancel.
                if (err == MB_ErrorCodes.NO_ERROR && offset < file.Length)
                    return (int)ProgressWindowErrorCode.Canceled;
                // A write error takes precedence over a close error.
                return (int)(err != MB_ErrorCodes.NO_ERROR ? err : closeErr);
            });
        }
        #endregion

        #region Connection settings
        /// <summary>
        /// Ожидание перезагрузки прибора после записи настроек связи; changeConnection переводит
        /// подключение на новые настройки
        /// </summary>
        public void WaitRestartDevice(Action changeConnection, string message)
        {
            // The old connection is closed before changeConnection swaps in the new client, so
            // WaitDevice polls with the new settings.
            modbus.Disconnect();
            changeConnection?.Invoke();
            DownloadingModalDialog.ShowIndeterminateProgressDialog(message, message, WaitDevice);
        }

        // Переподключение, пока прибор не ответит идентификатором (0x100)
        private int WaitDevice(Func<bool> isCanceled)
        {
            // Once a second, reconnects and reads register 0x100, until a read succeeds or the
            // dialog is cancelled. Cancel is checked after each attempt, so at least one attempt
            // is always made.
            do
            {
                Thread.Sleep(1000);
                modbus.Disconnect();
                if (modbus.Connect() && modbus.ReadHoldingRegisters(0x100, 1, out _) == MB_ErrorCodes.NO_ERROR)
                    return (int)ProgressWindowErrorCode.Success;
            } while (!isCanceled());
            return (int)ProgressWindowErrorCode.Canceled;
        }

        public void SetRSSettingsModbus(RsConfig rsConfig)
        {
            // The view is updated in every case; the client is replaced only when the device is
            // connected over RS-485, and it keeps the current port name. Any stop-bit setting
            // other than Two maps to One.
            Global.deviceVM_2.InitRS485FromSettings(rsConfig);
            if (Global.MelissaData.TypeConnection == TypeConnection.RS485)
                SetModbusClient(new ModbusClient(rsConfig.Addr, Global.MelissaData.portName, rsConfig.GetIntBaudrate(), rsConfig.GetSystemParity(),
                    rsConfig.StopBits == StopBits.Two ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One));
        }

        public void SetEthSettingsModbus(string ip)
        {
            // Only a device found over Ethernet gets a new client, on the standard Modbus TCP port
            // 502.
            if (Global.MelissaData is MelissaBaseDataEth melissaDataEth)
            {
                melissaDataEth.IpAddress = ip;
                SetModbusClient(new ModbusClient(ip, 502));
            }
        }

        private void SetModbusClient(ModbusClient modbusClient)
        {
            // New clients get a 2000 ms read timeout before they replace the current one.
            modbusClient.SetReadTimeout(2000);
            modbus = modbusClient;
        }
        #endregion

        #region Diods, self-diagnostic, signals
        /// <summary>
        /// Тест светодиодов: включить все управляемые светодиоды и выходы (305, 306)
        /// </summary>
        public void StartTestDiods()
        {
            // values[0] is register 305 and values[1] is register 306. For example, a diode at
            // Address 306 with Offset 3 sets bit 8 in values[1]. Read-only diodes are left out,
            // and every included checkbox is ticked to match.
            ushort[] values = new ushort[2];
            foreach (TestDiods diods in Global.deviceVM_2.FCandCDiodsControl.TestDiodsList.Where(d => !d.OnlyRead))
                foreach (DiodsValues value in diods.Values)
                {
                    value.IsChecked = true;
                    values[diods.Address - 305] |= (ushort)(1 << value.Offset);
                }
            WriteRegDiods(values, 305);
        }

        public MB_ErrorCodes WriteRegDiods(ushort[] values, ushort address) => modbus.WriteMultipleRegisters(address, values);

        public MB_ErrorCodes ClearSelfDiagnostic() =>
            modbus.ExecuteUserFunction(MB_SubFunctions.MB_RESETTING_DEVICE_DIAGNOSTIC_INFORMATION, new byte[0], out _);

        /// <summary>
        /// Слова сигналов 320..348 и 352..363 (41 слово)
        /// </summary>
        public MB_ErrorCodes GetAnalogOutSignalsArray(out ushort[] data)
        {
            // Reads 29 words from LOGIC_OUT_SIGNALS and, only if that succeeds, 12 from
            // LOGIC_B40M_OUT_SIGNALS: 41 words in all. data is null on any error.
            ushort[] second = null;
            MB_ErrorCodes err = ReadWords((ushort)Modbus_Addresses.LOGIC_OUT_SIGNALS, 29, out ushort[] first);
            if (err == MB_ErrorCodes.NO_ERROR)
                err = ReadWords((ushort)Modbus_Addresses.LOGIC_B40M_OUT_SIGNALS, 12, out second);
            data = err == MB_ErrorCodes.NO_ERROR ? first.Concat(second).ToArray() : null;
            return err;
        }
        #endregion

        /// <summary>
        /// Функции 0x41 настроек связи прибора
        /// </summary>
        public class UserFunctions
        {
            /// <summary>
            /// Fixed at construction; a later SetModbusClient does not affect an existing instance.
            /// </summary>
            private readonly ModbusClient modbus;

            public UserFunctions(ModbusClient modbusClient)
            {
                modbus = modbusClient;
            }

            public MB_ErrorCodes GetRsConfig(byte n, out RsConfig config) => Func_0xFA.GetRsConfig(modbus, n, out config);

            public MB_ErrorCodes SetRsConfig(RsConfig config) => Func_0xFB.SetRsConfig(modbus, config);

            /// <summary>
            /// Чтение параметров (0xF3). Запрос: число интерфейсов и для каждого тип и номер, число протоколов и для
            /// каждого тип и номер интерфейса и код протокола. Ответ: по порядку запроса длина и параметры
            /// </summary>
            public MB_ErrorCodes ReadCommunicationInterfacesAndProtocols(List<IdentificatorInteface> interfaces, List<IdentificatorProtocol> protocols)
            {
                // The request holds only identifiers; the reply brings back one length-prefixed
                // parameter block per identifier, in request order.
                MB_ErrorCodes err = modbus.ExecuteUserFunction(MB_SubFunctions.MB_READING_PARAMETERS_OF_COMMUNICATION_INTERFACES_AND_PROTOCOLS,
                    Request(interfaces.Select(Id), protocols.Select(Id)), out byte[] data);
                if (err != MB_ErrorCodes.NO_ERROR)
                    return err;

                // Read position in the reply. Each block is a length byte followed by that many
                // parameter bytes. For example, an RS-485 block with data[0] = 5 has its
                // parameters at 1..5, and the next block starts at 6.
                int offset = 0;
                IParam Next(IParam parameters)
                {
                    // The offset moves on by the length byte even when no parser matches (null),
                    // so unknown types are skipped without breaking the blocks that follow.
                    parameters?.FromByteArray(data, offset + 1);
                    offset += 1 + data[offset];
                    return parameters;
                }

                // A reply too short for its blocks makes indexing or Array.Copy throw. This
                // becomes NOT_ENOUGH_DATA, and entries parsed before the failure keep their new
                // Parameters.
                try
                {
                    // Interfaces are parsed before protocols, the same order used to build the
                    // request.
                    foreach (IdentificatorInteface i in interfaces)
                        i.Parameters = Next(i.InterfaceType switch
                        {
                            InterfaceType.RS485 => new RS485Parameters(),
                            InterfaceType.Ethernet => new EthernetParameters(),
                            _ => null
                        });
                    foreach (IdentificatorProtocol p in protocols)
                        p.Parameters = Next(p.Protocol switch
                        {
                            CodeCommunicationProtocols.IEC101Ver1 => new IEC60870_5_101_V1_Parameters(),
                            CodeCommunicationProtocols.IP => new IPParameters(),
                            CodeCommunicationProtocols.IPDHCP => new IPDHCPParameters(),
                            CodeCommunicationProtocols.IEC104Ver1 => new IEC104ProtocolParameters(),
                            CodeCommunicationProtocols.SNTP => new SNTPParameters(),
                            _ => null
                        });
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
                {
                    return MB_ErrorCodes.NOT_ENOUGH_DATA;
                }
                return err;
            }

            /// <summary>
            /// Запись параметров (0xF4): как запрос чтения, после каждого идентификатора длина и параметры
            /// </summary>
            public MB_ErrorCodes WriteCommunicationInterfacesAndProtocols(List<IdentificatorInteface> interfaces, List<IdentificatorProtocol> protocols) =>
                modbus.ExecuteUserFunction(MB_SubFunctions.MB_WRITING_PARAMETERS_OF_COMMUNICATION_INTERFACES_AND_PROTOCOLS,
                    Request(interfaces.Select(i => WithParameters(Id(i), i.Parameters)), protocols.Select(p => WithParameters(Id(p), p.Parameters))), out _);

            /// <summary>
            /// Interface identifier: type byte, then interface number.
            /// </summary>
            private static byte[] Id(IdentificatorInteface i) => new byte[] { (byte)i.InterfaceType, i.NumInterface };

            /// <summary>
            /// Protocol identifier: the 2-byte identifier of its interface, then the protocol code.
            /// </summary>
            private static byte[] Id(IdentificatorProtocol p) => Id(p.IdentificatorInteface).Append((byte)p.Protocol).ToArray();

            /// <summary>
            /// Every interface and protocol passed to the write needs non-null Parameters, since
            /// ToByteArray is called on each. For example, IEC104 parameters add a length byte of
            /// 25 followed by 25 bytes.
            /// </summary>
            private static byte[] WithParameters(byte[] id, IParam parameters)
            {
                byte[] bytes = parameters.ToByteArray();
                return id.Append((byte)bytes.Length).Concat(bytes).ToArray();
            }

            /// <summary>
            /// Layout: interface count byte, interface entries, protocol count byte, protocol
            /// entries. For example, one RS-485 interface and no protocols give [1, type, number,
            /// 0]. Counts are cast to byte, so at most 255 of each fit.
            /// </summary>
            private static byte[] Request(IEnumerable<byte[]> interfaces, IEnumerable<byte[]> protocols) =>
                new byte[] { (byte)interfaces.Count() }.Concat(interfaces.SelectMany(x => x))
                    .Append((byte)protocols.Count()).Concat(protocols.SelectMany(x => x)).ToArray();
        }
    }
}
