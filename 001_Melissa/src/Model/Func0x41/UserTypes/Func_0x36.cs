/*
 * Sends the remote-control password request: the user name followed directly by the password, each
 * as a length-prefixed, null-terminated UTF-8 string.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x36
	{
		/// <summary>
		/// Установка пароля для удаленного управления, результат 0xD6 true
		/// </summary>
		internal static MB_ErrorCodes SetPasswordForRemoteControl(ModbusClient modbus, string nameUser, string pass, out byte[] data)
		{
			byte[] userNameBytes = Func_0x35_0x3B.StringToBytes119(nameUser);
			byte[] passBytes = Func_0x35_0x3B.StringToBytes119(pass);
			byte[] request = new byte[userNameBytes.Length + passBytes.Length];
			Array.Copy(userNameBytes, request, userNameBytes.Length);
			// No separator is added; the name's length prefix marks where the password begins.
			Array.Copy(passBytes, 0, request, userNameBytes.Length, passBytes.Length);
			return modbus.ExecuteUserFunction(MB_SubFunctions.MBUF65_SC_SET_PASSWORD_FOR_CONTROL_PANEL, request, out data);
		}
	}
}
