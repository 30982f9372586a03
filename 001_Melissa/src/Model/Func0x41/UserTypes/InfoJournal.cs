namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Сведения о журнале устройства
    /// </summary>
    public class InfoJournal
    {
        /// <summary>
        /// Номер последней (самой новой) записи журнала
        /// </summary>
        public ulong IdLastRecord { get; set; }
    }
}
