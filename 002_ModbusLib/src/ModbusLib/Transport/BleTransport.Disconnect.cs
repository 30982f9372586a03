/*
 * Tears down the BLE link: unsubscribes from notifications, drops the characteristic and profile
 * references and disposes the device, logging any failure and carrying on with the remaining
 * steps.
 */
using System;

namespace ModbusLib.Transport
{
    internal partial class BleTransport
    {
        /// <summary>
        /// Разрыв соединения: отписка от уведомлений и освобождение устройства
        /// </summary>
        private void Disconnect()
        {
            try
            {
                if (readCharacteristic != null)
                    readCharacteristic.ValueChanged -= Characteristic_ValueChanged;
            }
            catch (Exception ex)
            {
                Logger.Error($"{GetPortName()} {ex}");
            }

            // Cleared even when unsubscribing threw, so no stale characteristic outlives the
            // connection.
            readCharacteristic = null;
            writeCharacteristic = null;
            activeProfile = null;

            try
            {
                bluetoothLeDevice?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error($"{GetPortName()} {ex}");
            }

            bluetoothLeDevice = null;
        }
    }
}
