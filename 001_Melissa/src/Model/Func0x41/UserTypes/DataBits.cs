namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Количество бит данных
    /// </summary>
    public enum DataBits
    {
        /// <summary>
        /// Default means zero; explicit sizes start at 1.
        /// </summary>
        Default = 0,
        Bits_7 = 1,
        Bits_8 = 2
    }
}
