using System.Collections.Concurrent;
using System.IO.Ports;

namespace ModbusLib.Transport
{
    internal class TransportFactory
    {
        /// <summary>
        /// One transport per port name (for TCP, per address and port number) across the process,
        /// so all callers on a port share its lock and connection.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ITransport> instances = new ConcurrentDictionary<string, ITransport>();

        public static ITransport GetTcpTransport(string portName, int port)
        {
            // добавлять в список, если его нет, для TCP портов (ключ - адрес и номер порта)
            string key = portName + ":" + port;
            if (!instances.TryGetValue(key, out ITransport transport))
            {
                // фильтруем имя порта, для TCP - в нем точка есть, COM - не содержит
                if (portName.Contains("."))
                {
                    transport = new TcpTransport(portName, port);
                    instances.TryAdd(key, transport);
                }
                else
                {
                    transport = null;
                }
            }
            return transport;
        }

        /// <summary>
        /// Получение или создание нового экземпляра
        /// </summary>
        public static ITransport GetSerialTransport(string portName, int baudRate = 115200, Parity parity = Parity.None, StopBits stopBits = StopBits.One)
        {
            // добавлять в список, если его нет, для COM портов
            if (!instances.TryGetValue(portName, out ITransport transport))
            {
                // фильтруем имя порта, для TCP - в нем точка есть, COM - не содержит
                if (portName.StartsWith("COM"))
                {
                    transport = new SerialTransport(portName, baudRate, parity, stopBits);
                    instances.TryAdd(portName, transport);
                }
                else
                {
                    transport = null;
                }
            }
            else
                (transport as SerialTransport).ReinitSerialPort(baudRate, parity, stopBits);

            return transport;
        }

        public static ITransport GetBleTransport(ulong mac)
        {
            // The key is the MAC as 12 upper-case hex digits, e.g. 0x1A2B gives
            // "BLE:000000001A2B".
            var PortName = $"BLE:{mac:X12}";

            // добавлять в список, если его нет, для BLE устройств
            if (!instances.TryGetValue(PortName, out ITransport transport))
            {
                // A zero MAC gets no transport and null is returned.
                if (mac != 0)
                {
                    transport = new BleTransport(mac);
                    instances.TryAdd(PortName, transport);
                }
                else
                {
                    transport = null;
                }

            }

            return transport;
        }

        /// <summary>
        /// Closes the port only if it was still registered. After this the next Get call creates a
        /// new instance.
        /// </summary>
        public static void RemoveTransport(string portName)
        {
            // удаляем из списка, при закрытии порта
            if (instances.TryRemove(portName, out ITransport transport))
                transport.ClosePort();
        }
    }
}
