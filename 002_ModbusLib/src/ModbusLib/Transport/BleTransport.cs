/*
 * Carries Modbus RTU frames to and from a device over Bluetooth LE using the WinRT GATT API. A
 * transaction adds the address and CRC to a PDU and takes the mutex. It reconnects through
 * OpenPort when needed, clears the receive buffer and writes the frame in small chunks. It then
 * blocks until the notification handler has assembled a whole reply and set packetReceived.
 * Connect prefers the iris service, whose packets carry a control byte with start, end and
 * block-number bits. It falls back to nus, where raw chunks are written and the end of a reply is
 * inferred from its Modbus function code. The handler and Read share mbpacket under packetLock,
 * and WaitOp turns WinRT async calls into blocking ones.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using NLog;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace ModbusLib.Transport
{
    /// <summary>
    ///     Транспорт Modbus поверх BLE.
    ///     Для профиля iris пакеты используют фрейминг:
    ///     первый байт маркера + до 19 байт Modbus/RTU на пакет.
    /// </summary>
    // ReSharper disable once IdentifierTypo
    // ReSharper disable once InconsistentNaming
    internal partial class BleTransport : ITransport
    {
        #region MBPacket

        /// <summary>
        /// Reassembly buffer for one incoming reply. It is written by the notification handler and
        /// read by Read, always under packetLock. The 256-byte capacity caps how long a reply can
        /// be.
        /// </summary>
        private class MBPacketBuf
        {
            /// <summary>
            ///     Рамка полученного пакета разбирается по состояниям
            /// </summary>
            // ReSharper disable once UnusedMember.Local
            public enum State
            {
                /// <summary>
                /// Set by init: nothing collected yet.
                /// </summary>
                EMPTY,
                /// <summary>
                /// At least one piece has been stored and the reply is not finished.
                /// </summary>
                RECEIVING,
                /// <summary>
                /// The reply is complete. This is the only state in which Read returns the bytes.
                /// </summary>
                RECEIVED,
                /// <summary>
                /// A piece was rejected, through overflow or a wrong block order. The reply is
                /// treated as broken until a new start packet or a reset.
                /// </summary>
                PARTIAL
            }

            /// <summary>
            /// Number of valid bytes in buf. The nus path trims it to the detected frame length.
            /// </summary>
            public int len;
            /// <summary>
            /// Write position for the next iris payload. The iris handler advances it together with
            /// len.
            /// </summary>
            public int offset;
            /// <summary>
            /// Block number that the next iris packet must carry. It starts at 0 after init.
            /// </summary>
            public int nextPartIdx;
            public State state;

            /// <summary>
            /// Resets the counters and the state but leaves the old bytes in buf. Only the first
            /// len bytes are ever read.
            /// </summary>
            public void init()
            {
                len = offset = nextPartIdx = 0;
                state = State.EMPTY;
            }

            public byte[] buf = new byte[256];
        }

        #endregion

        #region Константы

        /// <summary>
        /// NLog logger. Trace level records every sent and received frame in hex.
        /// </summary>
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// UUIDs of the iris profile: the service, its notify characteristic (replies) and its
        /// write characteristic (requests).
        /// </summary>
        private static readonly Guid ServiceUuid = new Guid("d973f2e0-b19e-11e2-9e96-0800200c9a66");
        private static readonly Guid NotifyCharUuid = new Guid("d973f2e1-b19e-11e2-9e96-0800200c9a66");
        private static readonly Guid WriteCharUuid = new Guid("d973f2e2-b19e-11e2-9e96-0800200c9a66");
        /// <summary>
        /// UUIDs of the nus profile. Connect tries it only after iris fails.
        /// </summary>
        private static readonly Guid NusServiceUuid = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid NusNotifyCharUuid = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid NusWriteCharUuid = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");

        /// <summary>
        /// Bits of the first byte of every iris packet. 0x40 marks the first packet, 0x80 the last,
        /// and the low six bits hold the block number. A frame that fits in one packet gets 0xC0.
        /// </summary>
        private enum MARKER
        {
            CTL_BYTE_START = 0x40,
            CTL_BYTE_END = 0x80,
            CTL_BYTE_BLOCK_NUM = 0x3F
        }

        #endregion

        #region Поля и свойства

        /// <summary>
        /// Bluetooth address that Connect passes to FromBluetoothAddressAsync.
        /// </summary>
        private readonly ulong mac;
        private readonly string portName;

        private BluetoothLEDevice bluetoothLeDevice;
        /// <summary>
        /// Characteristic whose notifications feed Characteristic_ValueChanged. It is set together
        /// with writeCharacteristic by TryBind.
        /// </summary>
        private GattCharacteristic readCharacteristic;
        private GattCharacteristic writeCharacteristic;
        /// <summary>
        /// Either "iris" or "nus" after a successful TryBind. Write and the notification handler
        /// switch framing on this value.
        /// </summary>
        private string activeProfile;

        /// <summary>
        /// Text explaining the last failed Connect. It is cleared at the start of Connect and on a
        /// successful TryBind.
        /// </summary>
        public string LastConnectError { get; private set; }
        public string ActiveProfile => activeProfile;

        /// <summary>
        /// Pause after each transaction, whether it succeeded or failed, before the mutex is
        /// released.
        /// </summary>
        private int DelayBetweenPolls_ms = 20;
        /// <summary>
        /// Chosen in TryBind. WriteWithoutResponse is preferred when the characteristic supports
        /// it.
        /// </summary>
        private GattWriteOption writeOption = GattWriteOption.WriteWithoutResponse;

        private readonly object packetLock = new object();
        /// <summary>
        /// Signalled only when a reply reaches the RECEIVED state. It is reset together with
        /// mbpacket under packetLock.
        /// </summary>
        private readonly ManualResetEventSlim packetReceived = new ManualResetEventSlim(false);
        private readonly MBPacketBuf mbpacket = new MBPacketBuf();

        /// <summary>
        /// System.Threading.Mutex is owned per thread and can be re-acquired by its owner. That
        /// lets ExecutePduTransaction hold it while SendPackage calls OpenPort, which locks again.
        /// Each WaitOne needs its own ReleaseMutex.
        /// </summary>
        private readonly Mutex mutex = new Mutex();

        public BleTransport(ulong macAddress)
        {
            mac = macAddress;
            // X12 writes the 48-bit address as 12 uppercase hex digits, padded with zeros, after
            // the "BLE:" prefix.
            this.portName = $"BLE:{macAddress:X12}";
        }

        #endregion

        #region ITransport

        public TransportType Type => TransportType.BLE;
        public ulong Mac => mac;

        public string GetPortName()
        {
            return portName;
        }

        /// <summary>
        /// Returns false if the mutex is not obtained within GetLockTimeout. Callers then skip
        /// their work and must not call Unlock.
        /// </summary>
        public bool Lock()
        {
            return mutex.WaitOne(GetLockTimeout());
        }

        public void Unlock()
        {
            mutex.ReleaseMutex();
        }

        private int GetLockTimeout()
        {
            return 5000;
        }

        /// <summary>
        /// Returns true at once if already connected; otherwise it runs a full Connect and logs the
        /// outcome. Any exception is logged, the link is torn down and false is returned. A failed
        /// Lock also gives false.
        /// </summary>
        public bool OpenPort()
        {
            var result = false;
            if (!Lock())
                return result;
            try
            {
                if (IsConnected())
                {
                    result = true;
                }
                else
                {
                    result = Connect();
                    if (result)
                        Logger.Info($"{GetPortName()} подключен {ActiveProfile}");
                    else
                        Logger.Info($"{GetPortName()} не подключен: {LastConnectError}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"{GetPortName()} {ex}");
                Disconnect();
            }

            // Reached on the success path and after a caught exception alike, so the mutex is
            // always released once it has been taken.
            Unlock();

            return result;
        }

        public bool IsOpenPort()
        {
            return IsConnected();
        }

        /// <summary>
        /// Tears the link down under the mutex. Nothing happens if the lock times out.
        /// </summary>
        public void ClosePort()
        {
            if (!Lock())
                return;
            try
            {
                Disconnect();
                Logger.Info($"{GetPortName()} закрытие порта");
            }
            catch (Exception ex)
            {
                Logger.Error($"{GetPortName()} {ex}");
            }

            Unlock();
        }

        public void SetDelayBetweenPolls(int delayBetweenPolls_ms)
        {
            DelayBetweenPolls_ms = delayBetweenPolls_ms;
        }

        /// <summary>
        /// Builds the RTU frame as address, PDU, then CRC16 low byte first. The CRC covers every
        /// byte except the two placeholder zeros. For example, address 1 with a 5-byte PDU gives an
        /// 8-byte buffer: the CRC is computed over the first 6 bytes and stored in bytes 6 and 7. A
        /// failed Lock returns TX_ERR without sending.
        /// </summary>
        public MB_ErrorCodes ExecutePduTransaction(byte address, byte[] ReqPdu, out byte[] RspPdu, int Timeout_ms)
        {
            var result = MB_ErrorCodes.TX_ERR;
            RspPdu = null;
            var buffer = new[] { address }.Concat(ReqPdu).Concat(new byte[] { 0, 0 }).ToArray();
            var crc = Utility.Crc.Crc16(buffer, buffer.Length - 2);
            buffer[buffer.Length - 2] = (byte)(crc & 0xFF);
            buffer[buffer.Length - 1] = (byte)((crc & 0xFF00) >> 8);
            if (Lock())
            {
                try
                {
                    result = SendPackage(buffer);
                    if (result == MB_ErrorCodes.NO_ERROR)
                    {
                        result = ReceivePackage(Timeout_ms, out byte[] rspBuffer);
                        if (result == MB_ErrorCodes.NO_ERROR)
                        {
                            if (rspBuffer[0] == address)
                            {
                                // The PDU lies between the address byte and the two CRC bytes. A
                                // 7-byte reply therefore yields a 4-byte PDU copied from index 1.
                                RspPdu = new byte[rspBuffer.Length - 3];
                                System.Buffer.BlockCopy(rspBuffer, 1, RspPdu, 0, RspPdu.Length);
                            }
                            else
                            {
                                result = MB_ErrorCodes.WRONG_DEVICE_ADDRESS;
                            }
                        }
                    }

                    // Runs inside the lock, so the next caller cannot start polling until the
                    // pause is over.
                    Thread.Sleep(DelayBetweenPolls_ms);
                }
                catch (Exception ex)
                {
                    Logger.Error($"{GetPortName()} {ex}");
                }

                Unlock();
            }
            else
            {
                result = MB_ErrorCodes.TX_ERR;
            }


            return result;
        }

        #endregion ITransport

        #region RCU_Driver

        /// <summary>
        /// Opens or reopens the link, then drops any stale notification data before writing. A
        /// reply left over from an earlier exchange must not be taken for this one. A short write,
        /// in which some chunk failed, counts as TX_ERR.
        /// </summary>
        private MB_ErrorCodes SendPackage(byte[] buffer)
        {
            var result = MB_ErrorCodes.NO_ERROR;
            try
            {
                if (OpenPort())
                {
                    DiscardInBuf();
                    if (Write(buffer, 0, buffer.Length) != buffer.Length)
                    {
                        result = MB_ErrorCodes.TX_ERR;
                    }
                    else
                    {
                        Logger.Trace($"{GetPortName()} Snd: {BitConverter.ToString(buffer)}");
                    }
                }
                else
                {
                    result = MB_ErrorCodes.CONNECTION_ERROR;
                }
            }
            catch (Exception ex)
            {
                result = MB_ErrorCodes.TX_ERR;
                Logger.Error($"{GetPortName()} {ex}");
            }

            return result;
        }

        /// <summary>
        /// Waits for a reply and validates it. Fewer than 5 bytes (address, function, one data
        /// byte, two CRC bytes) or a failed CRC over the whole buffer gives WRONG_CRC. On timeout
        /// the buffer may still hold partial bytes; they are logged but the RX_TIMEOUT result is
        /// kept.
        /// </summary>
        private MB_ErrorCodes ReceivePackage(int timeWaitResponse_ms, out byte[] buffer)
        {
            buffer = null;
            MB_ErrorCodes result;
            try
            {
                result = Read(out buffer, timeWaitResponse_ms);
            }
            catch (Exception ex)
            {
                result = MB_ErrorCodes.RX_ERR;
                Logger.Error($"{GetPortName()} {ex}");
            }

            if (buffer != null && buffer.Length != 0)
                Logger.Trace($"{GetPortName()} Rcv: {BitConverter.ToString(buffer)}");
            if (result == MB_ErrorCodes.NO_ERROR)
            {
                if (buffer == null || buffer.Length < 5 || !Utility.Crc.CrcCheck(buffer, buffer.Length))
                    result = MB_ErrorCodes.WRONG_CRC;
            }

            return result;
        }

        /// <summary>
        /// Blocks on packetReceived for up to readTimeout ms. On timeout it copies whatever was
        /// collected, for the trace log. Both paths reset mbpacket and the event, so the next
        /// request starts from empty.
        /// </summary>
        private MB_ErrorCodes Read(out byte[] buffer, int readTimeout)
        {
            buffer = null;
            if (!packetReceived.Wait(readTimeout))
            {
                lock (packetLock)
                {
                    if (mbpacket.len > 0)
                    {
                        buffer = new byte[mbpacket.len];
                        Array.Copy(mbpacket.buf, 0, buffer, 0, mbpacket.len);
                    }

                    mbpacket.init();

                    packetReceived.Reset();
                }

                return MB_ErrorCodes.RX_TIMEOUT;
            }

            lock (packetLock)
            {
                // The event was set, but a new iris start packet may have arrived before the lock
                // was taken and reset the buffer. The state is checked again for that reason.
                if (mbpacket.state != MBPacketBuf.State.RECEIVED)
                {
                    mbpacket.init();
                    packetReceived.Reset();
                    return MB_ErrorCodes.RX_ERR;
                }

                buffer = new byte[mbpacket.len];
                Array.Copy(mbpacket.buf, 0, buffer, 0, mbpacket.len);
                mbpacket.init();
                packetReceived.Reset();
            }

            return MB_ErrorCodes.NO_ERROR;
        }

        #endregion

        #region WinRT управление

        /// <summary>
        /// The link counts as open only when the device and both characteristics are bound and the
        /// system still reports Connected.
        /// </summary>
        private bool IsConnected()
        {
            if (bluetoothLeDevice == null || readCharacteristic == null || writeCharacteristic == null)
                return false;
            return bluetoothLeDevice.ConnectionStatus == BluetoothConnectionStatus.Connected;
        }

        /// <summary>
        /// Tears down any previous link first, then resolves the device and reads its services
        /// uncached. It tries iris before nus. Any failure path leaves the object disconnected,
        /// through the finally block, and records a reason in LastConnectError.
        /// </summary>
        private bool Connect()
        {
            var result = false;
            LastConnectError = null;
            if (bluetoothLeDevice != null)
                Disconnect();
            try
            {
                bluetoothLeDevice = WaitOp(BluetoothLEDevice.FromBluetoothAddressAsync(mac));
                if (bluetoothLeDevice == null)
                {
                    LastConnectError = "FromBluetoothAddressAsync вернул null";
                    return false;
                }
                // A fallback message that stays if no later step writes its own.
                LastConnectError = "связь " + bluetoothLeDevice.ConnectionStatus;

                var servicesResult = WaitOp(
                    bluetoothLeDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached));
                if (servicesResult == null || servicesResult.Status != GattCommunicationStatus.Success)
                {
                    LastConnectError = "список сервисов: " +
                                       (servicesResult == null ? "null" : servicesResult.Status.ToString());
                    return false;
                }

                var irisService = FindService(servicesResult, ServiceUuid);
                if (irisService != null && TryBind(irisService, NotifyCharUuid, WriteCharUuid, "iris"))
                    result = true;
                // nus is tried only when iris is missing or failed to bind. The combined message
                // listing the device's services is written only when neither service exists;
                // otherwise the failing TryBind's message stays.
                if (!result)
                {
                    var nusService = FindService(servicesResult, NusServiceUuid);
                    if (nusService != null && TryBind(nusService, NusNotifyCharUuid, NusWriteCharUuid, "nus"))
                        result = true;
                    else if (irisService == null && nusService == null)
                        LastConnectError = "нет сервиса iris и NUS; сервисы устройства: " +
                                           FormatServices(servicesResult);
                }
            }
            catch (Exception ex)
            {
                // Records the exception type, HRESULT as eight hex digits, message and any inner
                // exception on one line.
                LastConnectError = ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + ": " + ex.Message;
                if (ex.InnerException != null)
                    LastConnectError += " | " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                Disconnect();
            }
            finally
            {
                if (!result)
                    Disconnect();
            }

            return result;
        }

        private static GattDeviceService FindService(GattDeviceServicesResult result, Guid uuid)
        {
            if (result == null || result.Services == null)
                return null;
            foreach (var service in result.Services)
            {
                if (service.Uuid == uuid)
                    return service;
            }

            return null;
        }

        /// <summary>
        /// Binds only if the notify characteristic supports Notify and the write characteristic
        /// supports at least one write mode. It then enables notifications in the CCCD. If that
        /// subscription fails, both characteristic fields are cleared again, so IsConnected stays
        /// false.
        /// </summary>
        private bool TryBind(GattDeviceService service, Guid notifyUuid, Guid writeUuid, string profile)
        {
            var charsResult = WaitOp(service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached));
            if (charsResult == null || charsResult.Status != GattCommunicationStatus.Success)
            {
                LastConnectError = profile + ": список характеристик " +
                                   (charsResult == null ? "null" : charsResult.Status.ToString());
                return false;
            }

            var notifyChar = FindCharacteristic(charsResult, notifyUuid);
            var writeChar = FindCharacteristic(charsResult, writeUuid);
            var notifyOk = notifyChar != null &&
                           notifyChar.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify);
            var writeNoRspOk = writeChar != null &&
                               writeChar.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse);
            var writeWithRspOk = writeChar != null &&
                                 writeChar.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write);
            if (!notifyOk || (!writeNoRspOk && !writeWithRspOk))
            {
                LastConnectError = profile + ": характеристики notify=" + notifyOk +
                                   " writeWithoutResponse=" + writeNoRspOk +
                                   " write=" + writeWithRspOk +
                                   "; на сервисе: " + FormatCharacteristics(charsResult);
                return false;
            }

            readCharacteristic = notifyChar;
            writeCharacteristic = writeChar;
            writeOption = writeNoRspOk ? GattWriteOption.WriteWithoutResponse : GattWriteOption.WriteWithResponse;
            var writeStatus = WaitOp(
                readCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify));
            if (writeStatus != GattCommunicationStatus.Success)
            {
                LastConnectError = profile + ": подписка Notify " + writeStatus;
                readCharacteristic = null;
                writeCharacteristic = null;
                return false;
            }
            activeProfile = profile;

            // The buffer is cleared before the handler is attached, so reassembly starts from an
            // empty state.
            DiscardInBuf();
            readCharacteristic.ValueChanged += Characteristic_ValueChanged;
            // Gives a nus device 250 ms after subscribing before the first request is sent.
            if (profile == "nus")
                Thread.Sleep(250);
            LastConnectError = null;
            return true;
        }

        private static GattCharacteristic FindCharacteristic(GattCharacteristicsResult result, Guid uuid)
        {
            if (result == null || result.Characteristics == null)
                return null;
            foreach (var ch in result.Characteristics)
            {
                if (ch.Uuid == uuid)
                    return ch;
            }

            return null;
        }

        /// <summary>
        /// Lists up to 8 service UUIDs separated by commas, then ", ..." if there are more. It
        /// gives "нет" for none.
        /// </summary>
        private static string FormatServices(GattDeviceServicesResult result)
        {
            if (result == null || result.Services == null || result.Services.Count == 0)
                return "нет";
            var s = "";
            var n = 0;
            foreach (var service in result.Services)
            {
                if (n >= 8)
                {
                    s += ", ...";
                    break;
                }

                if (n > 0)
                    s += ", ";
                s += service.Uuid;
                n++;
            }

            return s;
        }

        /// <summary>
        /// Same limit of 8 as FormatServices, but each entry is UUID=properties.
        /// </summary>
        private static string FormatCharacteristics(GattCharacteristicsResult result)
        {
            if (result == null || result.Characteristics == null || result.Characteristics.Count == 0)
                return "нет";
            var s = "";
            var n = 0;
            foreach (var ch in result.Characteristics)
            {
                if (n >= 8)
                {
                    s += ", ...";
                    break;
                }

                if (n > 0)
                    s += ", ";
                s += ch.Uuid + "=" + ch.CharacteristicProperties;
                n++;
            }

            return s;
        }

        /// <summary>
        /// Returns the number of payload bytes sent, not counting control bytes. It stops at the
        /// first non-success status, and swallows exceptions so the caller sees a short count. For
        /// iris, 25 bytes give (25+18)/19 = 2 packets: 0x40 with 19 bytes, then 0x81 with 6 bytes.
        /// </summary>
        private int Write(byte[] buffer, int offset, int count)
        {
            if (writeCharacteristic == null || buffer == null || count <= 0)
                return 0;
            if (activeProfile == "nus")
                return WriteRaw(buffer, offset, count);

            var end = offset + count;
            var partCount = (count + 19 - 1) / 19;
            var written = 0;
            try
            {
                for (var i = 0; i < partCount; i++)
                {
                    var partLength = Math.Min(end - offset, 19);
                    var data = new byte[partLength + 1];
                    // The packet index goes into the low bits before the start and end markers are
                    // ORed in.
                    data[0] = (byte)i;
                    if (i == 0)
                        data[0] |= (byte)MARKER.CTL_BYTE_START;
                    if (i == partCount - 1)
                        data[0] |= (byte)MARKER.CTL_BYTE_END;
                    Array.Copy(buffer, offset, data, 1, partLength);
                    var ibuf = CryptographicBuffer.CreateFromByteArray(data);
                    var status = WaitOp(writeCharacteristic.WriteValueAsync(ibuf, writeOption));
                    if (status != GattCommunicationStatus.Success)
                        break;

                    offset += partLength;
                    written += partLength;
                }
            }
            catch (Exception)
            {
            }

            return written;
        }

        /// <summary>
        /// nus sends the frame unframed in 20-byte chunks and pauses 1 ms between them. For
        /// example, 25 bytes go as 20 and then 5.
        /// </summary>
        private int WriteRaw(byte[] buffer, int offset, int count)
        {
            var end = offset + count;
            var written = 0;
            try
            {
                while (offset < end)
                {
                    var partLength = Math.Min(20, end - offset);
                    var data = new byte[partLength];
                    Array.Copy(buffer, offset, data, 0, partLength);
                    var ibuf = CryptographicBuffer.CreateFromByteArray(data);
                    var status = WaitOp(writeCharacteristic.WriteValueAsync(ibuf, writeOption));
                    if (status != GattCommunicationStatus.Success)
                        break;

                    offset += partLength;
                    written += partLength;
                    if (offset < end)
                        Thread.Sleep(1);
                }
            }
            catch (Exception)
            {
            }

            return written;
        }

        /// <summary>
        /// Drops any partial or finished reply and clears the signal, under the same lock the
        /// handler uses.
        /// </summary>
        private void DiscardInBuf()
        {
            lock (packetLock)
            {
                mbpacket.init();
                packetReceived.Reset();
            }
        }

        /// <summary>
        /// Blocks the calling thread until a WinRT operation finishes. A null operation yields
        /// default. Error or Canceled throws InvalidOperationException; otherwise the operation's
        /// result is returned.
        /// </summary>
        private static T WaitOp<T>(IAsyncOperation<T> op)
        {
            if (op == null)
                return default;
            if (op.Status == AsyncStatus.Started)
            {
                using (var evt = new ManualResetEvent(false))
                {
                    // Set is wrapped in try because the handler may run after the using block has
                    // disposed the event.
                    op.Completed = (info, asyncStatus) =>
                    {
                        try
                        {
                            evt.Set();
                        }
                        catch
                        {
                        }
                    };
                    // The status is checked again after the handler is attached. An operation that
                    // finished before the assignment would otherwise leave WaitOne waiting.
                    if (op.Status != AsyncStatus.Started)
                    {
                        try
                        {
                            evt.Set();
                        }
                        catch
                        {
                            // Колбэк мог уже сработать между Status и Set.
                        }
                    }

                    evt.WaitOne();
                }
            }

            if (op.Status != AsyncStatus.Completed)
                throw new InvalidOperationException("BLE operation failed: " + op.Status);
            return op.GetResults();
        }

        /// <summary>
        /// nus replies carry no markers, so bytes are appended until RawFrameLength can tell the
        /// frame is whole. Data that would overflow the 256-byte buffer is dropped and the state
        /// becomes PARTIAL, so the event is never set and Read times out. Bytes past the detected
        /// length are cut off by shrinking len.
        /// </summary>
        private void AppendRaw(byte[] data, int len)
        {
            if (mbpacket.len + len > mbpacket.buf.Length)
            {
                mbpacket.state = MBPacketBuf.State.PARTIAL;
                return;
            }

            Array.Copy(data, 0, mbpacket.buf, mbpacket.len, len);
            mbpacket.len += len;
            var frameLength = RawFrameLength(mbpacket.buf, mbpacket.len);
            if (frameLength > 0 && frameLength <= mbpacket.len)
            {
                mbpacket.len = frameLength;
                mbpacket.state = MBPacketBuf.State.RECEIVED;
                packetReceived.Set();
                return;
            }

            mbpacket.state = MBPacketBuf.State.RECEIVING;
        }

        /// <summary>
        /// Returns the full RTU length of the reply once enough header bytes are present, otherwise
        /// 0. An exception reply is 5 bytes. The listed write functions, including code 15, echo 8
        /// bytes. MB_USER_FUNCTION_65 takes its count from byte 4. Any other function takes it from
        /// byte 2: a byte count of 4 gives 3+4+2 = 9.
        /// </summary>
        private static int RawFrameLength(byte[] buf, int len)
        {
            if (len < 2)
                return 0;

            var function = buf[1] & 0x7F;
            if ((buf[1] & 0x80) != 0)
                return len >= 5 ? 5 : 0;

            if (function == (int)MB_Functions.MB_WRITE_SINGLE_COIL || function == (int)MB_Functions.MB_WRITE_SINGLE_REGISTER || function == 15 || function == (int)MB_Functions.MB_WRITE_MULTIPLE_REGISTERS)
                return len >= 8 ? 8 : 0;

            if (function == (int)MB_Functions.MB_USER_FUNCTION_65)
            {
                if (len < 5)
                    return 0;
                var length = 5 + (buf[4] & 0xFF) + 2;
                return len >= length ? length : 0;
            }

            if (len < 3)
                return 0;
            var responseLength = 3 + (buf[2] & 0xFF) + 2;
            return len >= responseLength ? responseLength : 0;
        }

        /// <summary>
        /// Runs on a WinRT callback thread. Empty notifications are ignored. For iris, the first
        /// byte is the control byte and the rest is payload.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            var len = (int)args.CharacteristicValue.Length;

            if (len < 1) return;

            var data = new byte[len];
            reader.ReadBytes(data);

            lock (packetLock)
            {
                if (activeProfile == "nus")
                {
                    AppendRaw(data, len);
                    return;
                }

                var index = data[0] & (int)MARKER.CTL_BYTE_BLOCK_NUM;
                // A start packet with block 0 always begins a fresh reply and discards anything
                // collected before.
                if ((data[0] & (int)MARKER.CTL_BYTE_START) != 0 && index == 0) mbpacket.init();

                // Rejects a packet that would overflow the buffer, a start marker on a nonzero
                // block, or an out-of-order block. nextPartIdx is not advanced after a rejection,
                // so later pieces are refused too until a new start packet arrives.
                if (mbpacket.offset + len - 1 > mbpacket.buf.Length ||
                    (data[0] & (int)MARKER.CTL_BYTE_START) != 0 && index != 0 ||
                    index != mbpacket.nextPartIdx)
                {
                    mbpacket.state = MBPacketBuf.State.PARTIAL;
                    return;
                }

                Array.Copy(data, 1, mbpacket.buf, mbpacket.offset, len - 1);
                mbpacket.len += len - 1;
                mbpacket.offset += len - 1;
                mbpacket.nextPartIdx++;

                // The end marker finishes the reply. A single packet with header 0xC0 starts and
                // ends it in one notification.
                if ((data[0] & (int)MARKER.CTL_BYTE_END) != 0)
                {
                    mbpacket.state = MBPacketBuf.State.RECEIVED;
                    packetReceived.Set();
                }
                else
                {
                    mbpacket.state = MBPacketBuf.State.RECEIVING;
                }
            }
        }

        /// <summary>
        /// Finalizer. It tears the link down and disposes the event and mutex, ignoring any
        /// exception from disposal.
        /// </summary>
        ~BleTransport()
        {
            Disconnect();
            try
            {
                packetReceived.Dispose();
            }
            catch (Exception)
            {
            }

            try
            {
                mutex.Dispose();
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
