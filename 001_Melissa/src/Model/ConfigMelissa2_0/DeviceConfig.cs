/*
 * Holds a whole configuration image as five sections (header, device settings, sensor settings,
 * sensor groups and group settings) and converts it to and from bytes. FromByteArray parses the
 * sections in that fixed order. It moves forward by the length each parsed section re-serializes
 * to, not by the offsets stored in the header. ToByteArray joins the sections in the same order,
 * lets the header compute offsets and sizes from the other sections, and appends a checksum from
 * Crc.crc16. Both methods must keep the same section order for an image to read back.
 */
using System;
using System.Linq;
using static Melissa.Model.ConfigMelissa2_0.DeviceSettings;
using static Melissa.Model.ConfigMelissa2_0.SensorsSettings;
using static Melissa.Model.ConfigMelissa2_0.GroupSensors;
using static Melissa.Model.ConfigMelissa2_0.GroupSensorsSettings;
using Melissa.Helpers;

namespace Melissa.Model.ConfigMelissa2_0
{
    public class DeviceConfig
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public const int MAX_SENSORS = 64;
        public const int MAX_GROUPS = 64;

        public Header Header { get; set; } = new Header();

        public DeviceSettings DeviceSettings { get; set; } = new DeviceSettings();

        public SensorsSettings SensorsSettings { get; set; } = new SensorsSettings();

        public GroupSensors GroupSensors { get; set; } = new GroupSensors();

        public GroupSensorsSettings GroupSensorsSettings { get; set; } = new GroupSensorsSettings();

        public DeviceConfig() { }

        public CfgResultCode FromByteArray(byte[] data, int offset, int length)
        {
            // Rejects a window that runs past the array: with data.Length 50, offset 10 and length
            // 100, only 40 bytes remain, so INVALID_FILE_SIZE is returned before any parsing.
            if ((data.Length - offset) < length){
                Logger.Fatal($"Что то не так data.Length ={data.Length} offset = {offset}");
                return CfgResultCode.INVALID_FILE_SIZE; // Предотвращение выхода за границы
            }

            try
            {
                // Each section is handed all bytes from currentOffset to the end of data, so the
                // length argument only bounds the check above.
                int currentOffset = offset;

                // Header
                CfgResultCode result = Header.FromByteArray(data, currentOffset, data.Length - currentOffset);
                if (result != CfgResultCode.SUCCESS)
                    return result;

                // Header.ToByteArray also stamps LastModified with the current time, so the
                // timestamp just read is restored afterwards.
                var lastModified = Header.LastModified;
                currentOffset += Header.ToByteArray(Header.Version).Length;
                Header.LastModified = lastModified;

                // DeviceSettings
                result = DeviceSettings.FromByteArray(data, currentOffset, data.Length - currentOffset);
                if (result != CfgResultCode.SUCCESS)
                    return result;

                // The advance relies on each section serializing back to exactly as many bytes as
                // it consumed; if the sizes differ, every later section is read from the wrong
                // place.
                currentOffset += DeviceSettings.ToByteArray(Header.Version).Length;

                // SensorsSettings
                result = SensorsSettings.FromByteArray(data, currentOffset, data.Length - currentOffset);
                if (result != CfgResultCode.SUCCESS)
                    return result;

                currentOffset += SensorsSettings.ToByteArray(Header.Version).Length;

                // GroupSensors
                result = GroupSensors.FromByteArray(data, currentOffset, data.Length - currentOffset);
                if (result != CfgResultCode.SUCCESS)
                    return result;

                currentOffset += GroupSensors.ToByteArray(Header.Version).Length;

                // GroupSensorsSettings
                result = GroupSensorsSettings.FromByteArray(data, currentOffset, data.Length - currentOffset);
                if (result != CfgResultCode.SUCCESS)
                    return result;
                return CfgResultCode.SUCCESS;
            }
            catch(Exception ex) 
            {
                Logger.Fatal(ex);
            };
            // Any exception thrown while parsing is logged and reported as INVALID_FILE_SIGNATURE
            // instead of being rethrown.
            return CfgResultCode.INVALID_FILE_SIGNATURE;
        }

        public byte[] ToByteArray(uint version = 1)
        {
            byte[] data = new byte[0];
            data = data.Concat(Header.ToByteArray(version,this)).ToArray();
            data = data.Concat(DeviceSettings.ToByteArray(version)).ToArray();
            data = data.Concat(SensorsSettings.ToByteArray(version)).ToArray();
            data = data.Concat(GroupSensors.ToByteArray(version)).ToArray();
            data = data.Concat(GroupSensorsSettings.ToByteArray(version)).ToArray();
            // The checksum covers the header and all four sections, and its bytes are appended in
            // the machine's byte order via BitConverter.
            Crc crc = new Crc();
            var crcVal = crc.crc16(data, (uint)data.Length);
            data = data.Concat(BitConverter.GetBytes(crcVal)).ToArray();
            return data;
        }
    }
}
