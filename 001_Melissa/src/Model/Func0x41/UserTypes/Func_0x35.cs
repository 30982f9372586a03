/*
 * Sends a delete-user request holding only the user name as a length-prefixed, null-terminated
 * UTF-8 string; the raw reply is passed back through data.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x35
	{
		/// <summary>
		/// Удаление пользователя, результат 0xD5 true
		/// </summary>
		internal static MB_ErrorCodes DeleteUser(ModbusClient modbus, string nameUser, out byte[] data)
		{
			byte[] request = Func_0x35_0x3B.StringToBytes119(nameUser);
			return modbus.ExecuteUserFunction(MB_SubFunctions.MBUF65_SC_REMOVE_USER_ACCOUNT, request, out data);
		}
	}
}
