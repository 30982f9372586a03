namespace Melissa.Model
{
    /// <summary>
    /// Задача потока обмена с прибором; NONE - задачи нет
    /// </summary>
    public enum ModbusTask
    {
        NONE = 0,
        DOWNLOAD_CONFIG,
        UPLOAD_CONFIG,
        DOWNLOAD_LOG,
        DOWNLOAD_ARCHIVE_MEASURE,
        SENSORS_REQUEST,
        SENSORS_DIAG_READ,
        TIME_SYNC_REQUEST,
        READ_DEVICE_TIME,
        RESET_SIGNALIZATION,
        CHANGING_PASSWORD,
        STOP_UPDATE
    }
}
