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
			byte[] namER = Func_0x35_0x3B.StringToBytes119(nameUser);
			byte[] name_gr = Func_0x35_0x3B.StringToBytes119("");
			byte[] pass = Func_0x35_0x3B.StringToBytes119(passUser);
			byte[] request = new byte[bCode.Length + namER.Length + name_gr.Length + pass.Length];
			Array.Copy(bCode, 0, request, 0, bCode.Length);
			int offset = bCode.Length;
			Array.Copy(namER, 0, request, offset, namER.Length);
			offset += namER.Length;
			Array.Copy(name_gr, 0, request, offset, name_gr.Length);
			offset += name_gr.Length;
			Array.Copy(pass, 0, request, offset, pass.Length);
			return modbus.ExecuteUserFunction(MB_SubFunctions.MBUF65_SC_CREATE_USER_ACCOUNT, request, out data);
		}
	}
}
