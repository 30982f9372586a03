/*
 * Encodes strings in the length-prefixed, null-terminated UTF-8 form used by the user-account
 * requests.
 */
using ModbusLib.Utility;
using System;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x35_0x3B
	{
		internal static byte[] StringToBytes119(string str)
		{
			byte[] hName = Encoding.UTF8.GetBytes(str + "\0");//последний символ - ноль 
			byte[] name = new byte[hName.Length + 2];//2 байта - длина 
			// The prefix counts bytes including the terminator: "abc" gives 4 and a 6-byte result,
			// and each Cyrillic letter adds two.
			ModbusConvert.PutBytes(name, 0, (ushort)hName.Length);
			Array.Copy(hName, 0, name, 2, hName.Length);
			return name;
		}
	}
}
