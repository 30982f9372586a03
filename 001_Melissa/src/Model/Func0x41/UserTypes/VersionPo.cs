/*
 * Holds a version as three numbers and a hash string and reads it from a device through a Modbus
 * device-information request. Func_0xFE.GetVersionPo sends the requested identification code and
 * decodes a 17-byte reply into a VersionPo.
 */
using ModbusLib;
using ModbusLib.Utility;
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
    public class VersionPo : Notifier
    {
        public string Hash { get; set; }

        public string VersionStr
        {
            // Formats as Major.Minor.Patch(#HASH) with the hash upper-cased; for example, 2, 1, 7
            // and "a1b2" give "2.1.7(#A1B2)", and a null hash gives "2.1.7(#)".
            get
            {
                string hash = Hash?.ToUpperInvariant() ?? "";
                return $"{Major}.{Minor}.{Patch}(#{hash})";
            }
        }

        /// <summary>
        /// Public fields, so assigning them directly raises no change notification; only the
        /// four-argument constructor notifies VersionStr.
        /// </summary>
        public UInt32 Major;
        public UInt32 Minor;
        public UInt32 Patch;

        public VersionPo(){}

        public VersionPo(UInt32 major, UInt32 minor, UInt32 patch, string hash)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.Hash = hash;
            NotifyPropertyChanged("VersionStr");
        }
    }

    internal static class Func_0xFE
    {
        /// <summary>
        /// Функция получает версию ПО устройства
        /// </summary>
        /// <param name="modbus"></param>
        /// <param name="device"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        internal static MB_ErrorCodes GetVersionPo(ModbusClient modbus, DeviceIdentificationVersionPo device, out VersionPo version)
        {
            version = new VersionPo();
            MB_ErrorCodes errorCode = GetDevInfo(modbus, (byte)device, out byte[] data);
            // The reply must be exactly 17 bytes: byte 0 is skipped, three big-endian 32-bit
            // numbers follow at 1, 5 and 9, and a fourth at 13 becomes uppercase hex without
            // leading zeros. Any device error or other length is returned as NOT_ENOUGH_DATA.
            if (errorCode == MB_ErrorCodes.NO_ERROR && data.Length == 17)
            {
                version.Major = ModbusConvert.ToUInt32(data, 1, SwapFormat.BigEndian);
                version.Minor = ModbusConvert.ToUInt32(data, 5, SwapFormat.BigEndian);
                version.Patch = ModbusConvert.ToUInt32(data, 9, SwapFormat.BigEndian);
                version.Hash = ModbusConvert.ToUInt32(data, 13, SwapFormat.BigEndian).ToString("X");
            }
            else errorCode = MB_ErrorCodes.NOT_ENOUGH_DATA;
            return errorCode;
        }

        private static MB_ErrorCodes GetDevInfo(ModbusClient modbus, byte param, out byte[] data)
        {
            return modbus.ExecuteUserFunction(MB_SubFunctions.MB_READING_DEVICE_INFORMATION, new byte[] { param }, out data);
        }

    }
}
