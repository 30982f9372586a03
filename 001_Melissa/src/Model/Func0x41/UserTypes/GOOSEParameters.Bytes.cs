/*
 * Parses and builds the 7-byte GOOSE block in the order given by the summary below: two single MAC
 * bytes, two 16-bit values through ModbusConvert, then the priority byte.
 */
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// 7 bytes in declaration order: MAC bytes 5 and 6, AppID (2), VLAN ID (2), VLAN priority.
    /// </summary>
    public partial class GOOSEParameters
    {
        public void FromByteArray(byte[] bytes, int offset)
        {
            MACByte5 = bytes[offset];
            MACByte6 = bytes[offset + 1];
            // AppID takes bytes 2–3 and VLANID takes bytes 4–5, so the offsets here must stay the
            // same as the PutBytes positions in ToByteArray.
            AppID = ModbusConvert.ToUInt16(bytes, offset + 2);
            VLANID = ModbusConvert.ToUInt16(bytes, offset + 4);
            VLANPriority = bytes[offset + 6];
        }

        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[7];
            bytes[0] = MACByte5;
            bytes[1] = MACByte6;
            ModbusConvert.PutBytes(bytes, 2, AppID);
            ModbusConvert.PutBytes(bytes, 4, VLANID);
            bytes[6] = VLANPriority;
            return bytes;
        }
    }
}
