/*
 * Holds the 25-byte IEC 60870-5-104 parameter block as bindable properties and converts it both
 * ways. Twelve 16-bit fields sit back to back, two bytes each, from offset 0 to 22. A single flag
 * byte at offset 24 closes the block. FromByteArray assigns through the properties, so every
 * parsed value passes through SetOption of BindableParameters, the same path a UI edit takes.
 * ToByteArray writes the same positions back.
 */
using ModbusLib.Utility;
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Параметры протокола МЭК 60870-5-104 (25 байт, поля как в EthernetSettings): TCP-порт,
    /// общий адрес ASDU, таймауты подтверждения, повтора и разрыва сессии, интервал фона,
    /// T0..T3, K, W (по 2 байта), учёт часового пояса (1).
    /// </summary>
    public class IEC104ProtocolParameters : BindableParameters, IParam
    {
        private UInt16 tcpPort;
        public UInt16 TCPPort { get => tcpPort; set => SetOption(ref tcpPort, value); }

        private UInt16 commonAsduAddress;
        public UInt16 CommonAsduAddress { get => commonAsduAddress; set => SetOption(ref commonAsduAddress, value); }

        private UInt16 confirmationTimeout;
        public UInt16 ConfirmationTimeout { get => confirmationTimeout; set => SetOption(ref confirmationTimeout, value); }

        private UInt16 retransmissionTimeout;
        public UInt16 RetransmissionTimeout { get => retransmissionTimeout; set => SetOption(ref retransmissionTimeout, value); }

        private UInt16 sessionBreakTimeout;
        public UInt16 SessionBreakTimeout { get => sessionBreakTimeout; set => SetOption(ref sessionBreakTimeout, value); }

        private UInt16 backgroundScanInterval;
        public UInt16 BackgroundScanInterval { get => backgroundScanInterval; set => SetOption(ref backgroundScanInterval, value); }

        private UInt16 t0ConnectionTimeout;
        public UInt16 T0ConnectionTimeout { get => t0ConnectionTimeout; set => SetOption(ref t0ConnectionTimeout, value); }

        private UInt16 t1ApduTimeout;
        public UInt16 T1ApduTimeout { get => t1ApduTimeout; set => SetOption(ref t1ApduTimeout, value); }

        private UInt16 t2ConfirmationTimeout;
        public UInt16 T2ConfirmationTimeout { get => t2ConfirmationTimeout; set => SetOption(ref t2ConfirmationTimeout, value); }

        private UInt16 t3TestBlockTimeout;
        public UInt16 T3TestBlockTimeout { get => t3TestBlockTimeout; set => SetOption(ref t3TestBlockTimeout, value); }

        private UInt16 kMaxTransmissionDifference;
        public UInt16 KMaxTransmissionDifference { get => kMaxTransmissionDifference; set => SetOption(ref kMaxTransmissionDifference, value); }

        private UInt16 wLastConfirmation;
        public UInt16 WLastConfirmation { get => wLastConfirmation; set => SetOption(ref wLastConfirmation, value); }

        private bool considerTimeZone;
        public bool ConsiderTimeZone { get => considerTimeZone; set => SetOption(ref considerTimeZone, value); }

        /// <summary>
        /// Reads 25 bytes from offset on. Field k of the twelve 16-bit fields lies at offset + 2k;
        /// for example KMaxTransmissionDifference, the eleventh field (k = 10), is at offset + 20.
        /// </summary>
        public void FromByteArray(byte[] bytes, int offset)
        {
            // Each 16-bit field is decoded by ModbusConvert, so its byte order is the same as in
            // ToByteArray.
            TCPPort = ModbusConvert.ToUInt16(bytes, offset);
            CommonAsduAddress = ModbusConvert.ToUInt16(bytes, offset + 2);
            ConfirmationTimeout = ModbusConvert.ToUInt16(bytes, offset + 4);
            RetransmissionTimeout = ModbusConvert.ToUInt16(bytes, offset + 6);
            SessionBreakTimeout = ModbusConvert.ToUInt16(bytes, offset + 8);
            BackgroundScanInterval = ModbusConvert.ToUInt16(bytes, offset + 10);
            T0ConnectionTimeout = ModbusConvert.ToUInt16(bytes, offset + 12);
            T1ApduTimeout = ModbusConvert.ToUInt16(bytes, offset + 14);
            T2ConfirmationTimeout = ModbusConvert.ToUInt16(bytes, offset + 16);
            T3TestBlockTimeout = ModbusConvert.ToUInt16(bytes, offset + 18);
            KMaxTransmissionDifference = ModbusConvert.ToUInt16(bytes, offset + 20);
            WLastConfirmation = ModbusConvert.ToUInt16(bytes, offset + 22);
            // Any non-zero byte counts as true. ToByteArray writes only 0 or 1, so a device byte
            // of 2 is sent back as 1 on the next write.
            ConsiderTimeZone = bytes[offset + 24] != 0;
        }

        /// <summary>
        /// Builds a buffer of exactly the length FromByteArray reads. The offsets here mirror those
        /// in FromByteArray one for one, so changing a field position means changing both methods.
        /// </summary>
        public byte[] ToByteArray()
        {
            // Size: 12 fields × 2 bytes = 24, plus 1 flag byte = 25.
            byte[] bytes = new byte[25];
            ModbusConvert.PutBytes(bytes, 0, TCPPort);
            ModbusConvert.PutBytes(bytes, 2, CommonAsduAddress);
            ModbusConvert.PutBytes(bytes, 4, ConfirmationTimeout);
            ModbusConvert.PutBytes(bytes, 6, RetransmissionTimeout);
            ModbusConvert.PutBytes(bytes, 8, SessionBreakTimeout);
            ModbusConvert.PutBytes(bytes, 10, BackgroundScanInterval);
            ModbusConvert.PutBytes(bytes, 12, T0ConnectionTimeout);
            ModbusConvert.PutBytes(bytes, 14, T1ApduTimeout);
            ModbusConvert.PutBytes(bytes, 16, T2ConfirmationTimeout);
            ModbusConvert.PutBytes(bytes, 18, T3TestBlockTimeout);
            ModbusConvert.PutBytes(bytes, 20, KMaxTransmissionDifference);
            ModbusConvert.PutBytes(bytes, 22, WLastConfirmation);
            bytes[24] = (byte)(ConsiderTimeZone ? 1 : 0);
            return bytes;
        }
    }
}
