// Заглушка устройства Melissa: запуск сервера Modbus TCP для работы программы без прибора.
// Аргументы: [адрес, по умолчанию 127.0.0.1] [порт, по умолчанию 502] [идентификатор 154 или 155]
using System;
using System.Threading;

namespace MelissaDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 502;
            ushort id = args.Length > 2 ? ushort.Parse(args[2]) : (ushort)155;
            using (var server = new DeviceServer(new MelissaDevice(id), ip, port))
            {
                Console.WriteLine($"Melissa ({id}) слушает {ip}:{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
