namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Параметры интерфейса RS-485 (5 байт): коды скорости, бит данных, стоп-бит, чётности
    /// (как в RsConfig) и маска протоколов.
    /// </summary>
    public class RS485Parameters : IParam
    {
        public byte BaudRateCode { get; set; }
        public byte DataBitsCode { get; set; }
        public byte StopBitsCode { get; set; }
        public byte ParityCode { get; set; }
        public byte Protocols { get; set; }

        public void FromByteArray(byte[] bytes, int offset)
        {
            BaudRateCode = bytes[offset];
            DataBitsCode = bytes[offset + 1];
            StopBitsCode = bytes[offset + 2];
            ParityCode = bytes[offset + 3];
            Protocols = bytes[offset + 4];
        }

        public byte[] ToByteArray()
        {
            return new byte[] { BaudRateCode, DataBitsCode, StopBitsCode, ParityCode, Protocols };
        }
    }
}
