/*
 * Holds the settings of one RS serial port as six single-byte fields and exchanges them with a
 * device over Modbus. Init decodes a reply buffer, and GetBytes encodes the same six bytes in the
 * same order. GetSystemParity and GetIntBaudrate translate the stored codes into System.IO.Ports
 * parity and a numeric baud rate. Func_0xFA requests the settings of port n and fills an RsConfig
 * from the reply; Func_0xFB sends GetBytes to write them.
 */
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
    public class RsConfig
    {
        public byte n = 0; //номер порта
        public RsBaudrateCode RsBaudrate; //Скорость порта
        public DataBits DataBits;//Биты данных
        public StopBits StopBits;//Стоп-биты
        public Parity Parity;//Чётность
        public byte Addr;//Адрес устройства

        public void Init(byte[] buf)
        {
            // Проверка на корректность входных данных
            if (buf == null || buf.Length < 6)
            {
                throw new ArgumentException("Invalid buffer length or null buffer.");
            }
            // Buffer layout: port number, baud code, data bits, stop bits, parity, device address.
            // Bytes after the sixth are ignored, and the enum casts accept any byte value without
            // checking it.
            n = buf[0];
            RsBaudrate = (RsBaudrateCode)buf[1];
            DataBits = (DataBits)buf[2];
            StopBits = (StopBits)buf[3];
            Parity = (Parity)buf[4];
            Addr = buf[5];
        }

        public System.IO.Ports.Parity GetSystemParity()
        {
            // Default and any unlisted parity code both map to no parity.
            switch (this.Parity)
            {
                case global::Melissa.Model.Func0x41.UserTypes.Parity.Default:
                    return System.IO.Ports.Parity.None;
                case global::Melissa.Model.Func0x41.UserTypes.Parity.Odd:
                    return System.IO.Ports.Parity.Odd;
                case global::Melissa.Model.Func0x41.UserTypes.Parity.Even:
                    return System.IO.Ports.Parity.Even;
                default:
                    return System.IO.Ports.Parity.None;
            }
        }
        public byte[] GetBytes()
        {
            // Same order as Init reads, so Init followed by GetBytes returns the first six bytes
            // of the buffer.
            return new byte[] { n, (byte)RsBaudrate, (byte)DataBits, (byte)StopBits, (byte)Parity, Addr,  };
        }

        public int GetIntBaudrate()
        {
            // An unknown baud code falls back to 115200.
            switch (RsBaudrate)
            {
                case RsBaudrateCode.Baud_2400:
                    return 2400;
                case RsBaudrateCode.Baud_4800:
                    return 4800;
                case RsBaudrateCode.Baud_9600:
                    return 9600;
                case RsBaudrateCode.Baud_14400:
                    return 14400;
                case RsBaudrateCode.Baud_19200:
                    return 19200;
                case RsBaudrateCode.Baud_38400:
                    return 38400;
                case RsBaudrateCode.Baud_57600:
                    return 57600;
                case RsBaudrateCode.Baud_115200:
                    return 115200;
                default: return 115200;
            }
        }

    }

    internal static class Func_0xFA
    {
        /// <summary>
        /// Функция получает настройки порта RS
        /// </summary>
        /// <param name="modbus"></param>
        /// <param name="n"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        internal static MB_ErrorCodes GetRsConfig(ModbusClient modbus, byte n, out RsConfig config)
        {
            config = new RsConfig();
            // The request payload is the port number alone. On a device error, config keeps its
            // defaults; a successful reply shorter than six bytes makes Init throw
            // ArgumentException.
            MB_ErrorCodes errorCode = modbus.ExecuteUserFunction(MB_SubFunctions.MB_READ_RS_485_INTERFACE_CONFIGURATION, new byte[] { n }, out byte[] data);
            if (errorCode == MB_ErrorCodes.NO_ERROR)
                config.Init(data);
            return errorCode;
        }
    }

    internal static class Func_0xFB
    {
        /// <summary>
        /// Функция записи RsConfig
        /// </summary>
        /// <param name="modbus"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        internal static MB_ErrorCodes SetRsConfig(ModbusClient modbus, RsConfig config)
        {
            byte[] data;
            // Any reply bytes are discarded; only the error code reaches the caller.
            MB_ErrorCodes errorCode = modbus.ExecuteUserFunction(MB_SubFunctions.MB_WRITING_RS_485_INTERFACE_CONFIGURATION, config.GetBytes(), out data);
            return errorCode;
        }
    }
}
