using System;
using Modbus.Utility;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// класс описывающий запись журнала событий системы
    /// </summary>
    public class RecordJournalSystem
    {
        /// <summary>
        ///QWORD – Уникальный номер записи журнала
        /// </summary>
        public ulong RecorderNumber;

        /// <summary>
        /// QWORD – время когда произошло событие
        /// </summary>
        public DateTime TimeStamp;

        /// <summary>
        /// CHAR – Уровень доступа c которого пришла команда(0, 1, 2, 3)(SCADA)
        /// </summary>
        public byte SCADAAccessLevelID;

        /// <summary>
        /// CHAR – Уровень доступа c которого пришла команда(0, 1, 2, 3)(Клавиатура, меню индикатора)(KIWI)
        /// </summary>
        public byte KIWIAccessLevelID;

        /// <summary>
        /// CHAR – Уровень доступа c которого пришла команда(0, 1, 2, 3)
        /// </summary>
        public byte CPAccessLevelID;

        /// <summary>
        /// CHAR[20] – массив символьных данных содержащих сообщение
        /// </summary>
        public string TextMessage;

        public RecordJournalSystem(ulong recorderNumber, DateTime timeStamp, byte sCADAAccessLevelID, byte kIWIAccessLevelID, byte cPAccessLevelID, string textMessage)
        {
            this.RecorderNumber = recorderNumber;
            this.TimeStamp = timeStamp;
            this.SCADAAccessLevelID = sCADAAccessLevelID;
            this.KIWIAccessLevelID = kIWIAccessLevelID;
            this.CPAccessLevelID = cPAccessLevelID;
            this.TextMessage = textMessage;
        }

        /// <summary>
        /// Layout: 8 bytes number, 8 bytes time, three single-byte access levels, then a
        /// zero-terminated text.
        /// </summary>
        public RecordJournalSystem(byte[] data, int offset = 0)
        {
            int i = offset;
            RecorderNumber = Convert.GetDDWordInd(data, i);
            i += 8;

            ulong time = Convert.GetDDWordInd(data, i);
            TimeStamp = Convert.FromUnixTime(time);
            i += 8;

            SCADAAccessLevelID = data[i];
            i += 1;

            KIWIAccessLevelID = data[i];
            i += 1;

            CPAccessLevelID =  data[i];
            i += 1;


            // The text ends at the first zero byte anywhere after i, not limited to the text field
            // length.
            int indx = Array.IndexOf(data, (byte)0, i, data.Length - i);
            // With no terminator (index -1) or an empty text, TextMessage stays null.
            if ((indx - i) > 0)
            {
                TextMessage = Convert.GetString(data, i, indx - i);
            }
            // Steps over 19 bytes of text although the field is documented as 20 characters; the
            // result is not used.
            i += 19;

        }

        public RecordJournalSystem()
        {
        }
    }
    

}
