namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Тип интерфейса
    /// </summary>
    public enum InterfaceType
    {
        /// <summary>
        /// RS-485
        /// </summary>
        RS485 = 0,

        /// <summary>
        /// Ethernet
        /// </summary>
        Ethernet = 1,

        /// <summary>
        /// Bluetooth
        /// </summary>
        Bt = 2
    }
}
