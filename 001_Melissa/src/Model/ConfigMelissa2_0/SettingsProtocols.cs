/*
 * Groups the protocol settings objects and merges their change callbacks into one AnyChildChanged
 * callback. The constructor subscribes InvokeAnyChildChanged to the AnyOptionChanged of five
 * children, and each child's setter moves that subscription from the old object to the new one.
 * BtSettings is held and announced like the others but is not subscribed, so its changes do not
 * reach AnyChildChanged.
 */
using Melissa.Model.Func0x41.UserTypes;
using System;

namespace Melissa.Model.ConfigMelissa2_0
{
    public class SettingsProtocols : Notifier
    {
        /// <summary>
        /// This is a plain delegate field invoked by InvokeAnyChildChanged; add handlers with += so
        /// that existing handlers are kept.
        /// </summary>
        public Action AnyChildChanged; // Общее событие для всех подклассов

        private RS485ConnSettings rS485ConnSettings = new RS485ConnSettings();
        public RS485ConnSettings RS485ConnSettings
        {
            get => rS485ConnSettings;
            set
            {
                // Reassigning the same object returns early, which also prevents it from being
                // subscribed a second time.
                if (value == rS485ConnSettings)
                    return;

                // Detaching first stops the replaced object from still raising AnyChildChanged.
                // The value must not be null, because the += that follows would throw after the
                // field has already been set.
                rS485ConnSettings.AnyOptionChanged -= InvokeAnyChildChanged;
                rS485ConnSettings = value;
                rS485ConnSettings.AnyOptionChanged += InvokeAnyChildChanged;

                // Swapping a child notifies only the property name; it does not invoke
                // AnyChildChanged.
                NotifyPropertyChanged(nameof(RS485ConnSettings));
            }
        }

        private IEC60870_5_101_V1_Parameters iEC101Settings = new IEC60870_5_101_V1_Parameters();
        public IEC60870_5_101_V1_Parameters IEC101Settings
        {
            get => iEC101Settings;
            set
            {
                if (value == iEC101Settings)
                    return;

                iEC101Settings.AnyOptionChanged -= InvokeAnyChildChanged;
                iEC101Settings = value;
                iEC101Settings.AnyOptionChanged += InvokeAnyChildChanged;

                NotifyPropertyChanged(nameof(IEC101Settings));
            }
        }

        private IEC104ProtocolParameters iEC104Settings=new IEC104ProtocolParameters();
        public IEC104ProtocolParameters IEC104Settings
        {
            get => iEC104Settings;
            set
            {
                if (value == iEC104Settings)
                    return;

                iEC104Settings.AnyOptionChanged -= InvokeAnyChildChanged;
                iEC104Settings = value;
                iEC104Settings.AnyOptionChanged += InvokeAnyChildChanged;

                NotifyPropertyChanged(nameof(IEC104Settings));
            }
        }

        private EthernetSettings ethernetSettings = new EthernetSettings();
        public EthernetSettings EthernetSettings
        {
            get => ethernetSettings;
            set
            {
                if (value == ethernetSettings)
                    return;

                ethernetSettings.AnyOptionChanged -= InvokeAnyChildChanged;
                ethernetSettings = value;
                ethernetSettings.AnyOptionChanged += InvokeAnyChildChanged;

                NotifyPropertyChanged(nameof(EthernetSettings));
            }
        }

        private BtSettings btSettings = new BtSettings();
        public BtSettings BtSettings
        {
            get => btSettings;
            set
            {
                if (value == btSettings)
                    return;

                // There is no subscription to move here, since BtSettings has no AnyOptionChanged.
                btSettings = value;

                NotifyPropertyChanged(nameof(BtSettings));
            }
        }

        private SNTPParameters sNTPSettings = new SNTPParameters();
        public SNTPParameters SNTPSettings
        {
            get => sNTPSettings;
            set
            {
                if (value == sNTPSettings)
                    return;

                sNTPSettings.AnyOptionChanged -= InvokeAnyChildChanged;
                sNTPSettings = value;
                sNTPSettings.AnyOptionChanged += InvokeAnyChildChanged;

                NotifyPropertyChanged(nameof(SNTPSettings));
            }
        }

        /// <summary>
        /// The constructor runs after the field initializers, so it subscribes the default
        /// children; the setters later move these subscriptions.
        /// </summary>
        public SettingsProtocols()
        {
            RS485ConnSettings.AnyOptionChanged += InvokeAnyChildChanged;
            IEC101Settings.AnyOptionChanged += InvokeAnyChildChanged;
            IEC104Settings.AnyOptionChanged += InvokeAnyChildChanged;
            EthernetSettings.AnyOptionChanged += InvokeAnyChildChanged;
            SNTPSettings.AnyOptionChanged += InvokeAnyChildChanged;
        }

        /// <summary>
        /// With no subscriber, the null-conditional call does nothing.
        /// </summary>
        public void InvokeAnyChildChanged() => AnyChildChanged?.Invoke();

        /// <summary>
        /// Sends one notification that names no property, for this object only; it does not call
        /// EthernetSettings.UpdateData or any other child's refresh.
        /// </summary>
        public void UpdateData()
        {
            NotifyPropertyChanged(null);
        }
    }
}
