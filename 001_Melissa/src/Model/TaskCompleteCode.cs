/*
 * Result codes for device tasks: only SUCCESS is zero, and each other value names a cancel or
 * failure cause.
 */
namespace Melissa.Model
{
    public enum TaskCompleteCode
    {
        SUCCESS = 0,
        CANCEL,
        DOWNLOAD_CONFIG_ERROR,
        READ_RS485_SETTINGS_ERROR,
        UPLOAD_CONFIG_ERROR,
        INVALID_CRC,
        INCORRECT_RESPONSE_LOG_EVENTS_COUNT,
        NULL_RESPONSE
    }
}
