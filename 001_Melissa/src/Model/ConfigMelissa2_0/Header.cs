/*
 * Describes the fixed 164-byte header of a configuration image: format version, modification time
 * as Unix seconds, offset and size of four following sections, and three zero-padded UTF-8 text
 * fields. FromByteArray reads these fields at fixed positions. ToByteArray(version) writes the
 * stored values back in the same layout. ToByteArray(version, deviceConfig) instead writes offsets
 * and sizes recomputed from the sections of the given DeviceConfig. Both writers stamp
 * LastModified with the current time before emitting it.
 */
using ModbusLib.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Melissa.Model.ConfigMelissa2_0
{
    public class Header : ISection
    {
        public uint Version { get; set; } = 1; // Версия формата (uint32_t)
        /// <summary>
        /// Stored as whole seconds since 1970-01-01.
        /// </summary>
        private ulong timestamp = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; // Дата и время изменения файла (uint64_t)

        // Публичное поле для получения/записи времени изменения файла
        public DateTime LastModified
        {
            get => DateTimeOffset.FromUnixTimeSeconds((long)timestamp).UtcDateTime;
            set
            {
                // The cast to ulong drops fractional seconds, so a round trip through LastModified
                // loses sub-second precision.
                timestamp = (ulong)(value - new DateTime(1970, 1, 1)).TotalSeconds;
            }
        }
        /// <summary>
        /// The default offsets chain from the header size: 164 + 579 = 743, 743 + 399 = 1142, 1142
        /// + 130 = 1272.
        /// </summary>
        public uint DeviceParamsOffset { get; set; } = 164; // Смещение первого раздела (uint32_t)
        public uint DeviceParamsSize { get; set; } = 579; // Размер первого раздела (uint32_t)
        public uint TempSensorsParamsOffset { get; set; } = 743; // Смещение второго раздела (uint32_t)
        public uint TempSensorsParamsSize { get; set; } = 399; // Размер второго раздела (uint32_t)
        public uint SensorGroupsParamsOffset { get; set; } = 1142; // Смещение третьего раздела (uint32_t)
        public uint SensorGroupsParamsSize { get; set; } = 130; // Размер третьего раздела (uint32_t)
        public uint SensorGroupsListOffset { get; set; } = 1272; // Смещение четвертого раздела (uint32_t)
        public uint SensorGroupsListSize { get; set; } = 1574; // Размер четвертого раздела (uint32_t)

        // ASCII строки с фиксированным размером
        public string ProgramName { get; set; } = "Melissa";
        public string ProgramVersion { get; set; } = "1.0";
        public string ProjectName { get; set; } = "ПО Мелисса 2.0";

        public CfgResultCode FromByteArray(byte[] data, int offset, int length)
        {
            try
            {
                // The size check is on the whole array, not on what remains after offset; a read
                // past the end throws and the catch returns INVALID_ARGUMENTS.
                if (data.Length < 164)
                {
                    return CfgResultCode.INVALID_SECTION_SIZE; // Проверка минимального размера данных
                }

                // Layout, in BitConverter's machine byte order: Version at 0, timestamp at 4 (8
                // bytes), eight 32-bit offset and size fields from 12 to 40, ProgramName at 44 (50
                // bytes), ProgramVersion at 94 (20), ProjectName at 114 (50), ending at 164.
                Version = BitConverter.ToUInt32(data, offset);
                timestamp = BitConverter.ToUInt64(data, offset + 4);
                DeviceParamsOffset = BitConverter.ToUInt32(data, offset + 12);
                DeviceParamsSize = BitConverter.ToUInt32(data, offset + 16);
                TempSensorsParamsOffset = BitConverter.ToUInt32(data, offset + 20);
                TempSensorsParamsSize = BitConverter.ToUInt32(data, offset + 24);
                SensorGroupsParamsOffset = BitConverter.ToUInt32(data, offset + 28);
                SensorGroupsParamsSize = BitConverter.ToUInt32(data, offset + 32);
                SensorGroupsListOffset = BitConverter.ToUInt32(data, offset + 36);
                SensorGroupsListSize = BitConverter.ToUInt32(data, offset + 40);
                // Text fields are decoded as UTF-8 and trailing NUL padding is trimmed; a field
                // that fills its whole width has nothing trimmed.
                ProgramName = Encoding.UTF8.GetString(data, offset + 44, 50).TrimEnd('\0');
                ProgramVersion = Encoding.UTF8.GetString(data, offset + 94, 20).TrimEnd('\0');
                ProjectName = Encoding.UTF8.GetString(data, offset + 114, 50).TrimEnd('\0');

                return CfgResultCode.SUCCESS;
            }
            catch
            {
                return CfgResultCode.INVALID_ARGUMENTS;
            }
        }

        /// <summary>
        /// Recomputed offsets and sizes go only into the returned bytes; the header's offset and
        /// size properties keep their previous values, and Version is written from the property.
        /// </summary>
        public byte[] ToByteArray(uint version, DeviceConfig deviceConfig)
        {
            var data = new byte[0].Concat(BitConverter.GetBytes(Version)).ToArray();
            LastModified = DateTime.Now;
            // The header's own serialized length (164 bytes) is the offset of the first section,
            // since sections follow the header directly.
            uint sectionOffset = (uint)ToByteArray(version).Length;

            data = data.Concat(BitConverter.GetBytes(timestamp))
            .Concat(BitConverter.GetBytes(sectionOffset))
            .Concat(BitConverter.GetBytes((uint)deviceConfig.DeviceSettings.ToByteArray(version).Length)).ToArray();
            // Each section is serialized to learn its size, and the running offset grows by that
            // size: if device settings take 579 bytes, the next offset is 164 + 579 = 743.
            sectionOffset += (uint)deviceConfig.DeviceSettings.ToByteArray(version).Length;

            data = data
                .Concat(BitConverter.GetBytes(sectionOffset))
                .Concat(BitConverter.GetBytes((uint)deviceConfig.SensorsSettings.ToByteArray(version).Length)).ToArray();
            sectionOffset += (uint)deviceConfig.SensorsSettings.ToByteArray(version).Length;

            data = data
                .Concat(BitConverter.GetBytes(sectionOffset))
                .Concat(BitConverter.GetBytes((uint)deviceConfig.GroupSensors.ToByteArray(version).Length)).ToArray();
            sectionOffset += (uint)deviceConfig.GroupSensors.ToByteArray(version).Length;

            data = data
                .Concat(BitConverter.GetBytes(sectionOffset))
                .Concat(BitConverter.GetBytes((uint)deviceConfig.GroupSensorsSettings.ToByteArray(version).Length)).ToArray();

            data = data.Concat(GetFixedLengthBytes(ProgramName, 50)).ToArray();
            data = data.Concat(GetFixedLengthBytes(ProgramVersion, 20)).ToArray();
            data = data.Concat(GetFixedLengthBytes(ProjectName, 50)).ToArray();

            return data;
        }

        public byte[] ToByteArray(uint version)
        {
            // Writes the stored offset and size properties unchanged; its length serves as the
            // header size both in the other overload and in DeviceConfig.FromByteArray.
            var data = new byte[0].Concat(BitConverter.GetBytes(Version)).ToArray();
            LastModified = DateTime.Now;
            return data.Concat(BitConverter.GetBytes(timestamp))
                .Concat(BitConverter.GetBytes(DeviceParamsOffset))
                .Concat(BitConverter.GetBytes(DeviceParamsSize))
                .Concat(BitConverter.GetBytes(TempSensorsParamsOffset))
                .Concat(BitConverter.GetBytes(TempSensorsParamsSize))
                .Concat(BitConverter.GetBytes(SensorGroupsParamsOffset))
                .Concat(BitConverter.GetBytes(SensorGroupsParamsSize))
                .Concat(BitConverter.GetBytes(SensorGroupsListOffset))
                .Concat(BitConverter.GetBytes(SensorGroupsListSize))
                .Concat(GetFixedLengthBytes(ProgramName, 50))
                .Concat(GetFixedLengthBytes(ProgramVersion, 20))
                .Concat(GetFixedLengthBytes(ProjectName, 50))
                .ToArray();
        }

        /// <summary>
        /// Zero-pads the string to length bytes; an encoding longer than length is cut to length,
        /// and a multibyte UTF-8 character can be cut.
        /// </summary>
        private byte[] GetFixedLengthBytes(string value, int length)
        {
            var bytes = new byte[length];
            var encoded = Encoding.UTF8.GetBytes(value);
            Array.Copy(encoded, bytes, Math.Min(encoded.Length, length));
            return bytes;
        }
    }
}
