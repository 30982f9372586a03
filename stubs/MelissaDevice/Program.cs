// Заглушка устройства Melissa: два устройства Modbus TCP для работы программы без прибора -
// Melissa 1.0 на 127.0.0.1 и Melissa 2.0 на 127.0.0.2.
// Аргументы: [порт, по умолчанию 502] [файл конфигурации 1.0] [файл конфигурации 2.0]
using System;
using System.Threading;

namespace MelissaDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 502;
            var melissa1 = args.Length > 1 ? MelissaDevice.FromFile(154, args[1]) : new MelissaDevice(154);
            var melissa2 = args.Length > 2 ? MelissaDevice.FromFile(155, args[2]) : new MelissaDevice(155);
            using (var server1 = new DeviceServer(melissa1, "127.0.0.1", port))
            using (var server2 = new DeviceServer(melissa2, "127.0.0.2", port))
            {
                Console.WriteLine($"Melissa 1.0: 127.0.0.1:{server1.Port}, Melissa 2.0: 127.0.0.2:{server2.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
