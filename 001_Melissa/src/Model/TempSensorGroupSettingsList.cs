/*
 * Packed settings block for sensor groups: two uint function words shared by all groups, 32
 * per-group settings structs, then two trailing single-byte values.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Melissa.Model
{
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct TempSensorGroupSettingsList
    {
        /* functions for all sensors group */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] ioFunctions;

        /* settings for each sensor group */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public TempSensorGroupSettings[] tempSensorGroupSettingsList;

        public byte maxT_G;
        public byte timeToSign_G;
    }
}
