/*
 * Holds SNTP client options (an enable byte, a timeout and two server address and port pairs) as
 * observable properties, and converts them to and from a 17-byte big-endian block. Each setter
 * ignores a value equal to the current one. Otherwise it stores the value, raises a property
 * change for that property and then invokes AnyOptionChanged. FromByteArray assigns through these
 * setters, so loading a block fires notifications only for fields that actually change.
 */
using ModbusLib.Utility;
using System;
using System.Linq;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
    public class SNTPParameters : Notifier, IParam
    {
        /// <summary>
        /// Invoked after the per-property notification whenever any option takes a new value; it
        /// may be null.
        /// </summary>
        public Action AnyOptionChanged;

        private byte enabled = 0;
        public byte Enabled
        {
            get => enabled;
            set
            {
                if (value == enabled)
                    return;
                enabled = value;
                NotifyPropertyChanged();
                AnyOptionChanged?.Invoke();
            }
        }

        private UInt32 timeout = 0;
        public UInt32 Timeout
        {
            get => timeout;
            set
            {
                if (value == timeout)
                    return;
                timeout = value;
                NotifyPropertyChanged();
                AnyOptionChanged?.Invoke();
            }
        }

        private UInt32 ipAddress1 = 0;
        public UInt32 IPAddress1
        {
            get => ipAddress1;
            set
            {
                if (value == ipAddress1)
                    return;
                ipAddress1 = value;
                NotifyPropertyChanged();
                AnyOptionChanged?.Invoke();
            }
        }

        private UInt16 port1 = 0;
        public UInt16 Port1
        {
            get => port1;
            set
            {
                if (value == port1)
                    return;
                port1 = value;
                NotifyPropertyChanged();
                AnyOptionChanged?.Invoke();
            }
        }

        private UInt32 ipAddress2 = 0;
        public UInt32 IPAddress2
        {
            get => ipAddress2;
            set
            {
                if (value == ipAddress2)
                    return;
                ipAddress2 = value;
                NotifyPropertyChanged();
                AnyOptionChanged?.Invoke();
            }
        }

        private UInt16 port2 = 0;
        public UInt16 Port2
        {
            get => port2;
            set
            {
                if (value == port2)
                    return;
                port2 = value;
                NotifyPropertyChanged();
                AnyOptionChanged?.Invoke();
            }
        }
        public void FromByteArray(byte[] bytes, int offset)
        {
            // Layout: Enabled at 0, Timeout at 1 to 4, IPAddress1 at 5 to 8, Port1 at 9 and 10,
            // IPAddress2 at 11 to 14, Port2 at 15 and 16, so 17 bytes are read from offset.
            Enabled = bytes[offset];
            Timeout = ModbusConvert.ToUInt32(bytes, offset + 1, SwapFormat.BigEndian);
            IPAddress1 = ModbusConvert.ToUInt32(bytes, offset + 5, SwapFormat.BigEndian);
            Port1 = ModbusConvert.ToUInt16(bytes, offset + 9, SwapFormat.BigEndian);
            IPAddress2 = ModbusConvert.ToUInt32(bytes, offset + 11, SwapFormat.BigEndian);
            Port2 = ModbusConvert.ToUInt16(bytes, offset + 15, SwapFormat.BigEndian);
        }

        public byte[] ToByteArray()
        {

            // Reversing BitConverter's bytes gives big-endian order on a little-endian machine,
            // matching what FromByteArray reads; for example, Port1 502 becomes 0x01, 0xF6.
            return new byte[0]
                .Concat(new byte[] { Enabled })
                .Concat(BitConverter.GetBytes(Timeout).Reverse())
                .Concat(BitConverter.GetBytes(IPAddress1).Reverse())
                .Concat(BitConverter.GetBytes(Port1).Reverse())
                .Concat(BitConverter.GetBytes(IPAddress2).Reverse())
                .Concat(BitConverter.GetBytes(Port2).Reverse()).ToArray();
        }

        public void UpdateData()
        {
            // Raises a change notification with a null property name and does not invoke
            // AnyOptionChanged.
            NotifyPropertyChanged(null);
        }
    }
}
