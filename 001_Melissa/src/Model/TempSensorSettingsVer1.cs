/*
 * Fixed binary layout of temperature sensor settings for marshaling; Pack = 1 removes padding, so
 * the struct occupies 2 + 2 + 4 + 8 = 16 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Melissa.Model
{
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct TempSensorSettingsVer1
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Tmax_st;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] tTmax_st;
        public UInt32 serialNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] extAddr;
    }
}
