/*
 * Maps each MessageIds value to a resource key string; the constructor registers four pairs, and
 * GetMessageId returns the stored key.
 */
using System.Collections.Generic;

namespace Melissa.Model
{
    public class LangMessagesIds
    {
        private Dictionary<MessageIds, string> messagesResourseKeys;
        public LangMessagesIds()
        {
            messagesResourseKeys = new Dictionary<MessageIds, string>();
            messagesResourseKeys[MessageIds.NEWPASS_DONT_MATCH] = "NewPass_NewPAssControlDontMatch";
            messagesResourseKeys[MessageIds.INCORRECT_PASSWORD] = "IncorrectPassword";
            messagesResourseKeys[MessageIds.AUTH_LIMIT_MSG] = "AuthTimeLimitMsg";
            messagesResourseKeys[MessageIds.AUTH_EXPIRED_MSG] = "AuthExpiredMsg";
        }
        public string GetMessageId(MessageIds id)
        {
            // The indexer throws KeyNotFoundException for any id not registered in the
            // constructor.
            return messagesResourseKeys[id];
        }

    }
}
