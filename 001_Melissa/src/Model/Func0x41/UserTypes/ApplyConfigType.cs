namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Тип ФК с учетом калибровочных таблиц или нет
    /// </summary>
    public enum ApplyConfigType
    {
        /// <summary>
        /// Без калибровочных таблиц
        /// </summary>
        WithoutCalibrationTables = 0,

        /// <summary>
        /// С калибровочными таблицами
        /// </summary>
        WithCalibrationTables = 1
    }
}
