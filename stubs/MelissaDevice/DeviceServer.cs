// Заглушка устройства Melissa (прибор не воспроизводится): сервер Modbus TCP.
// Принимает кадры MBAP, отвечает из состояния MelissaDevice, каждый ответ одной записью,
// эхо номера транзакции и адреса (unit id). Длинные ответы функции 65 кладет в буфер сервера
// (0xF0/0xF1/0xF2).
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MelissaDevice
{
    public class DeviceServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Thread acceptThread;
        private volatile bool running = true;

        public MelissaDevice Device { get; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public DeviceServer(MelissaDevice device, string ip = "127.0.0.1", int port = 502)
        {
            Device = device;
            // IP-адрес прибора 2.0 (Ethernet 0, протокол IP) - адрес сервера, старший байт первым, как его читает IPParameters
            device.CommParameters[(1, 0, 2)] = IPAddress.Parse(ip).GetAddressBytes().Concat(new byte[13]).ToArray();
            listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            acceptThread = new Thread(AcceptLoop) { IsBackground = true };
            acceptThread.Start();
        }

        private void AcceptLoop()
        {
            while (running)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Состояние одного соединения: буфер длинного ответа
        /// </summary>
        private class Session
        {
            public byte[] Buffer;
            public byte BufferStatus;
        }

        private void Serve(TcpClient client)
        {
            var session = new Session();
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (running)
                    {
                        byte[] header = ReadExactly(stream, 7);
                        int length = (header[4] << 8) | header[5];
                        byte[] pdu = ReadExactly(stream, length - 1);
                        byte[] reply = Process(session, pdu);
                        byte[] frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        Array.Copy(reply, 0, frame, 7, reply.Length);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("соединение закрыто");
                read += n;
            }
            return buffer;
        }

        private byte[] Process(Session session, byte[] pdu)
        {
            byte function = pdu[0];
            try
            {
                lock (Device)
                {
                    switch ((MB_Functions)function)
                    {
                        case MB_Functions.MB_READ_HOLDING_REGISTERS:
                            {
                                // The Modbus specification limits a read to 1–125 registers and
                                // answers exception 3 outside that range. This stub serves any
                                // count.
                                ushort start = ModbusConvert.ToUInt16(pdu, 1), count = ModbusConvert.ToUInt16(pdu, 3);
                                byte[] reply = new byte[2 + count * 2];
                                reply[0] = function;
                                reply[1] = (byte)(count * 2);
                                ushort[] values = Device.ReadRegisters(start, count);
                                for (int i = 0; i < count; i++)
                                    ModbusConvert.PutBytes(reply, 2 + i * 2, values[i]);
                                return reply;
                            }
                        case MB_Functions.MB_WRITE_SINGLE_REGISTER:
                            Device.WriteRegisters(ModbusConvert.ToUInt16(pdu, 1), new[] { ModbusConvert.ToUInt16(pdu, 3) });
                            return pdu.Take(5).ToArray();
                        case MB_Functions.MB_WRITE_MULTIPLE_REGISTERS:
                            {
                                ushort start = ModbusConvert.ToUInt16(pdu, 1), count = ModbusConvert.ToUInt16(pdu, 3);
                                // The byte count at pdu[5] is not compared with count here. The
                                // Modbus specification requires it to equal twice the register
                                // count and answers exception 3 on a mismatch.
                                Device.WriteRegisters(start, Enumerable.Range(0, count).Select(i => ModbusConvert.ToUInt16(pdu, 6 + i * 2)).ToArray());
                                return pdu.Take(5).ToArray();
                            }
                        case MB_Functions.MB_USER_FUNCTION_65:
                            return UserFunction(session, (MB_SubFunctions)pdu[1], pdu.Skip(4).Take(pdu[3]).ToArray());
                        default:
                            return new byte[] { (byte)(function | 0x80), 1 };
                    }
                }
            }
            catch (ModbusException e)
            {
                return new byte[] { (byte)(function | 0x80), e.Code };
            }
        }

        private byte[] UserFunction(Session session, MB_SubFunctions sub, byte[] data)
        {
            byte status;
            byte[] payload;
            switch (sub)
            {
                case MB_SubFunctions.MB_OBTAINING_INFORMATION_ABOUT_SERVER_BUFFER:
                    if (session.Buffer == null)
                        throw new ModbusException(2);
                    payload = new byte[5];
                    payload[0] = session.BufferStatus;
                    ModbusConvert.PutBytes(payload, 1, session.Buffer.Length);
                    return UserReply(sub, 0, payload);
                case MB_SubFunctions.MB_READING_DATA_FROM_SERVER_BUFFER:
                    {
                        int offset = ModbusConvert.ToInt32(data, 0);
                        if (session.Buffer == null || offset + data[4] > session.Buffer.Length)
                            throw new ModbusException(2);
                        return UserReply(sub, 0, session.Buffer.Skip(offset).Take(data[4]).ToArray());
                    }
                case MB_SubFunctions.MB_NOTIFYING_SERVER_WHEN_READING_FROM_BUFFER_IS_COMPLETED:
                    session.Buffer = null;
                    return UserReply(sub, 0, new byte[0]);
                default:
                    (status, payload) = Device.UserFunction(sub, data);
                    break;
            }
            if (payload.Length > 254)
            {
                session.Buffer = payload;
                session.BufferStatus = status;
                return UserReply(sub, (byte)MB_SubFunctions.MB_OBTAINING_INFORMATION_ABOUT_SERVER_BUFFER, new byte[0]);
            }
            return UserReply(sub, status, payload);
        }

        private static byte[] UserReply(MB_SubFunctions sub, byte status, byte[] payload)
        {
            return new byte[] { (byte)MB_Functions.MB_USER_FUNCTION_65, (byte)sub, 0, (byte)(payload.Length + 1), status }
                .Concat(payload).ToArray();
        }

        public void Dispose()
        {
            running = false;
            listener.Stop();
        }
    }

    /// <summary>
    /// Ответ-исключение Modbus с кодом
    /// </summary>
    public class ModbusException : Exception
    {
        public byte Code { get; }

        public ModbusException(byte code) : base($"исключение Modbus {code}")
        {
            Code = code;
        }
    }
}
