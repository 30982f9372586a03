/*
 * Reads one file fragment from the device into a FileFragmentData, using its id, offset and length
 * as the request.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x21
	{
		internal static MB_ErrorCodes ReadBlockFile(ModbusClient modbus, ref FileFragmentData fileFragmentData)
		{
			// Six-byte request: id at byte 0, offset written into bytes 1–4 by the next line,
			// requested length at byte 5.
			byte[] info = { fileFragmentData.FileId, 0, 0, 0, 0, fileFragmentData.FragmentLength };//здесь 0, это месторасположение для смещения по файлу, которое в начале равно 0
			ModbusConvert.PutBytes(info, 1, fileFragmentData.ByteOffset);
			MB_ErrorCodes err = modbus.ExecuteUserFunction(MB_SubFunctions.MB_READING_FILE, info, out byte[] data);
			if (err == MB_ErrorCodes.NO_ERROR)
			{
				fileFragmentData.FileId = data[0];
				fileFragmentData.ByteOffset = ModbusConvert.ToInt32(data, 1);
				// The length is the reply size minus the 5-byte id and offset header. A 240-byte
				// reply therefore gives 235 bytes, which exactly fills Fragment.
				fileFragmentData.FragmentLength = (byte)(data.Length - 5);
				System.Array.Copy(data, 5, fileFragmentData.Fragment, 0, fileFragmentData.FragmentLength);
			}
			return err;
		}
	}
}
