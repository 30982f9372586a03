/*
 * Parses a user record: a code byte, then the user name and group name. Each name is a two-byte
 * length followed by that many bytes including a null terminator, the form StringToBytes119
 * produces.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
	public class UserData0x41
	{
		public byte Code { get; set; }
		public string Name { get; set; }
		public string NameGroup { get; set; }
		public void FromByteArray(byte[] bytes)
		{
			Code = bytes[0];
			int offset = 1;
			ushort lenthFirst = ModbusConvert.ToUInt16(bytes, offset, SwapFormat.LittleEndianByteSwap);
			offset += 2;
			// Reading lenthFirst - 1 bytes drops the terminator, while offset skips the full
			// length. A zero length gives a count of -1, which GetString rejects with an
			// exception.
			Name = Encoding.UTF8.GetString(bytes, offset, lenthFirst - 1);
			offset += lenthFirst;
			ushort lenthSecond = ModbusConvert.ToUInt16(bytes, offset, SwapFormat.LittleEndianByteSwap);
			offset += 2;
			NameGroup = Encoding.UTF8.GetString(bytes, offset, lenthSecond - 1);
			offset += lenthSecond;
		}
		/// <summary>
		/// Same parse starting at offset. The offset is left just past the group name, so
		/// consecutive records can be read from one buffer.
		/// </summary>
		public void FromByteArray(byte[] bytes, ref int offset)
		{
			Code = bytes[offset++];
			ushort lenthFirst = ModbusConvert.ToUInt16(bytes, offset, SwapFormat.LittleEndianByteSwap);
			offset += 2;
			Name = Encoding.UTF8.GetString(bytes, offset, lenthFirst - 1);
			offset += lenthFirst;
			ushort lenthSecond = ModbusConvert.ToUInt16(bytes, offset, SwapFormat.LittleEndianByteSwap);
			offset += 2;
			NameGroup = Encoding.UTF8.GetString(bytes, offset, lenthSecond - 1);
			offset += lenthSecond;
		}
	}
}
