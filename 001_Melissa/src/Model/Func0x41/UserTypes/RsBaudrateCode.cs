namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Требуемое значение скорости бит/с
    /// <para>
    /// 0x00 - По умолчанию всегда работает
    /// </para>
    /// </summary>
    public enum RsBaudrateCode
    {
        /// <summary>
        /// Не изменять
        /// </summary>
        Default = 0,
        /// <summary>
        ///  2400
        /// </summary>
        Baud_2400 = 1,
        /// <summary>
        ///  4800
        /// </summary>
        Baud_4800 = 2,
        /// <summary>
        /// 9600
        /// </summary>
        Baud_9600 = 3,
        /// <summary>
        /// 14400
        /// </summary>
        Baud_14400 = 4,
        /// <summary>
        /// 19200
        /// </summary>
        Baud_19200 = 5,
        /// <summary>
        /// 38400
        /// </summary>
        Baud_38400 = 6,
        /// <summary>
        /// 57600
        /// </summary>
        Baud_57600 = 7,
        /// <summary>
        /// 115200
        /// </summary>
        Baud_115200 = 8
    }
}
