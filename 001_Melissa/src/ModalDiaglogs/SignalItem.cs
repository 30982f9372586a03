/*
 * One named alarm bit: a register address, a bit position in that 16-bit word, and a Value that
 * raises change notification only when it flips.
 */
using Melissa.Model;

namespace Melissa.ModalDiaglogs
{
    public class SignalItem : Notifier
    {
        public ushort Address { get; }
        public int Bit { get; }
        public string Name { get; }

        private bool _value;

        public bool Value
        {
            get => _value;
            set { if (_value != value) { _value = value; NotifyPropertyChanged(nameof(Value)); } }
        }

        public SignalItem(ushort address, int bit, string name)
        {
            Address = address; Bit = bit; Name = name;
        }
    }
}
