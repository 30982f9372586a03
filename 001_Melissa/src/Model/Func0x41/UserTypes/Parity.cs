namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Тип контроля чётности
    /// </summary>
    public enum Parity
    {
        /// <summary>
        /// По умолчанию
        /// </summary>
        Default = 0,

        /// <summary>
        /// Без контроля
        /// </summary>
        None = 1,

        /// <summary>
        /// Четный
        /// </summary>
        Even = 2,

        /// <summary>
        /// Нечетный
        /// </summary>
        Odd = 3
    }
}
