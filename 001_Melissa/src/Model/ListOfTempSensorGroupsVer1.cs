/*
 * Same packed layout as ListOfTempSensorGroups: sensor and group count bytes, 32 two-byte group
 * offsets and a 64-byte list, 2 + 64 + 64 = 130 bytes.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Melissa.Model
{
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ListOfTempSensorGroupsVer1
    {
        public byte allSensorCount;
        public byte allGroupCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public ushort[] offsetSensorGroup;   // index - номер группы, размер массива 32 - максимальный размер возможного количества групп
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] listOfTempSensorGroups;
    }
}
