/*
 * Packed struct for the sensor-to-group table: two count bytes, 32 two-byte group offsets and a
 * 64-byte list, 130 bytes in all.
 */
using System.Runtime.InteropServices;

namespace Melissa.Model

{
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ListOfTempSensorGroups
    {
        public byte allSensorCount;
        public byte allGroupCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public ushort[] offsetSensorGroup;   // index - номер группы, размер массива 32 - максимальный размер возможного количества групп
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] listOfTempSensorGroups;
    }
}
