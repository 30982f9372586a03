namespace ModbusLib.Utility
{
    /// <summary>
    /// Типы получаемых данных
    /// </summary>
    public enum SwapFormat
    {
        /// <summary>
        /// Big Endian
        /// </summary>
        BigEndian = 0,
        /// <summary>
        /// Little Endian
        /// </summary>
        LittleEndian = 1,
        /// <summary>
        /// Big Endian Byte Swap
        /// </summary>
        BigEndianByteSwap = 3,
        /// <summary>
        /// Little Endian Byte Swap
        /// </summary>
        LittleEndianByteSwap = 4
    };
}
