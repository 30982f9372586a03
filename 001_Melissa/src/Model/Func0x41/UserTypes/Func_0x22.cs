/*
 * Closes a file opened by Func_0x1F.OpenFile by sending its one-byte id; the reply bytes are
 * discarded.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x22
	{
		internal static MB_ErrorCodes CloseFile(ModbusClient modbus, FileInfo_t fileInfo)
		{
			byte[] info = { fileInfo.id };
			return modbus.ExecuteUserFunction(MB_SubFunctions.MB_CLOSING_FILE, info, out byte[] data);
		}
	}
}
