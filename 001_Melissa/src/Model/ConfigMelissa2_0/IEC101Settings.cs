/*
 * Holds fourteen IEC 101 settings (addresses, field lengths, timeouts and flags) in private
 * fields. Each is exposed through a property whose setter stores a changed value and calls
 * NotifyPropertyChanged with the property name. Because the fields are private, every change goes
 * through a setter and is announced, and assigning an equal value is ignored. Unlike the RS485 and
 * Ethernet settings, there is no AnyOptionChanged callback, so a container sees changes only
 * through property notifications.
 */
namespace Melissa.Model.ConfigMelissa2_0
{
    public class IEC101Settings : Notifier
    {
        private int channelAddress;
        /// <summary>
        /// No setter in this class validates its value: any int, including 0 or a negative number,
        /// is stored and announced as given.
        /// </summary>
        public int ChannelAddress
        {
            get => channelAddress;
            set
            {
                if (channelAddress != value)
                {
                    channelAddress = value;
                    NotifyPropertyChanged(nameof(ChannelAddress));
                }
            }
        }

        private int commonAddress;
        /// <summary>
        /// CommonAddress is independent of ChannelAddress, and both may hold the same number.
        /// </summary>
        public int CommonAddress
        {
            get => commonAddress;
            set
            {
                if (commonAddress != value)
                {
                    commonAddress = value;
                    NotifyPropertyChanged(nameof(CommonAddress));
                }
            }
        }

        private int channelAddressLength;
        /// <summary>
        /// This length and the three length properties below are plain ints with no allowed set, so
        /// 5 is stored just like 1 or 2. Nothing ties an address to its length, so ChannelAddress
        /// may exceed what ChannelAddressLength could hold.
        /// </summary>
        public int ChannelAddressLength
        {
            get => channelAddressLength;
            set
            {
                if (channelAddressLength != value)
                {
                    channelAddressLength = value;
                    NotifyPropertyChanged(nameof(ChannelAddressLength));
                }
            }
        }

        private int commonAddressLength;
        public int CommonAddressLength
        {
            get => commonAddressLength;
            set
            {
                if (commonAddressLength != value)
                {
                    commonAddressLength = value;
                    NotifyPropertyChanged(nameof(CommonAddressLength));
                }
            }
        }

        private int cotLength;
        public int CotLength
        {
            get => cotLength;
            set
            {
                if (cotLength != value)
                {
                    cotLength = value;
                    NotifyPropertyChanged(nameof(CotLength));
                }
            }
        }

        private int ioaLength;
        public int IoaLength
        {
            get => ioaLength;
            set
            {
                if (ioaLength != value)
                {
                    ioaLength = value;
                    NotifyPropertyChanged(nameof(IoaLength));
                }
            }
        }

        private int confirmationTimeout;
        /// <summary>
        /// No unit is fixed in this class; ConfirmationTimeout and RetransmissionTimeout are
        /// independent, and neither setter compares them.
        /// </summary>
        public int ConfirmationTimeout
        {
            get => confirmationTimeout;
            set
            {
                if (confirmationTimeout != value)
                {
                    confirmationTimeout = value;
                    NotifyPropertyChanged(nameof(ConfirmationTimeout));
                }
            }
        }

        private int retransmissionTimeout;
        public int RetransmissionTimeout
        {
            get => retransmissionTimeout;
            set
            {
                if (retransmissionTimeout != value)
                {
                    retransmissionTimeout = value;
                    NotifyPropertyChanged(nameof(RetransmissionTimeout));
                }
            }
        }

        private bool singleBitConfirmation;
        /// <summary>
        /// Bool options also compare with !=, so assigning true when the value is already true
        /// raises nothing.
        /// </summary>
        public bool SingleBitConfirmation
        {
            get => singleBitConfirmation;
            set
            {
                if (singleBitConfirmation != value)
                {
                    singleBitConfirmation = value;
                    NotifyPropertyChanged(nameof(SingleBitConfirmation));
                }
            }
        }

        private int sessionTimeout;
        /// <summary>
        /// The session timeout is separate from the two timeouts above, and changing it does not
        /// touch them.
        /// </summary>
        public int SessionTimeout
        {
            get => sessionTimeout;
            set
            {
                if (sessionTimeout != value)
                {
                    sessionTimeout = value;
                    NotifyPropertyChanged(nameof(SessionTimeout));
                }
            }
        }

        private bool sporadicTransmission;
        /// <summary>
        /// Switching sporadic transmission off leaves TemperatureAperture unchanged; the two are
        /// not linked in this class.
        /// </summary>
        public bool SporadicTransmission
        {
            get => sporadicTransmission;
            set
            {
                if (sporadicTransmission != value)
                {
                    sporadicTransmission = value;
                    NotifyPropertyChanged(nameof(SporadicTransmission));
                }
            }
        }

        private int temperatureAperture;
        /// <summary>
        /// The aperture is stored as a whole int, and the class defines no scale for it.
        /// </summary>
        public int TemperatureAperture
        {
            get => temperatureAperture;
            set
            {
                if (temperatureAperture != value)
                {
                    temperatureAperture = value;
                    NotifyPropertyChanged(nameof(TemperatureAperture));
                }
            }
        }

        private int backgroundScanInterval;
        /// <summary>
        /// This shares its name with EthernetSettings.BackgroundScanInterval but is a separate
        /// field; setting one never changes the other.
        /// </summary>
        public int BackgroundScanInterval
        {
            get => backgroundScanInterval;
            set
            {
                if (backgroundScanInterval != value)
                {
                    backgroundScanInterval = value;
                    NotifyPropertyChanged(nameof(BackgroundScanInterval));
                }
            }
        }

        private int expectedSynchronizationTime;
        /// <summary>
        /// This is the last property; like the rest, it notifies only by name and invokes no
        /// aggregate callback.
        /// </summary>
        public int ExpectedSynchronizationTime
        {
            get => expectedSynchronizationTime;
            set
            {
                if (expectedSynchronizationTime != value)
                {
                    expectedSynchronizationTime = value;
                    NotifyPropertyChanged(nameof(ExpectedSynchronizationTime));
                }
            }
        }

    }
}
