/*
 * Carries one file fragment and sends it with the write-file user function, then updates the
 * fragment's header fields from the reply.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
	public class FileFragmentData
	{
		public const int MAX_LENGHT_BLOCK = 235; //максимальное число байтов в блоке
		public byte FileId;
		public int ByteOffset;
		public byte FragmentLength;
		public byte[] Fragment = new byte[MAX_LENGHT_BLOCK]; //массив для записи или чтения 
	}
	internal static class Func_0x20
	{
		internal static MB_ErrorCodes WriteBlockFile(ModbusClient modbus, ref FileFragmentData fileFragmentData)
		{
			// Request: file id at byte 0, offset at 1–4, and FragmentLength bytes of Fragment from
			// byte 5, so a full 235-byte block makes 240 bytes.
			byte[] info = new byte[5 + fileFragmentData.FragmentLength];
			ModbusConvert.PutBytes(info, 0, fileFragmentData.FileId);
			ModbusConvert.PutBytes(info, 1, fileFragmentData.ByteOffset);
			System.Array.Copy(fileFragmentData.Fragment, 0, info, 5, fileFragmentData.FragmentLength);

			MB_ErrorCodes err = modbus.ExecuteUserFunction(MB_SubFunctions.MB_WRITING_FILE, info, out byte[] data);
			if (err == MB_ErrorCodes.NO_ERROR)
			{
				// On success the id, offset and length are replaced by the reply's bytes 0, 1–4
				// and 5; Fragment itself is left as it was.
				fileFragmentData.FileId = data[0];
				fileFragmentData.ByteOffset = ModbusConvert.ToInt32(data, 1);
				fileFragmentData.FragmentLength = data[5];
			}
			return err;
		}
	}
}
