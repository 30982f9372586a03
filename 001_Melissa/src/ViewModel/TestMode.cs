namespace Melissa.ViewModel
{
    /// <summary>
    /// Base is the implicit zero value, so it is the default.
    /// </summary>
    public enum TestMode
    {
        /// <summary>
        /// Основа
        /// </summary>
        Base,

        /// <summary>
        /// Датчики
        /// </summary>
        Sensors
    }
}
