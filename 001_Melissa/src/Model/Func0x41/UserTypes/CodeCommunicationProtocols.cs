namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Код коммуникационного протокола
    /// </summary>
    public enum CodeCommunicationProtocols
    {
        /// <summary>
        /// ModbusRTU
        /// </summary>
        ModbusRTU = 0,

        /// <summary>
        /// IEC101 СТред. v1
        /// </summary>
        IEC101Ver1 = 1,

        /// <summary>
        /// IP
        /// </summary>
        IP = 2,

        /// <summary>
        /// IEC104 СТред. v1
        /// </summary>
        IEC104Ver1 = 3,

        /// <summary>
        /// SNTP
        /// </summary>
        SNTP = 4,

        /// <summary>
        /// GOOSE
        /// </summary>
        GOOSE = 6,

        /// <summary>
        /// IPDHCP
        /// </summary>
        IPDHCP = 5,

        /// <summary>
        /// MODBUSTCP
        /// </summary>
        ModbusTCP = 9
    }
}
