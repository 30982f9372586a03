/*
 * Holds the serial, Modbus address, network and search settings that a settings view binds to,
 * plus a value-and-label pair used to fill the baud-rate choices. Most setters store a value and
 * pass the property's name to NotifyPropertyChanged. The two Modbus address setters first clamp
 * their value to 1..247, and the four IP byte properties raise no notification. The same address
 * is also exposed as one packed uint, IpAddress, which is rebuilt from the bytes on each read.
 * SaveToRegistry and LoadFromRegistry copy the settings to and from values under
 * HKEY_CURRENT_USER\MT\MELISSA, and both silently drop any exception.
 */
using Melissa.Model;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melissa.ViewModel
{
    /// <summary>
    /// Пара значение-отоборажаемое имя 
    /// </summary>
    public class ValueAndDisplayName
    {
        /// <summary>
        /// Value is the number the entry stands for and DisplayName is the text shown for it; in
        /// BaudRateList both carry the same rate, e.g. 9600 and its label.
        /// </summary>
        public int Value { get; set; }
        public string DisplayName { get; set; }

        public ValueAndDisplayName(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }
    }
    /// <summary>
    /// Вью модель настроек соединения 
    /// </summary>
    public class ConnSettings : Notifier
    {
        /// <summary>
        /// Список скоростей 
        /// </summary>
        public List<ValueAndDisplayName> BaudRateList { get; set; } =
            new List<ValueAndDisplayName>()
            {
                new ValueAndDisplayName(4800, "4800 бод"),
                new ValueAndDisplayName(9600, "9600 бод"),
                new ValueAndDisplayName(14400, "14400 бод"),
                new ValueAndDisplayName(19200, "19200 бод"),
                new ValueAndDisplayName(38400, "38400 бод"),
                new ValueAndDisplayName(57600, "57600 бод"),
                new ValueAndDisplayName(115200, "115200 бод")
            };
        /// <summary>
        /// Список битов остановки 
        /// </summary>
        public List<int> StopBitsList { get; set; } = new List<int>() { 1, 2 };

        /// <summary>
        /// Список типов четности 
        /// </summary>
        public List<string> ParityList { get; set; } = new List<string>() { "нет", "нечет", "чет" };

        /// <summary>
        /// Скорость
        /// </summary>
        public int BaudRate
        {
            get { return baudRate; }
            set
            {
                // The notification is raised only when the rate really changes, so writing the
                // same value twice raises it once; StopBit, DataBit, Parity and ComPortName follow
                // the same pattern.
                if(baudRate!=value)
                {
                    baudRate = value;
                    NotifyPropertyChanged("BaudRate");
                }
            }
        }

        /// <summary>
        /// The default 115200 matches the last entry of BaudRateList.
        /// </summary>
        private int baudRate = 115200;

        /// <summary>
        /// Стоп бит
        /// </summary>
        public int StopBit
        {
            get { return stopBit; }
            set
            {
                if(stopBit!=value)
                {
                    stopBit = value;
                    NotifyPropertyChanged("StopBit");
                }
            }
        }
        private int stopBit = 1;
        /// <summary>
        /// Бит данных 
        /// </summary>
        public int DataBit
        {
            get { return dataBit; }
            set
            {
                if(dataBit!=value)
                {
                    dataBit = value;
                    NotifyPropertyChanged("DataBit");
                }
            }
        }
        private int dataBit = 8;
        /// <summary>
        /// Четность
        /// </summary>
        public int Parity
        {
            get { return parity; }
            set
            {
                if(parity!=value)
                {
                    parity = value;
                    NotifyPropertyChanged("Parity");
                }
            }
        }

        private int parity = 0;
        /// <summary>
        /// Минимальный адрес Modbus
        /// </summary>
        public int MinModbusAddr
        {
            get { return minModbusAddr; }
            set
            {
                // Clamps to 1..247 before storing: 0 becomes 1, 300 becomes 247, and 10 stays 10.
                int outValue = Math.Max(1, Math.Min(247, value));
                if(minModbusAddr!=outValue)
                {
                    minModbusAddr = outValue;
                }
                // Raised even when the clamped value equals the stored one, so after writing 300
                // while 247 is stored, listeners are still told to re-read the property and get
                // 247.
                NotifyPropertyChanged("MinModbusAddr");
            }
        }
        /// <summary>
        /// Максимальный адрес модбас 
        /// </summary>
        public int MaxModbusAddr
        {
            get { return maxModbusAddr; }
            set
            {
                // Uses the same clamping as MinModbusAddr; each bound is clamped on its own and
                // neither setter reads the other.
                int outValue = Math.Max(1, Math.Min(247, value));
                if(maxModbusAddr!=outValue)
                {
                    maxModbusAddr = outValue;
                }
                NotifyPropertyChanged("MaxModbusAddr");
            }
        }
        /// <summary>
        /// Both bounds start at 1, which lies inside the clamped range.
        /// </summary>
        private int minModbusAddr = 1;
        private int maxModbusAddr = 1;

        /// <summary>
        /// Имя ком порта 
        /// </summary>
        public string ComPortName
        {
            get { return comPortName; }
            set
            {
                if(comPortName!=value)
                {
                    comPortName = value;
                    NotifyPropertyChanged("ComPortName");
                }
            }
        }
        /// <summary>
        /// Starts null; SaveToRegistry writes an empty string in that case.
        /// </summary>
        private string comPortName;
        /// <summary>
        /// Автообновление rs232/rs457
        /// </summary>
        public bool IsNeedSearchRS
        {
            get { return isNeedSearchRS; }
            set
            {
                // Unlike the serial settings, these setters notify on every write, even when the
                // flag keeps its value.
                isNeedSearchRS = value;
                NotifyPropertyChanged("IsNeedSearchRS");
            }
        }
        /// <summary>
        /// Автообновление Eth
        /// </summary>
        public bool IsNeedSearchEth
        {
            get { return isNeedSearchEth; }
            set
            {
                isNeedSearchEth = value;
                NotifyPropertyChanged("IsNeedSearchEth");
            }
        }
        /// <summary>
        /// Автообновление Bt
        /// </summary>
        public bool IsNeedSearchBt
        {
            get { return isNeedSearchBt; }
            set
            {
                isNeedSearchBt = value;
                NotifyPropertyChanged("IsNeedSearchBt");
            }
        }

        /// <summary>
        /// All three searches start enabled.
        /// </summary>
        private bool isNeedSearchRS = true;
        private bool isNeedSearchEth = true;
        private bool isNeedSearchBt = true;
        /// <summary>
        /// Старший байт IP адреса
        /// </summary>
        public byte IpAddress_3 { get; set; }
        /// <summary>
        /// Второй байт IP адреса
        /// </summary>
        public byte IpAddress_2 { get; set; } = 1;
        /// <summary>
        /// Третий байт ip
        /// </summary>
        public byte IpAddress_1 { get; set; } = 168;
        /// <summary>
        /// Младший байт ip 
        /// </summary>
        public byte IpAddress_0 { get; set; } = 192;
        /// <summary>
        /// Свойст для обмена Ip адресом
        /// </summary>
        public uint IpAddress
        {
            get
            {
                // Packs the bytes with IpAddress_0 as the least significant byte and IpAddress_3
                // as the most significant. With the defaults 0, 1, 168 and 192, the result is
                // 65536 + 43008 + 192 = 108736 (0x0001A8C0). The cached field is overwritten from
                // the bytes on every read.
                ipAdress = (((uint)IpAddress_3 << 24) + (uint)(IpAddress_2 << 16) + (uint)(IpAddress_1 << 8) + (uint)IpAddress_0);
                return ipAdress;
            }
            set
            {
                // Splits the value back into bytes in the same way, with the low byte going to
                // IpAddress_0, so a read after a write returns the written value; no notification
                // is raised here.
                ipAdress = value;
                IpAddress_0 = (byte)value;
                IpAddress_1 = (byte)(value >> 8);
                IpAddress_2 = (byte)(value >> 16);
                IpAddress_3 = (byte)(value >> 24);

            }
        }
        /// <summary>
        /// Only a copy of the last packed or written value; the getter always rebuilds the result
        /// from the four byte properties.
        /// </summary>
        private uint ipAdress;
        /// <summary>
        /// Максимальное число адресов для просмотра в диалоге настроек 
        /// </summary>
        public int MaxCntAddress { get; set; } = 10;

        private uint countAddress = 1;
        /// <summary>
        /// Число проверяемых адресов в сети
        /// </summary>
        public uint CountAddress
        {
            get { return countAddress; }
            set
            {
                // Takes any uint and notifies on every write; no bound is applied here.
                countAddress = value;
                NotifyPropertyChanged("CountAddress");
            }
        }
        /// <summary>
        /// A relative path, which both methods open under Registry.CurrentUser.
        /// </summary>
        private const string RegistryPath = "MT\\MELISSA";

        /// <summary>
        /// Сохраняет настройки соединения в реестр Windows (HKEY_CURRENT_USER\MT\MELISSA).
        /// </summary>
        public void SaveToRegistry()
        {
            // Any exception, such as a denied write, is swallowed. Values written before the
            // failure stay in the registry and the rest are skipped.
            try
            {
                // CreateSubKey opens the key or creates it when it is missing, so the first save
                // also works when nothing is stored yet.
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("BaudRate", BaudRate, RegistryValueKind.DWord);
                    key.SetValue("StopBit", StopBit, RegistryValueKind.DWord);
                    key.SetValue("DataBit", DataBit, RegistryValueKind.DWord);
                    key.SetValue("Parity", Parity, RegistryValueKind.DWord);
                    key.SetValue("MinModbusAddr", MinModbusAddr, RegistryValueKind.DWord);
                    key.SetValue("MaxModbusAddr", MaxModbusAddr, RegistryValueKind.DWord);
                    // A null port name is replaced with an empty string, because the registry
                    // cannot store a null value.
                    key.SetValue("ComPortName", ComPortName ?? string.Empty, RegistryValueKind.String);
                    // Flags are stored as DWord 1 or 0; LoadFromRegistry reads any nonzero number
                    // back as true.
                    key.SetValue("IsNeedSearchRS", IsNeedSearchRS ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("IsNeedSearchEth", IsNeedSearchEth ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("IsNeedSearchBt", IsNeedSearchBt ? 1 : 0, RegistryValueKind.DWord);
                    // Сохраняем IP-адрес как строку "a.b.c.d"
                    string ipStr = string.Format("{0}.{1}.{2}.{3}", IpAddress_0, IpAddress_1, IpAddress_2, IpAddress_3);
                    key.SetValue("IpAddressString", ipStr, RegistryValueKind.String);
                    // CountAddress is cast to int so it can be stored as a DWord.
                    key.SetValue("CountAddress", (int)CountAddress, RegistryValueKind.DWord);
                }
            }
            catch
            {
                // Игнорируем ошибки записи в реестр (например, нет прав)
            }
        }

        /// <summary>
        /// Загружает настройки соединения из реестра Windows (HKEY_CURRENT_USER\MT\MELISSA).
        /// </summary>
        public void LoadFromRegistry()
        {
            // A value that cannot be converted, e.g. text stored under a numeric name, makes
            // Convert throw. Settings read before that point keep their new values, and the later
            // ones are skipped.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // OpenSubKey returns null when the key does not exist, e.g. before the first
                    // save; every setting then keeps its current value.
                    if(key == null) return;

                    // Each read passes the current value as the default, so a missing name leaves
                    // that setting unchanged. Assigning through the properties means the Modbus
                    // bounds are clamped again and change notifications fire.
                    BaudRate = Convert.ToInt32(key.GetValue("BaudRate", BaudRate));
                    // Если сохранена 2400 — принудительно использует 4800
                    if(BaudRate == 2400) BaudRate = 4800;
                    StopBit = Convert.ToInt32(key.GetValue("StopBit", StopBit));
                    DataBit = Convert.ToInt32(key.GetValue("DataBit", DataBit));
                    Parity = Convert.ToInt32(key.GetValue("Parity", Parity));
                    // A stored 0 or 500 is clamped by the setter to 1 or 247.
                    MinModbusAddr = Convert.ToInt32(key.GetValue("MinModbusAddr", MinModbusAddr));
                    MaxModbusAddr = Convert.ToInt32(key.GetValue("MaxModbusAddr", MaxModbusAddr));
                    // An empty string saved for a null port name comes back as an empty string,
                    // not null.
                    ComPortName = Convert.ToString(key.GetValue("ComPortName", ComPortName ?? string.Empty));
                    // Any nonzero stored number counts as true.
                    IsNeedSearchRS = Convert.ToInt32(key.GetValue("IsNeedSearchRS", IsNeedSearchRS ? 1 : 0)) != 0;
                    IsNeedSearchEth = Convert.ToInt32(key.GetValue("IsNeedSearchEth", IsNeedSearchEth ? 1 : 0)) != 0;
                    IsNeedSearchBt = Convert.ToInt32(key.GetValue("IsNeedSearchBt", IsNeedSearchBt ? 1 : 0)) != 0;
                    // Read as int and then converted to uint. A negative stored number makes
                    // Convert.ToUInt32 throw, and the catch swallows it, so the IP address is not
                    // loaded after that.
                    CountAddress = Convert.ToUInt32(Convert.ToInt32(key.GetValue("CountAddress", (int)CountAddress)));
                    // Загружаем IP-адрес из строки "a.b.c.d"
                    string ipStr = Convert.ToString(key.GetValue("IpAddressString", string.Format("{0}.{1}.{2}.{3}", IpAddress_0, IpAddress_1, IpAddress_2, IpAddress_3)));
                    // An empty or blank stored string leaves the four bytes unchanged.
                    if(!string.IsNullOrWhiteSpace(ipStr))
                    {
                        var parts = ipStr.Split('.');
                        if(parts.Length == 4 && parts.All(p => byte.TryParse(p, out _)))
                        {
                            IpAddress_0 = byte.Parse(parts[0]);
                            IpAddress_1 = byte.Parse(parts[1]);
                            IpAddress_2 = byte.Parse(parts[2]);
                            IpAddress_3 = byte.Parse(parts[3]);
                            // The four byte properties raise no change notification themselves, so
                            // these notifications refresh the four boxes bound to the bytes.
                            foreach (string name in new[] { "IpAddress_0", "IpAddress_1", "IpAddress_2", "IpAddress_3" })
                                NotifyPropertyChanged(name);
                        }
                    }
                }
            }
            catch
            {
                // Игнорируем ошибки чтения из реестра
            }
        }
    }
}
