using System.Runtime.InteropServices;

namespace Melissa.Model
{
    /// <summary>
    /// Заголовок журнала событий прибора первой версии (36 байт, см. ConfigContainerVer1.InitLogInfo)
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
    public struct MelissaLogInfoVer1
    {
        public uint version;
        public uint programmVersion;
        public uint recordSize;             // размер записи журнала
        public uint maxEventsCount;         // ёмкость журнала
        public uint eventsCount;            // записей в журнале
        public ulong lastRecordIndex;       // номер последней записи
        public ulong lastRecortimeStamp;    // время последней записи
    }
}
