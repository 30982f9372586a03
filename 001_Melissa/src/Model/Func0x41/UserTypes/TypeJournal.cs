namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Тип журнала
    /// </summary>
    public enum TypeJournal
    {
        /// <summary>
        /// Журнал ТУ
        /// </summary>
        JournalTeleOperation = 1,

        /// <summary>
        /// Журнал сообщений
        /// </summary>
        JournalMessage = 2,

        /// <summary>
        /// Синхронный журнал
        /// </summary>
        SyncJournal = 3,

        /// <summary>
        /// Телеуправление
        /// </summary>
        TeleControl = 6
    }
}
