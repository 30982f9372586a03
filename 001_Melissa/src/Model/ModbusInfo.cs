/*
 * Holds the Modbus constants for the device: sub-function codes for config, log, sensor and RS485
 * requests, and register addresses for signals, passwords, permissions and sensor values.
 */
using ModbusLib;

namespace Melissa.Model
{
    internal enum ModbusMelissa_65SubFunc
    {
        READ_CONFIG_INFO = 106,
        DOWNLOAD_CONFIG = 107,
        /// <summary>
        /// The log codes are written in hex: 0x17 is 23 and 0x19 is 25, well below the config codes
        /// of 106 to 109.
        /// </summary>
        LOG_INFO = 0x17,
        DOWNLOAG_LOG = 0x19,
        SENSORS_ASSOCIATE_READ_INFO = 109,
        // функции RS485
        RS485_READ_CONFIG = 250,
        RS485_WRITE_CONFIG = 251
    }

    internal enum Modbus_Addresses
    {
        LOGIC_B40M_OUT_SIGNALS = 0x0160,
        LOGIC_OUT_SIGNALS = 0x0140,
        SENSORS_CONN = 0x0158,
        WARNING_AND_OVERHEAT_SENSORS = 0x014C,
        DISCRETE_SIGNALS = 0x0130,
        RESET_SIGNALIZATION = 0x0001,
        PASSWORD_INPUT = 0x012A,
        PERMISSION_LEVEL = 0x0129,
        USER_PASSWORD = 0x0413,
        QUIT_EVENTS = 0x2001,
        TEMP_TIME_SENSORS = 0x2080,
        PUSK_ORGANS = 0x134,
        VALUE_DB_SENS = 0x101E
    }
}
