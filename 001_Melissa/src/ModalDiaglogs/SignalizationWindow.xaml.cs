/*
 * Shows warning and alarm flags read from a Modbus device, grouped for display. BuildCatalog
 * builds the fixed groups once, each item naming a register address and bit through the mapper
 * functions. Once the window loads, a dispatcher timer calls ReadAnalogOutputSignals every second.
 * It reads the register array on a pool thread, maps array indexes to register addresses and, on
 * the UI thread, sets every item's Value from its bit. SignalGroup then updates HasActive.
 * OnClosed stops the timer.
 */
using ModbusLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace Melissa.ModalDiaglogs
{
    /// <summary>
    /// Логика взаимодействия для SignalizationWindow.xaml
    /// </summary>
    public partial class SignalizationWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Read straight from the global device view model; the window raises no change
        /// notification for it.
        /// </summary>
        public bool IsDebug => Global.deviceVM_2.Debug;
        /// <summary>
        /// Starts true and raises PropertyChanged through the window's own INotifyPropertyChanged
        /// implementation.
        /// </summary>
        public bool ShowOnlyActive
        {
            get => _showOnlyActive;
            set
            {
                if (_showOnlyActive != value)
                {
                    _showOnlyActive = value;
                    OnPropertyChanged(nameof(ShowOnlyActive));
                }
            }
        }
        
        public static void ShowSignalizationWindow()
        {
            var dlg = new SignalizationWindow
            {
                Owner = Application.Current?.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // ShowDialog blocks the caller until the window closes, while the dispatcher timer
            // keeps ticking inside the modal loop.
            dlg.ShowDialog(); // можно Show(), если нужно немодально
        }
        public ObservableCollection<SignalGroup> WarningGroups { get; } = new ObservableCollection<SignalGroup>();
        public ObservableCollection<SignalGroup> AlarmGroups { get; } = new ObservableCollection<SignalGroup>();

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so each tick starts a read from there.
        /// </summary>
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer();
        /// <summary>
        /// Set on the UI thread and cleared on a pool thread, hence volatile; it blocks a new read
        /// while one is still running.
        /// </summary>
        private volatile bool _isReading = false;
        private bool _showOnlyActive = true;
        public SignalizationWindow()
        {
            InitializeComponent();
            DataContext = this;

            // The catalog must exist before the first read, because ApplyBits only updates items
            // already in the groups.
            BuildCatalog();
            _pollTimer.Interval = TimeSpan.FromSeconds(1);
            // A tick calls the same entry point as the first read, so the _isReading guard skips
            // ticks that arrive while a read is unfinished.
            _pollTimer.Tick += (s, e) => ReadAnalogOutputSignals();

            this.Loaded += (s, e) =>
            {
                // первичное чтение + запуск таймера
                ReadAnalogOutputSignals();
                // Starting after the first read means the next read comes about one second later.
                _pollTimer.Start();
            };
        }
        protected override void OnClosed(System.EventArgs e)
        {
            // Stopping the timer prevents further ticks after the window is gone.
            _pollTimer.Stop(); // останавливаем опрос
            base.OnClosed(e);
        }
        #region ====== Каталог адресов (по описанию) ======
        private void BuildCatalog()
        {
            // 1) Предупреждения (WARN)
            var g_global_warn = new SignalGroup("Глобальные флаги");
            // The global warning bit and the global alarm bit below share register 332 (bits 1 and
            // 0). Register 348 bit 2 carries the fault flag.
            g_global_warn.Items.Add(new SignalItem(332, 1, "Предупредительная сигнализация"));
            g_global_warn.Items.Add(new SignalItem(348, 2, "Мелисса — неисправность"));
            WarningGroups.Add(g_global_warn);

            var g_tmax1 = new SignalGroup("Tмакс 1 ст — по датчикам");
            for (int s = 1; s <= 64; s++)
            {
                // Only the even bit is used for stage 1; the odd bit of the same pair feeds the
                // stage 2 alarm group.
                var (addr, bitEven, bitOdd) = MapTmax(s);
                g_tmax1.Items.Add(new SignalItem(addr, bitEven, $"Tмакс 1 ст — Датчик {s}"));
            }
            WarningGroups.Add(g_tmax1);

            var g_dtmax = new SignalGroup("dTмакс — по группам");
            for (int gidx = 1; gidx <= 64; gidx++)
            {
                (ushort addr, int bit) = MapBy16(gidx, 328);
                g_dtmax.Items.Add(new SignalItem(addr, bit, $"dTмакс — Группа {gidx}"));
            }
            WarningGroups.Add(g_dtmax);

            var g_warn_d = new SignalGroup("Перегрев (предупреждение) — по датчикам");
            for (int s = 1; s <= 64; s++)
            {
                // Warning bits span registers 332 to 336, starting at bit 2 of 332 because bits 0
                // and 1 hold the global flags.
                var (addr, bit) = MapWarn(s);
                g_warn_d.Items.Add(new SignalItem(addr, bit, $"Датчик {s} — перегрев (предупреждение)"));
            }
            WarningGroups.Add(g_warn_d);

            var g_rel = new SignalGroup("Относительный перегрев — по группам");
            for (int gidx = 1; gidx <= 64; gidx++)
            {
                var (addr, bit) = MapRelativeGroup(gidx);
                g_rel.Items.Add(new SignalItem(addr, bit, $"Группа {gidx} — относительный перегрев"));
            }
            WarningGroups.Add(g_rel);

            var g_off_d = new SignalGroup("Нет связи — по датчикам");
            for (int s = 1; s <= 64; s++)
            {
                var (addr, bit) = MapNoLinkSensor(s);
                g_off_d.Items.Add(new SignalItem(addr, bit, $"Датчик {s} — нет связи"));
            }
            WarningGroups.Add(g_off_d);

            var g_off_b40 = new SignalGroup("Нет связи (через логику B40m) — по датчикам");
            for (int s = 1; s <= 64; s++)
            {
                // These 64 items fill registers 352 to 355, the start of the second block that
                // ToRegisterMap loads.
                var (addr, bit) = MapBy16(s, SECOND_BLOCK_BASE);
                g_off_b40.Items.Add(new SignalItem(addr, bit, $"Датчик {s} — нет связи (B40m)"));
            }
            WarningGroups.Add(g_off_b40);

            var g_dtamb = new SignalGroup("dTemp окр. — по датчикам");
            for (int s = 1; s <= 64; s++)
            {
                // Registers 356 to 359; the group below uses 360 to 363, the last of the 12
                // second-block words.
                var (addr, bit) = MapBy16(s, 356);
                g_dtamb.Items.Add(new SignalItem(addr, bit, $"Датчик {s} — dTemp окр."));
            }
            WarningGroups.Add(g_dtamb);

            var g_tamb = new SignalGroup("Превышение окр. — по датчикам");
            for (int s = 1; s <= 64; s++)
            {
                var (addr, bit) = MapBy16(s, 360);
                g_tamb.Items.Add(new SignalItem(addr, bit, $"Датчик {s} — превышен. окр."));
            }
            WarningGroups.Add(g_tamb);



            var g_global_alm = new SignalGroup("Глобальные флаги");
            g_global_alm.Items.Add(new SignalItem(332, 0, "Сигнализация перегрева"));
            AlarmGroups.Add(g_global_alm);

            var g_tmax2 = new SignalGroup("Tмакс 2 ст — по датчикам");
            for (int s = 1; s <= 64; s++)
            {
                var (addr, bitEven, bitOdd) = MapTmax(s);
                g_tmax2.Items.Add(new SignalItem(addr, bitOdd, $"Tмакс 2 ст — Датчик {s}"));
            }
            AlarmGroups.Add(g_tmax2);

            var g_alm_d = new SignalGroup("Перегрев (авария) — по датчикам");
            for (int s = 1; s <= 64; s++)
            {
                var (addr, bit) = MapAlarm(s);
                g_alm_d.Items.Add(new SignalItem(addr, bit, $"Датчик {s} — перегрев (авария)"));
            }
            AlarmGroups.Add(g_alm_d);
        }
        #endregion

        #region ====== Чтение/разбор/применение ======
        /// <summary>
        /// The device data is two blocks: 29 words from 320 through 348, then words from 352 on.
        /// Registers 349 to 351 are not in the array.
        /// </summary>
        private const ushort BASE_ADDR = 0x140; // 320
        private const int BASE_LEN = 29;        // слова от 320..348
        private const ushort SECOND_BLOCK_BASE = 0x160; // 352

        /// <summary>
        /// Can be called from the Loaded handler and the timer; the flag check and set both happen
        /// on the UI thread, so two calls cannot pass the check together.
        /// </summary>
        public void ReadAnalogOutputSignals()
        {
            if (_isReading) return;
            _isReading = true;

            Task.Run(() =>
            {
                try
                {
                    MB_ErrorCodes err = Global.deviceVM_2.modbusMelissa.GetAnalogOutSignalsArray(out ushort[] data);
                    // On a read error the items keep their previous values and the finally block
                    // still clears the flag.
                    if (err != MB_ErrorCodes.NO_ERROR || data == null)
                         return;

                    // The map is built on the pool thread; only the writes to Value go through the
                    // dispatcher.
                    var regs = ToRegisterMap(data);

                    // Value changes raise PropertyChanged that bound UI and SignalGroup.HasActive
                    // react to, so they are applied on the UI thread. Invoke waits until they are
                    // done.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ApplyBits(WarningGroups, regs);
                        ApplyBits(AlarmGroups, regs);
                    });
                }
                finally
                {
                    // Cleared in finally so an exception or early return cannot leave polling
                    // blocked for good.
                    _isReading = false;
                }
            });
        }

        // Соответствие индексов массива регистрам:
        // data[0] -> 320 (0x140), ... data[28] -> 348 (0x15C),
        // data[29] -> 352 (0x160), ... data[40] -> 363
        private static Dictionary<ushort, ushort> ToRegisterMap(ushort[] data)
        {
            // A short array fills only the addresses it covers, e.g. 30 words give 320 to 348 plus
            // 352 alone.
            var dict = new Dictionary<ushort, ushort>(BASE_LEN + 8);
            for (int i = 0; i < BASE_LEN && i < data.Length; i++)
                dict[(ushort)(BASE_ADDR + i)] = data[i];

            // At most 12 second-block words are kept, data[29] to data[40]; longer arrays are
            // ignored past that.
            for (int i = 0; i < 12 && (BASE_LEN + i) < data.Length; i++)
                dict[(ushort)(SECOND_BLOCK_BASE + i)] = data[BASE_LEN + i];

            return dict;
        }

        private static void ApplyBits(IEnumerable<SignalGroup> groups, Dictionary<ushort, ushort> regs)
        {
            // A missing address reads as false. Example: word 0x0005 at bit 2 gives (5 >> 2) & 1 =
            // 1, so Value becomes true.
            foreach (var g in groups)
                foreach (var it in g.Items)
                    it.Value = regs.TryGetValue(it.Address, out ushort w) && ((w >> it.Bit) & 0x01) != 0;
        }
        #endregion
        #region ====== МАППЕРЫ (как договорились) ======
        // 1..8 → 0x140 (320): пары битов 0..15
        // 9..16 → 0x141 (321)
        // 17..24 → 0x142 (322)
        // 25..32 → 0x143 (323)
        // 33..40 → 0x144 (324)
        // 41..48 → 0x145 (325)
        // 49..56 → 0x146 (326)
        // 57..64 → 0x147 (327)

        // Восемь датчиков × два бита в слове: чётный бит — 1 ст, нечётный — 2 ст
        private static (ushort addr, int bitEven, int bitOdd) MapTmax(int sensor)
        {
            // Example: sensor 11 gives idx 10, word 320 + 1 = 321, pos 2, bits 4 (stage 1) and 5
            // (stage 2).
            int idx = sensor - 1;
            int baseIdx = idx / 8;   // 0..7
            int pos = idx % 8;       // 0..7
            ushort addr = (ushort)(BASE_ADDR + baseIdx);
            int bitEven = pos * 2;
            int bitOdd = pos * 2 + 1;
            return (addr, bitEven, bitOdd);
        }

        // 16 индексов в слове (bit0..bit15), слова начиная с baseAddr
        private static (ushort addr, int bit) MapBy16(int index /*1..64*/, ushort baseAddr)
        {
            // Example: index 20 with base 328 gives word 329 and bit 3; indexes 1 to 64 span four
            // words.
            int baseIdx = (index - 1) / 16; // 0..3
            int bit = (index - 1) % 16;     // 0..15
            return ((ushort)(baseAddr + baseIdx), bit);
        }

        // WARN: 0x14C..0x150 (332..336)
        private static (ushort addr, int bit) MapWarn(int sensor)
        {
            // Sensors 1 to 14 start at bit 2 of 332, e.g. sensor 1 maps to bit 2, sensor 15 to 333
            // bit 0, sensor 64 to 336 bit 1.
            if (sensor <= 14) return ((ushort)0x14C, 2 + (sensor - 1));              // 332, bit2..15
            if (sensor <= 30) return ((ushort)0x14D, sensor - 15);            // 333, bit0..15
            if (sensor <= 46) return ((ushort)0x14E, sensor - 31);            // 334, bit0..15
            if (sensor <= 62) return ((ushort)0x14F, sensor - 47);            // 335, bit0..15
            return ((ushort)0x150, sensor - 63);                                 // 336, bit0..1
        }

        // ALARM: 0x150..0x154 (336..340)
        private static (ushort addr, int bit) MapAlarm(int sensor)
        {
            // Same layout as MapWarn moved four words up, so word 336 holds warning sensors 63 and
            // 64 in bits 0 and 1 and alarm sensors 1 to 14 in bits 2 to 15.
            if (sensor <= 14) return ((ushort)0x150, 2 + (sensor - 1));              // 336, bit2..15
            if (sensor <= 30) return ((ushort)0x151, sensor - 15);            // 337, bit0..15
            if (sensor <= 46) return ((ushort)0x152, sensor - 31);            // 338, bit0..15
            if (sensor <= 62) return ((ushort)0x153, sensor - 47);            // 339, bit0..15
            return ((ushort)0x154, sensor - 63);                                 // 340, bit0..1
        }

        // Относительный перегрев — 16 групп в слове: 0x154..0x158
        private static (ushort addr, int bit) MapRelativeGroup(int group)
        {
            // Values outside 1 to 64 throw; group 14 maps to 340 bit 15 and group 63 to 344 bit 0.
            if (group < 1 || group > 64) throw new ArgumentOutOfRangeException(nameof(group));
            if (group <= 14) return ((ushort)0x154, group + 1);
            else if (group <= 30) return ((ushort)0x155, group - 15);
            else if (group <= 46) return ((ushort)0x156, group - 31);
            else if (group <= 62) return ((ushort)0x157, group - 47);
            else return ((ushort)0x158, group - 63);
        }

        // "Нет связи" по датчикам
        // 1–14 -> 0x158[2..15]
        // 15–30 -> 0x159
        // 31–46 -> 0x15A
        // 47–62 -> 0x15B
        // 63–64 -> 0x15C[0..1]
        private static (ushort addr, int bit) MapNoLinkSensor(int sensor)
        {
            // Word 344 bits 0 and 1 belong to relative groups 63 and 64, so link loss starts at
            // bit 2; sensor 64 ends at 348 bit 1.
            if (sensor < 1 || sensor > 64) throw new ArgumentOutOfRangeException(nameof(sensor));
            if (sensor <= 14) return ((ushort)0x158, sensor + 1);   // 0x158[2..15]
            else if (sensor <= 30) return ((ushort)0x159, sensor - 15);                    // 0x159[0..15]
            else if (sensor <= 46) return ((ushort)0x15A, sensor - 31);                    // 0x15A[0..15]
            else if (sensor <= 62) return ((ushort)0x15B, sensor - 47);                    // 0x15B[0..15]
            else return ((ushort)0x15C, sensor - 63);                                 // 0x15C[0..1]
        }
        #endregion

        private void CloseButtonClick(object sender, RoutedEventArgs e) => DialogResult = false;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
