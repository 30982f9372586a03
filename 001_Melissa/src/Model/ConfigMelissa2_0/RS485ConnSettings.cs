/*
 * Holds the RS485 serial settings and the IEC 101 enable flag. Each setter stores a changed value,
 * calls NotifyPropertyChanged with the property name, and then invokes AnyOptionChanged, which
 * SettingsProtocols forwards to its AnyChildChanged. Equal assignments raise nothing.
 */
using System;

namespace Melissa.Model.ConfigMelissa2_0
{
    public class RS485ConnSettings : Notifier
    {
        public Action AnyOptionChanged; // Общее событие для всех подклассов

        private byte addressModbus = 1;
        public byte AddressModbus
        {
            get => addressModbus;
            set
            {
                if (addressModbus != value)
                {
                    addressModbus = value;
                    NotifyPropertyChanged(nameof(AddressModbus));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Any int is accepted; no check limits the value to standard baud rates.
        /// </summary>
        private int baudRate = 115200;
        public int BaudRate
        {
            get => baudRate;
            set
            {
                if (baudRate != value)
                {
                    baudRate = value;
                    NotifyPropertyChanged(nameof(BaudRate));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Parity is kept as display text and compared with string != by value, so only an exact
        /// text match counts as unchanged; "нет" and "Нет" are different values.
        /// </summary>
        private string parity = "нет";
        public string Parity
        {
            get => parity;
            set
            {
                if (parity != value)
                {
                    parity = value;
                    NotifyPropertyChanged(nameof(Parity));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        private byte stopBits = 1;
        public byte StopBits
        {
            get => stopBits;
            set
            {
                if (stopBits != value)
                {
                    stopBits = value;
                    NotifyPropertyChanged(nameof(StopBits));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Unlike the private fields above, this field is public, so a direct write skips both the
        /// notification and AnyOptionChanged.
        /// </summary>
        public bool iec101Enabled;

        public bool Iec101Enabled
        {
            get => iec101Enabled;
            set
            {
                if (iec101Enabled != value)
                {
                    iec101Enabled = value;
                    NotifyPropertyChanged(nameof(Iec101Enabled));
                    AnyOptionChanged?.Invoke();
                }
            }
        }
    }
}
