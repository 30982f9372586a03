namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Количество стоп бит
    /// </summary>
    public enum StopBits
    {
        /// <summary>
        /// Zero keeps the device default; the codes are not the bit counts themselves.
        /// </summary>
        Default = 0,
        One = 1,
        Two = 2
    }
}
