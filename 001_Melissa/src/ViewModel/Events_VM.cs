/*
 * Turns the device's event journal into three displayable lists (warnings, emergencies and
 * failures) and keeps their blink and sign state in step with status words polled from the device.
 * Raw records arrive as byte buffers in AddEventsFromBuff or AddEventsFromBuff_InsertToIndex. Each
 * is CRC-checked, given an event type and bilingual text by AddEventStringRes2_AndEventType, and
 * added both to a master list and to its filtered twin. The Update_* methods copy active-state,
 * quit-state and puskOrgan bit words into private arrays, and a background loop started by
 * StartThreadPoll reads those arrays every 500 ms to set per-record, per-group and sign visibility
 * through the WPF dispatcher. FormEventsLog_Strings must run before any buffer is parsed, because
 * only signal IDs below its entry count receive a type and text.
 */
using Melissa.Helpers;
using Melissa.Model;
using NLog;
using SharpVectors.Converters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Linq;
using Melissa.View;

namespace Melissa.ViewModel
{
    /// <summary>
    /// Each master list (warnings, emergency, failure) has a matching *_FilteredList that receives
    /// the same record objects when a buffer is parsed, and is cleared and rebuilt from the master
    /// list when a filter is chosen.
    /// </summary>
    public class Events_VM
    {
        /// <summary>
        /// ClearEvents resets this flag to false; parsing itself does not read or set it.
        /// </summary>
        public bool isEventsDownloaded = false;
        public bool isArchiveMeasureDownloaded = false;

        public ObservableCollection<MessageLogRecord> messageLogRecords;

        //события, которые получили с устройства
        public List<EventLogRecord> eventLogRecords;

        //Номер сообщения, fx 21 - датчик 12 - обрыв датчика
        public List<MessagesLog_Strings> messagesLog_Strings;

        //Номер сообщения в журнале событий, fx 03 - перегрев датчика, fx 4 - сработало реле
        public List<EventsLog_Strings> eventsLog_Strings;

        //Типо список событий о предупреждениях, посохранено
        public ObservableCollection<EventLogRecord> warnings;

        //Типо список событий об экстренных событиях, посохранено
        public ObservableCollection<EventLogRecord> emergency;

        //Список неисправностей
        public ObservableCollection<EventLogRecord> failure;

        //Отфильтрованные сообщения о предупреждениях, их показываешь пользователю
        public ObservableCollection<EventLogRecord> warnings_FilteredList;

        //Отфильтрованные сообщения об экстренных событиях, их показываешь пользователю
        public ObservableCollection<EventLogRecord> emergency_FilteredList;

        //Отфильтрованные сообщения о неисправностях, их показываешь пользователю
        public ObservableCollection<EventLogRecord> failure_FilteredList;

        //Контекст для фильтра экстренных сообщений
        public FilterDataContext emergencyFilterDataContext;

        //Контекст для фильтра предупреждающих сообщений
        public FilterDataContext warningFilterDataContext;

        /// <summary>
        /// Counterpart of the two contexts above for the failure list; all three are created empty
        /// in the constructor.
        /// </summary>
        public FilterDataContext failureFilterDataContext;

        /// <summary>
        /// Tooltip ID lists rebuilt on every poll cycle: ClearTooltips empties them,
        /// AddEventsTooltip fills them while records are walked, and Thread_Poll hands them to the
        /// main window. This one holds signalID - 386 for lost-connection signals 386..449.
        /// </summary>
        private List<int> lostConnSensorsIds;
        /// <summary>
        /// Holds signalID / 2 for odd signal IDs 1..127, added only while DO2Val is set.
        /// </summary>
        private List<int> emergencyOverheatSensorsIds;
        /// <summary>
        /// Holds signalID / 2 for even signal IDs 0..126, added only while DO1Val is set.
        /// </summary>
        private List<int> warningOverheatSensorsIds;
        /// <summary>
        /// Holds signalID - 128 for group signals 128..191, added only while DO1Val is set.
        /// </summary>
        private List<int> groupRelativeOverheatIds;

        /// <summary>
        /// Last range chosen in the period dialog for the emergency list. Period_Filter preloads
        /// the dialog with it and overwrites it with the new choice; both ends start at
        /// construction time.
        /// </summary>
        private DateTime emergencyFrom = DateTime.Now;
        private DateTime emergencyTo = DateTime.Now;

        //-----------------------------------
        private DateTime warningsFrom = DateTime.Now;
        /// <summary>
        /// Same role as the emergency range, for the warnings list.
        /// </summary>
        private DateTime warningsTo = DateTime.Now;

        /// <summary>
        /// Same role as the emergency range, for the failure list.
        /// </summary>
        private DateTime failureFrom = DateTime.Now;
        private DateTime failureTo = DateTime.Now;

        //------------------------------------
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        //Строки неисправностей Мелиссы
        public List<List<string>> melissaFailuresStrings;

        //Что приходит в journal_active_state
        private ushort[] messagesActiveData = new ushort[29];

        /// <summary>
        /// One bit per journal position counted back from ConfigContainer.logInfo.lastRecordIndex.
        /// SetEventRecordBlinkState reads bit offset % 16 of word offset / 16, and it looks up
        /// offsets below 700 only, which stays inside these 63 words (1008 bits).
        /// </summary>
        private ushort[] quitEventsData = new ushort[63];
        /// <summary>
        /// puskOrgan bits, 12 words or 192 bits, indexed by puskOrganSignal / 16 and % 16. Even
        /// signals 0..126 map to bits 0..63, odd signals 1..127 map to bits 64..127, and signals
        /// 128..191 map to themselves, as set in AddEventStringRes2_AndEventType.
        /// </summary>
        private ushort[] puskOrgansData = new ushort[12];

        /// <summary>
        /// One flag per sensor for lost-connection signals 386..449, indexed by signalID - 386.
        /// Cleared each poll cycle, so only the first active record per sensor blinks and counts as
        /// a problem.
        /// </summary>
        private bool[] isSensLostConnAdded = new bool[64];
        /// <summary>
        /// Header values of the most recent buffer, read with ByteConvert.ReadUInt32FromBuff at
        /// offsets 0 and 4, while the record fields use the _Reverse readers.
        /// </summary>
        private uint newestEventIndex;
        private uint countOfEvents;
        /// <summary>
        /// Replaced only when it is null or its thread has finished, so a second StartThreadPoll
        /// call while the loop is alive starts no new thread.
        /// </summary>
        private Thread threadPoll_Thread = null;

        //милисекунды, период опроса блинкера
        private const int blinkerPeriod_MS = 500;

        /// <summary>
        /// Taken only in UpdatePuskEventState, around the checks and additions to the two read
        /// queues.
        /// </summary>
        private Mutex mutex;

        public bool isEventsJournalsShown = false;

        /// <summary>
        /// Checked at the top of each Thread_Poll iteration. StopThreadPoll sets it, and so does
        /// the loop itself when the connection timeout runs out; StartThreadPoll clears it.
        /// </summary>
        private bool shouldStopUpdateThread = false;

        //Список фильтров экстренных сообщений
        public ObservableCollection<EventsFilterItem> EmergencyEventsFilter;

        //Предупреждающих сообщений
        public ObservableCollection<EventsFilterItem> WarningEventsFilter;

        //Неисправностей
        public ObservableCollection<EventsFilterItem> FailureEventsFilter;

        /// <summary>
        /// Guards InitFiltersRes so the five filter items are added to each collection only once.
        /// </summary>
        private bool IsInitedFilters;

        /// <summary>
        /// Record numbers of unfinished events whose puskOrgan bit is still set, each added once by
        /// UpdatePuskEventState. GetIndexInTemperatureJournal_Active turns an entry into a journal
        /// offset, and ClearEvents empties the list.
        /// </summary>
        public List<UInt64> readTempActiveQueue;

        /// <summary>
        /// Record numbers of events whose puskOrgan bit has cleared, each added once by
        /// UpdatePuskEventState and turned into an offset by GetIndexInTemperatureJournal_Final.
        /// </summary>
        public List<UInt64> readTempFinalQueue;

        public int readTempActiveQueueIndex = 0;

        public int readTempFinalQueueIndex = 0;

        /// <summary>
        /// Flips on every poll cycle, so anything assigned this value alternates every 500 ms;
        /// values set to a constant true or false do not blink.
        /// </summary>
        private bool isBlink_Iteration;

        /// <summary>
        /// Creates every collection empty, fills melissaFailuresStrings with 21 entries (indices
        /// 0..20) and hooks langChanged to App.LanguageChanged. The string tables and filter items
        /// are filled later by FormEventsLog_Strings, FormMessagesLog_Strings and InitFiltersRes.
        /// </summary>
        public Events_VM()
        {
            messageLogRecords = new ObservableCollection<MessageLogRecord>();
            warnings = new ObservableCollection<EventLogRecord>();
            emergency = new ObservableCollection<EventLogRecord>();
            failure = new ObservableCollection<EventLogRecord>();

            warnings_FilteredList = new ObservableCollection<EventLogRecord>();
            emergency_FilteredList = new ObservableCollection<EventLogRecord>();
            failure_FilteredList = new ObservableCollection<EventLogRecord>();

            eventLogRecords = new List<EventLogRecord>();
            messagesLog_Strings = new List<MessagesLog_Strings>();

            eventsLog_Strings = new List<EventsLog_Strings>();

            EmergencyEventsFilter = new ObservableCollection<EventsFilterItem>();
            WarningEventsFilter = new ObservableCollection<EventsFilterItem>();
            FailureEventsFilter = new ObservableCollection<EventsFilterItem>();

            lostConnSensorsIds = new List<int>();
            emergencyOverheatSensorsIds = new List<int>();
            warningOverheatSensorsIds = new List<int>();
            groupRelativeOverheatIds = new List<int>();

            emergencyFilterDataContext = new FilterDataContext();
            warningFilterDataContext = new FilterDataContext();
            failureFilterDataContext = new FilterDataContext();

            readTempActiveQueue = new List<UInt64>();
            readTempFinalQueue = new List<UInt64>();

            melissaFailuresStrings = new List<List<string>>();

            // The order of these calls is the lookup key: the n-th call becomes
            // melissaFailuresStrings[n], which the failure-split methods index by bit number of
            // paramList[4]. For example, bit 10 (value 1024) selects the entry that begins with
            // 10.
            InitFailureRes("0 - Неисправность канала 802.15.4", "0 - Неисправность канала 802.15.4");
            InitFailureRes("1 - Неисправность Bluetooth", "1 - Неисправность Bluetooth");

            InitFailureRes("2 - Неисправность АЦП МК", "2 - Неисправность АЦП МК");
            InitFailureRes("3 - Неисправность напряжения питания процессорной платы", "3 - Неисправность напряжения питания процессорной платы");
            InitFailureRes("4 - Неисправность EEPROM", "4 - Неисправность EEPROM");
            InitFailureRes("5 - Неисправность NOR", "5 - Неисправность NOR");
            InitFailureRes("6 - Неисправность RTC", "6 - Неисправность RTC");

            InitFailureRes("7 - Невалидность даты/времени", "7 - Невалидность даты/времени");
            InitFailureRes("8 - Неисправность кнопки", "8 - Неисправность кнопки");
            InitFailureRes("9 - Неисправность NVMEM", "9 - Неисправность NVMEM");
            InitFailureRes("10 - Неисправность конфигурации", "10 - Неисправность конфигурации");
            InitFailureRes("11 - Неисправность версии конфигурации", "11 - Неисправность версии конфигурации");
            InitFailureRes("12 - Резерв", "12 - Резерв");
            InitFailureRes("13 - Резерв", "13 - Резерв");
            InitFailureRes("14 - Резерв", "14 - Резерв");
            InitFailureRes("15 - Резерв", "15 - Резерв");
            InitFailureRes("16 - Резерв", "16 - Резерв");
            InitFailureRes("17 - Резерв", "17 - Резерв");
            InitFailureRes("18 - Резерв", "18 - Резерв");
            InitFailureRes("19 - Резерв", "19 - Резерв");
            InitFailureRes("20 - Резерв", "20 - Резерв");

            mutex = new Mutex();
            // From here on, every App.LanguageChanged raise runs langChanged, which relabels all
            // records and filter items of this instance.
            App.LanguageChanged += new EventHandler(langChanged);
        }

        /// <summary>
        /// Appends one entry whose element 0 is the first argument and element 1 the second;
        /// readers pick element 0 when App.Language is "RU" and element 1 otherwise.
        /// </summary>
        private void InitFailureRes(string msgRu, string msgEn)
        {
            melissaFailuresStrings.Add(new List<string>());
            melissaFailuresStrings[melissaFailuresStrings.Count - 1].Add(msgRu);
            melissaFailuresStrings[melissaFailuresStrings.Count - 1].Add(msgEn);
        }


        /// <summary>
        /// Clears the stop flag first, then starts Thread_Poll on a new thread only when no thread
        /// exists or the previous one has finished. If the previous loop is still alive, clearing
        /// the flag lets that loop keep running instead of exiting at its next check.
        /// </summary>
        public void StartThreadPoll()
        {
            try
            {
                shouldStopUpdateThread = false;
                if (threadPoll_Thread == null)
                {
                    threadPoll_Thread = new Thread(new ThreadStart(Thread_Poll));
                    threadPoll_Thread.Start();
                }
                else if (!threadPoll_Thread.IsAlive)
                {
                    threadPoll_Thread = new Thread(new ThreadStart(Thread_Poll));
                    threadPoll_Thread.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
                StartThreadPoll();
            }
        }

        public void FilterEvents(UInt32 tag)
        {
            if (tag == 0)
            {
                //Filter emergency events
                for (int i = 0; i < emergency.Count; i++)
                {

                }
            }
            else if (tag == 1)
            {

            }
        }

        /// <summary>
        /// Builds 451 records with signal IDs 0..450, all sharing one fixed timestamp, and types
        /// them through AddEventStringRes2_AndEventType. Only record 450 carries paramList[4] =
        /// 1024, so it splits into one failure entry for bit 10. Types are assigned only when
        /// eventsLog_Strings already holds more entries than the signal ID.
        /// </summary>
        public void AddTestEvents()
        {
            for (int i = 0; i < 451; i++)
            {
                EventLogRecord evLogRecord = new EventLogRecord();
                evLogRecord.recordNumber = (uint)i;
                evLogRecord.signalID = (ushort)i;
                int rem = i % 4;

                if (i == 450)
                {
                    evLogRecord.paramList[4] = 1024;
                }

                evLogRecord.TimestampStr = "2021, 08, 01, 01, 01, 01";
                DateTime dTime = new DateTime(2021, 8, 1, 1, 1, 1);
                // Stores milliseconds since the Unix epoch: ticks minus the epoch tick count,
                // divided by 10000 ticks per millisecond. The date filters reverse this with
                // Timestamp * 10000 + TICKS_FROM_01_01_1970.
                evLogRecord.Timestamp = (UInt64)(dTime.Ticks - Global.TICKS_FROM_01_01_1970) / 10000;

                if (evLogRecord.signalID < eventsLog_Strings.Count)
                {
                    AddEventStringRes2_AndEventType(evLogRecord);
                }

                if (evLogRecord.evType == EventType.WARNING)
                {
                    warnings.Add(evLogRecord);
                    warnings_FilteredList.Add(evLogRecord);
                }

                if (evLogRecord.evType == EventType.EMERGENCY)
                {
                    emergency.Add(evLogRecord);
                    emergency_FilteredList.Add(evLogRecord);
                }

                if (evLogRecord.evType == EventType.FAILURE)
                {
                    if (i == 450)
                    {
                        AddMelissaFailure450_Events(evLogRecord, true);
                    }
                }
            }
        }

        /// <summary>
        /// Strips only ' ' characters from both ends, keeping tabs and inner spaces. For "  ab "
        /// the first loop finds index 2, giving "ab "; the second finds the last non-space at 1,
        /// giving "ab".
        /// </summary>
        private string
            RemoveSpaces_FrontBack(string sourceString)
        {
            string resString = "";
            int startIndex = 0;

            for (int i = 0; i < sourceString.Length; i++)
            {
                if (sourceString[i] != ' ')
                {
                    startIndex = i;
                    break;
                }
            }

            resString = sourceString.Substring(startIndex);

            for (int i = resString.Length - 1; i > 0; i--)
            {
                if (resString[i] != ' ')
                {
                    startIndex = i;
                    break;
                }
            }

            resString = resString.Substring(0, startIndex + 1);

            return resString;
        }

        /// <summary>
        /// Worked example for two records A and B, both with signalID 5 and neither final: at i =
        /// 0, A marks B final; at i = 1, B is already final, so A stays open. The first record of
        /// each signal ID is therefore the one left open. Then each record with a real
        /// puskOrganSignal checks its bit in puskOrgansData: a clear bit marks it final and a set
        /// bit marks it not complete, so puskOrgansData must be current before this runs.
        /// </summary>
        private void MarkCompletedEventsInList(ObservableCollection<EventLogRecord> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                for (int j = 0; j < list.Count; j++)
                {
                    if (i != j)
                    {
                        //Если сигналы совпадают, то считаем что запись завершена
                        if (!list[i].isFinalValuesWrited && list[i].signalID == list[j].signalID)
                        {
                            list[j].isFinalValuesWrited = true;
                        }
                    }
                }

                // A record whose puskOrganSignal equals MAX_PUSK_ORGAN_SIGNAL has no puskOrgan bit
                // and keeps the flags set by the duplicate pass.
                if (list[i].puskOrganSignal == EventLogRecord.MAX_PUSK_ORGAN_SIGNAL)
                {
                    continue;
                }

                // Word and bit of the puskOrgan; signal 74 reads word 4, bit 10.
                int index = list[i].puskOrganSignal / 16;
                int index2 = list[i].puskOrganSignal % 16;
                int puskOrganIsActive = puskOrgansData[index] & (1 << index2);

                if (puskOrganIsActive == 0)
                {
                    list[i].isFinalValuesWrited = true;
                }
                else
                {
                    list[i].isCompleteEvent = false;
                }
            }
        }

        /// <summary>
        /// Applies the marking to the three master lists; the filtered lists hold the same record
        /// objects, so they see the new flags too.
        /// </summary>
        public void MarkCompletedEvents()
        {
            MarkCompletedEventsInList(warnings);
            MarkCompletedEventsInList(emergency);
            MarkCompletedEventsInList(failure);
        }

        /// <summary>
        /// Splits one failure record into one copy per set bit in the low 12 bits of paramList[4].
        /// Each copy is made with the EventLogRecord copy constructor and gets its own text, while
        /// the source record is added to no list. With insertToBegin each copy goes to index 0, so
        /// the highest set bit ends up first; otherwise copies are appended in ascending bit order.
        /// For example, paramList[4] = 5 gives two entries, for bits 0 and 2.
        /// </summary>
        private void AddMelissaFailure450_Events(EventLogRecord eventLogRecord, bool insertToBegin)
        {
            string msg1Ru = "";
            string msg2Ru = "";
            string msg2En = "";
            string msg1En = "";

            for (int i = 0; i < 12; i++)
            {
                if ((eventLogRecord.paramList[4] & (1 << i)) != 0)
                {
                    EventLogRecord evLogRecord = new EventLogRecord(eventLogRecord);

                    int findex = i;

                    if (findex < melissaFailuresStrings.Count)
                    {
                        msg1Ru = "Мелисса неисправность: " + melissaFailuresStrings[findex][0];
                        msg1En = "Melissa failure: " + melissaFailuresStrings[findex][1];
                    }
                    else
                    {
                        msg1Ru = "Мелисса неисправность: " + findex.ToString() + " unknown";
                        msg1En = "Melissa failure: " + findex.ToString() + " unknown";
                    }

                    // The second line shows activeTime, which the parsers take from bytes 2..3 of
                    // the record's four tempArray bytes, with a minute unit.
                    msg2Ru = "t=" + eventLogRecord.activeTime.ToString() + " мин";
                    msg2En = "t=" + eventLogRecord.activeTime.ToString() + " min";

                    evLogRecord.MainMsgStrList1.Add(msg1Ru);
                    evLogRecord.MainMsgStrList1.Add(msg1En);

                    evLogRecord.MainMsgStrList2.Add(msg2Ru);
                    evLogRecord.MainMsgStrList2.Add(msg2En);

                    // Only the exact string "RU" selects element 0; every other language value
                    // selects element 1.
                    if (App.Language == "RU")
                    {
                        evLogRecord.MainMsgString1 = evLogRecord.MainMsgStrList1[0];
                        evLogRecord.MainMsgString2 = evLogRecord.MainMsgStrList2[0];
                    }
                    else
                    {
                        evLogRecord.MainMsgString1 = evLogRecord.MainMsgStrList1[1];
                        evLogRecord.MainMsgString2 = evLogRecord.MainMsgStrList2[1];
                    }

                    if (!insertToBegin)
                    {
                        failure.Add(evLogRecord);
                        failure_FilteredList.Add(evLogRecord);
                    }
                    else
                    {
                        failure.Insert(0, evLogRecord);
                        failure_FilteredList.Insert(0, evLogRecord);
                    }
                }
            }

        }

        /// <summary>
        /// Same split as AddMelissaFailure450_Events, but each copy goes to insertIndex in both
        /// failure lists and stores the bit's value as failCode, not its number (bit 10 gives
        /// 1024). Since every copy uses the same index, each later bit pushes the earlier ones
        /// down, leaving the highest set bit at insertIndex.
        /// </summary>
        private void AddMelissaFailure450_Events_InsertIndex(EventLogRecord eventLogRecord, int insertIndex)
        {
            int failBit = 0;
            string msg1Ru = "";
            string msg2Ru = "";
            string msg2En = "";
            string msg1En = "";

            for (int i = 0; i < 12; i++)
            {
                failBit = (int)eventLogRecord.paramList[4] & (1 << i);

                if (failBit != 0)
                {
                    //Получили сигнал, он есть в списке, копируем
                    EventLogRecord evLogRecord = new EventLogRecord(eventLogRecord);
                    evLogRecord.failCode = (ushort)failBit;

                    if (i < melissaFailuresStrings.Count)
                    {
                        msg1Ru = "Мелисса неисправность: " + melissaFailuresStrings[i][0];
                        msg1En = "Melissa failure: " + melissaFailuresStrings[i][1];
                    }
                    else
                    {
                        msg1Ru = "Мелисса неисправность: " + i.ToString() + " unknown";
                        msg1En = "Melissa failure: " + i.ToString() + " unknown";
                    }

                    msg2Ru = "t=" + eventLogRecord.activeTime.ToString() + " мин";
                    msg2En = "t=" + eventLogRecord.activeTime.ToString() + " min";

                    evLogRecord.MainMsgStrList1.Add(msg1Ru);
                    evLogRecord.MainMsgStrList1.Add(msg1En);

                    evLogRecord.MainMsgStrList2.Add(msg2Ru);
                    evLogRecord.MainMsgStrList2.Add(msg2En);

                    if (App.Language == "RU")
                    {
                        evLogRecord.MainMsgString1 = evLogRecord.MainMsgStrList1[0];
                        evLogRecord.MainMsgString2 = evLogRecord.MainMsgStrList2[0];
                    }
                    else
                    {
                        evLogRecord.MainMsgString1 = evLogRecord.MainMsgStrList1[1];
                        evLogRecord.MainMsgString2 = evLogRecord.MainMsgStrList2[1];
                    }

                    failure.Insert(insertIndex, evLogRecord);
                    failure_FilteredList.Insert(insertIndex, evLogRecord);
                }
            }
        }

        /// <summary>
        /// Assigns evType, puskOrganSignal and signalID_AfterTrigger from fixed signal ID ranges
        /// and writes two text lines per language into MainMsgStrList1 and MainMsgStrList2, index 0
        /// Russian and index 1 English. A signal ID outside every range and case keeps whatever
        /// evType it had and gets empty text. Call it once per record: the temperature fields are
        /// converted in place, so a second call on the Fahrenheit scale would convert them again.
        /// </summary>
        private void AddEventStringRes2_AndEventType(EventLogRecord eventLogRecord)
        {
            // Reset first because SetEventRecordBlinkState treats 0 as "no after-trigger signal";
            // only the 0..127 and 128..191 ranges set it again below.
            eventLogRecord.signalID_AfterTrigger = 0;

            if (eventLogRecord.signalID < eventsLog_Strings.Count)
            {
                // On the Fahrenheit scale the fields are rewritten as 1.8 * value + 32 and
                // truncated, so 70 becomes 158. Parameters 2, 3, 8, 9 and 10 and maxSensorTemp are
                // converted; the other parameters stay raw.
                string C_S_str = Global.deviceVM.IsCelsiumScale ? "C" : "F";

                eventLogRecord.paramList[2] = Global.deviceVM.IsCelsiumScale ? eventLogRecord.paramList[2] : (uint)(1.8f * (float)eventLogRecord.paramList[2] + 32);
                eventLogRecord.paramList[3] = Global.deviceVM.IsCelsiumScale ? eventLogRecord.paramList[3] : (uint)(1.8f * (float)eventLogRecord.paramList[3] + 32);
                eventLogRecord.paramList[8] = Global.deviceVM.IsCelsiumScale ? eventLogRecord.paramList[8] : (uint)(1.8f * (float)eventLogRecord.paramList[8] + 32);
                eventLogRecord.paramList[9] = Global.deviceVM.IsCelsiumScale ? eventLogRecord.paramList[9] : (uint)(1.8f * (float)eventLogRecord.paramList[9] + 32);
                eventLogRecord.paramList[10] = Global.deviceVM.IsCelsiumScale ? eventLogRecord.paramList[10] : (uint)(1.8f * (float)eventLogRecord.paramList[10] + 32);
                byte maxSensorTemp = Global.deviceVM.IsCelsiumScale ? eventLogRecord.maxSensorTemp : (byte)(1.8f * (float)eventLogRecord.maxSensorTemp + 32);
                string mainMessage_Str1 = "";
                string mainMessage_Str2 = "";
                string mainMessage2_Str1 = "";
                string mainMessage2_Str2 = "";

                string groupName_ss1 = "";
                string groupName_ss2 = "";

                // paramList[0] is a zero-based group index. When GetGroup finds no group, both
                // languages fall back to a numbered name one higher, so index 0 shows as group 1.
                SensorsGroup g = Global.deviceVM.GetGroup((int)eventLogRecord.paramList[0]);
                if (g != null)
                {
                    groupName_ss1 = groupName_ss2 = g.GroupName;
                }
                else
                {
                    groupName_ss1 = "Группа " + (eventLogRecord.paramList[0] + 1).ToString();
                    groupName_ss2 = "Group " + (eventLogRecord.paramList[0] + 1).ToString();
                }

                // IDs 0..127 carry two signals per sensor: even IDs are warnings and odd IDs are
                // emergencies, both for sensor signalID / 2. For 21 (odd) the result is EMERGENCY,
                // signalID_AfterTrigger = 258 + 10 = 268 and puskOrganSignal = 64 + 10 = 74. For
                // 20 the values are 194 + 10 = 204 and 10.
                if (eventLogRecord.signalID >= 0 && eventLogRecord.signalID <= 127)
                {
                    string evType;
                    if (eventLogRecord.signalID % 2 == 0)
                    {

                        evType = " - Тмакс 1 ст=" + (eventLogRecord.paramList[8]).ToString() + @"°" + C_S_str;
                        _ = " - TMax 1 st=" + (eventLogRecord.paramList[8]).ToString() + @"°" + C_S_str;
                        eventLogRecord.evType = EventType.WARNING;

                        //пока что на прошивке trigerID таких сообщений рассчитывается неправильно
                        //поэтому тут такая асбурда 
                        eventLogRecord.signalID_AfterTrigger = (ushort)(194 + eventLogRecord.signalID / 2);
                        eventLogRecord.puskOrganSignal = (ushort)(eventLogRecord.signalID / 2);

                    }
                    else
                    {
                        eventLogRecord.evType = EventType.EMERGENCY;
                        evType = " - Тмакс 2 ст=" + (eventLogRecord.paramList[9]).ToString() + @"°" + C_S_str;
                        _ = " - TMax 2 st=" + (eventLogRecord.paramList[9]).ToString() + @"°" + C_S_str;

                        //пока что на прошивке trigerID таких сообщений рассчитывается неправильно
                        //поэтому тут такая асбурда 
                        eventLogRecord.signalID_AfterTrigger = (ushort)(258 + eventLogRecord.signalID / 2);
                        eventLogRecord.puskOrganSignal = (ushort)(64 + eventLogRecord.signalID / 2);
                    }
                    // Sensor numbers are shown one-based from paramList[1]; the second line
                    // combines the converted maxSensorTemp with activeTime.
                    mainMessage_Str1 = groupName_ss1 + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + evType;
                    mainMessage_Str2 = groupName_ss2 + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + evType;
                    mainMessage2_Str1 = "T=" + maxSensorTemp.ToString() + "°" + C_S_str + ", t=" + eventLogRecord.activeTime.ToString() + " мин";
                    mainMessage2_Str2 = "T=" + maxSensorTemp.ToString() + "°" + C_S_str + ", t=" + eventLogRecord.activeTime.ToString() + " min";
                }
                else if (eventLogRecord.signalID >= 128 && eventLogRecord.signalID <= 191)
                {
                    // IDs 128..191 carry one signal per group. puskOrganSignal equals the signal
                    // ID, and the after-trigger ID is shifted into 322..385, so 130 gives 324.
                    eventLogRecord.evType = EventType.WARNING;
                    mainMessage_Str1 = groupName_ss1 + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - Диф. тепловая защита - dTmax=" + (eventLogRecord.paramList[10]).ToString() + " °" + C_S_str;
                    mainMessage2_Str1 = " dT=" + (eventLogRecord.paramList[3]).ToString() + " °" + C_S_str + ", T=" + maxSensorTemp.ToString() + " °" + C_S_str + ", t = " + eventLogRecord.activeTime.ToString() + " мин";

                    mainMessage_Str2 = groupName_ss1 + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - Relative overheat - dTmax=" + (eventLogRecord.paramList[10]).ToString() + " °" + C_S_str;
                    mainMessage2_Str2 = " dT=" + (eventLogRecord.paramList[3]).ToString() + " °" + C_S_str + ", T=" + maxSensorTemp.ToString() + " °" + C_S_str + ", t = " + eventLogRecord.activeTime.ToString() + " min";

                    eventLogRecord.puskOrganSignal = eventLogRecord.signalID;
                    eventLogRecord.signalID_AfterTrigger = (ushort)(eventLogRecord.signalID - 128 + 322);
                }
                else if (eventLogRecord.signalID >= 194 && eventLogRecord.signalID <= 257)
                {
                    // IDs 194..257 and 258..321 are exactly the after-trigger IDs produced for
                    // even and odd signals 0..127 (194 + 0..63 and 258 + 0..63). They show
                    // paramList[2] as T.
                    eventLogRecord.evType = EventType.WARNING;
                    mainMessage_Str1 = groupName_ss1 + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - Предупреждение - T=" + (eventLogRecord.paramList[2]).ToString() + " °" + C_S_str;
                    mainMessage2_Str1 = "t=" + eventLogRecord.activeTime.ToString() + " мин";

                    mainMessage_Str2 = groupName_ss2 + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - Warning - T=" + (eventLogRecord.paramList[2]).ToString() + " °" + C_S_str;
                    mainMessage2_Str2 = "t=" + eventLogRecord.activeTime.ToString() + " min";
                }
                else if (eventLogRecord.signalID >= 258 && eventLogRecord.signalID <= 321)
                {
                    eventLogRecord.evType = EventType.EMERGENCY;
                    mainMessage_Str1 = groupName_ss1 + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - Перегрев - T=" + (eventLogRecord.paramList[2]).ToString() + " °" + C_S_str;
                    mainMessage2_Str1 = "t=" + eventLogRecord.activeTime.ToString() + " мин";

                    mainMessage_Str2 = groupName_ss2 + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - Overheat - T=" + (eventLogRecord.paramList[2]).ToString() + " °" + C_S_str;
                    mainMessage2_Str2 = "t=" + eventLogRecord.activeTime.ToString() + " min";
                }
                else if (eventLogRecord.signalID >= 322 && eventLogRecord.signalID <= 385)
                {
                    // IDs 322..385 are the after-trigger range of group signals 128..191 and only
                    // name the group.
                    eventLogRecord.evType = EventType.WARNING;
                    mainMessage_Str1 = groupName_ss1 + ": Предупреждение";
                    mainMessage2_Str1 = "t=" + eventLogRecord.activeTime.ToString() + " мин";

                    mainMessage_Str2 = groupName_ss2 + ": Warning";
                    mainMessage2_Str2 = "t=" + eventLogRecord.activeTime.ToString() + " min";
                }
                else if (eventLogRecord.signalID >= 386 && eventLogRecord.signalID <= 449)
                {
                    // IDs 386..449 mean lost connection for sensor signalID - 386. No
                    // after-trigger ID is set, so SetEventRecordBlinkState handles them in its own
                    // branch.
                    eventLogRecord.evType = EventType.WARNING;
                    mainMessage_Str1 = groupName_ss1 + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - потеря связи";
                    mainMessage2_Str1 = "t=" + eventLogRecord.activeTime.ToString() + " мин";

                    mainMessage_Str2 = groupName_ss2 + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - lost connection";
                    mainMessage2_Str2 = "t=" + eventLogRecord.activeTime.ToString() + " min";
                }
                // The switch runs after the range checks and overrides them for 192, 193, 450 and
                // 451. Case 450 returns before any text is added, because the parsers split such
                // records per failure bit and give each copy its own text.
                switch (eventLogRecord.signalID)
                {
                    case 450:
                        eventLogRecord.evType = EventType.FAILURE;
                        return;
                    case 451:
                        eventLogRecord.evType = EventType.FAILURE;
                        mainMessage_Str1 = "Съем сигнализации";
                        mainMessage_Str2 = "Reset signalization";
                        mainMessage2_Str1 = "t=" + eventLogRecord.activeTime.ToString() + " мин";
                        mainMessage2_Str2 = "t=" + eventLogRecord.activeTime.ToString() + " min";
                        break;
                    case 192:
                        eventLogRecord.evType = EventType.EMERGENCY;
                        mainMessage_Str1 = groupName_ss1 + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - Сигнализация перегрева";
                        mainMessage2_Str1 = "t=" + eventLogRecord.activeTime.ToString() + " мин";

                        mainMessage_Str2 = groupName_ss2 + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - Overheat signalization";
                        mainMessage2_Str2 = "t=" + eventLogRecord.activeTime.ToString() + " min";
                        break;
                    case 193:
                        eventLogRecord.evType = EventType.WARNING;
                        mainMessage_Str1 = groupName_ss1 + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - Предупредительная сигнализация";
                        mainMessage2_Str1 = "t=" + eventLogRecord.activeTime.ToString() + " мин";

                        mainMessage_Str2 = groupName_ss2 + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - Warning signalization";
                        mainMessage2_Str2 = "t=" + eventLogRecord.activeTime.ToString() + " min";
                        break;
                    default:
                        break;
                }

                // Both language variants stay on the record; langChanged later asks each record to
                // switch through ChangeMessage_Lang.
                eventLogRecord.MainMsgStrList1.Add(mainMessage_Str1);
                eventLogRecord.MainMsgStrList1.Add(mainMessage_Str2);

                eventLogRecord.MainMsgStrList2.Add(mainMessage2_Str1);
                eventLogRecord.MainMsgStrList2.Add(mainMessage2_Str2);

                if (App.Language == "RU")
                {
                    eventLogRecord.MainMsgString1 = eventLogRecord.MainMsgStrList1[0];
                    eventLogRecord.MainMsgString2 = eventLogRecord.MainMsgStrList2[0];
                }
                else
                {
                    eventLogRecord.MainMsgString1 = eventLogRecord.MainMsgStrList1[1];
                    eventLogRecord.MainMsgString2 = eventLogRecord.MainMsgStrList2[1];
                }
            }
        }


        /// <summary>
        /// Parses eventsCount fixed-size records after an 8-byte header. Each record holds
        /// recordNumber (8 bytes), timeStamp (8), timeOffset (2), SignType (1), signalID (2),
        /// ParamMask (2), one 2-byte value per paramList element, then crc16 (2). sizeOfEvent must
        /// equal that total, because the CRC covers the sizeOfEvent - 2 bytes that end just before
        /// the stored CRC.
        /// </summary>
        public void AddEventsFromBuff(byte[] data, UInt32 eventsCount, UInt32 sizeOfEvent, byte[] tempArray, bool insertToBegin = false)
        {
            Crc crc = new Crc();
            newestEventIndex = ByteConvert.ReadUInt32FromBuff(data, 0);
            countOfEvents = ByteConvert.ReadUInt32FromBuff(data, 4);

            int buffOffset = 8;

            for (int i = 0; i < (Int64)eventsCount; i++)
            {
                EventLogRecord evLogRecord = new EventLogRecord();
                evLogRecord.recordNumber = ByteConvert.ReadUInt64FromBuff_Reverse(data, buffOffset);
                buffOffset += 8;
                evLogRecord.timeStamp = ByteConvert.ReadUInt64FromBuff_Reverse(data, buffOffset);
                buffOffset += 8;
                evLogRecord.timeOffset = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                buffOffset += 2;
                evLogRecord.SignType = (SignType)data[buffOffset++];
                evLogRecord.signalID = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                buffOffset += 2;
                evLogRecord.ParamMask = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                buffOffset += 2;
                for (int j = 0; j < evLogRecord.paramList.Length; j++)
                {
                    evLogRecord.paramList[j] = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                    buffOffset += 2;
                }

                evLogRecord.crc16 = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                buffOffset += 2;

                // buffOffset now points past the CRC, so buffOffset - sizeOfEvent is the start of
                // this record. On a mismatch the record is dropped, but the offset has already
                // moved on, so later records stay aligned.
                ushort readCrc = crc.crc16(data, buffOffset - (int)sizeOfEvent, sizeOfEvent - 2);

                // tempArray gives four bytes per record, indexed by loop position: byte 0
                // maxSensorTemp, byte 1 deltaTemparatureInGroup, bytes 2..3 activeTime through the
                // non-reversed reader. It must hold at least 4 * eventsCount bytes, since it is
                // read before the CRC verdict.
                evLogRecord.maxSensorTemp = tempArray[i * 4];
                evLogRecord.deltaTemparatureInGroup = tempArray[i * 4 + 1];
                evLogRecord.activeTime = ByteConvert.ReadUInt16FromBuff(tempArray, i * 4 + 2);

                if (readCrc == evLogRecord.crc16)
                {
                    // Records whose signal ID has no entry in eventsLog_Strings skip typing and
                    // text; they get a time string and are added to a list only if their existing
                    // evType matches one of the checks below.
                    if (evLogRecord.signalID < eventsLog_Strings.Count)
                    {
                        AddEventStringRes2_AndEventType(evLogRecord);
                    }

                    // timeStamp is milliseconds; adding MS_FROM_01_01_1970 and multiplying by
                    // 10000 ticks per millisecond gives DateTime ticks, formatted with the current
                    // culture's default format.
                    Int64 timeByteSum = (Int64)evLogRecord.timeStamp + Global.MS_FROM_01_01_1970;
                    DateTime stampTime = new DateTime(timeByteSum * 10000);
                    evLogRecord.TimestampStr = stampTime.ToString();

                    // evType has one value, so each record lands in at most one of the three
                    // lists. With insertToBegin every record goes to index 0, so a buffer of n
                    // records ends up at the top of each list in reverse buffer order.
                    if (evLogRecord.evType == EventType.FAILURE)
                    {
                        if (evLogRecord.signalID == 450)
                        {
                            AddMelissaFailure450_Events(evLogRecord, insertToBegin);
                        }
                        else
                        {
                            if (!insertToBegin)
                            {
                                failure.Add(evLogRecord);
                                failure_FilteredList.Add(evLogRecord);
                            }
                            else
                            {
                                failure.Insert(0, evLogRecord);
                                failure_FilteredList.Insert(0, evLogRecord);
                            }
                        }
                    }

                    if (evLogRecord.evType == EventType.WARNING)
                    {
                        if (!insertToBegin)
                        {
                            warnings.Add(evLogRecord);
                            warnings_FilteredList.Add(evLogRecord);
                        }
                        else
                        {
                            warnings.Insert(0, evLogRecord);
                            warnings_FilteredList.Insert(0, evLogRecord);
                        }
                    }

                    if (evLogRecord.evType == EventType.EMERGENCY)
                    {
                        if (!insertToBegin)
                        {
                            emergency.Add(evLogRecord);
                            emergency_FilteredList.Add(evLogRecord);
                        }
                        else
                        {
                            emergency.Insert(0, evLogRecord);
                            emergency_FilteredList.Insert(0, evLogRecord);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Uses the same layout and CRC check as AddEventsFromBuff, but inserts records starting at
        /// insertIndex with a separate running offset per list, so records of one type keep their
        /// buffer order. A record whose timeStamp is 0 is treated as an empty slot and skipped.
        /// Here tempArray is read only after the CRC matches.
        /// </summary>
        public void AddEventsFromBuff_InsertToIndex(byte[] data, UInt32 eventsCount, UInt32 sizeOfEvent, int insertIndex, byte[] tempArray)
        {
            Crc crc = new Crc();
            newestEventIndex = ByteConvert.ReadUInt32FromBuff(data, 0);
            countOfEvents = ByteConvert.ReadUInt32FromBuff(data, 4);

            // Each offset advances only when its own list gains a record. For example, warning,
            // warning, emergency land at insertIndex and insertIndex + 1 in warnings and at
            // insertIndex in emergency.
            int offsetEmergency = insertIndex;
            int offsetWarning = insertIndex;
            int offsetFailure = insertIndex;

            int buffOffset = 8;

            for (int i = 0; i < (Int64)eventsCount; i++)
            {
                EventLogRecord evLogRecord = new EventLogRecord();
                evLogRecord.recordNumber = ByteConvert.ReadUInt64FromBuff_Reverse(data, buffOffset);
                buffOffset += 8;
                evLogRecord.timeStamp = ByteConvert.ReadUInt64FromBuff_Reverse(data, buffOffset);
                // For an empty slot only recordNumber's 8 bytes have been consumed, so the else
                // branch skips sizeOfEvent - 8 bytes to reach the next record.
                if (evLogRecord.timeStamp != 0)
                {
                    buffOffset += 8;
                    evLogRecord.timeOffset = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                    buffOffset += 2;
                    evLogRecord.SignType = (SignType)data[buffOffset++];
                    evLogRecord.signalID = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                    buffOffset += 2;
                    evLogRecord.ParamMask = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                    buffOffset += 2;
                    for (int j = 0; j < evLogRecord.paramList.Length; j++)
                    {
                        evLogRecord.paramList[j] = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                        buffOffset += 2;
                    }

                    evLogRecord.crc16 = ByteConvert.ReadUInt16FromBuff_Reverse(data, buffOffset);
                    buffOffset += 2;

                    ushort readCrc = crc.crc16(data, buffOffset - (int)sizeOfEvent, sizeOfEvent - 2);

                    if (readCrc == evLogRecord.crc16)
                    {
                        evLogRecord.maxSensorTemp = tempArray[i * 4];
                        evLogRecord.deltaTemparatureInGroup = tempArray[i * 4 + 1];
                        evLogRecord.activeTime = ByteConvert.ReadUInt16FromBuff(tempArray, i * 4 + 2);

                        if (evLogRecord.signalID < eventsLog_Strings.Count)
                        {
                            AddEventStringRes2_AndEventType(evLogRecord);
                        }

                        Int64 timeByteSum = (Int64)evLogRecord.timeStamp + Global.MS_FROM_01_01_1970;
                        DateTime stampTime = new DateTime(timeByteSum * 10000);
                        evLogRecord.TimestampStr = stampTime.ToString();

                        if (evLogRecord.evType == EventType.FAILURE)
                        {
                            if (evLogRecord.signalID == 450)
                            {
                                AddMelissaFailure450_Events_InsertIndex(evLogRecord, offsetFailure);
                            }
                            else
                            {
                                failure.Insert(offsetFailure, evLogRecord);
                                failure_FilteredList.Insert(offsetFailure, evLogRecord);
                                offsetFailure++;
                            }
                        }

                        if (evLogRecord.evType == EventType.WARNING)
                        {
                            warnings.Insert(offsetWarning, evLogRecord);
                            warnings_FilteredList.Insert(offsetWarning, evLogRecord);
                            offsetWarning++;
                        }

                        if (evLogRecord.evType == EventType.EMERGENCY)
                        {
                            emergency.Insert(offsetEmergency, evLogRecord);
                            emergency_FilteredList.Insert(offsetEmergency, evLogRecord);
                            offsetEmergency++;
                        }
                    }
                }
                else
                    buffOffset += (int)sizeOfEvent - 8;
            }
        }

        /// <summary>
        /// Loads the English and Russian message resources from the executing assembly and pairs
        /// their entries by position, so both files need the same entries in the same order.
        /// ChildNodes[1] of each document serves as the entry list, which requires exactly one
        /// node, such as an XML declaration, before the root element. Each entry stores the Russian
        /// val, then the English val, in mainMessage.
        /// </summary>
        public void FormMessagesLog_Strings()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resString = "Melissa.messagesLogString.xml";
            Stream stream = assembly.GetManifestResourceStream(resString);
            XmlDocument xmlDoc_ru = new XmlDocument();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(stream);

            resString = "Melissa.messagesLogString_ru.xml";
            stream = assembly.GetManifestResourceStream(resString);
            xmlDoc_ru.Load(stream);

            XmlNode nodeListRu = xmlDoc_ru.ChildNodes[1];
            XmlNode nodeListEn = xmlDoc.ChildNodes[1];

            for (int i = 0; i < nodeListRu.ChildNodes.Count; i++)
            {
                MessagesLog_Strings m_l_str = new MessagesLog_Strings();
                messagesLog_Strings.Add(m_l_str);
                XmlNode childRu = nodeListRu.ChildNodes[i];
                XmlNode childEn = nodeListEn.ChildNodes[i];
                XmlAttribute attr;

                attr = childRu.Attributes["val"];
                m_l_str.mainMessage.Add(attr.Value);

                attr = childEn.Attributes["val"];
                m_l_str.mainMessage.Add(attr.Value);

                // Attributes are read from the Russian entry only. An entry with paramsCount gets
                // a paramsType from incrementParamIndex or, failing that, macAdressParam, plus one
                // code message pair per child node: Russian in codeMessages[0], English in
                // codeMessages[1].
                attr = childRu.Attributes["paramsCount"];

                if (attr != null)
                {
                    int pCount = Convert.ToInt32(attr.Value);
                    attr = childRu.Attributes["incrementParamIndex"];
                    if (attr != null)
                    {
                        m_l_str.paramsType = ParamsType.INCREMENT_RAW_PARAM;
                    }
                    else
                    {
                        attr = childRu.Attributes["macAdressParam"];
                        if (attr != null)
                        {
                            m_l_str.paramsType = ParamsType.MAC_PARAM;
                        }
                    }

                    for (int j = 0; j < childRu.ChildNodes.Count; j++)
                    {
                        m_l_str.codeMessages[0].Add(childRu.ChildNodes[j].Attributes["val"].Value);
                        m_l_str.codeMessages[1].Add(childEn.ChildNodes[j].Attributes["val"].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Builds eventsLog_Strings in document order from valRu and valEn. Its Count is the bound
        /// that the parsers and AddTestEvents check before typing a signal ID, so this must run
        /// before any journal is parsed; a second call appends a second copy.
        /// </summary>
        public void FormEventsLog_Strings()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resString = "Melissa.eventsLogStrings.xml";
            Stream stream = assembly.GetManifestResourceStream(resString);
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.Load(stream);
            XmlNode nodeList = xmlDoc.ChildNodes[1];
            for (int i = 0; i < nodeList.ChildNodes.Count; i++)
            {
                EventsLog_Strings e_l_str = new EventsLog_Strings();
                XmlNode child = nodeList.ChildNodes[i];
                string ruVal = child.Attributes["valRu"].Value;
                string enVal = child.Attributes["valEn"].Value;

                e_l_str.message.Add(ruVal);
                e_l_str.message.Add(enVal);

                eventsLog_Strings.Add(e_l_str);
            }
        }

        /// <summary>
        /// Asks each warning and emergency record to rebuild its message after a scale change;
        /// records in the failure list are not visited.
        /// </summary>
        public void ChangeDegrees()
        {
            for (int i = 0; i < warnings.Count; i++)
            {
                warnings[i].UpdateMessage();
            }

            for (int i = 0; i < emergency.Count; i++)
            {
                emergency[i].UpdateMessage();
            }
        }

        /// <summary>
        /// Handler for App.LanguageChanged. It switches every record in the three master lists,
        /// then the device's common settings and group list, then the filter names; the filtered
        /// lists hold the same record objects, so they change too.
        /// </summary>
        public void langChanged(object sender, EventArgs e)
        {
            for (int i = 0; i < warnings.Count; i++)
            {
                warnings[i].ChangeMessage_Lang(App.Language);
            }

            for (int i = 0; i < emergency.Count; i++)
            {
                emergency[i].ChangeMessage_Lang(App.Language);
            }

            for (int i = 0; i < failure.Count; i++)
            {
                failure[i].ChangeMessage_Lang(App.Language);
            }

            Global.deviceVM.SensorsCommonSettings.UpdateLang();
            Global.deviceVM.ListOfGroups.UpdateGroupLang();

            ChangeFiltersLang(EmergencyEventsFilter);
            ChangeFiltersLang(WarningEventsFilter);
            ChangeFiltersLang(FailureEventsFilter);

        }

        /// <summary>
        /// Adds five items whose index values 0..4 match the selIndex cases in ChangeFilteredList.
        /// Names come from Global.langDictionary, which must already hold these keys.
        /// </summary>
        private void InitFiltersList(ObservableCollection<EventsFilterItem> coll)
        {
            EventsFilterItem e;
            e = new EventsFilterItem();
            e.name = (string)Global.langDictionary["m_OnlyActive"];
            e.index = 0;
            coll.Add(e);

            e = new EventsFilterItem();
            e.name = (string)Global.langDictionary["m_LastMonth"];
            e.index = 1;
            coll.Add(e);

            e = new EventsFilterItem();
            e.name = (string)Global.langDictionary["m_Last6Months"];
            e.index = 2;
            coll.Add(e);

            e = new EventsFilterItem();
            e.name = (string)Global.langDictionary["m_LastYear"];
            e.index = 3;
            coll.Add(e);

            e = new EventsFilterItem();
            e.name = (string)Global.langDictionary["m_Period"];
            e.index = 4;
            coll.Add(e);

        }
        /// <summary>
        /// An empty collection means the filters are not built yet and is left alone; otherwise
        /// exactly five items are expected, in the order InitFiltersList created them.
        /// </summary>
        private void ChangeFiltersLang(ObservableCollection<EventsFilterItem> coll)
        {
            if (coll.Count == 0)
            {
                return;
            }

            coll[0].Name = (string)Global.langDictionary["m_OnlyActive"];
            coll[1].Name = (string)Global.langDictionary["m_LastMonth"];
            coll[2].Name = (string)Global.langDictionary["m_Last6Months"];
            coll[3].Name = (string)Global.langDictionary["m_LastYear"];
            coll[4].Name = (string)Global.langDictionary["m_Period"];
        }


        /// <summary>
        /// After the first call, later calls return at once, so the collections never get a second
        /// set of items.
        /// </summary>
        public void InitFiltersRes()
        {
            if (IsInitedFilters)
            {
                return;
            }

            InitFiltersList(EmergencyEventsFilter);
            InitFiltersList(WarningEventsFilter);
            InitFiltersList(FailureEventsFilter);
            IsInitedFilters = true;
        }

        /// <summary>
        /// Copies records whose isActive flag is set. SetEventRecordBlinkState recomputes that flag
        /// every poll cycle, so the result reflects the last cycle only.
        /// </summary>
        private void OnlyActive_Filter(ObservableCollection<EventLogRecord> originalLogRecordsList,
    ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                //Добавляем только активные
                EventLogRecord record = originalLogRecordsList[i];

                if (record.isActive)
                {
                    filteredLogRecordsList.Add(record);
                }
            }
        }

        /// <summary>
        /// Used for selIndex -1; copies every record in master-list order.
        /// </summary>
        private void None_Filter(ObservableCollection<EventLogRecord> originalLogRecordsList,
    ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                //Добавлям все сообщения
                filteredLogRecordsList.Add(originalLogRecordsList[i]);
            }
        }

        /// <summary>
        /// Keeps records at or after the same local time one calendar month back, converting
        /// Timestamp milliseconds to ticks. AddMonths clamps the day, so on 31 March the cutoff is
        /// the last day of February at the same time.
        /// </summary>
        private void LastMonth_Filter(ObservableCollection<EventLogRecord> originalLogRecordsList,
    ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            DateTime since = DateTime.Now;
            since = since.AddMonths(-1);

            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                EventLogRecord record = originalLogRecordsList[i];
                DateTime recordTime = new DateTime(((long)record.Timestamp * 10000) + Global.TICKS_FROM_01_01_1970);

                try
                {
                    if (DateTime.Compare(recordTime, since) >= 0)
                    {
                        filteredLogRecordsList.Add(record);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Same as LastMonth_Filter with a six-month cutoff; 15 July at 10:00 gives 15 January at
        /// 10:00.
        /// </summary>
        private void Last_6_Months_Filter(ObservableCollection<EventLogRecord> originalLogRecordsList,
    ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            DateTime since = DateTime.Now;
            since = since.AddMonths(-6);

            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                EventLogRecord record = originalLogRecordsList[i];
                DateTime recordTime = new DateTime(((long)record.Timestamp * 10000) + Global.TICKS_FROM_01_01_1970);

                try
                {
                    if (DateTime.Compare(recordTime, since) >= 0)
                    {
                        filteredLogRecordsList.Add(record);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Same pattern with a one-year cutoff; on 29 February, AddYears(-1) gives 28 February of
        /// the previous year.
        /// </summary>
        private void Last_Year_Filter(ObservableCollection<EventLogRecord> originalLogRecordsList,
    ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            DateTime since = DateTime.Now;
            since = since.AddYears(-1);

            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                EventLogRecord record = originalLogRecordsList[i];
                DateTime recordTime = new DateTime(((long)record.Timestamp * 10000) + Global.TICKS_FROM_01_01_1970);

                try
                {
                    if (DateTime.Compare(recordTime, since) >= 0)
                    {
                        filteredLogRecordsList.Add(record);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Opens the period dialog preset with the last range stored for the list chosen by tag:
        /// EMERGENCY, WARNING, or any other value for failure. Nothing happens unless both
        /// calendars have a date. The new range is stored even when the user does not confirm, but
        /// records are copied only when isDataConfirmed is set.
        /// </summary>
        private void Period_Filter(ObservableCollection<EventLogRecord> originalLogRecordsList,
    ObservableCollection<EventLogRecord> filteredLogRecordsList, int tag)
        {
            DateTimeEventsFilter DTEventsFilter = new DateTimeEventsFilter();

            if (tag == (int)EventType.EMERGENCY)
            {
                DTEventsFilter.SetDateTime(emergencyFrom, emergencyTo);
                DTEventsFilter.SetHeaderText("m_EmergencyPeriod_Filter");
            }
            else if (tag == (int)EventType.WARNING)
            {
                DTEventsFilter.SetDateTime(warningsFrom, warningsTo);
                DTEventsFilter.SetHeaderText("m_WarningsPeriod_Filter");
            }
            else
            {
                DTEventsFilter.SetDateTime(failureFrom, failureTo);
                DTEventsFilter.SetHeaderText("m_FailurePeriod_Filter");
            }

            DTEventsFilter.ShowDialog();
            DTEventsFilter.Focus();

            //Ожидаем пока дата и время будут выбраны
            while (!DTEventsFilter.isClosing) ;

            if (DTEventsFilter.CalendarFrom.SelectedDate.HasValue == true)
            {
                if (DTEventsFilter.CalendarTo.SelectedDate.HasValue == true)
                {
                    DateTime _repTimeTo = DTEventsFilter.CalendarTo.SelectedDate.Value;
                    DateTime _repTimeFrom = DTEventsFilter.CalendarFrom.SelectedDate.Value;

                    if (tag == (int)EventType.EMERGENCY)
                    {
                        emergencyTo = _repTimeTo;
                        emergencyFrom = _repTimeFrom;
                    }
                    else if (tag == (int)EventType.WARNING)
                    {
                        warningsTo = _repTimeTo;
                        warningsFrom = _repTimeFrom;
                    }
                    else
                    {
                        failureTo = _repTimeTo;
                        failureFrom = _repTimeFrom;
                    }

                    // Widens the chosen days to whole days: From becomes 00:00:00.000 and To
                    // becomes 23:59:59.059, and both ends are inclusive in the comparison below.
                    _repTimeFrom = new DateTime(_repTimeFrom.Year, _repTimeFrom.Month, _repTimeFrom.Day, 0, 0, 0, 0);
                    _repTimeTo = new DateTime(_repTimeTo.Year, _repTimeTo.Month, _repTimeTo.Day, 23, 59, 59, 59);

                    //Если пользователь все выбрал
                    if (DTEventsFilter.isDataConfirmed == true)
                    {
                        //Добавляем в список сообщения в определенном периоде времени
                        for (int i = 0; i < originalLogRecordsList.Count; i++)
                        {
                            EventLogRecord record = originalLogRecordsList[i];
                            DateTime recordTime = new DateTime(((long)record.Timestamp * 10000) + Global.TICKS_FROM_01_01_1970);

                            try
                            {
                                //Если дата сообщения попадает в период времени
                                if (DateTime.Compare(recordTime, _repTimeFrom) >= 0 && DateTime.Compare(recordTime, _repTimeTo) <= 0)
                                {
                                    filteredLogRecordsList.Add(record);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Shared by all three lists. It marks the chosen filter on each EventsFilterItem, clears
        /// the filtered list and refills it from the master list; a selIndex with no case leaves
        /// the filtered list empty.
        /// </summary>
        private void ChangeFilteredList(ObservableCollection<EventsFilterItem> eventsFilters,
    ObservableCollection<EventLogRecord> originalLogRecordsList,
    ObservableCollection<EventLogRecord> filteredLogRecordsList, int tag, int selIndex)
        {
            //Делаем галочку на элементе списка только на одном элементе
            for (int i = 0; i < eventsFilters.Count; i++)
            {
                eventsFilters[i].SetSelected(selIndex);
            }

            //Создаем список, заново
            filteredLogRecordsList.Clear();

            switch (selIndex)
            {
                case 0:
                    {
                        OnlyActive_Filter(originalLogRecordsList, filteredLogRecordsList);
                    }
                    break;
                case 1:
                    {
                        LastMonth_Filter(originalLogRecordsList, filteredLogRecordsList);
                    }
                    break;
                case 2:
                    {
                        Last_6_Months_Filter(originalLogRecordsList, filteredLogRecordsList);
                    }
                    break;
                case 3:
                    {
                        Last_Year_Filter(originalLogRecordsList, filteredLogRecordsList);
                    }
                    break;
                case 4:
                    {
                        Period_Filter(originalLogRecordsList, filteredLogRecordsList, tag);
                    }
                    break;
                case -1:
                    {
                        None_Filter(originalLogRecordsList, filteredLogRecordsList);
                    }
                    break;
            }
        }

        /// <summary>
        /// tag is compared with EventType values cast to int; a tag that matches none of them
        /// changes nothing.
        /// </summary>
        public void SetSelected(int tag, int selIndex)
        {
            if (tag == (int)EventType.EMERGENCY)
            {
                ChangeFilteredList(EmergencyEventsFilter, emergency, emergency_FilteredList, tag, selIndex);
            }

            if (tag == (int)EventType.WARNING)
            {
                ChangeFilteredList(WarningEventsFilter, warnings, warnings_FilteredList, tag, selIndex);
            }

            if (tag == (int)EventType.FAILURE)
            {
                ChangeFilteredList(FailureEventsFilter, failure, failure_FilteredList, tag, selIndex);
            }
        }

        /// <summary>
        /// Empties the three master lists, the three filtered lists and both read queues, and
        /// clears isEventsDownloaded. The status word arrays and the per-group flags keep their
        /// values.
        /// </summary>
        public void ClearEvents()
        {
            isEventsDownloaded = false;
            warnings.Clear();
            emergency.Clear();
            failure.Clear();
            warnings_FilteredList.Clear();
            emergency_FilteredList.Clear();
            failure_FilteredList.Clear();
            readTempActiveQueue.Clear();
            readTempFinalQueue.Clear();

        }

        /// <summary>
        /// Copies only when length equals data.Length and data has exactly 29 words; otherwise the
        /// previous words stay in use. Bit n (word n / 16, bit n % 16) is the bit that
        /// SetEventRecordBlinkState reads for signal ID n.
        /// </summary>
        public void Update_EventsActiveState(ushort[] data, uint length)
        {
            if (length != data.Length)
            {
                return;
            }

            if (data.Length == messagesActiveData.Length)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    messagesActiveData[i] = data[i];
                }
            }


        }

        /// <summary>
        /// Same checks as Update_EventsActiveState, for exactly 63 words; bit k is read for the
        /// record k positions below lastRecordIndex.
        /// </summary>
        public void Update_QuitState_Events(ushort[] data, uint length)
        {
            if (length != data.Length)
            {
                return;
            }

            if (data.Length == quitEventsData.Length)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    quitEventsData[i] = data[i];
                }
            }
        }

        /// <summary>
        /// Only the length argument is checked here, so data must have at most 12 words, the size
        /// of puskOrgansData; a shorter array updates only the leading words.
        /// </summary>
        public void Update_PuskOrgans(ushort[] data, uint length)
        {
            if (length != data.Length)
            {
                return;
            }

            for (int i = 0; i < data.Length; i++)
            {
                puskOrgansData[i] = data[i];
            }
        }

        /// <summary>
        /// Converts a queued record number into its distance below
        /// ConfigContainer.logInfo.lastRecordIndex; lastRecordIndex 1000 and entry 975 give 25.
        /// index must lie within readTempActiveQueue.
        /// </summary>
        public UInt64 GetIndexInTemperatureJournal_Active(int index)
        {
            return (ConfigContainer.logInfo.lastRecordIndex - readTempActiveQueue[index]);
        }

        /// <summary>
        /// Searches warnings first, then emergency, for an equal recordNumber; failure records are
        /// not searched, and null comes back when nothing matches.
        /// </summary>
        public EventLogRecord GetEventByRecordNumber(UInt64 recordNumber)
        {
            for (int i = 0; i < warnings.Count; i++)
            {
                if (warnings[i].recordNumber == recordNumber)
                {
                    return warnings[i];
                }
            }

            for (int i = 0; i < emergency.Count; i++)
            {
                if (emergency[i].recordNumber == recordNumber)
                {
                    return emergency[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Same distance calculation as GetIndexInTemperatureJournal_Active, for
        /// readTempFinalQueue.
        /// </summary>
        public UInt64 GetIndexInTemperatureJournal_Final(int index)
        {
            return (ConfigContainer.logInfo.lastRecordIndex - readTempFinalQueue[index]);
        }

        /// <summary>
        /// Under the mutex, sorts unfinished records by their puskOrgan bit. While the bit is set
        /// and the record is not complete, its number joins readTempActiveQueue; once the bit
        /// clears, the record is marked complete and joins readTempFinalQueue. Contains keeps each
        /// number at most once per queue.
        /// </summary>
        private void UpdatePuskEventState(ObservableCollection<EventLogRecord> list)
        {
            mutex.WaitOne();

            for (int i = 0; i < list.Count; i++)
            {
                EventLogRecord record = list[i];

                if (record.isFinalValuesWrited || record.puskOrganSignal == EventLogRecord.MAX_PUSK_ORGAN_SIGNAL)
                    continue;

                int index = record.puskOrganSignal / 16;
                int index2 = record.puskOrganSignal % 16;

                //Пуск органом является 
                int puskOrganIsActive = puskOrgansData[index] & (1 << index2);

                if (record.isFinalValuesWrited == false)
                {
                    // Set on every pass for any record that is not yet final, whichever queue it
                    // joins.
                    record.shouldReadTempAndTime = true;
                    if (puskOrganIsActive != 0)
                    {
                        if (!record.isCompleteEvent)
                        {
                            if (readTempActiveQueue.Contains(record.recordNumber) == false)
                            {
                                readTempActiveQueue.Add(record.recordNumber);
                            }
                        }
                    }
                    else
                    {
                        record.isCompleteEvent = true;
                        if (readTempFinalQueue.Contains(record.recordNumber) == false)
                        {
                            readTempFinalQueue.Add(record.recordNumber);
                        }
                    }
                }
            }

            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Stores the new puskOrgan words, then re-evaluates warnings and emergency; failure
        /// records are not checked. As in Update_PuskOrgans, data must have at most 12 words.
        /// </summary>
        public void Update_PuskOrgans_AndEventsState(ushort[] data, uint length)
        {
            if (length != data.Length)
            {
                return;
            }

            for (int i = 0; i < data.Length; i++)
            {
                puskOrgansData[i] = data[i];
            }

            UpdatePuskEventState(warnings);
            UpdatePuskEventState(emergency);
        }

        public void Update_EventBlinkersState(ushort[] data)
        {
        }

        /// <summary>
        /// Only raises the flag; the loop exits at its next check, after the current cycle and its
        /// 500 ms sleep finish.
        /// </summary>
        public void StopThreadPoll()
        {
            shouldStopUpdateThread = true;
        }

        /// <summary>
        /// Runs at the start of each poll cycle, so the tooltip lists reflect only the records
        /// walked in that cycle.
        /// </summary>
        private void ClearTooltips()
        {
            groupRelativeOverheatIds.Clear();
            warningOverheatSensorsIds.Clear();
            emergencyOverheatSensorsIds.Clear();
            lostConnSensorsIds.Clear();
        }

        /// <summary>
        /// Adds the record's sensor or group to a tooltip list while the matching output flag of
        /// the main window is set: DO1Val gates relative overheat, warning overheat and lost
        /// connection, and DO2Val gates emergency overheat. Contains keeps the IDs unique. Signal
        /// 21 with DO2Val set adds sensor 10 to emergencyOverheatSensorsIds.
        /// </summary>
        private void AddEventsTooltip(EventLogRecord eventLogRecord)
        {
            int signalId = eventLogRecord.signalID;
            int id = 0;

            if (signalId >= 128 && signalId <= 191)
            {

                if (Global.mainWindowView.DO1Val == true)
                {
                    if (groupRelativeOverheatIds.Contains(signalId - 128))
                    {
                        return;
                    }
                    groupRelativeOverheatIds.Add(signalId - 128);
                }
            }

            if (signalId >= 0 && signalId <= 127)
            {
                id = signalId / 2;
                if (signalId % 2 == 0)
                {

                    if (Global.mainWindowView.DO1Val == true)
                    {
                        if (warningOverheatSensorsIds.Contains(id))
                        {
                            return;
                        }
                        warningOverheatSensorsIds.Add(id);
                    }
                }
                else
                {
                    if (Global.mainWindowView.DO2Val == true)
                    {
                        if (emergencyOverheatSensorsIds.Contains(id))
                        {
                            return;
                        }
                        emergencyOverheatSensorsIds.Add(id);

                    }

                }
            }

            if (signalId >= 386 && signalId <= 449)
            {
                if (Global.mainWindowView.DO1Val == true)
                {
                    id = signalId - 386;
                    if (lostConnSensorsIds.Contains(id))
                    {
                        return;
                    }
                    lostConnSensorsIds.Add(id);
                }
            }
        }


        /// <summary>
        /// Resets the per-sensor lost-connection markers before the lists are walked, so each cycle
        /// again picks its first active record per sensor.
        /// </summary>
        private void ClearIsSensLostConnAdded()
        {
            for (int i = 0; i < isSensLostConnAdded.Length; i++)
            {
                isSensLostConnAdded[i] = false;
            }
        }


        /// <summary>
        /// Decides one record's ShouldBlink and isActive from three bits: its own signal bit and
        /// its after-trigger bit in messagesActiveData, and its quit bit in quitEventsData. The
        /// outcome is ORed into hasProblem (sign shown steadily) and hasActiveProblem (sign
        /// blinking), two refs shared by every record of one list. It also keeps per-group relative
        /// overheat flags and per-sensor record numbers, and feeds AddEventsTooltip; Thread_Poll
        /// calls it on the UI thread.
        /// </summary>
        private void SetEventRecordBlinkState(EventLogRecord record, ref bool hasProblem, ref bool hasActiveProblem)
        {
            //Проверка флага сообщения из списка сообщений активных
            ushort wordIndex = (ushort)(record.signalID / 16);
            // Signal 37 reads word 2, bit 5.
            ushort bitIndex = (ushort)(record.signalID % 16);

            ushort active_stateByte_IsActive = (ushort)(messagesActiveData[wordIndex] & (1 << bitIndex));

            //Проверка флагов в журнале событий квитанция и блинкер
            UInt64 recordOffset = 0;

            // The offset counts back from the newest journal record; lastRecordIndex 1000 and
            // recordNumber 975 give 25, which reads quit word 1, bit 9.
            recordOffset = ConfigContainer.logInfo.lastRecordIndex - record.recordNumber;

            if (recordOffset < 0)
            {
                recordOffset = 0;
            }

            record.isActive = false;

            // Records 700 or more positions back are not looked up in quitEventsData. They stop
            // blinking and stay inactive, and both shared flags are set to false, so the list's
            // final result then depends on the records walked after this one.
            if (recordOffset >= 700)
            {
                hasProblem = false;
                hasActiveProblem = false;
                record.ShouldBlink = false;
                return;
            }

            int quitWordIndex = (int)(recordOffset / 16);
            int quitBitIndex = (int)(recordOffset % 16);

            ushort quitByteIsActive = (ushort)(quitEventsData[quitWordIndex] & (1 << quitBitIndex));

            if (active_stateByte_IsActive != 0)
            {
                //Если сообщение имеет ответ о восстановлении (ответ в пользу, если убрали температуру)
                if (record.signalID_AfterTrigger != 0)
                {
                    //Если ответ активен после срабатывания сигнала
                    wordIndex = (ushort)(record.signalID_AfterTrigger / 16);
                    bitIndex = (ushort)(record.signalID_AfterTrigger % 16);

                    ushort active_stateByte_IsActive_afterTriggerSignal = (ushort)(messagesActiveData[wordIndex] & (1 << bitIndex));

                    // Signal bit, after-trigger bit and quit bit all set: the record blinks with
                    // the cycle and counts as an active problem. For group signals 128..191 it is
                    // also stored as the group's active relative overheat.
                    if (active_stateByte_IsActive_afterTriggerSignal != 0)
                    {
                        if (quitByteIsActive != 0)
                        {
                            record.ShouldBlink = isBlink_Iteration;
                            record.isActive = true;

                            hasActiveProblem = true;

                            if (record.signalID >= 128 && record.signalID <= 191)
                            {
                                SensorsGroup g = Global.deviceVM.GetGroup(record.signalID - 128);
                                if (g != null)
                                {
                                    g.actRelOverheatRecordNumber = record.recordNumber;
                                    g.isActiveRelativeOverheat = true;
                                }
                            }

                            AddEventsTooltip(record);
                        }
                        else
                        {
                            // Quit bit clear: the record stops blinking, and the group flag is
                            // released only if this record is the one that set it, so one record
                            // cannot clear another record's group state.
                            record.ShouldBlink = false;

                            if (record.signalID >= 128 && record.signalID <= 191)
                            {
                                SensorsGroup g = Global.deviceVM.GetGroup(record.signalID - 128);
                                if (g != null)
                                {
                                    if (g.actRelOverheatRecordNumber == record.recordNumber)
                                    {
                                        g.isActiveRelativeOverheat = false;
                                    }

                                }
                            }
                        }
                    }
                    else
                    {
                        record.ShouldBlink = false;
                    }

                }
                else
                {
                    // Active lost-connection records: only the first one per sensor in this cycle
                    // blinks and counts, and later ones for the same sensor stay still. Each one
                    // writes its record number into the sensor's isActiveRecordNumber, so the last
                    // record walked wins.
                    if (record.signalID >= 386 && record.signalID <= 449)
                    {
                        if (isSensLostConnAdded[record.signalID - 386] == false)
                        {
                            record.ShouldBlink = isBlink_Iteration;
                            record.isActive = true;
                            isSensLostConnAdded[record.signalID - 386] = true;

                            hasActiveProblem = true;
                            hasProblem = true;
                        }
                        else
                        {
                            record.ShouldBlink = false;
                        }

                        Sensor s = Global.deviceVM.GetSensorById(record.signalID - 386);
                        if (s != null)
                        {
                            s.isActiveRecordNumber = record.recordNumber;
                        }
                    }
                    else
                    {
                        if (quitByteIsActive != 0)
                        {
                            record.ShouldBlink = isBlink_Iteration;
                            record.isActive = true;
                            hasActiveProblem = true;
                            AddEventsTooltip(record);


                        }
                        else
                        {
                            record.ShouldBlink = false;
                        }
                    }


                    record.SignColor = "";
                }
            }
            else
            {
                // Signal bit clear: the group's active relative overheat is released if this
                // record owns it. The checks below assign a steady true rather than the cycle
                // value, so such records add only to hasProblem.
                if (record.signalID >= 128 && record.signalID <= 191)
                {
                    SensorsGroup g = Global.deviceVM.GetGroup(record.signalID - 128);
                    if (g != null)
                    {
                        if (g.actRelOverheatRecordNumber == record.recordNumber)
                        {
                            g.isActiveRelativeOverheat = false;
                        }
                    }

                }

                if (record.signalID_AfterTrigger != 0)
                {
                    wordIndex = (ushort)(record.signalID_AfterTrigger / 16);
                    bitIndex = (ushort)(record.signalID_AfterTrigger % 16);

                    ushort active_stateByte_IsActive_afterTriggerSignal = (ushort)(messagesActiveData[wordIndex] & (1 << bitIndex));

                    // After-trigger bit and quit bit both set while the signal bit is clear: the
                    // record is shown steadily, and a group signal marks its group with a non-quit
                    // relative overheat owned by this record.
                    if (active_stateByte_IsActive_afterTriggerSignal != 0)
                    {
                        if (quitByteIsActive != 0)
                        {
                            record.ShouldBlink = true;
                            hasProblem = true;

                            if (record.signalID >= 128 && record.signalID <= 191)
                            {
                                SensorsGroup g = Global.deviceVM.GetGroup(record.signalID - 128);
                                if (g != null)
                                {
                                    g.nonQuitRelRecordNumber = record.recordNumber;
                                    g.isNonQuitRelativeOverheat = true;
                                }
                            }

                            AddEventsTooltip(record);

                        }
                        else
                        {
                            record.ShouldBlink = false;

                            if (record.signalID >= 128 && record.signalID <= 191)
                            {
                                SensorsGroup g = Global.deviceVM.GetGroup(record.signalID - 128);
                                if (g != null)
                                {
                                    if (g.nonQuitRelRecordNumber == record.recordNumber)
                                    {
                                        g.isNonQuitRelativeOverheat = false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        record.ShouldBlink = false;

                        if (record.signalID >= 128 && record.signalID <= 191)
                        {
                            SensorsGroup g = Global.deviceVM.GetGroup(record.signalID - 128);
                            if (g != null)
                            {
                                if (g.nonQuitRelRecordNumber == record.recordNumber)
                                {
                                    g.isNonQuitRelativeOverheat = false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Inactive lost-connection records stop blinking and leave both shared flags
                    // unchanged.
                    if (record.signalID >= 386 && record.signalID <= 449)
                    {
                        Global.deviceVM.GetSensorById(record.signalID - 386);

                        record.ShouldBlink = false;
                        return;
                    }

                    if (quitByteIsActive != 0)
                    {
                        record.ShouldBlink = true;
                        hasProblem = true;
                    }
                    else
                    {
                        record.ShouldBlink = false;
                    }
                }
            }
        }

        /// <summary>
        /// Derives each group's SignType and ShouldBlink from messagesActiveData bits for its
        /// sensors and for the group itself. EMERGENCY outranks WARNING, which outranks NONE; a
        /// kind whose triggering bit was seen follows isBlink_Iteration, otherwise it is set to a
        /// steady true. It runs before the record lists are walked, so the group flags written by
        /// SetEventRecordBlinkState come from the previous cycle.
        /// </summary>
        private void SetGroupsAndSensorsBlinkerState()
        {
            for (int i = 0; i < Global.deviceVM.ListOfGroups.Count; i++)
            {
                SensorsGroup group = Global.deviceVM.ListOfGroups.GetGroup(i);

                bool isWarning = false;
                bool isEmergency = false;

                bool shouldBlinkRed = false;
                bool shouldBlinkBlue = false;

                int lostConnCounter = 0;

                int index = 0;
                int index2 = 0;
                int data = 0;

                for (int j = 0; j < group.SensorsCount; j++)
                {
                    Sensor s = group.GetSensor(j);

                    // Sensor id owns signals 2 * id and 2 * id + 1, found in word id / 8 at bits
                    // (id % 8) * 2 and (id % 8) * 2 + 1. Sensor 10 reads word 1, bits 4 and 5, the
                    // same bits as signals 20 and 21.
                    index = s.id / 8;
                    index2 = s.id % 8;
                    data = messagesActiveData[index];

                    //Чам включен на экстренной тревоге
                    if (s.signType == SignalizationType.EMERGENCY)
                    {
                        // A sensor configured as EMERGENCY makes the whole group EMERGENCY even
                        // when its bit is clear; the bit only decides whether the group blinks.
                        isEmergency = true;
                        index2 = (index2 * 2 + 1);

                        if ((data & (1 << index2)) != 0)
                        {
                            shouldBlinkRed = true;
                        }
                    }

                    if (s.signType == SignalizationType.WARNING)
                    {
                        isWarning = true;
                        index2 = (index2 * 2);
                        if ((data & (1 << index2)) != 0)
                        {
                            shouldBlinkBlue = true;
                        }
                    }

                    //24 - начало bit'ов B40M
                    index = (24 + (2 + s.id) / 16);
                    // Word 24 + (2 + id) / 16, bit (2 + id) % 16 is absolute bit 386 + id, the bit
                    // read for lost-connection signal 386 + id. Sensor 20 reads word 25, bit 6,
                    // which is bit 406.
                    data = messagesActiveData[index];
                    index2 = ((2 + s.id) % 16);

                    if ((data & (1 << index2)) != 0)
                    {
                        isWarning = true;
                    }

                    // With B40m enabled (group or common settings, as IsIndividSettingsGroup
                    // picks), each lost sensor sets a blinking warning until lostConnCounter
                    // reaches SensorsCount, at which point both flags are cleared. Without B40m,
                    // any lost sensor sets a blinking warning. A sensor with isLogicB40M forces
                    // the warning and ends the scan of this group's sensors.
                    if (s.isActiveLostConn)
                    {
                        //Bit'ы B40M кажого датчика приходят в активном состоянии, и еще присутствует событие lost_conn
                        if (Global.deviceVM.IsIndividSettingsGroup)
                        {
                            if (group.SensorIndividSettings.IsB40mEnabled)
                            {
                                lostConnCounter += 1;

                                if (lostConnCounter == group.SensorsCount)
                                {
                                    isWarning = false;
                                    shouldBlinkBlue = false;
                                }
                                else
                                {
                                    isWarning = true;
                                    shouldBlinkBlue = true;
                                }
                            }
                            else
                            {
                                isWarning = true;
                                shouldBlinkBlue = true;
                            }
                        }
                        else
                        {
                            if (Global.deviceVM.SensorsCommonSettings.IsB40mEnabled)
                            {
                                lostConnCounter += 1;

                                if (lostConnCounter == group.SensorsCount)
                                {
                                    isWarning = false;
                                    shouldBlinkBlue = false;
                                }
                                else
                                {
                                    isWarning = true;
                                    shouldBlinkBlue = true;
                                }
                            }
                            else
                            {
                                isWarning = true;
                                shouldBlinkBlue = true;
                            }
                        }

                        if (s.isLogicB40M)
                        {
                            isWarning = true;
                            shouldBlinkBlue = true;
                            break;
                        }
                    }
                }

                // Word 8 + GroupIndex / 16, bit GroupIndex % 16 is absolute bit 128 + GroupIndex,
                // the group's own signal; a set bit gives a steady warning.
                index = (8 + (int)group.GroupIndex / 16);
                data = messagesActiveData[index];
                index2 = (int)group.GroupIndex % 16;

                if ((data & (1 << index2)) != 0)
                {
                    isWarning = true;
                }

                if (group.isActiveRelativeOverheat)
                {
                    isWarning = true;
                    shouldBlinkBlue = true;
                }

                if (group.isNonQuitRelativeOverheat)
                {
                    isWarning = true;
                }

                // A group blinks only when the bit that set its kind was seen; otherwise
                // ShouldBlink is a steady true, including groups with SignType NONE.
                if (isEmergency)
                {
                    group.SignType = SignalizationType.EMERGENCY;
                    group.ShouldBlink = shouldBlinkRed ? isBlink_Iteration : true;
                }
                else if (isWarning)
                {
                    group.SignType = SignalizationType.WARNING;
                    group.ShouldBlink = shouldBlinkBlue ? isBlink_Iteration : true;
                }
                else
                {
                    group.SignType = SignalizationType.NONE;
                    group.ShouldBlink = true;
                }
            }
        }

        /// <summary>
        /// Sets one sign's Visibility through a synchronous dispatcher call. With hasActiveProblem
        /// the sign toggles with isBlink_Iteration; otherwise it is visible exactly when hasProblem
        /// is set. Without a current Application nothing happens.
        /// </summary>
        private void SetSignState(SvgViewbox svgViewbox, bool hasProblem, bool hasActiveProblem)
        {
            try
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (hasProblem)
                    {
                        svgViewbox.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        svgViewbox.Visibility = Visibility.Hidden;
                    }

                    if (hasActiveProblem)
                    {
                        if (isBlink_Iteration)
                        {
                            svgViewbox.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            svgViewbox.Visibility = Visibility.Hidden;
                        }
                    }
                    else
                    {
                        if (!hasProblem)
                        {
                            svgViewbox.Visibility = Visibility.Hidden;
                        }
                    }
                });
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// One pass per blinkerPeriod_MS: show or hide the config-change animation, flip
        /// isBlink_Iteration, update groups, walk the three lists while rebuilding the tooltip
        /// lists, set the three signs, post the tooltips, sleep, then advance the input and
        /// connection timeouts. The walk uses Invoke, so all problem flags are final before
        /// SetSignState reads them, while the tooltip updates use BeginInvoke and run later.
        /// </summary>
        public void Thread_Poll()
        {
            while (true)
            {
                if (shouldStopUpdateThread)
                {
                    break;
                }

                if (Global.deviceVM.CheckIsConfigChanged())
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Global.deviceVM.ShowConfigChangeAnim();
                    }), null);

                }
                else
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Global.deviceVM.HideConfigChangeAnim();
                    }), null);

                }

                // Flipping once per cycle gives a one-second blink: 500 ms in one state, 500 ms in
                // the other.
                isBlink_Iteration = !isBlink_Iteration;

                SetGroupsAndSensorsBlinkerState();

                bool hasWarningProblem = false;
                bool hasActiveWarningProblem = false;

                bool hasProblemEmergency = false;
                bool hasActiveUnquitProblemEmergency = false;

                bool hasProblemFailure = false;
                bool hasActiveUnquitProblemFailure = false;

                // The ID lists are emptied here, on the poll thread, before the walk below refills
                // them; the main window's own tooltips are cleared through the dispatcher.
                ClearTooltips();
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.mainWindowView.ClearTooltips();

                }), null);

                ClearIsSensLostConnAdded();

                // The lists are cleared and filled on the UI thread, so they are walked there too.
                Application.Current?.Dispatcher.Invoke(new Action(() =>
                {
                    for (int i = 0; i < emergency.Count; i++)
                    {
                        SetEventRecordBlinkState(emergency[i], ref hasProblemEmergency, ref hasActiveUnquitProblemEmergency);
                    }

                    for (int i = 0; i < warnings.Count; i++)
                    {
                        SetEventRecordBlinkState(warnings[i], ref hasWarningProblem, ref hasActiveWarningProblem);
                    }

                    for (int i = 0; i < failure.Count; i++)
                    {
                        SetEventRecordBlinkState(failure[i], ref hasProblemFailure, ref hasActiveUnquitProblemFailure);
                    }
                }));

                // Each sign gets the pair of flags gathered from its own list.
                SetSignState(Global.deviceView.WarningSign, hasWarningProblem, hasActiveWarningProblem);
                SetSignState(Global.deviceView.EmergencySign, hasProblemEmergency, hasActiveUnquitProblemEmergency);
                SetSignState(Global.deviceView.FailureSign, hasProblemFailure, hasActiveUnquitProblemFailure);

                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.mainWindowView.SetTooltipDO1(warningOverheatSensorsIds, lostConnSensorsIds, groupRelativeOverheatIds);
                    Global.mainWindowView.SetTooltipDO2(emergencyOverheatSensorsIds);

                    // Word 28, bit 3 is absolute bit 28 * 16 + 3 = 451, where signal ID 451 sits
                    // under the signalID / 16 and signalID % 16 scheme. The masked value, 0 or 8,
                    // goes to SetToolTipDi.
                    int index = 28;
                    int index2 = 3;

                    int data_DI2 = messagesActiveData[index];
                    int val = (data_DI2 & (1 << index2));
                    Global.mainWindowView.SetToolTipDi(val);

                }), null);
                

                Thread.Sleep(blinkerPeriod_MS);

                // Adds the cycle length in milliseconds to PassInputTimeOut on every pass,
                // connected or not.
                Global.deviceVM.PassInputTimeOut += blinkerPeriod_MS;

                if (Global.IsEmulation == false)
                {
                    if (Global.deviceVM.modbusMelissa != null)
                    {
                        if (Global.deviceVM.modbusMelissa.hasConnection == false)
                        {

                            // Skipped in emulation and when modbusMelissa is null.
                            // ConnectionTimeout grows by 0.5 per 500 ms cycle while hasConnection
                            // is false and returns to 0 once it is true. When the next step would
                            // reach GetDisconnectTime, the Modbus link is closed, this loop and
                            // Global.timer are stopped, and the UI shows m_ConnectionFalse and
                            // logs out. With a disconnect time of 3, that happens on the sixth
                            // disconnected cycle.
                            if (Global.deviceVM.ConnectionTimeout + 0.5f >= Global.deviceVM.GetDisconnectTime())
                            {
                                Global.deviceVM.CloseModbus();
                                shouldStopUpdateThread = true;
                                Global.timer.Stop();

                                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    Global.mainWindow_VM.CloseModalDialog();
                                    Global.mainWindow_VM.ShowModalDialog("m_ConnectionFalse");
                                    Global.deviceView.Logout();
                                }), null);
                            }
                            else
                            {
                                Global.deviceVM.ConnectionTimeout += 0.5f;
                            }

                        }
                        else
                        {
                            Global.deviceVM.ConnectionTimeout = 0;
                        }
                    }
                }

            }
        }
    }
}
