/*
 * Deletes a file by sending its UTF-8 path with a null terminator. Only the status is returned;
 * the reply bytes are dropped.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;
using System.Linq;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x23
	{
		internal static MB_ErrorCodes DeleteFile(ModbusClient modbus, string pathFile)
		{
			byte[] bytesPath = Encoding.UTF8.GetBytes(pathFile);
			byte[] end = { 0x00 };
			byte[] info = Enumerable.Concat(bytesPath, end).ToArray();
			return modbus.ExecuteUserFunction(MB_SubFunctions.MB_DELETING_FILE, info, out byte[] data);
		}
	}
}
