/*
 * Asks the device to apply the configuration file, sending no payload.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x24
	{
		internal static MB_ErrorCodes ApplyFileConfigMelissa(ModbusClient modbus, out byte codeError)
		{
			codeError = 0;
			var err = modbus.ExecuteUserFunction(MB_SubFunctions.MB_APPLYING_MELISSCONFIGURATION_FILE, new byte[] { }, out byte[] data);
			if (err == MB_ErrorCodes.NO_ERROR)
				return err;
			// The first reply byte is returned as codeError only for error code 0xD3 with a
			// non-empty reply; otherwise codeError stays 0.
			if ((int)err == 0xD3 && data.Length != 0)
			{
				codeError = data[0];
			}
			return err;
		}
	}
}
