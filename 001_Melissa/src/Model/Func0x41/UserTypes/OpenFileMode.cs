namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Режим открытия файла
    /// </summary>
    public enum OpenFileMode
    {
        /// <summary>
        /// В режим WRITE файл не создаётся если он уже и так есть и не очищается от старых данных
        /// </summary>
        WRITE = 0,

        /// <summary>
        /// Файл создаётся если его нет, если есть то не пересоздаётся и ни что не затирается
        /// </summary>
        READ_WRITE = 1,

        /// <summary>
        /// Файл только для чтения
        /// </summary>
        READ = 2
    }
}
