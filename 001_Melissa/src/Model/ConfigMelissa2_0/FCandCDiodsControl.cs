/*
 * The constructor builds a fixed, ordered list of eleven TestDiods entries exposed through
 * TestDiodsList. Each entry pairs a display name with an Address and an OnlyRead flag. Writable
 * entries also carry one or two DiodsValues, each an Offset with the brush that marks it. Nothing
 * is read from or written to a device here.
 */
using ModbusLib;
using System.Collections.ObjectModel;
using System.Runtime;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Melissa.Model.ConfigMelissa2_0
{
    public class FCandCDiodsControl : Notifier
    {
        /// <summary>
        /// Only the constructor fills this list, and its order is the insertion order below.
        /// </summary>
        public ObservableCollection<TestDiods> TestDiodsList { get; set; } = new ObservableCollection<TestDiods>();

        public FCandCDiodsControl()
        {
            TestDiods item;

            // The five writable entries at Address 306 use Offsets 0 through 6 across their
            // values, so no two values on 306 share an Offset. The first two entries set no
            // StateBrush.
            item = new TestDiods() { Name = "Готов", Address = 306, OnlyRead = false };
            item.Values.Add(new DiodsValues() { Name = "Красный", Offset = 0, ColorCheck = Brushes.Red });
            item.Values.Add(new DiodsValues() { Name = "Зеленый", Offset = 1, ColorCheck = Brushes.Green });
            TestDiodsList.Add(item);
            item = new TestDiods() { Name = "Вызов", Address = 306, OnlyRead = false };
            item.Values.Add(new DiodsValues() { Name = "Красный", Offset = 2, ColorCheck = Brushes.Red });
            item.Values.Add(new DiodsValues() { Name = "Зеленый", Offset = 3, ColorCheck = Brushes.Green });
            TestDiodsList.Add(item);
            item = new TestDiods() { Name = "RS485", Address = 306, OnlyRead = false, StateBrush = Brushes.Red };
            item.Values.Add(new DiodsValues() { Name = "Красный", Offset = 4, ColorCheck = Brushes.Red });
            TestDiodsList.Add(item);
            item = new TestDiods() { Name = "Ethernet", Address = 306, OnlyRead = false, StateBrush = Brushes.Red };
            item.Values.Add(new DiodsValues() { Name = "Красный", Offset = 5, ColorCheck = Brushes.Red });
            TestDiodsList.Add(item);
            item = new TestDiods() { Name = "Bluetooth", Address = 306, OnlyRead = false, StateBrush = Brushes.Blue };
            item.Values.Add(new DiodsValues() { Name = "Синий", Offset = 6, ColorCheck = Brushes.Blue });
            TestDiodsList.Add(item);
            // The three outputs share Address 305, with Offsets 0, 1 and 2.
            item = new TestDiods() { Name = "ВЫХОД 1", Address = 305, OnlyRead = false, StateBrush = Brushes.Yellow };
            item.Values.Add(new DiodsValues() { Name = "Желтый", Offset = 0, ColorCheck = Brushes.Yellow });
            TestDiodsList.Add(item);
            item = new TestDiods() { Name = "ВЫХОД 2", Address = 305, OnlyRead = false, StateBrush = Brushes.Red };
            item.Values.Add(new DiodsValues() { Name = "Красный", Offset = 1, ColorCheck = Brushes.Red });
            TestDiodsList.Add(item);
            item = new TestDiods() { Name = "ВЫХОД 3", Address = 305, OnlyRead = false, StateBrush = Brushes.Red };
            item.Values.Add(new DiodsValues() { Name = "Красный", Offset = 2, ColorCheck = Brushes.Red });
            TestDiodsList.Add(item);
            // Read-only entries get no DiodsValues; the two entries at Address 307 differ only in
            // Name and StateBrush.
            item = new TestDiods() { Name = "ВХОД 1", Address = 304, OnlyRead = true, StateBrush = Brushes.Green };
            TestDiodsList.Add(item);
            item = new TestDiods() { Name = "Кнопка СБРОС", Address = 307, OnlyRead = true, StateBrush = Brushes.Red };
            TestDiodsList.Add(item);
            item = new TestDiods() { Name = "Кнопка BLUETOOTH", Address = 307, OnlyRead = true, StateBrush = Brushes.Blue };
            TestDiodsList.Add(item);
        }
    }
}
