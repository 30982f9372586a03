/*
 * Bindable items for a diode test view. A TestDiods holds a name, an address, a state byte with a
 * colour derived from it, and a collection of DiodsValues. Each DiodsValues has an offset, a
 * checked flag and its own colour. Changes are announced through Notifier so bound controls
 * refresh.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace Melissa.Model.ConfigMelissa2_0
{
    public class TestDiods : Notifier
    {
        public TestDiods() { }
        public string Name { get; set; } = "Test";
        public ushort Address { get; set; }
        ObservableCollection<DiodsValues> values = new ObservableCollection<DiodsValues>();
        public ObservableCollection<DiodsValues> Values { get => values; set => values = value; } 
        byte state;
        public byte State 
        {
            get => state;
            set
            {
                state = value;
                NotifyPropertyChanged("State");
                // StateBrush is derived from State, so bindings on the colour must be notified as
                // well.
                NotifyPropertyChanged("StateBrush");
            }
        }
        Brush stateBrush = Brushes.Red;

        public Brush StateBrush
        {
            get
            {
                // While the stored brush is still Brushes.Red, the colour follows State: 1 gives
                // red, 2 green, 3 yellow and anything else red. Once another brush is assigned,
                // that brush is returned regardless of State.
                if(stateBrush == Brushes.Red)
                {
                    if (State == 0x01)
                        return Brushes.Red;
                    if (State == 0x02)
                        return Brushes.Green;
                    if (State == 0x03)
                        return Brushes.Yellow;
                }
                return stateBrush;
            }
            set
            {
                stateBrush = value;
                NotifyPropertyChanged("StateBrush");
            }
        }
        public bool OnlyRead { get; set; }


    }
    public class DiodsValues : Notifier
    {
        public DiodsValues() { }
        public string Name { get; set; } = "Test";
        public byte Offset { get; set; }
        bool isChecked;
        public bool IsChecked { get => isChecked; set { isChecked = value; NotifyPropertyChanged("IsChecked"); } }
        Brush colorCheck = Brushes.Red;
        /// <summary>
        /// The colour is set separately and does not change with IsChecked.
        /// </summary>
        public Brush ColorCheck { get => colorCheck; set { colorCheck = value; NotifyPropertyChanged("ColorCheck"); } }
    }
}
