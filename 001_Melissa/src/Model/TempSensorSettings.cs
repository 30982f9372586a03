/*
 * Packed per-sensor record: two 2-byte fields, a 32-bit serial number and an 8-byte address, 2 + 2
 * + 4 + 8 = 16 bytes per sensor with Pack = 1.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Melissa.Model
{
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct TempSensorSettings
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Tmax_st;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] tTmax_st;
        public uint serialNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] extAddr;
    }
}
