namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Код обновления
    /// </summary>
    public enum UpdateCode
    {
        /// <summary>
        /// Прошивка Альтей
        /// </summary>
        Altey = 0,

        /// <summary>
        /// Прошивка Пульт
        /// </summary>
        Pult = 1,

        /// <summary>
        /// Config Пульт
        /// </summary>
        ConfigPult = 2
    }
}
