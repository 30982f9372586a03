/*
 * Holds the device self-diagnostic state as eleven ushort fault values and twelve bool checked
 * flags, each in a private field behind a property that calls NotifyPropertyChanged with its name.
 * Unlike the settings classes, no setter compares against the old value, so every assignment
 * notifies even when the value is unchanged. There is no AnyOptionChanged callback. The class only
 * stores what it is given: it does not interpret the fault numbers or link a fault to its flag.
 */
namespace Melissa.Model.ConfigMelissa2_0
{
    public class SelfDiagnostic : Notifier
    {

        private ushort _channel802_15_4Fault;
        /// <summary>
        /// Any ushort from 0 to 65535 is stored as given; nothing in this class treats 0 as "no
        /// fault" or restricts the value to 0 and 1.
        /// </summary>
        public ushort Channel802_15_4Fault
        {
            get { return _channel802_15_4Fault; }
            set
            {
                // There is no equality guard, so writing 0 over 0 still notifies; refreshing every
                // value re-announces every property.
                _channel802_15_4Fault = value;
                NotifyPropertyChanged(nameof(Channel802_15_4Fault));
            }
        }

        private ushort _bluetoothFault;
        public ushort BluetoothFault
        {
            get { return _bluetoothFault; }
            set
            {
                _bluetoothFault = value;
                NotifyPropertyChanged(nameof(BluetoothFault));
            }
        }

        /// <summary>
        /// AdcMkFault and the flag IsAdcMkChecked are separate fields, and setting one never
        /// changes the other.
        /// </summary>
        private ushort _adcMkFault;
        public ushort AdcMkFault
        {
            get { return _adcMkFault; }
            set
            {
                _adcMkFault = value;
                NotifyPropertyChanged(nameof(AdcMkFault));
            }
        }

        private ushort _powerSupplyFault;
        public ushort PowerSupplyFault
        {
            get { return _powerSupplyFault; }
            set
            {
                _powerSupplyFault = value;
                NotifyPropertyChanged(nameof(PowerSupplyFault));
            }
        }

        /// <summary>
        /// SubGFault, like each fault value, has its own setter and notification, so several faults
        /// changing at once produce one notification each.
        /// </summary>
        private ushort _subGFault;
        public ushort SubGFault
        {
            get { return _subGFault; }
            set
            {
                _subGFault = value;
                NotifyPropertyChanged(nameof(SubGFault));
            }
        }

        /// <summary>
        /// NorFault starts at 0, the ushort default, as do all fields in this class, since none has
        /// an initializer.
        /// </summary>
        private ushort _norFault;
        public ushort NorFault
        {
            get { return _norFault; }
            set
            {
                _norFault = value;
                NotifyPropertyChanged(nameof(NorFault));
            }
        }

        private ushort _rtcFault;
        public ushort RtcFault
        {
            get { return _rtcFault; }
            set
            {
                _rtcFault = value;
                NotifyPropertyChanged(nameof(RtcFault));
            }
        }

        /// <summary>
        /// This property is named DateTimeInvalid, while its flag is IsDateTimeChecked; nothing in
        /// the code joins the two.
        /// </summary>
        private ushort _dateTimeInvalid;
        public ushort DateTimeInvalid
        {
            get { return _dateTimeInvalid; }
            set
            {
                _dateTimeInvalid = value;
                NotifyPropertyChanged(nameof(DateTimeInvalid));
            }
        }

        private ushort _buttonFault;
        public ushort ButtonFault
        {
            get { return _buttonFault; }
            set
            {
                _buttonFault = value;
                NotifyPropertyChanged(nameof(ButtonFault));
            }
        }

        /// <summary>
        /// The write happens before the notification, so a listener that reads the property gets
        /// the new value.
        /// </summary>
        private ushort _nvmemFault;
        public ushort NvmemFault
        {
            get { return _nvmemFault; }
            set
            {
                _nvmemFault = value;
                NotifyPropertyChanged(nameof(NvmemFault));
            }
        }

        /// <summary>
        /// ConfigFault pairs by name with IsConfigChecked; IsConfigVersionChecked, at the end, has
        /// no fault value of its own.
        /// </summary>
        private ushort _configFault;
        public ushort ConfigFault
        {
            get { return _configFault; }
            set
            {
                _configFault = value;
                NotifyPropertyChanged(nameof(ConfigFault));
            }
        }

        /// <summary>
        /// The twelve flags use the same unguarded setter, so assigning true twice raises two
        /// notifications.
        /// </summary>
        private bool _isChannel802_15_4Checked;
        public bool IsChannel802_15_4Checked
        {
            get { return _isChannel802_15_4Checked; }
            set
            {
                _isChannel802_15_4Checked = value;
                NotifyPropertyChanged(nameof(IsChannel802_15_4Checked));
            }
        }

        private bool _isBluetoothChecked;
        public bool IsBluetoothChecked
        {
            get { return _isBluetoothChecked; }
            set
            {
                _isBluetoothChecked = value;
                NotifyPropertyChanged(nameof(IsBluetoothChecked));
            }
        }

        private bool _isAdcMkChecked;
        public bool IsAdcMkChecked
        {
            get { return _isAdcMkChecked; }
            set
            {
                _isAdcMkChecked = value;
                NotifyPropertyChanged(nameof(IsAdcMkChecked));
            }
        }

        /// <summary>
        /// Setting IsPowerSupplyChecked to false does not clear PowerSupplyFault, which keeps its
        /// stored number.
        /// </summary>
        private bool _isPowerSupplyChecked;
        public bool IsPowerSupplyChecked
        {
            get { return _isPowerSupplyChecked; }
            set
            {
                _isPowerSupplyChecked = value;
                NotifyPropertyChanged(nameof(IsPowerSupplyChecked));
            }
        }

        private bool _isSubGChecked;
        public bool IsSubGChecked
        {
            get { return _isSubGChecked; }
            set
            {
                _isSubGChecked = value;
                NotifyPropertyChanged(nameof(IsSubGChecked));
            }
        }

        private bool _isNorChecked;
        public bool IsNorChecked
        {
            get { return _isNorChecked; }
            set
            {
                _isNorChecked = value;
                NotifyPropertyChanged(nameof(IsNorChecked));
            }
        }

        /// <summary>
        /// The flag names end in Checked, but the class gives them no meaning beyond storage and
        /// notification.
        /// </summary>
        private bool _isRtcChecked;
        public bool IsRtcChecked
        {
            get { return _isRtcChecked; }
            set
            {
                _isRtcChecked = value;
                NotifyPropertyChanged(nameof(IsRtcChecked));
            }
        }

        private bool _isDateTimeChecked;
        public bool IsDateTimeChecked
        {
            get { return _isDateTimeChecked; }
            set
            {
                _isDateTimeChecked = value;
                NotifyPropertyChanged(nameof(IsDateTimeChecked));
            }
        }

        private bool _isButtonChecked;
        public bool IsButtonChecked
        {
            get { return _isButtonChecked; }
            set
            {
                _isButtonChecked = value;
                NotifyPropertyChanged(nameof(IsButtonChecked));
            }
        }

        /// <summary>
        /// The field is private, so unlike in EthernetSettings the value cannot be written without
        /// the notification.
        /// </summary>
        private bool _isNvmemChecked;
        public bool IsNvmemChecked
        {
            get { return _isNvmemChecked; }
            set
            {
                _isNvmemChecked = value;
                NotifyPropertyChanged(nameof(IsNvmemChecked));
            }
        }

        private bool _isConfigChecked;
        public bool IsConfigChecked
        {
            get { return _isConfigChecked; }
            set
            {
                _isConfigChecked = value;
                NotifyPropertyChanged(nameof(IsConfigChecked));
            }
        }

        /// <summary>
        /// This is the twelfth flag and the only one without a matching ushort fault property.
        /// </summary>
        private bool _isConfigVersionChecked;
        public bool IsConfigVersionChecked
        {
            get { return _isConfigVersionChecked; }
            set
            {
                _isConfigVersionChecked = value;
                NotifyPropertyChanged(nameof(IsConfigVersionChecked));
            }
        }
    }
}
