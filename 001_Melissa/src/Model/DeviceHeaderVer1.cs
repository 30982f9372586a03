/*
 * Declares a header struct that matches DeviceHeader field for field, so both marshal to the same
 * packed 164-byte layout: a version, a timestamp, four offset/size pairs for the config blocks,
 * then 50-, 20- and 50-byte name fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Melissa.Model
{
    /// <summary>
    /// Pack = 1 puts the 64-bit timestamp straight after the 4-byte version, at byte 4 rather than
    /// a padded byte 8.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct DeviceHeaderVer1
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
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
        public byte[] pProgramName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] pProgramVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
        public byte[] pProjectName;
    }
}
