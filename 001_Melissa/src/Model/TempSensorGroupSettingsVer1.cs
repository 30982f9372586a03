using System.Runtime.InteropServices;

namespace Melissa.Model
{
    /// <summary>
    /// Температурные настройки группы датчиков первой версии (43 байта)
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct TempSensorGroupSettingsVer1
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
        public byte[] groupName;    // название группы датчиков
        public byte dTmax;          // дельта Тмакс
        public byte tdTmax;         // время превышения дельта Тмакс
        public byte groupType;      // 0 - стандартная группа, 1 - пользовательская
    }
}
