using System.Runtime.InteropServices;

namespace Melissa.Model
{
    /// <summary>
    /// Настройки групп датчиков первой версии: как TempSensorGroupSettingsList без maxT_G и
    /// timeToSign_G (1384 байта)
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct TempSensorGroupSettingsListVer1
    {
        /* functions for all sensors group */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] ioFunctions;

        /* settings for each sensor group */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public TempSensorGroupSettingsVer1[] tempSensorGroupSettingsList;
    }
}
