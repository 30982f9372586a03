using System.Collections.Generic;

namespace Melissa.ViewModel
{
    /// <summary>
    /// Тексты одного события журнала (из eventsLogStrings.xml) по языкам
    /// </summary>
    public class EventsLog_Strings
    {
        public List<string> message = new List<string>();
    }
}
