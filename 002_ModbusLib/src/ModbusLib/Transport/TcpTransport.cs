/*
 * Carries Modbus TCP frames over a TcpClient connection. ExecutePduTransaction puts a 7-byte MBAP
 * header before the PDU, with the device address in its last byte as the unit id. It then reads
 * back the 6-byte reply header and the body it announces, checks the unit id and returns the rest
 * as the PDU. When not connected, the next send connects with a new TcpClient. A Mutex serialises
 * transactions, connecting and closing; its owning thread can take it again, so SendPackage can
 * call OpenPort while ExecutePduTransaction holds the lock.
 */
using ModbusLib.Utility;
using NLog;
using System;
using System.Net.Sockets;
using System.Linq;
using System.Threading;

namespace ModbusLib.Transport
{
    internal class TcpTransport : ITransport
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced when OpenPort connects again and set to null in ClosePort, always together with
        /// Stream.
        /// </summary>
        private TcpClient Client;
        private NetworkStream Stream;

        private readonly string hostname;
        private readonly int port;

        /// <summary>
        /// Written big-endian into the first two header bytes and incremented after every request;
        /// as a ushort it wraps from 65535 to 0.
        /// </summary>
        private ushort MbTcpTransactionId = 0;

        /// <summary>
        /// Pause in milliseconds after each transaction, taken before Unlock, so it also delays
        /// other callers sharing this connection.
        /// </summary>
        private int DelayBetweenPolls_ms = 20;

        // Mutex для обеспечения блокировки
        private readonly Mutex mutex = new Mutex();

        /// <summary>
        /// Stores the endpoint only; no connection is made until the first send.
        /// </summary>
        public TcpTransport(string hostname, int port)
        {
            this.hostname = hostname;
            this.port = port;
        }

        /// <summary>
        /// Тип транспортного уровня
        /// </summary>
        public TransportType Type
        {
            get { return TransportType.TCP; }
        }

        /// <summary>
        /// Имя порта
        /// </summary>
        public string GetPortName()
        {
            return $"{hostname}:{port}";
        }

        /// <summary>
        /// Блокировка транспорта
        /// </summary>
        public bool Lock()
        {
            return mutex.WaitOne(GetLockTimeout());
        }
        /// <summary>
        /// Разблокировка транспорта
        /// </summary>
        public void Unlock()
        {
            mutex.ReleaseMutex();
        }

        private int GetLockTimeout()
        {
            // Fixed at 1000 ms, whatever per-request timeout the caller passes to
            // ExecutePduTransaction.
            return 1000;
        }

        #region Transport Interface

        /// <summary>
        /// Открытие порта
        /// </summary>
        public bool OpenPort()
        {
            // Reports open only when Client.Connected is true. That property reflects the socket's
            // last I/O, so a lost connection is seen after a failed read or write, and the next
            // call reconnects. Errors while connecting are logged and give false.
            bool isOpen = false;
            if (Lock())
            {
                try
                {
                    if (Client != null && Client.Connected)
                    {
                        isOpen = true;
                    }
                    else
                    {
                        // Cleared before Connect, so if Connect throws, no stream from the old
                        // connection is left in place.
                        Stream = null;

                        Client = new TcpClient();
                        Client.Connect(hostname, port);

                        Stream = Client.GetStream();
                        Logger.Info(GetPortName() + " подключен");
                        isOpen = Client.Connected;
                    }
                }
                catch (Exception E)
                {
                    Logger.Error($"{GetPortName()} {E}");
                }
                Unlock();
            }
            return isOpen;
        }

        /// <summary>
        /// Состояние порта
        /// </summary>
        public bool IsOpenPort()
        {
            return Client?.Connected ?? false;
        }

        /// <summary>
        /// Закрытие порта
        /// </summary>
        public void ClosePort()
        {
            if (Lock())
            {
                try
                {
                    // разрываем соединение
                    if (Client.Connected)
                    {
                        Client.Close();
                        // The 100 ms pause after Close is taken while the lock is held.
                        Thread.Sleep(100);
                    }
                    Client.Dispose();
                }
                catch (Exception E)
                {
                    Logger.Error($"{GetPortName()} {E}");
                }
                // Cleared even when closing throws, so the next OpenPort always builds a new
                // connection.
                Client = null;
                Stream = null;

                Unlock();
            }
        }

        public void SetDelayBetweenPolls(int delayBetweenPolls_ms)
        {
            DelayBetweenPolls_ms = delayBetweenPolls_ms;
        }

        /// <summary>
        /// Выполнение транзакции
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="ReqPdu">PDU запроса</param>
        /// <param name="RspPdu">PDU ответа</param>
        /// <param name="Timeout_ms">таймаут [мс]</param>
        /// <returns>код результата выполнения транзакции</returns>
        public MB_ErrorCodes ExecutePduTransaction(byte address, byte[] ReqPdu, out byte[] RspPdu, int Timeout_ms)
        {
            RspPdu = null;

            MB_ErrorCodes result;

            if (Lock())
            {
                // The MBAP length counts the unit id byte plus the PDU: a 5-byte PDU gives 6, and
                // the whole frame is 6 + 6 = 12 bytes.
                int mbapLength = 1 /*address*/ + ReqPdu.Length;

                byte[] request = new byte[] { (byte)(MbTcpTransactionId >> 8), (byte)(MbTcpTransactionId), // transact id
                                                  0, 0,                                                    // proto id
                                                  0, 0,                                                    // data size
                                                  0                                                        // unit id
                                                };
                MbTcpTransactionId++;

                request[4] = (byte)(mbapLength >> 8);
                request[5] = (byte)(mbapLength);
                request[6] = address;

                request = new byte[0].Concat(request).Concat(ReqPdu).ToArray();

                result = SendPackage(request);
                if (result == MB_ErrorCodes.NO_ERROR)
                {
                    result = ReceivePackage(Timeout_ms, out byte[] reply);
                    if (result == MB_ErrorCodes.NO_ERROR)
                    {
                        // Read has already removed the 6-byte header, so the reply starts at the
                        // unit id; dropping that byte leaves the response PDU.
                        if (reply[0] == address)
                        {
                            RspPdu = new byte[reply.Length - 1];
                            Buffer.BlockCopy(reply, 1, RspPdu, 0, RspPdu.Length);
                        }
                        else
                        {
                            result = MB_ErrorCodes.WRONG_DEVICE_ADDRESS;
                        }
                    }
                }

                Thread.Sleep(DelayBetweenPolls_ms);
                Unlock();
            }
            else
            {
                result = MB_ErrorCodes.TX_ERR;
            }

            return result;
        }

        #endregion

        #region Send & Receive

        private MB_ErrorCodes SendPackage(byte[] buffer)
        {
            MB_ErrorCodes result = MB_ErrorCodes.NO_ERROR;
            // оправляем запрос
            try
            {
                // проверяем порт и подключаемся, если нужно
                if (OpenPort())
                {
                    // чистим буфер от данных пришедших не по запросу
                    DiscardInBuffer();
                    Stream.Write(buffer, 0, buffer.Length);
                    // The trace skips the transaction id, protocol id and length, showing only the
                    // unit id and PDU.
                    if (buffer.Length > 6)
                        Logger.Trace(GetPortName() + " Snd: " + BitConverter.ToString(buffer, 6));
                    else
                        Logger.Trace(GetPortName() + " Snd: " + BitConverter.ToString(buffer));
                }
                else
                {
                    result = MB_ErrorCodes.CONNECTION_ERROR;
                }
            }
            catch (Exception E)
            {
                result = MB_ErrorCodes.TX_ERR;
                Logger.Error($"{GetPortName()} {E}");
            }
            return result;
        }

        /// <summary>
        /// Drains data already waiting on the socket with a 1 ms read timeout, then restores the
        /// previous timeout. Any exception is ignored, so a failure here does not stop the send.
        /// This removes replies that arrived after an earlier request had already timed out.
        /// </summary>
        private void DiscardInBuffer()
        {
            try
            {
                if (Stream != null)
                {
                    byte[] buffer = new byte[4096];
                    int readTimeout = Stream.ReadTimeout;
                    Stream.ReadTimeout = 1;
                    while (Stream.DataAvailable)
                    {
                        Stream.Read(buffer, 0, buffer.Length);
                    }
                    Stream.ReadTimeout = readTimeout;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Modbus TCP frames carry no CRC, so no frame check is done here; only the body after the
        /// header is logged and returned.
        /// </summary>
        private MB_ErrorCodes ReceivePackage(int timeWaitResponse_ms, out byte[] buffer)
        {
            buffer = null;

            MB_ErrorCodes mb_error;
            try
            {
                mb_error = Read(out buffer, timeWaitResponse_ms);
            }
            catch (Exception E)
            {
                mb_error = MB_ErrorCodes.RX_ERR;
                Logger.Error($"{GetPortName()} {E}");
            }
            if (buffer?.Length > 0)
            {
                Logger.Trace(GetPortName() + " Rcv: " + BitConverter.ToString(buffer));
            }
            return mb_error;
        }

        /// <summary>
        /// Reads the 6-byte header, then as many bytes as the length field says. A size below 3
        /// yields a null buffer with RX_ERR.
        /// </summary>
        private MB_ErrorCodes Read(out byte[] buffer, int readTimeout)
        {
            buffer = null;

            MB_ErrorCodes result = MB_ErrorCodes.NO_ERROR;

            byte[] header = new byte[6];

            // The timeout applies to each Read call separately. When it expires, Read throws,
            // which ReceivePackage reports as RX_ERR, not RX_TIMEOUT.
            Stream.ReadTimeout = readTimeout;
            // A single Read can return fewer than 6 bytes even if more are on the way; that case
            // is reported as RX_TIMEOUT.
            int bytesRead = Stream.Read(header, 0, header.Length);

            if (bytesRead == header.Length)
            {
                // Big-endian length from bytes 4 and 5, counting unit id plus PDU; bytes 00 06
                // give a 6-byte body.
                int msg_size = (header[4] << 8) | header[5];

                // размер 3 - адрес + функция + результат
                if (msg_size >= 3)
                {
                    buffer = new byte[msg_size];

                    int received = 0;
                    // Loops because each Read may deliver only part of the body. A return of 0
                    // means the peer closed the connection, and the partial body is reported as
                    // RX_TIMEOUT.
                    while (received < buffer.Length)
                    {
                        int n = Stream.Read(buffer, received, buffer.Length - received);
                        if (n <= 0)
                            break;
                        received += n;
                    }
                    if (received < buffer.Length)
                        result = MB_ErrorCodes.RX_TIMEOUT;
                }
                else
                {
                    result = MB_ErrorCodes.RX_ERR;
                }
            }
            else
            {
                result = MB_ErrorCodes.RX_TIMEOUT;
            }
            return result;
        }
        #endregion
    }
}
