using System;
using Modbus.Utility;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    ///Класс описывающий информацию о журнале
    /// </summary>
    public class JournalInformation
    {
        /// <summary>
        ///DWORD – версия структуры данных.
        /// </summary>
        public uint StructVershion;

        /// <summary>
        ///DWORD – версия программного обеспечения.
        /// </summary>
        public uint VershionPO;

        /// <summary>
        ///DWORD – размер одной записи в байтах
        /// </summary>
        public uint RecordSize;

        /// <summary>
        ///DWORD – максимальное количество записей в памяти.
        /// </summary>
        public uint RecordMaxCount;

        /// <summary>
        /// DWORD – количество записей всего
        /// </summary>
        public uint RecordCount;

        /// <summary>
        /// DWORD – идентификатор последней записи журнала
        /// </summary>
        public uint LastRecordId;

        /// <summary>
        ///DDWORD – время последней записи журнала
        /// </summary>
        public DateTime LastRecordTime;

        /// <summary>
        /// байты данных
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public JournalInformation(byte[] data, int offset = 0)
        {
            // Fields are read in fixed order from offset: six 4-byte DWORDs, then one 8-byte time,
            // 32 bytes in all, so data needs at least offset + 32 bytes.
            int i = offset;
            StructVershion = (uint)Convert.GetDWordInd(data, i);
            i += 4;
            VershionPO = (uint)Convert.GetDWordInd(data, i);
            i += 4;
            RecordSize = (uint)Convert.GetDWordInd(data, i);
            i += 4;
            RecordMaxCount = (uint)Convert.GetDWordInd(data, i);
            i += 4;
            RecordCount = (uint)Convert.GetDWordInd(data, i);
            i += 4;
            LastRecordId = (uint)Convert.GetDWordInd(data, i);
            i += 4;

            // Time is stored as a Unix time value in 8 bytes at offset + 24.
            ulong time = Convert.GetDDWordInd(data, i);
            LastRecordTime = Convert.FromUnixTime(time) ;
            // The final increment leaves i at offset + 32 but is not returned; callers must add 32
            // themselves.
            i += 8;
            
        }

        

    }
}
