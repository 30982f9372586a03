using System.Collections.Generic;

namespace Melissa.ViewModel
{
    /// <summary>
    /// Тексты одного сообщения системного журнала (из messagesLogString*.xml)
    /// </summary>
    public class MessagesLog_Strings
    {
        /// <summary>Текст сообщения по языкам</summary>
        public List<string> mainMessage = new List<string>();
        /// <summary>Как показывать параметр сообщения</summary>
        public ParamsType paramsType = ParamsType.MESSAGE_CODE_PARAM;
        /// <summary>Тексты кодов параметра по языкам: codeMessages[язык][код]</summary>
        public List<string>[] codeMessages = { new List<string>(), new List<string>() };
    }
}
