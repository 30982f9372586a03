/*
 * Parses a password-entry reply: byte 0 is a result code and bytes 1–4 a session time. The seconds
 * view truncates, so 90500 gives 90.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
	public class AnswerForEnterPass
	{
		public byte Code { get; set; }
		public uint SessionTime { get; set; }
		public uint SessionTimeSeconds { get => SessionTime / 1000; }
		public void FromByteArray(byte[] bytes)
		{
			Code = bytes[0];
			SessionTime = ModbusConvert.ToUInt32(bytes, 1);
		}
	}
}
