/*
 * Reads a device journal buffer into a dictionary of signalling records keyed by record number.
 * AddData is the entry point: it reads an 8-byte header of two DWORDs (stack index, then record
 * count), then parses that many fixed-size RecordJournaSignalizatoin records in sequence. Records
 * whose number is already stored are skipped. Each call overwrites the public status properties
 * with the outcome of that call, and returns the buffer position just past the last record read so
 * a caller can continue from there.
 */
using System;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    ///Журнал. 
    /// </summary>
    public class Journal
    {
        public Journal()
        {

        }
    }

    /// <summary>
    ///Журнал. 
    /// </summary>
    public class JournalListInformation
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in the parameterless constructor and only added to by AddData, so it persists
        /// across calls.
        /// </summary>
        ModbusLib.Utility.Modbus.Utility.ObservableConcurrentDictionary<ulong, RecordJournaSignalizatoin> _journalList ;
        public ModbusLib.Utility.Modbus.Utility.ObservableConcurrentDictionary< ulong, RecordJournaSignalizatoin> JournalList
        {
            get
            {
                return _journalList;
            }
        }
        public enum TypeJournal
        {
            Termo,
            Event
        }
        /// <summary>
        /// Байт В заголовке журнала
        /// </summary>
        public const uint CountByteJournalHead = 8;

        /// <summary>
        /// PC Для списка
        /// </summary>
        public long CountByteJournalList {
            // Gives the byte size of the stored records without the header: COUNT_BYTE (236) when
            // the list is empty, otherwise 236 per record, so 3 stored records give 708.
            get {
                long res= CountByteJournalHead;
                if (_journalList == null || _journalList.Keys.Count==0)
                    res = RecordJournaSignalizatoin.COUNT_BYTE;
                else
                    res = RecordJournaSignalizatoin.COUNT_BYTE * _journalList.Keys.Count;
                return res;
            }
        }
        /// <summary>
        /// Тип журнала
        /// </summary>
        public TypeJournal JournalType { get; internal set; }
        /// <summary>
        /// последний индекс
        /// </summary>
        public uint newRecondIdStackIndex { get; internal set; }
        /// <summary>
        /// количество последних данных
        /// </summary>
        public uint newRecondCont { get; internal set; }
        /// <summary>
        /// действительно добавлено в журнал
        /// </summary>
        public uint newRecondContAdd { get; internal set; }
        /// <summary>
        /// смещение при добавлении новой записи
        /// </summary>
        public int newRecondOffset { get; internal set; }

        /// <summary>
        /// не удалось добавить новые данные
        /// </summary>
        public bool isNewRecondError { get; internal set; }
        /// <summary>
        /// The typed constructor chains here, so JournalList is non-null after either constructor.
        /// </summary>
        public JournalListInformation()
        {
            _journalList = new ModbusLib.Utility.Modbus.Utility.ObservableConcurrentDictionary<ulong, RecordJournaSignalizatoin>();
        }
        public JournalListInformation(TypeJournal journalType):this()
        {
            this.JournalType = journalType;
        }
        /// <summary>
        /// Добавить новые записи из данных
        /// </summary>
        /// <param name="data">данные для добавления</param>
        /// <param name="offset">смещение данных для добавления</param>
        /// <returns>смещение в буфере data</returns>
        public int AddData(byte[] data, int offset)
        {
            // An offset equal to data.Length passes this check; on rejection the status properties
            // other than isNewRecondError keep their previous values.
            if (data == null || data.Length<offset)
            {//проверяем, что данные для добавления действительно есть
                Logger.Error(string.Format("Данные для добавления пустые или смещение {0} больше длины {1}", offset, data == null ? 0 : data.Length));
                this.isNewRecondError = true;
                return 0;
            }

            // This minimum, 8 + 236 = 244 bytes, is checked against the whole array, not against
            // the part after offset.
            if (data.Length < CountByteJournalHead + RecordJournaSignalizatoin.COUNT_BYTE)
            {//данных меньше, чем заголовок
                Logger.Error(string.Format("Данные для добавления {0} меньше длины {1}", data.Length, CountByteJournalHead + RecordJournaSignalizatoin.COUNT_BYTE));
                this.isNewRecondError = true;
                return 0;
            }
            this.isNewRecondError = false;
            // newRecondOffset is the running read position and is also the return value.
            newRecondOffset = offset;
            newRecondIdStackIndex =(uint)Convert.GetDWordInd(data, newRecondOffset);
            newRecondOffset += 4;
            newRecondCont = (uint)Convert.GetDWordInd(data, newRecondOffset);
            newRecondOffset += 4;

            // Counts only records that were actually inserted; newRecondCont stays the count from
            // the header.
            newRecondContAdd = 0;
            //добавляем индекс
            for (uint i = newRecondCont; i > 0; i--)
            {
                try
                {
                    // Read errors inside the record constructor are caught there and do not reach
                    // the handler below.
                    RecordJournaSignalizatoin record = new RecordJournaSignalizatoin(data, newRecondOffset);
                    // A duplicate still advances the position by one record, but is not counted
                    // and does not replace the stored record.
                    if (!JournalList.ContainsKey(record.RecorderNumber))
                    {
                        _journalList.Add(record.RecorderNumber, record);
                        newRecondContAdd++;
                    }
                    // Records are stepped at COUNT_BYTE bytes each.
                    newRecondOffset += (int)RecordJournaSignalizatoin.COUNT_BYTE;
                }
                catch (Exception ex)
                {
                    // Parsing stops at the first failure; records added before it stay in the
                    // list.
                    Logger.Error(string.Format("Ошибка добавдения элемента журнала:{0}", ex));
                    this.isNewRecondError = true;
                    break;
                }

            }

            // With offset 0 and a header count of 2, this returns 8 + 2 × 236 = 480; with a count
            // of 0, it returns offset + 8.
            return newRecondOffset;
        }



    }
}
