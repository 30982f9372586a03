/*
 * Holds the Ethernet, SNTP, IEC 104 and IEC 61850 options as public fields, each wrapped by a
 * property. Each setter stores a changed value and calls NotifyPropertyChanged with its name; for
 * most options it then invokes the AnyOptionChanged callback that SettingsProtocols subscribes to,
 * but the three _DHCP properties skip that callback. Two setters do more: switching DHCP on
 * outside emulation shows a warning dialog, and switching IEC 61850 MMS on outside emulation first
 * asks for and uploads the protocol configuration file, keeping the old value if that fails.
 * Writing the public fields directly skips all of this, and UpdateData then sends one notification
 * that names no property.
 */
using System;

namespace Melissa.Model.ConfigMelissa2_0
{
    public class EthernetSettings : Notifier
    {
        /// <summary>
        /// This is a plain delegate field, not an event, so subscribers must add themselves with +=
        /// to keep other handlers such as the one SettingsProtocols adds; assigning with = replaces
        /// them all. It is invoked after NotifyPropertyChanged, so a handler already reads the new
        /// value.
        /// </summary>
        public Action AnyOptionChanged; // Общее событие для всех подклассов

        /// <summary>
        /// These six bytes have no wrapping property, so writing an element raises no notification
        /// and no AnyOptionChanged; a listener learns of such writes only through UpdateData or
        /// through another property's change.
        /// </summary>
        public byte[] macAddress = new byte[6];

        /// <summary>
        /// Код DataRate
        /// </summary>
        public byte dataRateCode;
        /// <summary>
        /// Like every backing field in this class, dataRateCode is public, so code that writes it
        /// directly must call UpdateData afterwards, or listeners are not told of the change.
        /// </summary>
        public byte DataRateCode
        {
            get => dataRateCode;
            set
            {
                // The early return on an equal value means assigning the current code raises
                // neither the notification nor the callback; for example, setting 3 twice in a row
                // fires once.
                if (value == dataRateCode)
                    return;

                dataRateCode = value;

                NotifyPropertyChanged(nameof(DataRateCode));
                AnyOptionChanged?.Invoke();
            }
        }

        /// <summary>
        /// DHCP
        /// </summary>
        public bool useDhcp;
        public bool UseDhcp
        {
            get => useDhcp;
            set
            {
                if (useDhcp != value)
                {
                    // The new value is stored before the warning appears, so the dialog only
                    // informs the user: DHCP stays enabled whatever the user does in it.
                    useDhcp = value;

                    // The warning shows only when DHCP is switched on and Global.IsEmulation is
                    // false; switching it off, or any change in emulation, is silent. This check
                    // reads Global.IsEmulation, while the IEC 61850 setter reads
                    // Global.deviceVM_2.IsEmulation.
                    if (useDhcp && !Global.IsEmulation)
                    {
                        // The text warns that the device's IP address will change, the connection
                        // will be lost, and it cannot be restored automatically.
                        Global.mainWindow_VM.ShowModalDialogWithText("При включении DHCP - IP-адрес устройства изменится. Соединение с устройством будет потеряно, и автоматическое восстановление связи невозможно.");
                    }

                    NotifyPropertyChanged(nameof(UseDhcp));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// IP-адрес
        /// </summary>
        public uint ipAddress = 192;
        /// <summary>
        /// There is no range or format check: any uint is stored as given, and the field
        /// initializer's value stands until a setter or a direct field write replaces it.
        /// </summary>
        public uint IpAddress
        {
            get => ipAddress;
            set
            {
                if (ipAddress != value)
                {
                    ipAddress = value;
                    NotifyPropertyChanged(nameof(IpAddress));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Маска подсети
        /// </summary>
        public uint subnetMask = 545;
        public uint SubnetMask
        {
            get => subnetMask;
            set
            {
                if (subnetMask != value)
                {
                    subnetMask = value;
                    NotifyPropertyChanged(nameof(SubnetMask));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Шлюз
        /// </summary>
        public uint gateway = 65456;
        public uint Gateway
        {
            get => gateway;
            set
            {
                if (gateway != value)
                {
                    gateway = value;
                    NotifyPropertyChanged(nameof(Gateway));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// IP-адрес DHCP
        /// </summary>
        public uint ipAddress_DHCP;
        /// <summary>
        /// This property and the other two _DHCP properties below notify listeners but never invoke
        /// AnyOptionChanged, so filling them in does not reach SettingsProtocols.AnyChildChanged.
        /// </summary>
        public uint IpAddress_DHCP
        {
            get => ipAddress_DHCP;
            set
            {
                if (ipAddress_DHCP != value)
                {
                    ipAddress_DHCP = value;
                    NotifyPropertyChanged(nameof(IpAddress_DHCP));
                }
            }
        }

        /// <summary>
        /// Маска подсети DHCP
        /// </summary>
        public uint subnetMask_DHCP;
        public uint SubnetMask_DHCP
        {
            get => subnetMask_DHCP;
            set
            {
                if (subnetMask_DHCP != value)
                {
                    subnetMask_DHCP = value;
                    NotifyPropertyChanged(nameof(SubnetMask_DHCP));
                }
            }
        }

        /// <summary>
        /// Шлюз DHCP
        /// </summary>
        public uint gateway_DHCP;
        public uint Gateway_DHCP
        {
            get => gateway_DHCP;
            set
            {
                if (gateway_DHCP != value)
                {
                    gateway_DHCP = value;
                    NotifyPropertyChanged(nameof(Gateway_DHCP));
                }
            }
        }

        /// <summary>
        /// DNS сервер
        /// </summary>
        public uint dNSServer;
        /// <summary>
        /// DNSServer uses the full pattern again: the notification followed by AnyOptionChanged.
        /// </summary>
        public uint DNSServer
        {
            get => dNSServer;
            set
            {
                if (dNSServer != value)
                {
                    dNSServer = value;
                    NotifyPropertyChanged(nameof(DNSServer));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// SNTP Включено
        /// </summary>
        public bool sntpEnabled;
        /// <summary>
        /// Toggling this flag does not reset SntpIp, SntpTcpPort, SntpPeriod or SntpTimeZone; they
        /// keep their stored numbers either way.
        /// </summary>
        public bool SntpEnabled
        {
            get => sntpEnabled;
            set
            {
                if (sntpEnabled != value)
                {
                    sntpEnabled = value;
                    NotifyPropertyChanged(nameof(SntpEnabled));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// IEC 61850 Включено
        /// </summary>
        public bool iec61850MMSEnabled;
        public bool Iec61850MMSEnabled
        {
            get => iec61850MMSEnabled;
            set
            {
                if (iec61850MMSEnabled != value)
                {
                    // Outside emulation, as reported by Global.deviceVM_2, the change may be
                    // vetoed; in emulation the new value is taken without any dialog.
                    if (!Global.deviceVM_2.IsEmulation)
                    {
                        // Only switching on calls UploadFileCfg, so switching off is never vetoed.
                        // Because && short-circuits, no dialog appears when the value is false.
                        if (value && !UploadFileCfg())
                        {
                            // Returning here skips the assignment and both notifications, so the
                            // property keeps reporting false after a refused or failed upload.
                            return;
                        }
                    }

                    // This point is reached when switching off, in emulation, or after
                    // UploadFileCfg returned true.
                    iec61850MMSEnabled = value;
                    NotifyPropertyChanged(nameof(Iec61850MMSEnabled));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Passes null instead of a property name, giving one notification that is not tied to any
        /// single property. Use it after the public fields have been written directly; it does not
        /// invoke AnyOptionChanged.
        /// </summary>
        public void UpdateData()
        {
            NotifyPropertyChanged(null);
        }

        /// <summary>
        /// Returns true only when the user confirms and Global.deviceVM_2.UploadCfgFileInDevice
        /// reports success. Closing the dialog, declining, or any other dialog result gives false.
        /// </summary>
        public bool UploadFileCfg()
        {
            // The question says a protocol configuration file will be uploaded to activate 61850
            // and asks the user for OK.
            Melissa.ModalDiaglogs.WindowDialogResult dialogResult = ModalDiaglogs.YesNoModalDialog.ShowYesNoModalDialog("Для активации 61850 будет загружен файл конфигурации протокола. ОК?");

            // Close and NotConfirm are treated alike, as a refusal.
            if (dialogResult == ModalDiaglogs.WindowDialogResult.Close || dialogResult == ModalDiaglogs.WindowDialogResult.NotConfirm)
                return false;
            else if (dialogResult == ModalDiaglogs.WindowDialogResult.Confirm)
                return Global.deviceVM_2.UploadCfgFileInDevice();

            // This is the fallback for any WindowDialogResult value other than the three tested
            // above.
            return false;
        }

        /// <summary>
        /// IP-адрес сервера синхронизации
        /// </summary>
        public uint sntpIp = 45645;
        /// <summary>
        /// SntpIp is held as a uint like the other addresses. SntpTcpPort, SntpPeriod and
        /// SntpTimeZone below are ints and accept negatives, so a time zone of -3 is stored as -3.
        /// </summary>
        public uint SntpIp
        {
            get => sntpIp;
            set
            {
                if (sntpIp != value)
                {
                    sntpIp = value;
                    NotifyPropertyChanged(nameof(SntpIp));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// TCP-порт сервера синхронизации
        /// </summary>
        public int sntpTcpPort;
        public int SntpTcpPort
        {
            get => sntpTcpPort;
            set
            {
                if (sntpTcpPort != value)
                {
                    sntpTcpPort = value;
                    NotifyPropertyChanged(nameof(SntpTcpPort));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Период синхронизации
        /// </summary>
        public int sntpPeriod;
        public int SntpPeriod
        {
            get => sntpPeriod;
            set
            {
                if (sntpPeriod != value)
                {
                    sntpPeriod = value;
                    NotifyPropertyChanged(nameof(SntpPeriod));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Часовой пояс (смещение от UTC)
        /// </summary>
        public int sntpTimeZone;
        public int SntpTimeZone
        {
            get => sntpTimeZone;
            set
            {
                if (sntpTimeZone != value)
                {
                    sntpTimeZone = value;
                    NotifyPropertyChanged(nameof(SntpTimeZone));
                    AnyOptionChanged?.Invoke();
                }
            }
        }


        // IEC 104 TCP

        /// <summary>
        /// TCP-порт IEC 104
        /// </summary>
        public int iec104TcpPort;
        /// <summary>
        /// The IEC 104 port and its enable flag are independent: disabling keeps the port value,
        /// and no setter in this class checks for a clash with Iec61850TcpPort or SntpTcpPort.
        /// </summary>
        public int Iec104TcpPort
        {
            get => iec104TcpPort;
            set
            {
                if (iec104TcpPort != value)
                {
                    iec104TcpPort = value;
                    NotifyPropertyChanged(nameof(Iec104TcpPort));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Включен ли IEC 104 TCP
        /// </summary>
        public bool iec104TcpEnabled;
        public bool Iec104TcpEnabled
        {
            get => iec104TcpEnabled;
            set
            {
                if (iec104TcpEnabled != value)
                {
                    iec104TcpEnabled = value;
                    NotifyPropertyChanged(nameof(Iec104TcpEnabled));
                    AnyOptionChanged?.Invoke();
                }
            }
        }


        //IEC 61850

        /// <summary>
        /// Проверять часовой пояс
        /// </summary>
        public bool checkTimeZone;
        /// <summary>
        /// CheckTimeZone and ConsiderTimeZone, at the end, are separate flags with their own
        /// notifications; neither setter reads or changes the other.
        /// </summary>
        public bool CheckTimeZone
        {
            get => checkTimeZone;
            set
            {
                if (checkTimeZone != value)
                {
                    checkTimeZone = value;
                    NotifyPropertyChanged(nameof(CheckTimeZone));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// TCP-порт IEC 61850
        /// </summary>
        public int iec61850TcpPort;
        /// <summary>
        /// The port is stored as an int without a 0 to 65535 check, so a value such as 70000 is
        /// accepted and kept.
        /// </summary>
        public int Iec61850TcpPort
        {
            get => iec61850TcpPort;
            set
            {
                if (iec61850TcpPort != value)
                {
                    iec61850TcpPort = value;
                    NotifyPropertyChanged(nameof(Iec61850TcpPort));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Общий адрес ASDU
        /// </summary>
        public int commonAsduAddress;
        /// <summary>
        /// From here to the end, the int values follow the same guard, store, notify, callback
        /// order with no cross checks between them; for example, nothing relates T1ApduTimeout to
        /// T2ConfirmationTimeout.
        /// </summary>
        public int CommonAsduAddress
        {
            get => commonAsduAddress;
            set
            {
                if (commonAsduAddress != value)
                {
                    commonAsduAddress = value;
                    NotifyPropertyChanged(nameof(CommonAsduAddress));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Таймаут подтверждения
        /// </summary>
        public int confirmationTimeout;
        public int ConfirmationTimeout
        {
            get => confirmationTimeout;
            set
            {
                if (confirmationTimeout != value)
                {
                    confirmationTimeout = value;
                    NotifyPropertyChanged(nameof(ConfirmationTimeout));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Таймаут повторной передачи
        /// </summary>
        public int retransmissionTimeout;
        public int RetransmissionTimeout
        {
            get => retransmissionTimeout;
            set
            {
                if (retransmissionTimeout != value)
                {
                    retransmissionTimeout = value;
                    NotifyPropertyChanged(nameof(RetransmissionTimeout));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Таймаут завершения сессии
        /// </summary>
        public int sessionBreakTimeout;
        public int SessionBreakTimeout
        {
            get => sessionBreakTimeout;
            set
            {
                if (sessionBreakTimeout != value)
                {
                    sessionBreakTimeout = value;
                    NotifyPropertyChanged(nameof(SessionBreakTimeout));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Интервал фона
        /// </summary>
        public int backgroundScanInterval;
        public int BackgroundScanInterval
        {
            get => backgroundScanInterval;
            set
            {
                if (backgroundScanInterval != value)
                {
                    backgroundScanInterval = value;
                    NotifyPropertyChanged(nameof(BackgroundScanInterval));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Таймаут соединения T0
        /// </summary>
        public int t0ConnectionTimeout;
        public int T0ConnectionTimeout
        {
            get => t0ConnectionTimeout;
            set
            {
                if (t0ConnectionTimeout != value)
                {
                    t0ConnectionTimeout = value;
                    NotifyPropertyChanged(nameof(T0ConnectionTimeout));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Таймаут APDU T1
        /// </summary>
        public int t1ApduTimeout;
        public int T1ApduTimeout
        {
            get => t1ApduTimeout;
            set
            {
                if (t1ApduTimeout != value)
                {
                    t1ApduTimeout = value;
                    NotifyPropertyChanged(nameof(T1ApduTimeout));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Таймаут подтверждения T2
        /// </summary>
        public int t2ConfirmationTimeout;
        public int T2ConfirmationTimeout
        {
            get => t2ConfirmationTimeout;
            set
            {
                if (t2ConfirmationTimeout != value)
                {
                    t2ConfirmationTimeout = value;
                    NotifyPropertyChanged(nameof(T2ConfirmationTimeout));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Таймаут тестового блока T3
        /// </summary>
        public int t3TestBlockTimeout;
        public int T3TestBlockTimeout
        {
            get => t3TestBlockTimeout;
            set
            {
                if (t3TestBlockTimeout != value)
                {
                    t3TestBlockTimeout = value;
                    NotifyPropertyChanged(nameof(T3TestBlockTimeout));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Максимальная разница K
        /// </summary>
        public int kMaxTransmissionDifference;
        /// <summary>
        /// KMaxTransmissionDifference and WLastConfirmation are stored independently; nothing in
        /// this class relates one to the other.
        /// </summary>
        public int KMaxTransmissionDifference
        {
            get => kMaxTransmissionDifference;
            set
            {
                if (kMaxTransmissionDifference != value)
                {
                    kMaxTransmissionDifference = value;
                    NotifyPropertyChanged(nameof(KMaxTransmissionDifference));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Последнее подтверждение W
        /// </summary>
        public int wLastConfirmation;
        public int WLastConfirmation
        {
            get => wLastConfirmation;
            set
            {
                if (wLastConfirmation != value)
                {
                    wLastConfirmation = value;
                    NotifyPropertyChanged(nameof(WLastConfirmation));
                    AnyOptionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Учитывать часовой пояс
        /// </summary>
        public bool considerTimeZone;
        /// <summary>
        /// This is the last option; like most others, its change reaches AnyOptionChanged, so
        /// SettingsProtocols forwards it.
        /// </summary>
        public bool ConsiderTimeZone
        {
            get => considerTimeZone;
            set
            {
                if (considerTimeZone != value)
                {
                    considerTimeZone = value;
                    NotifyPropertyChanged(nameof(ConsiderTimeZone));
                    AnyOptionChanged?.Invoke();
                }
            }
        }
    }
}
