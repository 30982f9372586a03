using System.ComponentModel;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Типы каналов
    /// </summary>
    public enum ChannelType
    {
        /// <summary>
        /// Физический вход
        /// </summary>
        [Description("Дискретный вход")]
        DiscreteInput = 0,

        /// <summary>
        /// Кнопка
        /// </summary>
        [Description("Кнопка")]
        Button = 1,

        /// <summary>
        /// RS-485
        /// </summary>
        [Description("RS-485")]
        RS485 = 2,

        /// <summary>
        /// Ethernet
        /// </summary>
        [Description("Ethernet")]
        Ethernet = 3,

        /// <summary>
        /// Bluetooth
        /// </summary>
        [Description("Bluetooth")]
        Bluetooth = 4,

        /// <summary>
        /// Неизвестный источник
        /// </summary>
        [Description("Неизвестный источник")]
        UnknownSource = 5
    }
}
