/*
 * Holds three Bluetooth settings, an on/off flag, a disconnect timeout and a device name. Each is
 * kept behind a setter that stores a changed value and then calls NotifyPropertyChanged with the
 * property's name. Assigning an equal value does nothing.
 */
namespace Melissa.Model.ConfigMelissa2_0
{
    public class BtSettings : Notifier
    {
        /// <summary>
        /// Bluetooth включен
        /// </summary>
        private bool btEnabled;
        public bool BtEnabled
        {
            get => btEnabled;
            // Unlike the Ethernet and RS485 settings, this class has no AnyOptionChanged callback,
            // so SettingsProtocols does not forward these changes to its AnyChildChanged.
            set
            {
                if (btEnabled != value)
                {
                    btEnabled = value;
                    NotifyPropertyChanged(nameof(BtEnabled));
                }
            }
        }

        /// <summary>
        /// Таймаут отключения
        /// </summary>
        private ushort disconnectTimeout;
        public ushort DisconnectTimeout
        {
            get => disconnectTimeout;
            set
            {
                if (disconnectTimeout != value)
                {
                    disconnectTimeout = value;
                    NotifyPropertyChanged(nameof(DisconnectTimeout));
                }
            }
        }

        /// <summary>
        /// Имя устройства
        /// </summary>
        private string deviceName = "Device";
        public string DeviceName
        {
            get => deviceName;
            set
            {
                if (deviceName != value)
                {
                    deviceName = value;
                    NotifyPropertyChanged(nameof(DeviceName));
                }
            }
        }
    }
}
