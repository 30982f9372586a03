/*
 * Sends Modbus requests to one device through a transport (serial, BLE or TCP) and checks each
 * reply before returning data. The transport comes from a factory closure that each constructor
 * captures, and it is fetched on Connect or, failing that, on the first request. Every public
 * operation builds a request PDU and goes through Transaction, which adds the device address and
 * timeout, opens the link if needed and turns exception or mismatched replies into error codes.
 * Function 65 can take several frames (first request, buffer info, chunk reads, completion
 * notice), run under a lock so they stay one operation.
 */
using ModbusLib.Transport;
using ModbusLib.Utility;
using NLog;
using System;
using System.IO.Ports;
using System.Linq;

namespace ModbusLib
{
    /// <summary>
    /// Клиент Modbus: запросы программы к устройству через транспорт (COM, TCP, BLE)
    /// </summary>
    public class ModbusClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Largest chunk asked for in one buffer read; it also keeps the chunk length within the
        /// single count byte of the request.
        /// </summary>
        private const int MAX_BUFFER_READ = 240;

        private readonly Func<ITransport> getTransport;
        /// <summary>
        /// Key handed to TransportFactory.RemoveTransport: the port name, "BLE:" plus the MAC as 12
        /// hex digits, or "ip:port".
        /// </summary>
        private readonly string transportKey;
        private ITransport transport;
        private byte deviceAddress;
        private int readTimeout_ms = 1000;

        // многокадровый обмен - одна операция
        private readonly object exchangeLock = new object();

        public ModbusClient(byte deviceAddress, string portName, int baudRate, Parity parity, StopBits stopBits)
        {
            this.deviceAddress = deviceAddress;
            transportKey = portName;
            getTransport = () => TransportFactory.GetSerialTransport(portName, baudRate, parity, stopBits);
        }

        public ModbusClient(byte deviceAddress, ulong mac)
        {
            this.deviceAddress = deviceAddress;
            transportKey = $"BLE:{mac:X12}";
            getTransport = () => TransportFactory.GetBleTransport(mac);
        }

        /// <summary>
        /// deviceAddress is not set here, so TCP requests use address 0 until SetDeviceAddress is
        /// called.
        /// </summary>
        public ModbusClient(string ip, int port)
        {
            transportKey = ip + ":" + port;
            getTransport = () => TransportFactory.GetTcpTransport(ip, port);
        }

        /// <summary>
        /// Получение транспорта и открытие порта
        /// </summary>
        public bool Connect()
        {
            // The closure is called again on each Connect, so the factory decides whether an
            // existing transport is reused.
            transport = getTransport();
            return transport != null && transport.OpenPort();
        }

        /// <summary>
        /// Закрытие порта и освобождение транспорта
        /// </summary>
        public void Disconnect()
        {
            TransportFactory.RemoveTransport(transportKey);
            // Clearing the field makes the next Transaction call Connect again.
            transport = null;
        }

        public void SetDeviceAddress(byte deviceAddress)
        {
            this.deviceAddress = deviceAddress;
        }

        public void SetReadTimeout(int ms)
        {
            readTimeout_ms = ms;
        }

        /// <summary>
        /// Функция 0x03: чтение регистров, в ответе байты регистров (старший байт первым)
        /// </summary>
        public MB_ErrorCodes ReadHoldingRegisters(ushort startingAddress, ushort quantityRegisters, out byte[] bufferReceived)
        {
            bufferReceived = null;
            byte[] request = new byte[5];
            request[0] = (byte)MB_Functions.MB_READ_HOLDING_REGISTERS;
            ModbusConvert.PutBytes(request, 1, startingAddress);
            ModbusConvert.PutBytes(request, 3, quantityRegisters);

            MB_ErrorCodes result = Transaction(request, out byte[] reply);
            if (result == MB_ErrorCodes.NO_ERROR)
            {
                // Checks the byte count against the quantity asked for and against the real
                // length; for 3 registers reply[1] must be 6 and the reply 8 bytes. Above 127
                // registers quantity*2 can never equal the byte, so this always fails, and
                // bufferReceived stays null on any failure.
                if (reply.Length < 2 || reply[1] != quantityRegisters * 2 || reply.Length != 2 + reply[1])
                    return MB_ErrorCodes.ILLEGAL_DATA_LENGTH;
                // Drops the function code and byte count, leaving only register bytes.
                bufferReceived = reply.Skip(2).ToArray();
            }
            return result;
        }

        /// <summary>
        /// Функция 0x06: запись регистра, ответ - эхо запроса
        /// </summary>
        public MB_ErrorCodes WriteSingleRegisters(ushort registerAddress, ushort values)
        {
            byte[] request = new byte[5];
            request[0] = (byte)MB_Functions.MB_WRITE_SINGLE_REGISTER;
            ModbusConvert.PutBytes(request, 1, registerAddress);
            ModbusConvert.PutBytes(request, 3, values);

            MB_ErrorCodes result = Transaction(request, out byte[] reply);
            // A correct reply echoes all five request bytes, including function code, address and
            // value.
            if (result == MB_ErrorCodes.NO_ERROR && !reply.SequenceEqual(request))
                result = MB_ErrorCodes.BAD_RESPONSE;
            return result;
        }

        /// <summary>
        /// Функция 0x10: запись нескольких регистров
        /// </summary>
        public MB_ErrorCodes WriteMultipleRegisters(ushort startingAddress, ushort[] values)
        {
            // Layout: function, start address, register count, byte count, then two bytes per
            // value; 3 values give a 12-byte request with request[5] = 6.
            byte[] request = new byte[6 + values.Length * 2];
            request[0] = (byte)MB_Functions.MB_WRITE_MULTIPLE_REGISTERS;
            ModbusConvert.PutBytes(request, 1, startingAddress);
            ModbusConvert.PutBytes(request, 3, (ushort)values.Length);
            request[5] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++)
                ModbusConvert.PutBytes(request, 6 + i * 2, values[i]);

            MB_ErrorCodes result = Transaction(request, out byte[] reply);
            if (result == MB_ErrorCodes.NO_ERROR)
            {
                // The reply must be function, echoed start address and echoed count, 5 bytes in
                // all; each mismatch has its own code.
                if (reply.Length != 5)
                    result = MB_ErrorCodes.ILLEGAL_DATA_LENGTH;
                else if (ModbusConvert.ToUInt16(reply, 1) != startingAddress)
                    result = MB_ErrorCodes.WRITTEN_REGISTER_IS_NOT_EQUAL_SENT_REGISTER;
                else if (ModbusConvert.ToUInt16(reply, 3) != values.Length)
                    result = MB_ErrorCodes.NUMBER_OF_WRITTEN_REGISTERS_IS_NOT_EQUAL_SENT_REGISTERS;
            }
            return result;
        }

        /// <summary>
        /// Пользовательская функция 65. Длинный ответ читается из буфера сервера
        /// (0xF0 - информация, 0xF1 - чтение, 0xF2 - завершение).
        /// Статус ответа, отличный от 0, возвращается кодом ошибки вместе с данными.
        /// </summary>
        public MB_ErrorCodes ExecuteUserFunction(MB_SubFunctions subFuncCode, byte[] arrayForTX, out byte[] arrayRX)
        {
            // Only this method takes the lock, so two callers of it on one client cannot
            // interleave their frames.
            lock (exchangeLock)
            {
                MB_ErrorCodes result = UserFunctionFrame(subFuncCode, arrayForTX, out byte status, out arrayRX);
                if (result != MB_ErrorCodes.NO_ERROR)
                {
                    arrayRX = null;
                    return result;
                }

                // ответ помещен в буфер сервера
                if (status == (byte)MB_SubFunctions.MB_OBTAINING_INFORMATION_ABOUT_SERVER_BUFFER)
                {
                    result = ReadServerBuffer(out status, out arrayRX);
                    if (result != MB_ErrorCodes.NO_ERROR)
                    {
                        arrayRX = null;
                        return result;
                    }
                }
                // A non-zero final status is cast straight to an error code, while arrayRX keeps
                // whatever data came with it.
                return status == 0 ? MB_ErrorCodes.NO_ERROR : (MB_ErrorCodes)status;
            }
        }

        /// <summary>
        /// Чтение ответа из буфера сервера: [статус][длина u32], затем порции [смещение u32][кол-во]
        /// </summary>
        private MB_ErrorCodes ReadServerBuffer(out byte status, out byte[] data)
        {
            data = null;
            MB_ErrorCodes result = UserFunctionFrame(MB_SubFunctions.MB_OBTAINING_INFORMATION_ABOUT_SERVER_BUFFER, new byte[0], out status, out byte[] info);
            if (result != MB_ErrorCodes.NO_ERROR)
                return result;
            // The info frame's own status must be 0; its payload is the stored status in byte 0
            // and the total length in bytes 1 to 4.
            if (status != 0 || info.Length < 5)
                return MB_ErrorCodes.BAD_RESPONSE;
            status = info[0];
            uint length = ModbusConvert.ToUInt32(info, 1);

            byte[] buffer = new byte[length];
            uint offset = 0;
            while (offset < length)
            {
                // For a length of 500 the chunks are 240 at 0, 240 at 240 and 20 at 480; a length
                // of 0 skips the loop and returns an empty array.
                byte count = (byte)Math.Min(MAX_BUFFER_READ, length - offset);
                byte[] request = new byte[5];
                ModbusConvert.PutBytes(request, 0, offset);
                request[4] = count;
                result = UserFunctionFrame(MB_SubFunctions.MB_READING_DATA_FROM_SERVER_BUFFER, request, out byte partStatus, out byte[] part);
                if (result != MB_ErrorCodes.NO_ERROR)
                    return result;
                // Each chunk must come back with exactly the requested count, otherwise the copy
                // would leave gaps or overrun.
                if (partStatus != 0 || part.Length != count)
                    return MB_ErrorCodes.BAD_RESPONSE;
                Array.Copy(part, 0, buffer, offset, count);
                offset += count;
            }

            // The completion notice is sent even for an empty buffer, and if it fails the
            // collected data is dropped.
            result = UserFunctionFrame(MB_SubFunctions.MB_NOTIFYING_SERVER_WHEN_READING_FROM_BUFFER_IS_COMPLETED, new byte[0], out _, out _);
            if (result == MB_ErrorCodes.NO_ERROR)
                data = buffer;
            return result;
        }

        /// <summary>
        /// Один кадр функции 65: запрос [0x41][sub][0][N][данные], ответ [0x41][sub][0][N][статус][данные]
        /// </summary>
        private MB_ErrorCodes UserFunctionFrame(MB_SubFunctions subFuncCode, byte[] data, out byte status, out byte[] payload)
        {
            status = 0;
            payload = null;
            // Byte 3 holds the data length as one byte, so data longer than 255 bytes would not
            // match this header.
            byte[] request = new byte[] { (byte)MB_Functions.MB_USER_FUNCTION_65, (byte)subFuncCode, 0, (byte)data.Length }
                .Concat(data).ToArray();

            MB_ErrorCodes result = Transaction(request, out byte[] reply);
            if (result != MB_ErrorCodes.NO_ERROR)
                return result;
            // reply[3] counts the status byte plus payload, so it must be at least 1 and the reply
            // exactly 4 + reply[3] bytes; 9 bytes with reply[3] = 5 give a 4-byte payload.
            if (reply.Length < 5 || reply[1] != (byte)subFuncCode || reply[3] < 1 || reply.Length != 4 + reply[3])
                return MB_ErrorCodes.BAD_RESPONSE;
            status = reply[4];
            payload = reply.Skip(5).ToArray();
            return MB_ErrorCodes.NO_ERROR;
        }

        /// <summary>
        /// Транзакция PDU через транспорт; ответ-исключение переводится в код ошибки
        /// </summary>
        private MB_ErrorCodes Transaction(byte[] request, out byte[] reply)
        {
            reply = null;
            // Connects lazily, so a client used without Connect still works on its first request.
            if (transport == null && !Connect())
                return MB_ErrorCodes.CONNECTION_ERROR;

            MB_ErrorCodes result = transport.ExecutePduTransaction(deviceAddress, request, out reply, readTimeout_ms);
            if (result != MB_ErrorCodes.NO_ERROR)
                return result;
            if (reply == null || reply.Length < 1)
                return MB_ErrorCodes.BAD_RESPONSE;
            // An exception reply repeats the function code with the high bit set, e.g. 0x83 for a
            // 0x03 request.
            if (reply[0] == (request[0] | 0x80))
            {
                Logger.Debug($"{transport.GetPortName()} исключение Modbus {(reply.Length > 1 ? reply[1] : 0)}");
                // Exception code 2 gets its own code (read by the tests as an illegal address);
                // any other code, or none, becomes MODBUS_EXCEPTION.
                result = reply.Length > 1 && reply[1] == 2 ? MB_ErrorCodes.DL_ILLEGAL_DATA_ADDRESS : MB_ErrorCodes.MODBUS_EXCEPTION;
                reply = null;
            }
            else if (reply[0] != request[0])
            {
                result = MB_ErrorCodes.WRONG_FUNCTION_CODE;
                // The reply is cleared on every rejected frame, so callers see null rather than
                // partial data.
                reply = null;
            }
            return result;
        }
    }
}
