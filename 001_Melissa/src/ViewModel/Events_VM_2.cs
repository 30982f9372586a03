/*
 * Keeps the device's event journal for the UI. Binary event buffers are parsed into records, and
 * each record gets Russian and English texts and a warning, emergency or failure type before it
 * goes into AllLogsJournal and its filtered copy. The Update_ methods copy status words read from
 * the device into fixed bitmaps: active signals, acknowledged journal positions and pusk organs. A
 * poll thread started by StartThreadPoll reads those bitmaps each cycle to set record, sensor and
 * group blink states, the warning and emergency signs and the tooltips, and to watch for a lost
 * connection. Filter methods rebuild AllLogsFiltered from the journal by activity or date, and the
 * language handler re-renders record and filter texts.
 */
using ModbusLib;
using ModbusLib.Utility;
using Melissa.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml;
using SharpVectors.Converters;

namespace Melissa.ViewModel
{
    /// <summary>
    /// Holds one journal's state. The constructor fills the failure text table and subscribes to
    /// language changes. The filter items need InitFiltersRes, and the message tables need
    /// FormMessagesLog_Strings and FormEventsLog_Strings, each called separately.
    /// </summary>
    public class Events_VM_2
    {
        /// <summary>
        /// Every warning, emergency and failure record parsed from the device, in display order.
        /// The poll thread, the filters and the language and degree updates all walk this list.
        /// Signal 450 records never appear here themselves, only their per-bit copies.
        /// </summary>
        public ObservableCollection<EventLogRecord> AllLogsJournal { get; } = new ObservableCollection<EventLogRecord>();

        /// <summary>
        /// What the journal view shows. The add methods fill it alongside AllLogsJournal, and
        /// ChangeFilteredList clears it and refills it from the journal.
        /// </summary>
        public ObservableCollection<EventLogRecord> AllLogsFiltered { get; } = new ObservableCollection<EventLogRecord>();

        public bool isEventsDownloaded = false;

        public bool isArchiveMeasureDownloaded = false;

        public ObservableCollection<MessageLogRecord> messageLogRecords;

        public List<EventLogRecord> eventLogRecords;

        public List<MessagesLog_Strings> messagesLog_Strings;

        public List<EventsLog_Strings> eventsLog_Strings;

        public ObservableCollection<EventLogRecord> warnings;

        public ObservableCollection<EventLogRecord> emergency;

        public ObservableCollection<EventLogRecord> failure;

        public ObservableCollection<EventLogRecord> warnings_FilteredList;

        public ObservableCollection<EventLogRecord> emergency_FilteredList;

        public ObservableCollection<EventLogRecord> failure_FilteredList;

        public FilterDataContext emergencyFilterDataContext;

        public FilterDataContext warningFilterDataContext;

        public FilterDataContext failureFilterDataContext;

        /// <summary>
        /// Sensor indexes (signal - 386) from lost-connection records filed by AddEventsTooltip
        /// while DO1Val was set. The list is rebuilt from empty each poll cycle and passed to
        /// SetTooltipDO1.
        /// </summary>
        List<int> lostConnSensorsIds;

        /// <summary>
        /// Sensor indexes (signalID / 2) from odd signals 1..127 filed while DO2Val was set; passed
        /// to SetTooltipDO2.
        /// </summary>
        List<int> emergencyOverheatSensorsIds;

        /// <summary>
        /// Sensor indexes (signalID / 2) from even signals 0..126 filed while DO1Val was set;
        /// passed to SetTooltipDO1.
        /// </summary>
        List<int> warningOverheatSensorsIds;

        /// <summary>
        /// Group indexes (signalID - 128) from signals 128..191 filed while DO1Val was set.
        /// </summary>
        List<int> groupRelativeOverheatIds;

        /// <summary>
        /// Last range picked in the period dialog for each journal kind, starting at construction
        /// time. Period_Filter hands them to the dialog and, for tag 0, overwrites all three pairs
        /// with the new choice.
        /// </summary>
        private DateTime emergencyFrom;

        private DateTime emergencyTo;

        private DateTime warningsFrom;

        private DateTime warningsTo;

        private DateTime failureFrom;

        private DateTime failureTo;

        /// <summary>
        /// Failure texts indexed by failure bit number. Each entry is a two-element list: index 0
        /// is shown when App.Language is "RU" and index 1 otherwise.
        /// </summary>
        public List<List<string>> melissaFailuresStrings;

        /// <summary>
        /// Active-signal bitmap copied in by Update_EventsActiveState. 37 words of 16 bits give 592
        /// bits, one per signal ID 0..591, where signal s is bit s % 16 of word s / 16; signal 261
        /// is word 16, bit 5.
        /// </summary>
        private ushort[] messagesActiveData;

        /// <summary>
        /// Acknowledge bitmap copied in by Update_QuitState_Events. Its 63 words hold 1008 bits,
        /// indexed by a record's position in AllLogsJournal rather than by its signal.
        /// SetEventRecordBlinkState reads only positions below 1000.
        /// </summary>
        private ushort[] quitEventsData;

        /// <summary>
        /// Pusk bitmap copied by Update_PuskOrgans and Update_PuskOrgans_AndEventsState. 12 words
        /// give 192 bits, addressed by a record's puskOrganSignal; the values that
        /// AddEventStringRes2_AndEventType assigns fall in 0..191.
        /// </summary>
        private ushort[] puskOrgansData;

        /// <summary>
        /// One flag per lost-connection signal 386..449, so 64 sensors. They are cleared each poll
        /// cycle, so only the first active record per sensor in a cycle blinks and counts as a
        /// problem.
        /// </summary>
        bool[] isSensLostConnAdded;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both parsers set these from header bytes 0..3 and 4..7. AddEventsFromBuff_InsertToIndex
        /// bounds its loop by countOfEvents.
        /// </summary>
        uint newestEventIndex = 0;

        uint countOfEvents;

        /// <summary>
        /// The poll thread. StartThreadPoll replaces it only when it is null or has ended.
        /// </summary>
        private System.Threading.Thread threadPoll_Thread;

        /// <summary>
        /// Sleep per poll cycle. The blink phase flips once a cycle, so a blinking item spends
        /// about 500 ms on and 500 ms off, plus the cycle's own work. The same value feeds
        /// PassInputTimeOut and matches the 0.5 connection timeout step.
        /// </summary>
        const int blinkerPeriod_MS = 500;

        /// <summary>
        /// Two uint32 values come before the records: newest event index, then event count.
        /// </summary>
        const int eventsBuffHeaderSize = 8;

        /// <summary>
        /// Bytes per record as parsed: record number 8, timestamp 8, time offset 2, sign type 1,
        /// signal ID 2, param mask 2, 13 params of 2 and CRC 2, for 51 in total.
        /// AddEventsFromBuff_InsertToIndex finds record i at 8 + i * 51.
        /// </summary>
        const int eventRecordSize = 8 + 8 + 2 + 1 + 2 + 2 + 13 * 2 + 2;

        /// <summary>
        /// One entry per record in the temperature side array: a max sensor temperature byte, a
        /// group delta byte and a 2-byte active time.
        /// </summary>
        const int tempRecordSize = 4;

        /// <summary>
        /// Held by UpdatePuskEventState while it walks the journal and edits the two read queues.
        /// </summary>
        System.Threading.Mutex mutex;

        public bool isEventsJournalsShown = false;

        /// <summary>
        /// Set by StopThreadPoll or by the disconnect path, and checked at the top of each poll
        /// cycle, so the loop ends only after the current cycle finishes. StartThreadPoll clears
        /// it.
        /// </summary>
        bool shouldStopUpdateThread = false;

        /// <summary>
        /// Five items each, built by InitFiltersList with indexes 0..4 that match the cases of
        /// ChangeFilteredList. ChangeFiltersLang relies on that order.
        /// </summary>
        public ObservableCollection<EventsFilterItem> EmergencyEventsFilter;
        public ObservableCollection<EventsFilterItem> WarningEventsFilter;
        public ObservableCollection<EventsFilterItem> FailureEventsFilter;

        /// <summary>
        /// Keeps InitFiltersRes from adding a second set of five items.
        /// </summary>
        bool IsInitedFilters = false;

        /// <summary>
        /// Record numbers of pusk-linked events that UpdatePuskEventState found still running
        /// (active queue) or finished (final queue). Each number appears at most once per queue,
        /// and GetIndexInTemperatureJournal_Active and _Final turn them into temperature journal
        /// offsets.
        /// </summary>
        public List<ulong> readTempActiveQueue;

        public List<ulong> readTempFinalQueue;

        public int readTempActiveQueueIndex = 0;

        public int readTempFinalQueueIndex = 0;


        /// <summary>
        /// Blink phase, flipped at the start of each poll cycle. Blinking records, groups and signs
        /// all take this value.
        /// </summary>
        bool isBlink_Iteration = false;

        /// <summary>
        /// While true, the poll thread waits in 1.5 s steps before doing any work.
        /// </summary>
        public bool IsNeedStopForTime = false;

        /// <summary>
        /// Appends one failure text pair. Its position in melissaFailuresStrings is the failure bit
        /// number, so calls must stay in bit order.
        /// </summary>
        private void InitFailureRes(string msgRu, string msgEn)
        {
            melissaFailuresStrings.Add(new List<string>());
            melissaFailuresStrings[melissaFailuresStrings.Count - 1].Add(msgRu);
            melissaFailuresStrings[melissaFailuresStrings.Count - 1].Add(msgEn);
        }

        /// <summary>
        /// Allocates all lists and bitmaps at their fixed sizes. It also subscribes langChanged to
        /// the static App.LanguageChanged, which from then on holds a reference to this instance.
        /// </summary>
        public Events_VM_2()
        {
           
            this.messageLogRecords = new ObservableCollection<MessageLogRecord>();

            this.warnings = new ObservableCollection<EventLogRecord>();

            this.emergency = new ObservableCollection<EventLogRecord>();

            this.failure = new ObservableCollection<EventLogRecord>();

            this.warnings_FilteredList = new ObservableCollection<EventLogRecord>();

            this.emergency_FilteredList = new ObservableCollection<EventLogRecord>();

            this.failure_FilteredList = new ObservableCollection<EventLogRecord>();

            this.eventLogRecords = new List<EventLogRecord>();

            this.messagesLog_Strings = new List<MessagesLog_Strings>();

            this.eventsLog_Strings = new List<EventsLog_Strings>();

            this.EmergencyEventsFilter = new ObservableCollection<EventsFilterItem>();

            this.WarningEventsFilter = new ObservableCollection<EventsFilterItem>();

            this.FailureEventsFilter = new ObservableCollection<EventsFilterItem>();

            // These sizes decide what the Update_ methods accept. Active data must be exactly 37
            // words and quit data exactly 63, or the copy is skipped; pusk data copies up to 12
            // words.
            this.messagesActiveData = new ushort[37];
            this.quitEventsData = new ushort[63];

            this.puskOrgansData = new ushort[12];

            this.isSensLostConnAdded = new bool[64];

            this.lostConnSensorsIds = new List<int>();

            this.emergencyOverheatSensorsIds = new List<int>();

            this.warningOverheatSensorsIds = new List<int>();

            this.groupRelativeOverheatIds = new List<int>();

            emergencyFrom = DateTime.Now;
            emergencyTo = DateTime.Now;
            warningsFrom = DateTime.Now;
            warningsTo = DateTime.Now;
            failureFrom = DateTime.Now;
            failureTo = DateTime.Now;
            this.emergencyFilterDataContext = new FilterDataContext();
            this.warningFilterDataContext = new FilterDataContext();
            this.failureFilterDataContext = new FilterDataContext();

            readTempActiveQueue = new List<ulong>();
            readTempFinalQueue = new List<ulong>();

            // 21 entries for bits 0..20, with the same text in both language slots. The signal 450
            // expanders scan only bits 0..11, so they never reach entries 12..20.
            this.melissaFailuresStrings = new List<List<string>>();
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

            mutex = new System.Threading.Mutex();
            
            App.LanguageChanged += langChanged;
        }

        /// <summary>
        /// Clears the stop flag first, so a thread that is still running keeps going instead of
        /// ending. A new thread starts only when none exists or the previous one has finished, and
        /// it is a foreground thread, which is the Thread default. On an exception the method logs
        /// it and retries by calling itself.
        /// </summary>
        public void StartThreadPoll()
        {
            try
            {
                shouldStopUpdateThread = false;
                if (threadPoll_Thread == null)
                {
                    threadPoll_Thread = new System.Threading.Thread(Thread_Poll);
                    threadPoll_Thread.Start();
                }
                else if (threadPoll_Thread.IsAlive == false)
                {
                    threadPoll_Thread = new System.Threading.Thread(Thread_Poll);
                    threadPoll_Thread.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
                StartThreadPoll();
            }
        }

       
        public void FilterEvents(uint tag)
        {
            // 0 - тревоги
            // 1 - Предупреждения
            // 2 - Отказы
            if (tag == 0)
            {
                for (int i = 0; i < emergency.Count; i++)
                {

                }
            }
            else if (tag == 1)
            {

            }
        }

        /// <summary>
        /// Builds 451 synthetic records, with recordNumber and signalID 0..450 and one fixed time,
        /// and runs them through the same typing and text code as parsed records. It relies on the
        /// default paramList of EventLogRecord having at least 13 entries, because
        /// AddEventStringRes2_AndEventType reads index 12.
        /// </summary>
        public void AddTestEvents()
        {
            for (int i = 0; i < 451; i++)
            {
                EventLogRecord event1 = new EventLogRecord();
                event1.recordNumber = (uint)i;
                event1.signalID = (ushort)i;
                int type = i % 4;
                if (i == 450)
                {
                    // Sets bit 10 (1024 = 1 << 10), so signal 450 expands into exactly one failure
                    // record with text melissaFailuresStrings[10].
                    event1.paramList[4] = 1024;
                }
                event1.TimestampStr = "2021, 08, 01, 01, 01, 01";
                DateTime testDatetime = new DateTime(2021, 8, 1, 1, 1, 1);
                // Milliseconds since the Unix epoch: the tick difference divided by 10,000 ticks
                // per millisecond.
                event1.Timestamp = (ulong)(testDatetime.Ticks - Global.TICKS_FROM_01_01_1970) / 10000;
                AddEventStringRes2_AndEventType(event1);
                
                    if (event1.evType == EventType.WARNING)
                    {
                        AllLogsJournal.Add(event1);
                        AllLogsFiltered.Add(event1);
                    }

                    if (event1.evType == EventType.EMERGENCY)
                    {
                        AllLogsJournal.Add(event1);
                        AllLogsFiltered.Add(event1);
                    }

                    // Among failure records only signal 450 is kept, and its copies are inserted
                    // at the top. Signal 451, also typed FAILURE, is not added here.
                    if (event1.evType == EventType.FAILURE)
                    {
                        if (i == 450)
                        {
                            AddMelissaFailure450_Events(event1, true);
                        }
                    }
                
                

            }
        }

        /// <summary>
        /// Trims leading and trailing ' ' characters only, not tabs. The first loop finds the first
        /// non-space index; the second finds the last non-space index of the remainder, reusing the
        /// same variable. Example: "  ab  " gives front index 2, remainder "ab  ", last non-space
        /// index 1, result "ab".
        /// </summary>
        string RemoveSpaces_FrontBack(string sourceString)
        {
            string result = "";
            int spacesCount_Front = 0;
            for(int i = 0; i < sourceString.Length; i++)
            {
                if(sourceString[i] != ' ')
                {
                    spacesCount_Front = i;
                    break;
                }
            }
            result = sourceString.Substring(spacesCount_Front);

            for(int j = result.Length - 1; j > 0; j--)
            {
                if(result[j] != ' ')
                {
                    spacesCount_Front = j;
                    break;
                }
            }
            result = result.Substring(0, (spacesCount_Front + 1));

            return result;
        }

        /// <summary>
        /// Two steps per record. First, if record i has no final values written, every other record
        /// with the same signalID is marked as written. So with three unmarked records of signal 5
        /// at positions 0, 1 and 2, i = 0 marks 1 and 2, and the later passes skip them. This costs
        /// n² comparisons.
        /// </summary>
        void MarkCompletedEventsInList(ObservableCollection<EventLogRecord> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                for (int j = 0; j < list.Count; j++)
                {
                    if (i != j)
                    {
                        if (!list[i].isFinalValuesWrited)
                        {
                            if (list[i].signalID == list[j].signalID)
                            {
                                list[j].isFinalValuesWrited = true;
                            }
                        }
                    }
                }

                // Then the record's pusk bit decides: a clear bit means finished, a set bit means
                // still running. Records without a pusk link carry MAX_PUSK_ORGAN_SIGNAL and are
                // skipped.
                if (list[i].puskOrganSignal != EventLogRecord.MAX_PUSK_ORGAN_SIGNAL)
                {
                    // byteIndex indexes 16-bit words: pusk 67 is word 4, bit 3.
                    int byteIndex = list[i].puskOrganSignal / 16;
                    int bitIndex = list[i].puskOrganSignal % 16;
                    int signStateInSignalQueue = (puskOrgansData[byteIndex] & (1 << bitIndex));

                    if (signStateInSignalQueue == 0)
                    {
                        list[i].isFinalValuesWrited = true;
                    }
                    else
                    {
                        // Если пуск группы активен, значит событие еще не завершено, группа пускает далее
                        list[i].isCompleteEvent = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs over the full journal, using whatever puskOrgansData the last pusk update left.
        /// </summary>
        public void MarkCompletedEvents()
        {
            MarkCompletedEventsInList(AllLogsJournal);
        }

        /// <summary>
        /// Expands one signal 450 record into one copy per set bit among bits 0..11 of
        /// paramList[4]. Each copy gets its own failure text and the source record's activeTime;
        /// the source record itself is not added. Example: paramList[4] = 5 (bits 0 and 2) yields
        /// two copies with texts 0 and 2. With insertToBegin each copy goes to index 0, so the
        /// highest set bit ends up on top.
        /// </summary>
        void AddMelissaFailure450_Events(EventLogRecord eventLogRecord, bool insertToBegin)
        {
            string msg1Ru = "";
            string msg2Ru = "";
            string msg1En = "";
            string msg2En = "";
            for (int i = 0; i < 12; i++)
            {

                if ((eventLogRecord.paramList[4] & (1 << i)) != 0)
                {
                    // Copy constructor, so each bit gets its own record object with its own
                    // message lists.
                    EventLogRecord newRecord = new EventLogRecord(eventLogRecord);
                    int failIndex = i;
                    if (failIndex < melissaFailuresStrings.Count)
                    {
                        msg1Ru = "Мелисса неисправность: " + melissaFailuresStrings[failIndex][0];
                        msg1En = "Melissa failure: " + melissaFailuresStrings[failIndex][1];
                    }
                    else
                    {
                        msg1Ru = "Мелисса неисправность: " + failIndex.ToString() + " unknown";
                        msg1En = "Melissa failure: " + failIndex.ToString() + " unknown";
                    }
                    msg2Ru = "t=" + eventLogRecord.activeTime.ToString() + " мин";
                    msg2En = "t=" + eventLogRecord.activeTime.ToString() + " min";
                    newRecord.MainMsgStrList1.Add(msg1Ru);
                    newRecord.MainMsgStrList1.Add(msg1En);
                    newRecord.MainMsgStrList2.Add(msg2Ru);
                    newRecord.MainMsgStrList2.Add(msg2En);
                    // Only "RU" picks the Russian slot; any other language value shows the English
                    // slot.
                    if (App.Language == "RU")
                    {
                        newRecord.MainMsgString1 = newRecord.MainMsgStrList1[0];
                        newRecord.MainMsgString2 = newRecord.MainMsgStrList2[0];
                    }
                    else
                    {
                        newRecord.MainMsgString1 = newRecord.MainMsgStrList1[1];
                        newRecord.MainMsgString2 = newRecord.MainMsgStrList2[1];
                    }
                    if (insertToBegin == false)
                    {
                        this.AllLogsJournal.Add(newRecord);
                        this.AllLogsFiltered.Add(newRecord);
                    }
                    else
                    {
                        this.AllLogsJournal.Insert(0, newRecord);
                        this.AllLogsFiltered.Insert(0, newRecord);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Same expansion as AddMelissaFailure450_Events, but all copies go in at one fixed index,
        /// so higher bits end up above lower ones. It also stores the bit value itself in failCode,
        /// so bit 10 gives 1024, not 10. AllLogsFiltered gets the same index, which only lines up
        /// while the filtered list mirrors the journal at that position.
        /// </summary>
        void AddMelissaFailure450_Events_InsertIndex(EventLogRecord eventLogRecord, int insertIndex)
        {
            int failBit;
            string msg1Ru = "";
            string msg2Ru = "";
            string msg1En = "";
            string msg2En = "";
            for (int i = 0; i < 12; i++)
            {
                failBit = ((int)eventLogRecord.paramList[4] & (1 << i));
                if (failBit != 0)
                {
                    EventLogRecord newRecord = new EventLogRecord(eventLogRecord);
                    newRecord.failCode = (ushort)failBit;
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
                    newRecord.MainMsgStrList1.Add(msg1Ru);
                    newRecord.MainMsgStrList1.Add(msg1En);
                    newRecord.MainMsgStrList2.Add(msg2Ru);
                    newRecord.MainMsgStrList2.Add(msg2En);
                    if (App.Language == "RU")
                    {
                        newRecord.MainMsgString1 = newRecord.MainMsgStrList1[0];
                        newRecord.MainMsgString2 = newRecord.MainMsgStrList2[0];
                    }
                    else
                    {
                        newRecord.MainMsgString1 = newRecord.MainMsgStrList1[1];
                        newRecord.MainMsgString2 = newRecord.MainMsgStrList2[1];
                    }
                    this.AllLogsJournal.Insert(insertIndex, newRecord);
                    this.AllLogsFiltered.Insert(insertIndex, newRecord);
                }
            }
        }

        /// <summary>
        /// Sets evType, the after-trigger and pusk links and the two bilingual message pairs from
        /// signalID and paramList. The signal ID ranges are checked one after another and do not
        /// overlap, so at most one range block or switch case writes the texts. IDs outside every
        /// range and case, such as 452..463 or anything above 591, keep their existing evType and
        /// get empty strings.
        /// </summary>
        private void AddEventStringRes2_AndEventType(EventLogRecord eventLogRecord)
        {
            // Zero means no after-trigger signal. SetEventRecordBlinkState relies on that, and
            // only signals 0..191 set a nonzero value below.
            eventLogRecord.signalID_AfterTrigger = 0;
            // When the scale is not Celsius, temperature params 2, 3 and 8..11 are converted to
            // Fahrenheit in place and truncated: 37 becomes 37 * 1.8 + 32 = 98.6, stored as 98.
            // Params 0, 1, 4 and 12 stay raw.
            if (Global.deviceVM_2.IsCelsiumScale)
            {
                eventLogRecord.paramList[2] = eventLogRecord.paramList[2];
                eventLogRecord.paramList[3] = eventLogRecord.paramList[3];
                eventLogRecord.paramList[8] = eventLogRecord.paramList[8];
                eventLogRecord.paramList[9] = eventLogRecord.paramList[9];
                eventLogRecord.paramList[10] = eventLogRecord.paramList[10];
                eventLogRecord.paramList[11] = eventLogRecord.paramList[11];
            }
            else
            {
                eventLogRecord.paramList[2] = (uint)((float)(eventLogRecord.paramList[2]) * 1.8f + 32);
                eventLogRecord.paramList[3] = (uint)((float)(eventLogRecord.paramList[3]) * 1.8f + 32);
                eventLogRecord.paramList[8] = (uint)((float)(eventLogRecord.paramList[8]) * 1.8f + 32);
                eventLogRecord.paramList[9] = (uint)((float)(eventLogRecord.paramList[9]) * 1.8f + 32);
                eventLogRecord.paramList[10] = (uint)((float)(eventLogRecord.paramList[10]) * 1.8f + 32);
                eventLogRecord.paramList[11] = (uint)((float)(eventLogRecord.paramList[11]) * 1.8f + 32);
            }
            // Unit letter appended to every temperature in the texts.
            string txtScale = Global.deviceVM_2.IsCelsiumScale == true ? "C" : "F";

            string initMessageRu = "";
            string initMessageEn = "";
            string messageRu = "";
            string messageEn = "";
            // paramList[0] is the group index. When GetGroup finds no group, the name falls back
            // to a 1-based label, so index 0 shows as group 1.
            Model.SensorsGroup sensorsGroup = Global.deviceVM_2.GetGroup((int)eventLogRecord.paramList[0]);
            string tempGroupNameRu = "";
            string tempGroupNameEn = "";
            if (sensorsGroup != null)
            {
                tempGroupNameRu = sensorsGroup.GroupName;
                tempGroupNameEn = sensorsGroup.GroupName;
            }
            else
            {
                tempGroupNameRu = "Группа " + (eventLogRecord.paramList[0] + 1).ToString();
                tempGroupNameEn = "Group " + (eventLogRecord.paramList[0] + 1).ToString();
            }
            // Signals 0..127 come in pairs per sensor. Even is stage 1 (WARNING, threshold param
            // 8) and odd is stage 2 (EMERGENCY, param 9). The after-trigger link points into
            // 194..257 or 258..321, and the pusk link into 0..63 or 64..127. Example: signal 7 is
            // sensor pair 3, EMERGENCY, with after-trigger 258 + 3 = 261 and pusk 64 + 3 = 67.
            if (eventLogRecord.signalID >= 0 && eventLogRecord.signalID <= 127) //Тмак
            {
                string tempNumRu;
                string tempNumEn;
                if (eventLogRecord.signalID % 2 == 0)
                {
                    tempNumRu = " - Тмакс 1 ст=" + eventLogRecord.paramList[8].ToString() + "°" +
                        txtScale;
                    tempNumEn = " - TMax 1 st=" + eventLogRecord.paramList[8].ToString() + "°" +
                        txtScale;
                    eventLogRecord.evType = EventType.WARNING;
                    eventLogRecord.signalID_AfterTrigger = (ushort)(194 + eventLogRecord.signalID / 2);
                    eventLogRecord.puskOrganSignal = (ushort)(eventLogRecord.signalID / 2);

                }
                else
                {
                    eventLogRecord.evType = EventType.EMERGENCY;
                    tempNumRu = " - Тмакс 2 ст=" + eventLogRecord.paramList[9].ToString() + "°" +
                        txtScale;
                    tempNumEn = " - TMax 2 st=" + eventLogRecord.paramList[9].ToString() + "°" +
                        txtScale;
                    eventLogRecord.signalID_AfterTrigger = (ushort)(258 + eventLogRecord.signalID / 2);
                    eventLogRecord.puskOrganSignal = (ushort)(64 + eventLogRecord.signalID / 2);
                }
                messageRu = tempGroupNameRu + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() +
                                tempNumRu;
                messageEn = tempGroupNameEn + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() +
                                tempNumEn;

                // Second line: the current temperature from param 2 and the duration from param
                // 12.
                initMessageRu = "T=" + eventLogRecord.paramList[2].ToString() + "°" + txtScale +
                                ", t=" + eventLogRecord.paramList[12].ToString() + " мин";
                initMessageEn = "T=" + eventLogRecord.paramList[2].ToString() + "°" + txtScale +
                                ", t=" + eventLogRecord.paramList[12].ToString() + " min";
            }
            // Signals 128..191 are group-level relative overheat, typed WARNING. The pusk link is
            // the signal itself, and the after-trigger maps into 322..385; for example, 130 gives
            // 130 - 128 + 322 = 324.
            if (eventLogRecord.signalID >= 128 && eventLogRecord.signalID <= 191) //dT
            {
                eventLogRecord.evType = EventType.WARNING;

                messageRu = tempGroupNameRu + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() +
                                " - Диф. тепловая защита - dTmax=" + eventLogRecord.paramList[10].ToString() + " °" + txtScale;
                initMessageRu = " dT=" + eventLogRecord.paramList[3].ToString() + " °" + txtScale +
                                ", T=" + eventLogRecord.paramList[2].ToString() + " °" + txtScale;
                messageEn = tempGroupNameEn + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() +
                    " - Relative overheat - dTmax=" + eventLogRecord.paramList[10].ToString() + " °" + txtScale;
                initMessageEn = " dT=" + eventLogRecord.paramList[3].ToString() + " °" + txtScale +
                                ", T=" + eventLogRecord.paramList[2].ToString() + " °" + txtScale;

                eventLogRecord.puskOrganSignal = eventLogRecord.signalID;
                eventLogRecord.signalID_AfterTrigger = (UInt16)(eventLogRecord.signalID - 128 + 322);
            }
            // Ranges 194..257 and 258..321 are the after-trigger targets of signals 0..127. They
            // get their own type and text but no links of their own.
            if (eventLogRecord.signalID >= 194 && eventLogRecord.signalID <= 257) // Тсенс предупредительная сигнализация датчика
            {
                eventLogRecord.evType = EventType.WARNING;

                messageRu = tempGroupNameRu + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() +
                                " - Предупреждение - T=" + eventLogRecord.paramList[2].ToString() + " °" + txtScale;
                messageEn = tempGroupNameEn + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() +
                                " - Warning - T=" + eventLogRecord.paramList[2].ToString() + " °" + txtScale;
                initMessageRu = "t=" + eventLogRecord.paramList[12].ToString() + " мин";
                initMessageEn = "t=" + eventLogRecord.paramList[12].ToString() + " min";
            }
            if (eventLogRecord.signalID >= 258 && eventLogRecord.signalID <= 321) // Тсенс сигнализация переобогрева
            {
                eventLogRecord.evType = EventType.EMERGENCY;

                messageRu = tempGroupNameRu + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() +
                                " - Перегрев - T=" + eventLogRecord.paramList[2].ToString() + " °" + txtScale;
                messageEn = tempGroupNameEn + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() +
                                " - Overheat - T=" + eventLogRecord.paramList[2].ToString() + " °" + txtScale;
                initMessageRu = "t=" + eventLogRecord.paramList[12].ToString() + " мин";
                initMessageEn = "t=" + eventLogRecord.paramList[12].ToString() + " min";
            }
            if (eventLogRecord.signalID >= 322 && eventLogRecord.signalID <= 385) // Тсенс Сигнализация Общего Дифф Тпуск1
            {
                eventLogRecord.evType = EventType.WARNING;

                messageRu = tempGroupNameRu + ": Предупреждение";
                messageEn = tempGroupNameEn + ": Warning";
                initMessageRu = "t=" + eventLogRecord.paramList[12].ToString() + " мин";
                initMessageEn = "t=" + eventLogRecord.paramList[12].ToString() + " min";
            }
            // Lost-connection signals 386..449, one per sensor; SetEventRecordBlinkState uses
            // signal - 386 as the sensor id. They carry no after-trigger link.
            if (eventLogRecord.signalID >= 386 && eventLogRecord.signalID <= 449) // Тсенс Потеря связи Датчик
            {
                eventLogRecord.evType = EventType.WARNING;

                messageRu = tempGroupNameRu + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - потеря связи";
                messageEn = tempGroupNameEn + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - lost connection";
                initMessageRu = "t=" + eventLogRecord.paramList[12].ToString() + " мин";
                initMessageEn = "t=" + eventLogRecord.paramList[12].ToString() + " min";
            }
            // Here param 11 appears in the second line, already converted with the other
            // temperatures above.
            if (eventLogRecord.signalID >= 464 && eventLogRecord.signalID <= 527) // Превышение температуры  Тпр >
            {
                eventLogRecord.evType = EventType.WARNING;

                messageRu = string.Format("{0}: Датчик {1} - Превышение температуры - Tmax= {2} °{3}",
                                            tempGroupNameRu,
                                            eventLogRecord.paramList[1] + 1,
                                            eventLogRecord.paramList[2],
                                            txtScale);
                initMessageRu = string.Format("tдлит = {0} мин, dTокр={1} °{2}",
                                                eventLogRecord.paramList[12],
                                                eventLogRecord.paramList[11],
                                                txtScale);
                messageEn = string.Format("{0}: Sensor {1} - Excess temperature - Tmax={2} °{3}",
                                            tempGroupNameEn,
                                            eventLogRecord.paramList[1] + 1,
                                            eventLogRecord.paramList[2],
                                            txtScale);
                initMessageEn = string.Format("tdur = {0} min, dTout={1} °{2}",
                                                eventLogRecord.paramList[12],
                                                eventLogRecord.paramList[11],
                                                txtScale);
            }
            if (eventLogRecord.signalID >= 528 && eventLogRecord.signalID <= 591) // Превышение температуры окр >
            {
                eventLogRecord.evType = EventType.WARNING;

                messageRu = tempGroupNameRu + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() +
                    " - Превышение температуры";
                messageEn = tempGroupNameEn + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() +
                    " - Excess temperature";
                initMessageRu = "t=" + eventLogRecord.paramList[12].ToString() + " мин";
                initMessageEn = "t=" + eventLogRecord.paramList[12].ToString() + " min";
            }
            // Single IDs are handled after the ranges.
            switch (eventLogRecord.signalID)
            {
                case 192: // Сигнализация Тсенс
                    eventLogRecord.evType = EventType.EMERGENCY;

                    messageRu = tempGroupNameRu + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - Сигнализация перегрева";
                    messageEn = tempGroupNameEn + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - Overheat signalization";
                    initMessageRu = "t=" + eventLogRecord.paramList[12].ToString() + " мин";
                    initMessageEn = "t=" + eventLogRecord.paramList[12].ToString() + " min";
                    break;
                case 193: // Предупредительная сигнализация Тсенс

                    eventLogRecord.evType = EventType.WARNING;

                    messageRu = tempGroupNameRu + ": Датчик " + (eventLogRecord.paramList[1] + 1).ToString() + " - Предупредительная сигнализация";
                    messageEn = tempGroupNameEn + ": Sensor " + (eventLogRecord.paramList[1] + 1).ToString() + " - Warning signalization";
                    initMessageRu = "t=" + eventLogRecord.paramList[12].ToString() + " мин";
                    initMessageEn = "t=" + eventLogRecord.paramList[12].ToString() + " min";
                    break;
                // Returns before the text lists are filled, leaving them empty. The callers expand
                // signal 450 per failure bit instead of showing this record.
                case 450:
                    eventLogRecord.evType = EventType.FAILURE;
                    return;
                case 451: // Квитирование

                    eventLogRecord.evType = EventType.FAILURE;

                    messageRu = "Съем сигнализации";
                    messageEn = "Reset signalization";
                    initMessageRu = "t=" + eventLogRecord.paramList[12].ToString() + " мин";
                    initMessageEn = "t=" + eventLogRecord.paramList[12].ToString() + " min";
                    break;

                default:
                    break;
            }
            // Each list gets [Russian, English], and the display strings take one slot according
            // to App.Language, as in the signal 450 expanders.
            eventLogRecord.MainMsgStrList1.Add(messageRu);
            eventLogRecord.MainMsgStrList1.Add(messageEn);
            eventLogRecord.MainMsgStrList2.Add(initMessageRu);
            eventLogRecord.MainMsgStrList2.Add(initMessageEn);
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

        /// <summary>
        /// Bounds check before parsing record i: 51 bytes must remain from index in data, and 4
        /// bytes at i * 4 in tempArray. The sums are done in long, so a large index or record
        /// number cannot wrap int before the comparison.
        /// </summary>
        private static bool HasEventRecord(byte[] data, int index, byte[] tempArray, int recordIndex)
        {
            return (long)index + eventRecordSize <= data.Length &&
                   (long)recordIndex * tempRecordSize + tempRecordSize <= tempArray.Length;
        }

        /// <summary>
        /// Parses up to eventsCount back-to-back 51-byte records after the 8-byte header, pairing
        /// record i with entry i of tempArray. Each typed record is appended to both journal lists,
        /// or inserted at index 0 with insertToBegin. Parsing stops at the first record that would
        /// run past either array, so a short buffer yields only its complete records. A null array
        /// or a buffer shorter than the header changes nothing, not even the header fields.
        /// </summary>
        public void AddEventsFromBuff(byte[] data, uint eventsCount, uint sizeOfEvent, byte[] tempArray, bool insertToBegin = false)
        {
            if (data == null || tempArray == null || data.Length < eventsBuffHeaderSize)
            {
                return;
            }
            // The header goes into fields; the loop bound here is the eventsCount argument.
            newestEventIndex = data.ToUInt32(0);
            countOfEvents = data.ToUInt32(4);
            // index moves through each field as it is read and ends exactly one record (51 bytes)
            // further on.
            int index = eventsBuffHeaderSize;
            for (int i = 0; i < eventsCount; i++)
            {
                if (!HasEventRecord(data, index, tempArray, i))
                {
                    break;
                }
                EventLogRecord event1 = new EventLogRecord();
                event1.paramList = new UInt32[13];
                event1.recordNumber = data.ToUInt64(index);
                index += 8;
                event1.timeStamp = data.ToUInt64(index);
                index += 8;
                event1.timeOffset = data.ToUInt16(index);
                index += 2;
                event1.SignType = (SignType)data[index];
                index += 1;
                event1.signalID = data.ToUInt16(index);
                index += 2;
                event1.ParamMask = data.ToUInt16(index);
                index += 2;
                for (int j = 0; j < event1.paramList.Length; j++)
                {
                    // Each param is 16 bits in the buffer, widened into the uint array.
                    event1.paramList[j] = data.ToUInt16(index);
                    index += 2;
                }
                event1.crc16 = data.ToUInt16(index);
                index += 2;
                Melissa.Helpers.Crc crc = new Melissa.Helpers.Crc();
                crc.crc16(data, index - (int)sizeOfEvent, sizeOfEvent - sizeof(UInt16));

                // tempArray entries match records by position i, not by record number.
                event1.maxSensorTemp = tempArray[i * tempRecordSize + 0];
                event1.deltaTemparatureInGroup = tempArray[i * tempRecordSize + 1];
                event1.activeTime = tempArray.ToUInt16(i * tempRecordSize + 2);
                AddEventStringRes2_AndEventType(event1);
                // timeStamp divided by 1000 is taken as milliseconds after the Unix epoch in UTC,
                // so it counts microseconds; timeOffset then adds whole seconds. Example:
                // timeStamp 5,000,000 gives 5,000 ms, and a timeOffset of 3600 adds one hour.
                DateTime dateTime1 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime dateTime2 = dateTime1.AddMilliseconds(event1.timeStamp / 1000);
                dateTime2 = dateTime2.AddSeconds(event1.timeOffset);
                // ToString uses the current culture's format on the UTC value; no conversion to
                // local time is done.
                event1.TimestampStr = dateTime2.ToString();
                // Only these three types are added; a record left with any other evType is
                // dropped. Inserting each record at index 0 reverses the batch: buffer order A, B,
                // C ends up as C, B, A at the top.
                if (event1.evType == EventType.FAILURE)
                {
                    if (event1.signalID == 450)
                    {
                        AddMelissaFailure450_Events(event1, insertToBegin);
                    }
                    else
                    {
                        if (insertToBegin == false)
                        {
                            this.AllLogsJournal.Add(event1);
                            this.AllLogsFiltered.Add(event1);
                        }
                        else
                        {
                            this.AllLogsJournal.Insert(0, event1);
                            this.AllLogsFiltered.Insert(0, event1);
                        }
                    }
                }
                if (event1.evType == EventType.WARNING)
                {
                    if (insertToBegin == false)
                    {
                        this.AllLogsJournal.Add(event1);
                        this.AllLogsFiltered.Add(event1);
                    }
                    else
                    {
                        this.AllLogsJournal.Insert(0, event1);
                        this.AllLogsFiltered.Insert(0, event1);
                    }
                }
                if (event1.evType == EventType.EMERGENCY)
                {
                    if (insertToBegin == false)
                    {
                        this.AllLogsJournal.Add(event1);
                        this.AllLogsFiltered.Add(event1);
                    }
                    else
                    {
                        this.AllLogsJournal.Insert(0, event1);
                        this.AllLogsFiltered.Insert(0, event1);
                    }
                }
            }
        }

        /// <summary>
        /// Merges a buffer into the journal at insertIndex while keeping buffer order. Its loop
        /// bound is the event count from the buffer header, not the eventsCount argument. It skips
        /// records whose recordNumber is already in the journal or whose timestamp is zero; for
        /// example, record i = 2 always starts at 8 + 2 * 51 = 110.
        /// </summary>
        public void AddEventsFromBuff_InsertToIndex(byte[] data, uint eventsCount, uint sizeOfEvent, int insertIndex, byte[] tempArray)
        {
            if (data == null || tempArray == null || data.Length < eventsBuffHeaderSize)
            {
                return;
            }
            newestEventIndex = data.ToUInt32(0);
            countOfEvents = data.ToUInt32(4);
            int index = eventsBuffHeaderSize;
            // All types go into the one journal, so one insert counter keeps the buffer order,
            // starting from insertIndex.
            int insertCounterAllLogJournal = insertIndex;

            // После записи (и после пропущенной) - начало следующей
            for (int i = 0; i < countOfEvents; i++, index = eventsBuffHeaderSize + i * eventRecordSize)
            {
                if (!HasEventRecord(data, index, tempArray, i))
                {
                    break;
                }
                EventLogRecord event1 = new EventLogRecord();
                event1.paramList = new UInt32[13];
                event1.recordNumber = data.ToUInt64(index);
                // The duplicate check scans the whole journal for each record, so merging n
                // records into a journal of m costs about n * m comparisons.
                bool isThisRecordNumberinAllLogs = AllLogsJournal.Any(e => e.recordNumber == event1.recordNumber);
                if (isThisRecordNumberinAllLogs == true)
                {
                    continue;
                }
                index += 8;
                event1.timeStamp = data.ToUInt64(index);
                // A zero timestamp skips the record. index has already moved past the record
                // number, and the loop increment overwrites it anyway.
                if(event1.timeStamp == 0)
                {
                    continue;
                }
                index += 8;
                event1.timeOffset = data.ToUInt16(index);
                index += 2;
                event1.SignType = (SignType)data[index];
                index += 1;
                event1.signalID = data.ToUInt16(index);
                index += 2;
                event1.ParamMask = data.ToUInt16(index);
                index += 2;
                for (int j = 0; j < event1.paramList.Length; j++)
                {
                    event1.paramList[j] = data.ToUInt16(index);
                    index += 2;
                }
                event1.crc16 = data.ToUInt16(index);
                index += 2;
                Melissa.Helpers.Crc crc = new Melissa.Helpers.Crc();
                crc.crc16(data, index - (int)sizeOfEvent, sizeOfEvent - sizeof(UInt16));

                event1.maxSensorTemp = tempArray[i * tempRecordSize + 0];
                event1.deltaTemparatureInGroup = tempArray[i * tempRecordSize + 1];
                event1.activeTime = tempArray.ToUInt16(i * tempRecordSize + 2);
                AddEventStringRes2_AndEventType(event1);
                DateTime dateTime1 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime dateTime2 = dateTime1.AddMilliseconds(event1.timeStamp / 1000);
                dateTime2 = dateTime2.AddSeconds(event1.timeOffset);
                event1.TimestampStr = dateTime2.ToString();
                if (event1.evType == EventType.FAILURE)
                {
                    // The per-bit copies go in at the current position, so the next record from
                    // the buffer is inserted above them.
                    if (event1.signalID == 450)
                    {
                        // Signal 450 records do not advance the insert position.
                        AddMelissaFailure450_Events_InsertIndex(event1, insertCounterAllLogJournal);
                    }
                    else
                    {
                        // AllLogsFiltered gets the same index, which only lines up while it still
                        // mirrors the journal.
                        AllLogsJournal.Insert(insertCounterAllLogJournal, event1);
                        AllLogsFiltered.Insert(insertCounterAllLogJournal, event1);
                        insertCounterAllLogJournal++;
                    }
                }
                if (event1.evType == EventType.WARNING)
                {
                    AllLogsJournal.Insert(insertCounterAllLogJournal, event1);
                    AllLogsFiltered.Insert(insertCounterAllLogJournal, event1);
                    insertCounterAllLogJournal++;
                }
                if (event1.evType == EventType.EMERGENCY)
                {
                    AllLogsJournal.Insert(insertCounterAllLogJournal, event1);
                    AllLogsFiltered.Insert(insertCounterAllLogJournal, event1);
                    insertCounterAllLogJournal++;
                }
            }
        }

        /// <summary>
        /// Pairs nodes by position: docRu holds messagesLogString_ru.xml and docEn the English file, so
        /// mainMessage[0] is Russian and [1] English (as in Events_VM); both files need the same node order and count.
        /// </summary>
        public void FormMessagesLog_Strings()
        {
            // Embedded resource names. GetManifestResourceStream returns null for a name that is
            // not in the assembly.
            const string xmlStringsPath = "Melissa.messagesLogString.xml";
            const string xmlStringsPath_ru = "Melissa.messagesLogString_ru.xml";
            var thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            var stream = thisExe.GetManifestResourceStream(xmlStringsPath);
            XmlDocument docRu = new XmlDocument();
            XmlDocument docEn = new XmlDocument();
            docEn.Load(stream);

            stream = thisExe.GetManifestResourceStream(xmlStringsPath_ru);
            docRu.Load(stream);
            // ChildNodes[1] is taken as the root, which assumes node 0 is the XML declaration;
            // each child of the root is one message.
            XmlNode messagesLogStringsRu = docRu.ChildNodes[1];
            XmlNode messagesLogStringsEn = docEn.ChildNodes[1];
            for (int i = 0; i < messagesLogStringsRu.ChildNodes.Count; i++)
            {
                MessagesLog_Strings messagesLog_Strings = new MessagesLog_Strings();
                // The entry is added before it is filled, so every root child produces one.
                // Calling the method again appends a second full set.
                this.messagesLog_Strings.Add(messagesLog_Strings);
                XmlNode nodeRu = messagesLogStringsRu.ChildNodes[i];

                XmlNode nodeEn = messagesLogStringsEn.ChildNodes[i];
                XmlAttribute attr1 = nodeRu.Attributes["val"];
                messagesLog_Strings.mainMessage.Add(attr1.Value);

                attr1 = nodeEn.Attributes["val"];
                messagesLog_Strings.mainMessage.Add(attr1.Value);
                // Only nodes with paramsCount carry per-code texts. incrementParamIndex wins over
                // macAdressParam when both are present, and with neither, paramsType stays at its
                // default.
                XmlAttribute paramsCountAttribute = nodeRu.Attributes["paramsCount"];
                if (paramsCountAttribute != null)
                {
                    int paramsCount = Convert.ToInt32(paramsCountAttribute.Value);
                    XmlAttribute incrementParamIndexAttribute = nodeRu.Attributes["incrementParamIndex"];
                    if (incrementParamIndexAttribute != null)
                    {
                        messagesLog_Strings.paramsType = ParamsType.INCREMENT_RAW_PARAM;
                    }
                    else
                    {
                        XmlAttribute macAdressParamAttribute = nodeRu.Attributes["macAdressParam"];
                        if (macAdressParamAttribute != null)
                        {
                            messagesLog_Strings.paramsType = ParamsType.MAC_PARAM;
                        }
                    }
                    // The number of code texts comes from the Russian node's child count, and they
                    // are paired by position with the English node, so both need the same
                    // children.
                    for (int j = 0; j < nodeRu.ChildNodes.Count; j++)
                    {
                        messagesLog_Strings.codeMessages[0].Add(nodeRu.ChildNodes[j].Attributes["val"].Value);

                        messagesLog_Strings.codeMessages[1].Add(nodeEn.ChildNodes[j].Attributes["val"].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one embedded file in which each node carries both languages as valRu and valEn,
        /// producing [Russian, English] per entry in node order. Like the messages table, it
        /// appends on every call.
        /// </summary>
        public void FormEventsLog_Strings()
        {
            var thisExe = System.Reflection.Assembly.GetExecutingAssembly();

            const string xmlStringsPath = "Melissa.eventsLogStrings.xml";
            var stream = thisExe.GetManifestResourceStream(xmlStringsPath);
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            XmlNode messagesLogStrings = doc.ChildNodes[1];
            for (int i = 0; i < messagesLogStrings.ChildNodes.Count; i++)
            {
                EventsLog_Strings eventsLog_Strings = new EventsLog_Strings();
                XmlNode node = messagesLogStrings.ChildNodes[i];
                string str_ru = node.Attributes["valRu"].Value;
                string str_en = node.Attributes["valEn"].Value;
                eventsLog_Strings.message.Add(str_ru);
                eventsLog_Strings.message.Add(str_en);
                this.eventsLog_Strings.Add(eventsLog_Strings);
            }
        }

        /// <summary>
        /// Delegates to each record's UpdateMessage; this method itself does not revisit paramList.
        /// </summary>
        public void ChangeDegrees()
        {
            for (int i = 0; i < this.AllLogsJournal.Count; i++)
            {
                this.AllLogsJournal[i].UpdateMessage();
            }
        }

       

        /// <summary>
        /// Runs on each App.LanguageChanged. It switches every journal record, the device's common
        /// settings and group texts, and the names in all three filter lists. A filter list that
        /// was never initialised is left alone, because ChangeFiltersLang returns on an empty list.
        /// </summary>
        public void langChanged(object sender, EventArgs e)
        {
            for(int i = 0; i < this.AllLogsJournal.Count; i++)
            {
                this.AllLogsJournal[i].ChangeMessage_Lang(App.Language);
            }

            Global.deviceVM_2.SensorsCommonSettings.UpdateLang();
            Global.deviceVM_2.ListOfGroups.UpdateGroupLang();

            ChangeFiltersLang(EmergencyEventsFilter);
            ChangeFiltersLang(WarningEventsFilter);
            ChangeFiltersLang(FailureEventsFilter);
        }


        /// <summary>
        /// Adds the five choices in the order the switch in ChangeFilteredList expects: 0 only
        /// active, 1 last month, 2 last six months, 3 last year, 4 custom period. Names come from
        /// Global.langDictionary in the current language.
        /// </summary>
        void InitFiltersList(ObservableCollection<EventsFilterItem> coll)
        {
            EventsFilterItem item = new EventsFilterItem();
            item.name = (string)Global.langDictionary["m_OnlyActive"];
            item.index = 0;
            coll.Add(item);

            item = new EventsFilterItem();
            item.name = (string)Global.langDictionary["m_LastMonth"];
            item.index = 1;
            coll.Add(item);

            item = new EventsFilterItem();
            item.name = (string)Global.langDictionary["m_Last6Months"];
            item.index = 2;
            coll.Add(item);

            item = new EventsFilterItem();
            item.name = (string)Global.langDictionary["m_LastYear"];
            item.index = 3;
            coll.Add(item);

            item = new EventsFilterItem();
            item.name = (string)Global.langDictionary["m_Period"];
            item.index = 4;
            coll.Add(item);
        }

        /// <summary>
        /// Renames the existing five items in place instead of rebuilding them, so any selection
        /// the items hold is kept. The list needs either zero items or the full five.
        /// </summary>
        void ChangeFiltersLang(ObservableCollection<EventsFilterItem> coll)
        {
            if(coll.Count == 0)
            {
                return;
            }
            coll[0].Name = (string)Global.langDictionary["m_OnlyActive"];
            coll[1].Name = (string)Global.langDictionary["m_LastMonth"];
            coll[2].Name = (string)Global.langDictionary["m_Last6Months"];
            coll[3].Name = (string)Global.langDictionary["m_LastYear"];
            coll[4].Name = (string)Global.langDictionary["m_Period"];
        }

        public void InitFiltersRes()
        {
            if(IsInitedFilters)
            {
                return;
            }
            InitFiltersList(this.EmergencyEventsFilter);
            InitFiltersList(this.WarningEventsFilter);
            InitFiltersList(this.FailureEventsFilter);
            IsInitedFilters = true;
        }
       

        /// <summary>
        /// Keeps, in journal order, the records whose isActive was set by the last poll cycle in
        /// SetEventRecordBlinkState.
        /// </summary>
        void OnlyActive_Filter(ObservableCollection<EventLogRecord> originalLogRecordsList, ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            for(int i = 0; i < originalLogRecordsList.Count; i++)
            {
                if(originalLogRecordsList[i].isActive == true)
                {
                    filteredLogRecordsList.Add(originalLogRecordsList[i]);
                }
            }
        }

        void None_Filter(ObservableCollection<EventLogRecord> originalLogRecordsList, ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                filteredLogRecordsList.Add(originalLogRecordsList[i]);
            }
        }

        /// <summary>
        /// Keeps records at or after now minus one month. Timestamp / 1000 is taken as
        /// milliseconds, multiplied by 10,000 ticks per millisecond and shifted by
        /// Global.TICKS_FROM_01_01_1970. So Timestamp 2,000,000 gives 2,000 ms, 20,000,000 ticks,
        /// two seconds past the epoch. The integer division drops anything below a millisecond.
        /// </summary>
        void LastMonth_Filter(ObservableCollection<Model.EventLogRecord> originalLogRecordsList, ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            DateTime compareDateTime = DateTime.Now;
            compareDateTime = compareDateTime.AddMonths(-1);
            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                EventLogRecord originaleEventLogRecord = originalLogRecordsList[i];
                DateTime forCompareDateTime = new DateTime((long)originaleEventLogRecord.Timestamp / 1000 * 10000 + Global.TICKS_FROM_01_01_1970);
                try
                {
                    if (DateTime.Compare(forCompareDateTime, compareDateTime) >= 0)
                    {
                        filteredLogRecordsList.Add(originaleEventLogRecord);
                    }
                }
                catch(Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Same as LastMonth_Filter with a six-month window. AddMonths clamps the day, so starting
        /// from the 31st it lands on the last day of the shorter month.
        /// </summary>
        void Last_6_Months_Filter(ObservableCollection<Model.EventLogRecord> originalLogRecordsList, ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            DateTime compareDateTime = DateTime.Now;
            compareDateTime = compareDateTime.AddMonths(-6);
            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                EventLogRecord originaleEventLogRecord = originalLogRecordsList[i];
                DateTime forCompareDateTime = new DateTime((long)originaleEventLogRecord.Timestamp / 1000 * 10000 + Global.TICKS_FROM_01_01_1970);
                try
                {
                    if (DateTime.Compare(forCompareDateTime, compareDateTime) >= 0)
                    {
                        filteredLogRecordsList.Add(originaleEventLogRecord);
                    }
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Same rule with a one-year window; AddYears moves 29 February to 28 February in a
        /// non-leap year.
        /// </summary>
        void Last_Year_Filter(ObservableCollection<Model.EventLogRecord> originalLogRecordsList, ObservableCollection<EventLogRecord> filteredLogRecordsList)
        {
            DateTime compareDateTime = DateTime.Now;
            compareDateTime = compareDateTime.AddYears(-1);
            for (int i = 0; i < originalLogRecordsList.Count; i++)
            {
                EventLogRecord originaleEventLogRecord = originalLogRecordsList[i];
                DateTime forCompareDateTime = new DateTime((long)originaleEventLogRecord.Timestamp / 1000 * 10000 + Global.TICKS_FROM_01_01_1970);
                try
                {
                    if (DateTime.Compare(forCompareDateTime, compareDateTime) >= 0)
                    {
                        filteredLogRecordsList.Add(originaleEventLogRecord);
                    }
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Opens the date range dialog modally, then reads both calendar dates; if either is unset,
        /// the filtered list stays empty. For tag 0 the chosen range is saved into all three
        /// from/to pairs before it is widened to whole days. Records are added only when the dialog
        /// reports isDataConfirmed.
        /// </summary>
        void Period_Filter(ObservableCollection<Model.EventLogRecord> originalLogRecordsList, ObservableCollection<EventLogRecord> filteredLogRecordsList, int tag)
        {
            DateTimeEventsFilter dateTimeEventsFilter = new DateTimeEventsFilter();
            if (tag == 0)
            {
                dateTimeEventsFilter.SetDateTime(emergencyFrom, emergencyTo); 
                dateTimeEventsFilter.SetHeaderText("m_EmergencyPeriod_Filter");
                dateTimeEventsFilter.SetDateTime(warningsFrom, warningsTo);
                dateTimeEventsFilter.SetHeaderText("m_WarningsPeriod_Filter");
                dateTimeEventsFilter.SetDateTime(failureFrom, failureTo);
                dateTimeEventsFilter.SetHeaderText("m_FailurePeriod_Filter");

            }
            // ShowDialog blocks until the dialog closes; the loop after it then waits for
            // isClosing.
            dateTimeEventsFilter.ShowDialog();
            dateTimeEventsFilter.Focus();
            do
            {
            } while (dateTimeEventsFilter.isClosing == false);

            DateTime dateTo, dateFrom;
            if(dateTimeEventsFilter.CalendarFrom.SelectedDate == null)
            {
                return;
            }
            if (dateTimeEventsFilter.CalendarTo.SelectedDate == null)
            {
                return;
            }

            dateTo = (DateTime)dateTimeEventsFilter.CalendarTo.SelectedDate;
            dateFrom = (DateTime)dateTimeEventsFilter.CalendarFrom.SelectedDate;
            if (tag == 0)
            {
                this.emergencyTo = dateTo;
                this.emergencyFrom = dateFrom;
                this.warningsTo = dateTo;
                this.warningsFrom = dateFrom;
                this.failureTo = dateTo;
                this.failureFrom = dateFrom;

            }

            // Inclusive range from midnight of the first day to 23:59:59 and 59 ms of the last;
            // the comparisons below use >= and <=.
            dateFrom = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, 0, 0, 0, 0);
            dateTo = new DateTime(dateTo.Year, dateTo.Month, dateTo.Day, 23, 59, 59, 59);

            if (dateTimeEventsFilter.isDataConfirmed == true)
            {
                for (int i = 0; i < originalLogRecordsList.Count; i++)
                {
                    EventLogRecord originaleEventLogRecord = originalLogRecordsList[i];
                    DateTime forCompareDateTime = new DateTime((long)originaleEventLogRecord.Timestamp / 1000 * 10000 + Global.TICKS_FROM_01_01_1970);
                    try
                    {
                        if ((DateTime.Compare(forCompareDateTime, dateFrom) >= 0) && (DateTime.Compare(forCompareDateTime, dateTo) <= 0))
                        {
                            filteredLogRecordsList.Add(originaleEventLogRecord);
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }   
        }

        /// <summary>
        /// Marks the chosen filter in every item, empties the target list and refills it from the
        /// source according to selIndex. Values 0..4 are the choices built by InitFiltersList, -1
        /// copies everything, and any other value leaves the list empty.
        /// </summary>
        void ChangeFilteredList(ObservableCollection<EventsFilterItem> eventsFilters, ObservableCollection<EventLogRecord> originalLogRecordsList,
                ObservableCollection<EventLogRecord> filteredLogRecordsList, int tag, int selIndex)
        {
            for(int i = 0; i < eventsFilters.Count; i++)
            {
                eventsFilters[i].SetSelected(selIndex);
            }
            filteredLogRecordsList.Clear();
            switch (selIndex)
            {
                case 0:
                    OnlyActive_Filter(originalLogRecordsList, filteredLogRecordsList);
                    break;
                case 1:
                    LastMonth_Filter(originalLogRecordsList, filteredLogRecordsList);
                    break;
                case 2:
                    Last_6_Months_Filter(originalLogRecordsList, filteredLogRecordsList);
                    break;
                case 3:
                    Last_Year_Filter(originalLogRecordsList, filteredLogRecordsList);
                    break;
                case 4:
                    Period_Filter(originalLogRecordsList, filteredLogRecordsList, tag);
                    break;
                case -1:
                    None_Filter(originalLogRecordsList, filteredLogRecordsList);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only tag 0 does anything; it drives the combined journal with the emergency filter
        /// items.
        /// </summary>
        public void SetSelected(int tag, int selIndex)
        {
            if (tag == 0)
            {
                ChangeFilteredList(this.EmergencyEventsFilter, this.AllLogsJournal, this.AllLogsFiltered, tag, selIndex);
            }
        }

        /// <summary>
        /// Empties the journal, its filtered copy, the per-type lists and both read queues. The
        /// status bitmaps and header fields keep their last values.
        /// </summary>
        public void ClearEvents()
        {
            this.isEventsDownloaded = false;
            this.AllLogsJournal.Clear();
            this.AllLogsFiltered.Clear();
            this.warnings.Clear();
            this.emergency.Clear();
            this.failure.Clear();
            this.warnings_FilteredList.Clear();
            this.emergency_FilteredList.Clear();
            this.failure_FilteredList.Clear();

            readTempActiveQueue.Clear();
            readTempFinalQueue.Clear();
        }

        /// <summary>
        /// Copies the active bitmap only when length matches the array and the array is exactly 37
        /// words; any other size leaves the previous state in place.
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
        /// Same rule, with exactly 63 words.
        /// </summary>
        public void Update_QuitState_Events(ushort[] data, uint length)
        {
            if(length != data.Length)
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
        /// Copies as many leading words as fit in the 12-word array. A longer array has its tail
        /// ignored, and a shorter one leaves the remaining words at their old values.
        /// </summary>
        public void Update_PuskOrgans(ushort[] data, uint length)
        {
            if (length != data.Length)
            {
                return;
            }
            for (int i = 0; i < data.Length && i < puskOrgansData.Length; i++)
            {
                puskOrgansData[i] = data[i];
            }
        }

        /// <summary>
        /// Функция возвращает индекс записи в журнале температур, используя recordNumber записи журнала событий
        /// </summary>
        public ulong GetIndexInTemperatureJournal_Active(int index)
        {
            // Offset back from the newest temperature record: lastRecordIndex 1000 with queued
            // record 990 gives 10. The queue index must be in range, and a record number above
            // lastRecordIndex wraps in ulong arithmetic.
            return (ConfigContainer.logInfo.lastRecordIndex - readTempActiveQueue[index]);
        }

        /// <summary>
        /// Linear search that returns the first record with that number, or null if there is none.
        /// </summary>
        public EventLogRecord GetEventByRecordNumber(ulong recordNumber)
        {
            for(int i = 0; i < this.AllLogsJournal.Count; i++)
            {
                if(AllLogsJournal[i].recordNumber == recordNumber)
                {
                    return AllLogsJournal[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Функция возвращает индекс записи в журнале температур, используя recordNumber записи журнала событий
        /// </summary>
        public ulong GetIndexInTemperatureJournal_Final(int index)
        {
            // Same arithmetic, over readTempFinalQueue.
            return (ConfigContainer.logInfo.lastRecordIndex - readTempFinalQueue[index]);
        }

        /// <summary>
        /// Checks every pusk-linked record against its pusk bit. A set bit queues a
        /// not-yet-complete record for active reading; a clear bit marks the record complete and
        /// queues it for final reading. Neither queue ever holds the same number twice. Here
        /// isCompleteEvent only moves to true; MarkCompletedEventsInList can set it back. The mutex
        /// is taken on entry and released at the end on the same thread, as Mutex requires.
        /// </summary>
        private void UpdatePuskEventState(ObservableCollection<EventLogRecord> list)
        {
            mutex.WaitOne();
            for (int j = 0; j < list.Count; j++)
            {

                EventLogRecord eventLogRecord = list[j];
                if (eventLogRecord.puskOrganSignal != EventLogRecord.MAX_PUSK_ORGAN_SIGNAL)
                {
                    int byteIndex = eventLogRecord.puskOrganSignal / 16;
                    int bitIndex = eventLogRecord.puskOrganSignal % 16;
                    int signStateInSignalQueue = (puskOrgansData[byteIndex] & (1 << bitIndex));
                    // Every pusk-linked record is flagged for temperature and time reading on each
                    // pass, whether it is running or not.
                    eventLogRecord.shouldReadTempAndTime = true;
                    if (signStateInSignalQueue > 0)
                    {
                       
                        if (!eventLogRecord.isCompleteEvent)
                        {
                            if (!readTempActiveQueue.Contains(eventLogRecord.recordNumber))
                            {
                                readTempActiveQueue.Add(eventLogRecord.recordNumber);
                            }
                        }
                    }
                    else
                    {
                        eventLogRecord.isCompleteEvent = true;
                        if (!readTempFinalQueue.Contains(eventLogRecord.recordNumber))
                        {
                            readTempFinalQueue.Add(eventLogRecord.recordNumber);
                        }
                    }
                } 
            }
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Copies pusk words like Update_PuskOrgans, then re-evaluates the journal under the mutex;
        /// a length mismatch skips both steps.
        /// </summary>
        public void Update_PuskOrgans_AndEventsState(ushort[] data, uint length)
        {
            if(length != data.Length)
            {
                return;
            }
            for(int i = 0; i < data.Length && i < puskOrgansData.Length; i++)
            {
                puskOrgansData[i] = data[i];
            }
            UpdatePuskEventState(this.AllLogsJournal);
        }

        public void Update_EventBlinkersState(ushort[] data)
        {
            
        }

        /// <summary>
        /// Only requests the stop. The thread finishes its current cycle, including the 500 ms
        /// sleep, before it exits.
        /// </summary>
        public void StopThreadPoll()
        {
            shouldStopUpdateThread = true;
        }

        /// <summary>
        /// Resets the four tooltip lists at the start of each poll cycle, before
        /// SetEventRecordBlinkState refills them.
        /// </summary>
        void ClearTooltips()
        {
            this.groupRelativeOverheatIds.Clear();
            this.warningOverheatSensorsIds.Clear();
            this.emergencyOverheatSensorsIds.Clear();
            this.lostConnSensorsIds.Clear();
        }

        /// <summary>
        /// Files a record under one tooltip list. Relative overheat 128..191 is filed by group
        /// (signal - 128) while DO1Val is set. Stage 1 even signals are filed by sensor (signal /
        /// 2) with DO1Val, and stage 2 odd ones with DO2Val. Lost connection 386..449 is filed by
        /// sensor (signal - 386) with DO1Val. Each index is stored once; a repeat returns early.
        /// </summary>
        void AddEventsTooltip(EventLogRecord eventLogRecord)
        {
            int evSignalID = eventLogRecord.signalID;
            int sensIndex = 0;
            if ((evSignalID >= 128) && (evSignalID <= 191))
            {
                if (Global.mainWindowView.DO1Val)
                {
                    if (this.groupRelativeOverheatIds.Contains(evSignalID - 128))
                    {
                        return;
                    }
                    this.groupRelativeOverheatIds.Add(evSignalID - 128);
                }
            }
            if ((evSignalID >= 0) && (evSignalID <= 127))
            {
                // Signals 2k and 2k + 1 both map to sensor k; for example, 22 and 23 map to sensor
                // 11.
                sensIndex = evSignalID / 2;
                if (evSignalID % 2 == 0)
                {
                    if (Global.mainWindowView.DO1Val)
                    {
                        if (this.warningOverheatSensorsIds.Contains(sensIndex))
                        {
                            return;
                        }
                        this.warningOverheatSensorsIds.Add(sensIndex);
                    }
                }
                else
                {
                    if (Global.mainWindowView.DO2Val)
                    {
                        if (this.emergencyOverheatSensorsIds.Contains(sensIndex))
                        {
                            return;
                        }
                        this.emergencyOverheatSensorsIds.Add(sensIndex);
                    }
                }
            }
            if ((evSignalID >= 386) && (evSignalID <= 449))
            {
                if (Global.mainWindowView.DO1Val)
                {
                sensIndex = evSignalID - 386;
                
                    if (this.lostConnSensorsIds.Contains(sensIndex))
                    {
                        return;
                    }
                    this.lostConnSensorsIds.Add(sensIndex);
                }
            }
        }

        void ClearIsSensLostConnAdded()
        {
            for (int i = 0; i < isSensLostConnAdded.Length; i++)
            {
                isSensLostConnAdded[i] = false;
            }
        }

        /// <summary>
        /// Decides isActive, ShouldBlink and the two problem flags for one record from three bits.
        /// These are its own active bit, the active bit of its after-trigger signal if it has one,
        /// and its acknowledge bit, chosen by journal position. hasProblem and hasActiveProblem are
        /// only ever set to true here, so the caller's flags collect across all records of one
        /// type. Side effects reach the groups' relative overheat flags, the sensors'
        /// lost-connection record numbers and the tooltip lists.
        /// </summary>
        void SetEventRecordBlinkState(EventLogRecord record, ref bool hasProblem, ref bool hasActiveProblem)
        {
            // byteIndex and bitIndex address 16-bit words: signal 397 is word 24, bit 13.
            int byteIndex = record.signalID / 16;
            int bitIndex = record.signalID % 16;
            int signState;
            ulong index_InLogs = 0;
            // IndexOf gives -1 for a record not in the journal. Cast to ulong that is far above
            // 1000, so such a record returns below with isActive false. An empty journal keeps
            // position 0.
            if (this.AllLogsJournal.Count > 0)
            {
                index_InLogs = (ulong)this.AllLogsJournal.IndexOf(record);
            }
            if (index_InLogs < 0)
            {
                index_InLogs = 0;
            }
            //очередь активных сообщений
            signState = messagesActiveData[byteIndex] & (1 << bitIndex);
            record.isActive = false;
            //очередь сквитированных сообщений 
            if (index_InLogs >= 1000)
            {
                return;
            }
            // Position 37 reads word 2, bit 5.
            int byteIndexQuitMess = (int)(index_InLogs / 16);
            int bitIndexQuitMess = (int)(index_InLogs % 16);
            int signQuitState;
            signQuitState = quitEventsData[byteIndexQuitMess] & (1 << bitIndexQuitMess);
            // Active signal. With an after-trigger link, the record counts as active only when the
            // after-trigger signal is also active and the acknowledge bit is set; otherwise it
            // stops blinking.
            if (signState != 0)
            {
                if (record.signalID_AfterTrigger != (UInt16)(0))
                {
                    byteIndex = record.signalID_AfterTrigger / 16;
                    bitIndex = record.signalID_AfterTrigger % 16;
                    if ((messagesActiveData[byteIndex] & (1 << bitIndex)) != 0)
                    {
                        if (signQuitState != 0)
                        {
                            // Blinks with the shared phase. For relative overheat, the group
                            // remembers this record number, so only this record can clear the flag
                            // again.
                            record.ShouldBlink = isBlink_Iteration;
                            record.isActive = true;
                            hasActiveProblem = true;
                            if ((record.signalID >= 128) && (record.signalID <= 191))
                            {
                                SensorsGroup sensorsGroup = Global.deviceVM_2.GetGroup(record.signalID - 128);
                                if (sensorsGroup != null)
                                {
                                    sensorsGroup.actRelOverheatRecordNumber = record.recordNumber;
                                    sensorsGroup.isActiveRelativeOverheat = true;
                                }
                            }
                            AddEventsTooltip(record);
                        }
                        else
                        {
                            record.ShouldBlink = false;
                            if ((record.signalID >= 128) && (record.signalID <= 191))
                            {
                                SensorsGroup sensorsGroup = Global.deviceVM_2.GetGroup(record.signalID - 128);
                                if(sensorsGroup != null)
                                {
                                    if (sensorsGroup.actRelOverheatRecordNumber == record.recordNumber)
                                    {
                                        sensorsGroup.isActiveRelativeOverheat = false;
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
                    // Lost connection ignores the acknowledge bit. The first active record per
                    // sensor in this cycle blinks and raises both problem flags; later ones for
                    // the same sensor stay still. The sensor is given the record number in both
                    // cases.
                    if ((record.signalID >= 386) && (record.signalID <= 449))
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
                        Model.Sensor sens = Global.deviceVM_2.GetSensorById(record.signalID - 386);
                        if (sens != null)
                        {
                            sens.isActiveRecordNumber = record.recordNumber;
                        }
                    }
                    else if (signQuitState != 0)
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

                    record.SignColor = "";
                }
            }
            else
            {
                // Inactive signal: a relative overheat group flag set by this record is cleared
                // first.
                if ((record.signalID >= 128) && (record.signalID <= 191))
                {
                    SensorsGroup sensorsGroup = Global.deviceVM_2.GetGroup(record.signalID - 128);
                    if (sensorsGroup != null)
                    {
                        if (sensorsGroup.actRelOverheatRecordNumber == record.recordNumber)
                        {
                            sensorsGroup.isActiveRelativeOverheat = false;
                        }
                    }
                }
                // Consider an inactive record whose after-trigger signal is active and whose
                // acknowledge bit is set. Its ShouldBlink is fixed at true instead of the
                // alternating phase, and it raises only hasProblem. The group's non-quit flag
                // follows the same ownership rule by record number.
                if (record.signalID_AfterTrigger != (UInt16)(0))
                {
                    byteIndex = record.signalID_AfterTrigger / 16;
                    bitIndex = record.signalID_AfterTrigger % 16;
                    if ((messagesActiveData[byteIndex] & (1 << bitIndex)) != 0)
                    {
                        if (signQuitState != 0)
                        {
                            record.ShouldBlink = true;
                            hasProblem = true;
                            if ((record.signalID >= 128) && (record.signalID <= 191))
                            {
                                SensorsGroup sensorsGroup = Global.deviceVM_2.GetGroup(record.signalID - 128);
                                if (sensorsGroup != null)
                                {
                                    sensorsGroup.nonQuitRelRecordNumber = record.recordNumber;
                                    sensorsGroup.isNonQuitRelativeOverheat = true;
                                }
                            }
                            AddEventsTooltip(record);
                        }
                        else
                        {
                            record.ShouldBlink = false;
                            if ((record.signalID >= 128) && (record.signalID <= 191))
                            {
                                SensorsGroup sensorsGroup = Global.deviceVM_2.GetGroup(record.signalID - 128);
                                if (sensorsGroup != null)
                                {
                                    if (sensorsGroup.nonQuitRelRecordNumber == record.recordNumber)
                                    {
                                        sensorsGroup.isNonQuitRelativeOverheat = false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        record.ShouldBlink = false;
                        if ((record.signalID >= 128) && (record.signalID <= 191))
                        {
                            SensorsGroup sensorsGroup = Global.deviceVM_2.GetGroup(record.signalID - 128);
                            if (sensorsGroup != null)
                            {
                                if (sensorsGroup.nonQuitRelRecordNumber == record.recordNumber)
                                {
                                    sensorsGroup.isNonQuitRelativeOverheat = false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Inactive lost-connection records never blink and raise nothing.
                    if ((record.signalID >= 386) && (record.signalID <= 449))
                    {
                        record.ShouldBlink = false;
                        return;
                    }
                    //Квитирование. Неактивный, но не квитированный, мигает
                    if (signQuitState != 0)
                    {
                        record.ShouldBlink = true;
                        hasProblem = true;
                        return;
                    }
                    record.ShouldBlink = false;
                }
            }
        }

        /// <summary>
        /// Derives each group's SignType and ShouldBlink from the active bitmap and the sensor
        /// states. A sensor configured as EMERGENCY or WARNING makes the group that type even with
        /// no active bit; active bits and lost sensors then decide blinking. Emergency wins over
        /// warning. A type set without blinking gives ShouldBlink true, a blinking one takes the
        /// shared phase, and a group with nothing gets NONE with ShouldBlink true.
        /// </summary>
        void SetGroupsAndSensorsBlinkerState()
        {
            for (int i = 0; i < Global.deviceVM_2.ListOfGroups.Count; i++)
            {
                SensorsGroup sensorsGroup = Global.deviceVM_2.ListOfGroups.GetGroup(i);
                bool isWarning_group = false;
                bool isEmergency_group = false;
                bool shouldBlink_Warning_group = false;
                bool shouldBlink_Emergency_group = false;
                int numOfB40m = 0;
                int byteIndex = 0;
                int bitIndex = 0;
                int signState = 0;
                for (int j = 0; j < sensorsGroup.SensorsCount; j++)
                {
                    Sensor sensor = sensorsGroup.GetSensor(j);
                    // Signals 0..127 pack two bits per sensor, eight sensors per 16-bit word.
                    // Sensor 11 is word 1, with warning bit 6 (signal 22) and emergency bit 7
                    // (signal 23).
                    byteIndex = sensor.id / 8;
                    bitIndex = (sensor.id % 8);
                    signState = this.messagesActiveData[byteIndex];
                    if (sensor.signType == SignalizationType.EMERGENCY)
                    {
                        isEmergency_group = true;
                        bitIndex = bitIndex * 2 + 1;
                        if ((signState & (1 << bitIndex)) != 0)
                        {
                            shouldBlink_Emergency_group = true;
                        }
                    }
                    if (sensor.signType == SignalizationType.WARNING)
                    {
                        isWarning_group = true;
                        bitIndex = bitIndex * 2;
                        if ((signState & (1 << bitIndex)) != 0)
                        {
                            shouldBlink_Warning_group = true;
                        }
                    }
                    // Lost-connection bits: word 24 starts at signal 384, so bit id + 2 inside it
                    // is signal 386 + id. Sensor 11 is word 24, bit 13, signal 397. An active bit
                    // sets the warning type without blinking.
                    byteIndex = 24 + (sensor.id + 2) / 16;
                    signState = this.messagesActiveData[byteIndex];
                    bitIndex = (sensor.id + 2) % 16;
                    if ((signState & (1 << bitIndex)) != 0)
                    {
                        isWarning_group = true;
                    }
                    // Lost sensors are counted when the B40m setting is enabled; the setting is
                    // group-specific when IsIndividSettingsGroup is set, and common otherwise. If
                    // the count reaches the group's sensor count, both warning flags are cleared,
                    // including any set by earlier sensors' bits. Without the setting, or before
                    // every sensor has lost connection, a lost sensor makes the group a blinking
                    // warning.
                    if (sensor.isActiveLostConn == true)
                    {
                        if (Global.deviceVM_2.IsIndividSettingsGroup == true)
                        {
                            if (sensorsGroup.SensorIndividSettings.IsB40mEnabled == true)
                            {
                                numOfB40m++;
                                if (numOfB40m == sensorsGroup.SensorsCount)
                                {
                                    isWarning_group = false;
                                    shouldBlink_Warning_group = false;
                                }
                                else
                                {
                                    isWarning_group = true;
                                    shouldBlink_Warning_group = true;
                                }
                            }
                            else
                            {
                                isWarning_group = true;
                                shouldBlink_Warning_group = true;
                            }
                        }
                        else
                        {
                            if (Global.deviceVM_2.SensorsCommonSettings.IsB40mEnabled == true)
                            {
                                numOfB40m++;
                                if (numOfB40m == sensorsGroup.SensorsCount)
                                {
                                    isWarning_group = false;
                                    shouldBlink_Warning_group = false;
                                }
                                else
                                {
                                    isWarning_group = true;
                                    shouldBlink_Warning_group = true;
                                }
                            }
                            else
                            {
                                isWarning_group = true;
                                shouldBlink_Warning_group = true;
                            }
                        }
                        // isLogicB40M forces a blinking warning and stops the sensor loop, so
                        // later sensors cannot clear it again.
                        if (sensor.isLogicB40M == true)
                        {
                            isWarning_group = true;
                            shouldBlink_Warning_group = true;
                            break;
                        }
                    }
                }
                // Group bit: word 8 starts at signal 128, so group index g is signal 128 + g, in
                // the relative overheat range; group 3 is word 8, bit 3, signal 131.
                byteIndex = 8 + (int)sensorsGroup.GroupIndex / 16;
                signState = this.messagesActiveData[byteIndex];
                bitIndex = (int)sensorsGroup.GroupIndex % 16;
                if ((signState & (1 << bitIndex)) != 0)
                {
                    isWarning_group = true;
                }
                // These flags were set by SetEventRecordBlinkState during the previous cycle's
                // journal walk, since this method runs before the walk. An active relative
                // overheat blinks; the non-quit one only sets the type.
                if (sensorsGroup.isActiveRelativeOverheat == true)
                {
                    isWarning_group = true;
                    shouldBlink_Warning_group = true;
                }

                if (sensorsGroup.isNonQuitRelativeOverheat == true)
                {
                    isWarning_group = true;
                }

                if (isEmergency_group == true)
                {
                    sensorsGroup.SignType = SignalizationType.EMERGENCY;
                    sensorsGroup.ShouldBlink = shouldBlink_Emergency_group == true ? isBlink_Iteration : true;
                }
                else if (isWarning_group == true)
                {
                    sensorsGroup.SignType = SignalizationType.WARNING;
                    sensorsGroup.ShouldBlink = shouldBlink_Warning_group == true ? isBlink_Iteration : true;
                }
                else
                {
                    sensorsGroup.SignType = SignalizationType.NONE;
                    sensorsGroup.ShouldBlink = true;
                }
            }
        }


        /// <summary>
        /// Sets a sign's visibility on the UI thread with a blocking Invoke. An active problem
        /// makes the sign follow the blink phase, a problem without an active one keeps it visible,
        /// and neither hides it. Nothing happens when Application.Current is null, and an exception
        /// from the call is caught so the poll loop continues.
        /// </summary>
        void SetSignState(SvgViewbox svgViewbox, bool hasProblem, bool hasActiveProblem)
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (hasProblem == true)
                    {
                        svgViewbox.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        svgViewbox.Visibility = Visibility.Hidden;
                    }
                    if (hasActiveProblem == true)
                    {
                        svgViewbox.Visibility = isBlink_Iteration == true ? Visibility.Visible : Visibility.Hidden;
                    }
                    else
                    {
                        if (hasProblem == false)
                        {
                            svgViewbox.Visibility = Visibility.Hidden;
                        }
                    }

                });
            }
            catch(Exception ex)
            {

            }
            
        }

        /// <summary>
        /// Each pass pauses while requested and shows or hides the config change animation. It then
        /// flips the blink phase, refreshes groups, rebuilds tooltips and walks a snapshot of
        /// warnings, then emergencies. Finally it updates both signs and the tooltips, sleeps 500
        /// ms and tracks connection loss. The stop flag is checked only at the top of a pass.
        /// </summary>
        public void Thread_Poll()
        {
            while (true)
            {
                if (shouldStopUpdateThread == true)
                {
                    break;
                }

                // The pause sits before every other step, so while paused nothing is refreshed and
                // the blink phase stays put.
                while(IsNeedStopForTime == true)
                {
                    Logger.Info("Спим");
                    System.Threading.Thread.Sleep(1500);
                }

                // BeginInvoke queues the animation change without waiting, so the rest of the
                // cycle does not wait for the UI thread.
                if (Global.deviceVM_2.CheckIsConfigChanged() == true)
                {
                    App.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Global.deviceVM_2.ShowConfigChangeAnim();
                    }));
                }
                else
                {
                    App.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Global.deviceVM_2.HideConfigChangeAnim();
                    }));
                }
                

                // Flipping once per pass gives a blink period of about 1 s at the 500 ms sleep.
                isBlink_Iteration = !isBlink_Iteration;

                SetGroupsAndSensorsBlinkerState();
                bool hasWarningProblems = false;
                bool hasWarningsActiveProblems = false;
                bool hasEmergencyProblems = false;
                bool hasEmergencysActiveProblems = false;
                ClearTooltips();

                // Queued before the tooltip update at the end of the cycle. The dispatcher runs
                // queued items of equal priority in order, so the clear lands first.
                App.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.mainWindowView.ClearTooltips();
                }));
                
                ClearIsSensLostConnAdded();
                // Iterates a snapshot, so inserts into the journal during the cycle cannot break
                // the loops. The snapshot is taken on the UI thread, which clears and fills the journal.
                List<EventLogRecord> forCycleAllLogList = new List<EventLogRecord>();
                App.Current?.Dispatcher.Invoke(new Action(() => forCycleAllLogList = this.AllLogsJournal.ToList()));
                // Records are split by type, so warnings and emergencies each collect their own
                // problem flags for their own sign.
                List<EventLogRecord> allWarningsRecords = forCycleAllLogList.Where(r => r.evType == EventType.WARNING).ToList();
                List<EventLogRecord> allEmergenciesRecords = forCycleAllLogList.Where(r => r.evType == EventType.EMERGENCY).ToList();
                for (int i = 0; i < allWarningsRecords.Count; i++)
                {
                    EventLogRecord record = allWarningsRecords[i];
                    SetEventRecordBlinkState(record, ref hasWarningProblems, ref hasWarningsActiveProblems);
                    
                }

                for (int i = 0; i < allEmergenciesRecords.Count; i++)
                {
                    EventLogRecord record = allEmergenciesRecords[i];
                    SetEventRecordBlinkState(record, ref hasEmergencyProblems, ref hasEmergencysActiveProblems);
                }
                SetSignState(Global.deviceView2_0.WarningSign, hasWarningProblems, hasWarningsActiveProblems);
                SetSignState(Global.deviceView2_0.EmergencySign, hasEmergencyProblems, hasEmergencysActiveProblems);
                App.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Global.mainWindowView.SetTooltipDO1(this.warningOverheatSensorsIds, this.lostConnSensorsIds, this.groupRelativeOverheatIds);
                    Global.mainWindowView.SetTooltipDO2(this.emergencyOverheatSensorsIds);
                    // Word 28, bit 3 is signal 28 * 16 + 3 = 451, the ID typed as the reset event
                    // in AddEventStringRes2_AndEventType. Its raw masked value, 0 or 8, goes to
                    // SetToolTipDi.
                    int byteIndex = 28;
                    int bitIndex = 3;
                    int signState = this.messagesActiveData[byteIndex] & (1 << bitIndex);
                    Global.mainWindowView.SetToolTipDi(signState);
                }));

                System.Threading.Thread.Sleep(blinkerPeriod_MS);
                // Adds the sleep, in milliseconds, to the device's input timeout on each pass.
                Global.deviceVM_2.PassInputTimeOut += (float)blinkerPeriod_MS;
                if (!Global.IsEmulation)
                {

                    if (Global.deviceVM_2.modbusMelissa != null)
                    {
                        // Each disconnected pass adds 0.5 to ConnectionTimeout, and teardown
                        // happens once the next step would reach GetDisconnectTime. With a
                        // disconnect time of 5, ten disconnected passes in a row trigger it (4.5 +
                        // 0.5 >= 5). A connected pass resets the count.
                        if (Global.deviceVM_2.modbusMelissa.hasConnection == false)
                        {
                            if (Global.deviceVM_2.ConnectionTimeout + 0.5f >= Global.deviceVM_2.GetDisconnectTime())
                            {
                                // Teardown order: close Modbus, end this loop after the current
                                // pass, and stop the global timer. Then, on the UI thread, close
                                // any modal dialog, show the message for the connection type and
                                // log out.
                                Global.deviceVM_2.CloseModbus();

                                this.shouldStopUpdateThread = true;
                                Global.deviceVM_2.modbusMelissa.hasConnection = false;

                                Global.timer.Stop();

                                App.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    Global.mainWindow_VM.CloseModalDialog();
                                    if (Global.MelissaData.TypeConnection == TypeConnection.RS485)
                                    {
                                        Global.mainWindow_VM.ShowModalDialogWithText("Нарушено соединение с COM-портом. Возможно, отключен преобразователь RS485-USB.");
                                    }
                                    if (Global.MelissaData.TypeConnection == TypeConnection.Eth)
                                    {
                                        Global.mainWindow_VM.ShowModalDialogWithText("Нарушено сетевое соединение. Проверьте подключение Ethernet-кабеля или настройку IP-адреса.");
                                    }
                                    if ((Global.MelissaData.TypeConnection == TypeConnection.BT) ||
                                             (Global.MelissaData.TypeConnection == TypeConnection.BLE))
                                    {
                                        Global.mainWindow_VM.ShowModalDialogWithText("Нарушено Bluetooth-соединение. Убедитесь, что устройство находится в зоне видимости и сопряжено корректно.");
                                    }
                                    
                                    Global.deviceView2_0.Logout();
                                }));

                            }
                            else
                            {   
                                Global.deviceVM_2.ConnectionTimeout += 0.5f;
                            }
                        }
                        else
                        {
                            Global.deviceVM_2.ConnectionTimeout = 0;
                        }
                    }
                }
            }
        }
    }
}
