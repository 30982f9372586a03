namespace Melissa.Model
{
    /// <summary>
    /// Запись архива измерений: температуры всех датчиков на момент времени
    /// </summary>
    public class ArchiveMeasureSensors
    {
        public ulong recordNumber;
        /// <summary>Время записи, мс от 01.01.1970</summary>
        public ulong timeStemp;
        /// <summary>Смещение к времени записи, с</summary>
        public ulong timeOffset;
        /// <summary>Температура по индексу датчика, °C; -128 - нет данных</summary>
        public sbyte[] temperatureArray;
        public ushort Crc16;
    }
}
