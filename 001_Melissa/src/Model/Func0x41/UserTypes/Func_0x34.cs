/*
 * Sends a create-user request: a code byte followed by three length-prefixed strings from
 * Func_0x35_0x3B.StringToBytes119, in the order user name, empty group name, password.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x34
	{
		/// <summary>
		/// Создать пользователя результат 0xD4 байт UserData0x41.Code
		/// </summary>
		internal static MB_ErrorCodes CreateUser(ModbusClient modbus, byte code, string nameUser, string passUser, out byte[] data)
		{
			byte[] bCode = new byte[1];
			bCode[0] = code;
			byte[] userNameBytes = Func_0x35_0x3B.StringToBytes119(nameUser);
			// The group is always sent empty, which still takes 3 bytes: a length of 1 plus the
			// terminator.
			byte[] groupNameBytes = Func_0x35_0x3B.StringToBytes119("");
			byte[] passBytes = Func_0x35_0x3B.StringToBytes119(passUser);
			// For name "ab" and password "pw" the request is 1 + 5 + 3 + 5 = 14 bytes.
			byte[] request = new byte[bCode.Length + userNameBytes.Length + groupNameBytes.Length + passBytes.Length];
			Array.Copy(bCode, 0, request, 0, bCode.Length);
			int offset = bCode.Length;
			Array.Copy(userNameBytes, 0, request, offset, userNameBytes.Length);
			offset += userNameBytes.Length;
			Array.Copy(groupNameBytes, 0, request, offset, groupNameBytes.Length);
			offset += groupNameBytes.Length;
			Array.Copy(passBytes, 0, request, offset, passBytes.Length);
			return modbus.ExecuteUserFunction(MB_SubFunctions.MBUF65_SC_CREATE_USER_ACCOUNT, request, out data);
		}
	}
}
