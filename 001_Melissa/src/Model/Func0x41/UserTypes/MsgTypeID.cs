using System.ComponentModel;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// ID типов сообщений в журнале
    /// </summary>
    public enum MsgTypeID
    {
        /// <summary>
        /// Съем сигнализации
        /// </summary>
        [Description("Съем сигнализации")]
        AlarmRemoval = 0,

        /// <summary>
        /// Изменение уставки
        /// </summary>
        [Description("Изменение уставки")]
        SetpointChange = 1,

        /// <summary>
        /// Изменение УД (Условно-обязательных данных)
        /// </summary>
        [Description("Изменение УД")]
        UDChange = 2,

        /// <summary>
        /// Смена пароля
        /// </summary>
        [Description("Смена пароля")]
        PasswordChange = 3,

        /// <summary>
        /// Загрузка ФК
        /// </summary>
        [Description("Загрузка ФК")]
        FCUpload = 4,

        /// <summary>
        /// Ошибка записи уставок
        /// </summary>
        [Description("Ошибка записи уставок")]
        SetpointWriteError = 5,

        /// <summary>
        /// Ошибка записи ФК
        /// </summary>
        [Description("Ошибка записи ФК")]
        FCWriteError = 6
    }
}
