using System;

namespace ModbusLib.Transport
{
    /// <summary>
    /// Тип транспортного уровня
    /// </summary>
    public enum TransportType : int
    {
        SERIAL = 0,
        TCP = 1,
        BLE = 2,
    };

    /// <summary>
    /// Implementations serialise each ExecutePduTransaction with their own lock, so one instance
    /// may be shared by several callers.
    /// </summary>
    internal interface ITransport
    {
        /// <summary>
        /// Тип транспортного уровня
        /// </summary>
        TransportType Type { get; }
        /// <summary>
        /// Имя порта
        /// </summary>
        string GetPortName();

        /// <summary>
        /// Открытие порта
        /// </summary>
        bool OpenPort();

        /// <summary>
        /// Состояние порта
        /// </summary>
        bool IsOpenPort();

        /// <summary>
        /// Закрытие порта
        /// </summary>
        void ClosePort();

        /// <summary>
        /// Pause in ms after each transaction, taken while the transport is still locked.
        /// </summary>
        void SetDelayBetweenPolls(int DelayBetweenPolls_ms);

        /// <summary>
        /// Выполнение транзакции
        /// </summary>
        /// <param name="address">адрес абонента</param>
        /// <param name="ReqPdu">PDU запроса</param>
        /// <param name="RspPdu">PDU ответа</param>
        /// <param name="Timeout_ms">таймаут [мс]</param>
        /// <returns>код результата выполнения транзакции</returns>
        MB_ErrorCodes ExecutePduTransaction(byte address, byte[] ReqPdu, out byte[] RspPdu, int Timeout_ms);
    }
}
