/*
 * Holds the 21-byte IEC 60870-5-101 parameter block as bindable properties and converts it both
 * ways. The layout mixes 16-bit values and single bytes, so from offset 12 on the 16-bit fields
 * start at odd offsets. FromByteArray assigns through the properties, so every parsed value passes
 * through SetOption of BindableParameters. ToByteArray writes the same positions back.
 */
using ModbusLib.Utility;
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Параметры протокола МЭК 60870-5-101 (21 байт, поля как в IEC101Settings, размеры как в
    /// DeviceSettings): адрес канала (2), общий адрес ASDU (2), длины адреса канала, общего адреса,
    /// причины передачи и адреса объекта (по 1), таймауты подтверждения и повтора (по 2),
    /// однобайтовое подтверждение (1), таймаут сессии (2), спорадика (1), апертура (1),
    /// интервал фонового сканирования (2), ожидаемое время синхронизации (2).
    /// </summary>
    public class IEC60870_5_101_V1_Parameters : BindableParameters, IParam
    {
        private UInt16 channelAddress;
        public UInt16 ChannelAddress { get => channelAddress; set => SetOption(ref channelAddress, value); }

        private UInt16 commonAddress;
        public UInt16 CommonAddress { get => commonAddress; set => SetOption(ref commonAddress, value); }

        private byte channelAddressLength;
        public byte ChannelAddressLength { get => channelAddressLength; set => SetOption(ref channelAddressLength, value); }

        private byte commonAddressLength;
        public byte CommonAddressLength { get => commonAddressLength; set => SetOption(ref commonAddressLength, value); }

        private byte cotLength;
        public byte CotLength { get => cotLength; set => SetOption(ref cotLength, value); }

        private byte ioaLength;
        public byte IoaLength { get => ioaLength; set => SetOption(ref ioaLength, value); }

        private UInt16 confirmationTimeout;
        public UInt16 ConfirmationTimeout { get => confirmationTimeout; set => SetOption(ref confirmationTimeout, value); }

        private UInt16 retransmissionTimeout;
        public UInt16 RetransmissionTimeout { get => retransmissionTimeout; set => SetOption(ref retransmissionTimeout, value); }

        private bool singleBitConfirmation;
        public bool SingleBitConfirmation { get => singleBitConfirmation; set => SetOption(ref singleBitConfirmation, value); }

        private UInt16 sessionTimeout;
        public UInt16 SessionTimeout { get => sessionTimeout; set => SetOption(ref sessionTimeout, value); }

        private bool sporadicTransmission;
        public bool SporadicTransmission { get => sporadicTransmission; set => SetOption(ref sporadicTransmission, value); }

        private byte temperatureAperture;
        public byte TemperatureAperture { get => temperatureAperture; set => SetOption(ref temperatureAperture, value); }

        private UInt16 backgroundScanInterval;
        public UInt16 BackgroundScanInterval { get => backgroundScanInterval; set => SetOption(ref backgroundScanInterval, value); }

        private UInt16 expectedSynchronizationTime;
        public UInt16 ExpectedSynchronizationTime { get => expectedSynchronizationTime; set => SetOption(ref expectedSynchronizationTime, value); }

        /// <summary>
        /// Layout: 0–1 and 2–3 are addresses; 4–7 are the four one-byte lengths; 8–9 and 10–11 are
        /// timeouts; 12 is a flag; 13–14 is the session timeout; 15 is a flag; 16 is the aperture;
        /// 17–18 and 19–20 are intervals. The last byte read is offset + 20.
        /// </summary>
        public void FromByteArray(byte[] bytes, int offset)
        {
            ChannelAddress = ModbusConvert.ToUInt16(bytes, offset);
            CommonAddress = ModbusConvert.ToUInt16(bytes, offset + 2);
            // The four length fields are single bytes, so values above 255 cannot be stored.
            ChannelAddressLength = bytes[offset + 4];
            CommonAddressLength = bytes[offset + 5];
            CotLength = bytes[offset + 6];
            IoaLength = bytes[offset + 7];
            ConfirmationTimeout = ModbusConvert.ToUInt16(bytes, offset + 8);
            RetransmissionTimeout = ModbusConvert.ToUInt16(bytes, offset + 10);
            // Any non-zero byte is read as true. Only 0 or 1 is written back, so other device
            // values become 1 after a round trip.
            SingleBitConfirmation = bytes[offset + 12] != 0;
            // The session timeout begins right after the one-byte flag at 12, hence the odd offset
            // 13.
            SessionTimeout = ModbusConvert.ToUInt16(bytes, offset + 13);
            SporadicTransmission = bytes[offset + 15] != 0;
            TemperatureAperture = bytes[offset + 16];
            BackgroundScanInterval = ModbusConvert.ToUInt16(bytes, offset + 17);
            ExpectedSynchronizationTime = ModbusConvert.ToUInt16(bytes, offset + 19);
        }

        /// <summary>
        /// The buffer length must stay equal to the span FromByteArray reads:
        /// 2+2+4×1+2+2+1+2+1+1+2+2 = 21.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[21];
            ModbusConvert.PutBytes(bytes, 0, ChannelAddress);
            ModbusConvert.PutBytes(bytes, 2, CommonAddress);
            bytes[4] = ChannelAddressLength;
            bytes[5] = CommonAddressLength;
            bytes[6] = CotLength;
            bytes[7] = IoaLength;
            ModbusConvert.PutBytes(bytes, 8, ConfirmationTimeout);
            ModbusConvert.PutBytes(bytes, 10, RetransmissionTimeout);
            bytes[12] = (byte)(SingleBitConfirmation ? 1 : 0);
            ModbusConvert.PutBytes(bytes, 13, SessionTimeout);
            bytes[15] = (byte)(SporadicTransmission ? 1 : 0);
            bytes[16] = TemperatureAperture;
            ModbusConvert.PutBytes(bytes, 17, BackgroundScanInterval);
            ModbusConvert.PutBytes(bytes, 19, ExpectedSynchronizationTime);
            return bytes;
        }
    }
}
