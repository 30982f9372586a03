using System.ComponentModel;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Типы прав
    /// </summary>
    public enum AccessType
    {
        /// <summary>
        /// Гость (Просмотр)
        /// </summary>
        [Description("Просмотр")]
        Guest = 0,

        /// <summary>
        /// Наладчик (Сервис)
        /// </summary>
        [Description("Сервис")]
        Service = 1,

        /// <summary>
        /// Инженер
        /// </summary>
        [Description("Инженер")]
        Engeneer = 2,

        /// <summary>
        /// Без регистрации (Индикация)
        /// </summary>
        [Description("Просмотр")]
        Indication = 64
    }
}
