using System;
using Windows.Devices.Enumeration;

namespace Melissa.ViewModel
{
    public partial class DeviceSearch_VM
    {
        /// <summary>
        /// Устройства Bluetooth LE (сопряженные и нет), протокол AEP Bluetooth LE.
        /// </summary>
        const string BleAepSelector = "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\"";

        /// <summary>
        /// Поиск BLE-устройств: каждый кандидат Melissa опрашивается по Modbus, пока поиск не остановлен.
        /// </summary>
        void FindBleDevices()
        {
            try
            {
                var devices = DeviceInformation.FindAllAsync(BleAepSelector, new[] { "System.Devices.Aep.DeviceAddress" },
                    DeviceInformationKind.AssociationEndpoint).AsTask().Result;
                foreach (var deviceInfo in devices)
                {
                    if (stopDeviceSearch)
                        break;
                    ulong mac = MacFromDevice(deviceInfo);
                    if (IsMelissaBleCandidate(mac))
                        TryConnectNativeBle(new NativeBleFound { Mac = mac, Name = deviceInfo.Name });
                }
            }
            catch (Exception ex)
            {
                Global.Logger.Error("BLE: ошибка поиска: " + ex.Message);
            }
        }
    }
}
