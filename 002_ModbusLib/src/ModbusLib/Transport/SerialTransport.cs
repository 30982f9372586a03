/*
 * Carries Modbus RTU frames over a serial port. ExecutePduTransaction wraps a PDU with the device
 * address and a CRC-16 and sends it. It then reads back a reply whose full length is worked out
 * from its first five bytes, checks the CRC and the address, and returns the reply PDU. One Mutex
 * serialises every transaction, open, close and reconfiguration on the port. The thread that holds
 * a .NET Mutex can take it again, so SendPackage can call OpenPort, and ReinitSerialPort can call
 * ClosePort and OpenPort, while the caller already holds the lock.
 */
using ModbusLib.Utility;
using NLog;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace ModbusLib.Transport
{
    internal class SerialTransport : ITransport
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor and kept for the object's lifetime; ReinitSerialPort
        /// changes its settings in place instead of replacing it.
        /// </summary>
        private readonly SerialPort Port;
        /// <summary>
        /// Pause in milliseconds after each transaction. It is taken while the lock is still held,
        /// so the next request on this port, from any caller, waits at least this long.
        /// </summary>
        private int DelayBetweenPolls_ms = 20;

        // Mutex для обеспечения блокировки
        private readonly Mutex mutex = new Mutex();

        /// <summary>
        /// Builds the port without opening it; SendPackage opens it through OpenPort on the first
        /// request. The 1000 ms read and 250 ms write timeouts also size the lock wait in
        /// GetLockTimeout.
        /// </summary>
        public SerialTransport(string portName, int baudRate = 115200, Parity parity = Parity.None, StopBits stopBits = StopBits.One)
        {
            Port = new SerialPort(portName)
            {
                BaudRate = baudRate,
                Parity = parity,
                StopBits = stopBits,
                ReadTimeout = 1000,
                WriteTimeout = 250
            };
        }

        /// <summary>
        /// Applies new line settings only when at least one differs from the current ones. It
        /// closes and reopens the port under the lock so that no transaction runs while the
        /// settings are half changed. If the lock is not obtained in time, the settings stay as
        /// they were and nothing is reported.
        /// </summary>
        public void ReinitSerialPort(int baudRate, Parity parity, StopBits stopBits)
        {
            if (Port != null)
            {
                if (Port.BaudRate != baudRate 
                    || Port.Parity != parity 
                    || Port.StopBits != stopBits)
                {
                    if (Lock())
                    {
                        try
                        {
                            ClosePort();

                            Port.BaudRate = baudRate;
                            Port.Parity = parity;
                            Port.StopBits = stopBits;

                            OpenPort();
                        }
                        finally
                        {
                            Unlock();
                        }
                    }
                }
            }
        }

        public TransportType Type 
        { 
            get { return TransportType.SERIAL; }
        }

        public string GetPortName() 
        { 
            return Port.PortName; 
        }

        /// <summary>
        /// Waits at most GetLockTimeout milliseconds and returns false if another thread still
        /// holds the port. The Mutex is owned by a thread and counts nested acquisitions, so each
        /// successful Lock must be matched by one Unlock on the same thread.
        /// </summary>
        public bool Lock()
        {
            return mutex.WaitOne(GetLockTimeout());
        }
        public void Unlock()
        {
            mutex.ReleaseMutex();
        }

        private int GetLockTimeout()
        {
            if (Port.ReadTimeout < 0 ||
                Port.WriteTimeout < 0) // любой таймаут отрицательный - бесконечное ожидание освобождения мьютекса
            {
                return -1;
            }

            // With the constructor's timeouts this is 1000 + 250 + 500 = 1750 ms: one read timeout
            // and one write timeout plus 500 ms.
            return Port.ReadTimeout + Port.WriteTimeout + 500;
        }

        #region Transport Interface

        /// <summary>
        /// Returns true if the port is already open or opens now. An exception from Open is logged
        /// and gives false, and so does failing to get the lock.
        /// </summary>
        public bool OpenPort()
        {
            bool isOpen = false;
            if (Lock())
            {
                try
                {
                    if (Port != null)
                    {
                        if (Port.IsOpen)
                        {
                            isOpen = true;
                        }
                        else
                        {
                            Port.Open();
                            Logger.Info($"{GetPortName()} {Port.BaudRate}:{Port.Parity}:{Port.DataBits}:{Port.StopBits}" +
                                $" (readTimeout {Port.ReadTimeout}, writeTimeout {Port.WriteTimeout})");
                            isOpen = true;
                        }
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

        public bool IsOpenPort()
        {
            // Reads the state without taking the lock, so another thread may open or close the
            // port right after this returns.
            return Port?.IsOpen ?? false;
        }

        /// <summary>
        /// Closes and disposes the port under the lock; a port that is not open is left as it is,
        /// and errors are only logged.
        /// </summary>
        public void ClosePort()
        {
            if (Lock())
            {
                try
                {
                    if (Port != null)
                    {
                        if (Port.IsOpen)
                        {
                            Port.Close();
                            Port.Dispose();
                            Logger.Info(GetPortName() + " закрытие порта");
                        }
                    }
                }
                catch (Exception E)
                {
                    Logger.Error($"{GetPortName()} {E}");
                }
                Unlock();
            }
        }

        public void SetDelayBetweenPolls(int delayBetweenPolls_ms)
        {
            DelayBetweenPolls_ms = delayBetweenPolls_ms;
        }

        /// <summary>
        /// Returns TX_ERR when the lock cannot be taken and CONNECTION_ERROR when there is no port.
        /// Otherwise it returns the code of the first stage that failed: send, receive, CRC or
        /// address. RspPdu is set only when the reply passes every check.
        /// </summary>
        public MB_ErrorCodes ExecutePduTransaction(byte address, byte[] ReqPdu, out byte[] RspPdu, int Timeout_ms)
        {
            MB_ErrorCodes result = MB_ErrorCodes.TX_ERR;

            RspPdu = null;

            // Two zero bytes are appended as room for the CRC; for a 5-byte PDU the frame is 1 + 5
            // + 2 = 8 bytes.
            byte[] request = new byte[0].Concat(new byte[] { address }).Concat(ReqPdu).Concat(new byte[2]).ToArray();    
            
            // The CRC covers the address and the PDU only, 6 of the 8 bytes in that example, and
            // is stored low byte first.
            ushort crc = Crc.Crc16(request, request.Length - 2);
            
            request[request.Length - 2] = (byte)(crc & 0x00FF);
            request[request.Length - 1] = (byte)((crc & 0xFF00) >> 8);

            if (Port != null)
            {
                if (Lock())
                {
                    try
                    {
                        result = SendPackage(request);
                        if (result == MB_ErrorCodes.NO_ERROR)
                        {
                            result = ReceivePackage(Timeout_ms, out byte[] reply);
                            if (result == MB_ErrorCodes.NO_ERROR)
                            {
                                // ReceivePackage has already checked the CRC. The PDU is the reply
                                // without its leading address and two trailing CRC bytes, so a
                                // 9-byte reply gives a 6-byte PDU.
                                if (reply[0] == address)
                                {
                                    RspPdu = new byte[reply.Length - 3];
                                    Buffer.BlockCopy(reply, 1, RspPdu, 0, RspPdu.Length);
                                }
                                else
                                {
                                    result = MB_ErrorCodes.WRONG_DEVICE_ADDRESS;
                                }
                            }
                        }
                        // Sleeping here, before Unlock, spaces out requests from every caller
                        // sharing this port, including after a send or receive error.
                        Thread.Sleep(DelayBetweenPolls_ms);
                    }
                    catch (Exception E)
                    {
                        Logger.Error($"{GetPortName()} {E}");
                    }
                    Unlock();
                }
                else
                {
                    result = MB_ErrorCodes.TX_ERR;
                }
            }
            else
            {
                result = MB_ErrorCodes.CONNECTION_ERROR;
            }

            return result;
        }

        #endregion

        #region Send & Receive

        /// <summary>
        /// Opens the port on demand, then discards any bytes already received. Late or unsolicited
        /// data, such as the tail of an earlier reply, is therefore not read as the answer to this
        /// request.
        /// </summary>
        private MB_ErrorCodes SendPackage(byte[] buffer)
        {
            MB_ErrorCodes result = MB_ErrorCodes.NO_ERROR;
            // оправляем запрос
            try
            {
                // проверяем порт и подключаемся, если нужно
                if (OpenPort())
                {
                    Port.DiscardInBuffer();
                    Port.Write(buffer, 0, buffer.Length);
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
        /// The CRC is checked only when Read returned NO_ERROR, so a timeout or bad header keeps
        /// its own code. The check runs over the whole buffer because a complete frame ends with
        /// its own CRC.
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
            if (mb_error == MB_ErrorCodes.NO_ERROR)
            {
                if (!Crc.CrcCheck(buffer, buffer.Length))
                {
                    mb_error = MB_ErrorCodes.WRONG_CRC;
                }
            }
            return mb_error;
        }

        /// <summary>
        /// Polls BytesToRead every millisecond in two stages: first until the 5-byte header has
        /// arrived, then until the rest of the length derived from it is buffered. In a do-while
        /// loop, continue jumps to the condition, so both stages end once readTimeout milliseconds
        /// have elapsed. Bytes beyond the computed length stay in the driver buffer until the next
        /// SendPackage discards them.
        /// </summary>
        private MB_ErrorCodes Read(out byte[] buffer, int readTimeout)
        {
            MB_ErrorCodes result = MB_ErrorCodes.NO_ERROR;

            bool firstStep = true;
            bool completed = false;
            int ResponseSize = 0;
            byte[] header = new byte[5];

            Stopwatch timer = new Stopwatch();
            timer.Start();
            do
            {
                int bytesToRead = Port.BytesToRead;
                if (firstStep)
                {
                    // 1 шаг - ждем пока не соберется 5 байт или ошибка функции - по этим байтам определим размер ответного пакета
                    if (bytesToRead < 5)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    else
                    {
                        firstStep = false;
                        Port.Read(header, 0, 5);
                        // по принятым 5 байтам определим размер ответа, если определить не получилось - разбираем как ошибку
                        if (!TryGetResponseLength(header, ref ResponseSize))
                        {
                            // An unrecognised header ends the loop with completed set, so the
                            // timeout code below does not overwrite BAD_RESPONSE. The buffer then
                            // holds just the five header bytes, because ResponseSize 0 is raised
                            // to 5 below.
                            result = MB_ErrorCodes.BAD_RESPONSE;
                            completed = true;
                            break;
                        }
                        Thread.Sleep(1);
                    }
                }
                else
                {
                    // 2 шаг - собираем пакет до расчетного размера
                    if (bytesToRead < ResponseSize - 5)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    else
                    {
                        // пакет собрался - выходим
                        completed = true;
                        break;
                    }
                }
            }
            while (timer.ElapsedMilliseconds <= readTimeout);

            if (!completed)
            {
                // генерируем ошибку "таймаут" (если пакет не собрался, то с CRC что-то не так будет, ошибку не затираем)
                result = MB_ErrorCodes.RX_TIMEOUT;
            }

            timer.Stop();

            // Fewer than five bytes arrived in time. Whatever is buffered, possibly nothing, is
            // returned with RX_TIMEOUT, and no CRC check follows.
            if (firstStep)
            {
                int count = Port.BytesToRead;
                buffer = new byte[count];

                Port.Read(buffer, 0, count);
            }
            else
            {
                int bytesToRead = Port.BytesToRead;

                ResponseSize = ResponseSize <= 5 ? 5 : ResponseSize; // 5 - минимальный размер пакета, должно проверяться до вызова. тут страхуемся

                // собралось меньше расчетного размера - берем только фактически полученные данные
                ResponseSize = ResponseSize <= bytesToRead + 5 ? ResponseSize : bytesToRead + 5;

                // Example: an expected 13-byte reply with only 4 of its remaining 8 bytes buffered
                // gives a 9-byte buffer, reported as RX_TIMEOUT.
                buffer = new byte[ResponseSize];
                header.CopyTo(buffer, 0);
                Port.Read(buffer, 5, ResponseSize - 5);
            }

            return result;
        }

        /// <summary>
        /// Computes the full RTU reply length, CRC included, from the first five bytes, where
        /// header[1] is the function code. A function code outside the switch leaves the size at 0,
        /// and the method returns false.
        /// </summary>
        private bool TryGetResponseLength(byte[] header, ref int ResponseSize)
        {
            ResponseSize = 0;

            if (header == null || header.Length < 5)
            {
                return false;
            }

            MB_Functions function = (MB_Functions)header[1];

            if ((header[1] & 0x80) != 0)
            {
                // An exception reply has the high bit set on the function code. It is address,
                // function, exception code and two CRC bytes, 5 bytes in all.
                ResponseSize = 5;
            }
            else
            {
                switch (function)
                {
                    case MB_Functions.MB_READ_COILS:
                    case MB_Functions.MB_READ_DISCRETE_INPUTS:
                    case MB_Functions.MB_READ_HOLDING_REGISTERS:
                    case MB_Functions.MB_READ_INPUT_REGISTERS:
                        // header[2] is the data byte count. A count of 4 gives 1 + 1 + 1 + 4 + 2
                        // CRC = 9.
                        ResponseSize = 5 + header[2]; //address + type + sizeQty* + remains
                        break;
                    case MB_Functions.MB_WRITE_SINGLE_COIL:
                    case MB_Functions.MB_WRITE_SINGLE_REGISTER:
                    case MB_Functions.MB_WRITE_MULTIPLE_REGISTERS:
                        // 1 + 1 + 4 + 2: address, function, four echoed bytes and the CRC.
                        ResponseSize = 8; //address + type + 4
                        break;
                    case MB_Functions.MB_USER_FUNCTION_65:
                        // For function 65 the length depends on header[4]; a value of 10 gives 17
                        // bytes.
                        ResponseSize = 7 + header[4]; //address + type + sizeQty* + remains
                        break;
                }
            }
            return ResponseSize != 0;
        }
        #endregion

        /// <summary>
        /// The finalizer closes and disposes the port when the object is collected, if the object
        /// still has a port.
        /// </summary>
        ~SerialTransport()
        {
            if (Port != null)
            {
                Port.Close();
                Port.Dispose();
                Logger.Info(GetPortName() + " закрытие порта");
            }
        }
    }
}
