/*
 * Packed sensor settings table: two pairs of uint function words for steps one and two, then 32
 * per-sensor records, matching the 32-sensor limit noted on the array.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Melissa.Model
{
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct TempSensorSettingsListVer1
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] ioFunctionsStep1;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] ioFunctionsStep2;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public TempSensorSettingsVer1[] tempSensorSettingsList;    // 32 sensors - максимальное число датчиков в G-211

    }
}
