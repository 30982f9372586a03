/*
 * Defines the fixed binary header of a device configuration image. One-byte packing keeps the
 * fields back to back: a version, a 64-bit timestamp and four offset/size pairs, followed by fixed
 * name and version byte fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Melissa.Model
{
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct DeviceHeader
    {
        public uint version;
        public UInt64 timestamp;
        public uint offsetOfDeviceConfig;
        public uint sizeOfDeviceConfig;
        public uint offsetOfTempSensorSettingsList;
        public uint sizeOfTempSensorSettingsList;
        public uint offsetOfListOfTempSensorGroups;
        public uint sizeOfListOfTempSensorGroups;
        public uint offsetOfListOfTempSensorGroupSettingsList;
        public uint sizeOfListOfTempSensorGroupSettingsList;
        /// <summary>
        /// The header size is 4 + 8 bytes, plus 32 for the offsets and sizes, plus 120 for the
        /// three byte arrays, giving 164 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
        public byte[] pProgramName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] pProgramVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
        public byte[] pProjectName;
    }
}
