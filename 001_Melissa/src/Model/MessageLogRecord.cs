using System;
using System.Xml.Schema;

namespace Melissa.Model
{
    /// <summary>
    /// Представляет запись в журнале событий пользователя. 
    /// </summary>
    public class MessageLogRecord
    {
        /// <summary>
        /// Holds one user event log entry; the fields are private and set only here.
        /// </summary>
        public MessageLogRecord(DateTime dt, string name, EventType type)
        {
            this.dateTime = dt;
            this.name = name;
            this.type = type;
        }
        DateTime dateTime;
        string name; ///< имя события
        EventType type;
    }
}
