/*
 * Opens a file on the device through a user function and decodes the returned descriptor, whose id
 * is what Func_0x22.CloseFile later sends.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;
using System.Linq;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
	public class FileInfo_t
	{
		public byte id;
		public uint size;
		public System.DateTime dt;
		/// <summary>
		/// Reply layout: id at byte 0, size at 1–4, Unix seconds as Int64 at 5–12. An out-of-range
		/// stamp makes FromUnixTimeSeconds throw, and dt becomes DateTime.MinValue.
		/// </summary>
		public FileInfo_t(byte[] data)
		{
			id = data[0];
			size = ModbusConvert.ToUInt32(data, 1);
			var timestamp = ModbusConvert.ToInt64(data, 5);
			try
			{
				System.DateTimeOffset dateTimeOffset = System.DateTimeOffset.FromUnixTimeSeconds(timestamp);
				dt = dateTimeOffset.DateTime;
			}
			catch (System.Exception)
			{
				dt = System.DateTime.MinValue;
			}
		}
	}

	internal static class Func_0x1F
	{
		internal static MB_ErrorCodes OpenFile(ModbusClient modbus, string pathFile, OpenFileMode mode, out FileInfo_t fileInfo)
		{
			fileInfo = null;

			// The request is the mode byte, the UTF-8 path and a null terminator, so a path of
			// "a.cfg" gives 7 bytes. fileInfo stays null on any error.
			byte[] bMode = { (byte)mode };
			byte[] bytesPath = Encoding.UTF8.GetBytes(pathFile);
			byte[] end = { 0x00 };
			byte[] info = Enumerable.Concat(Enumerable.Concat(bMode, bytesPath), end).ToArray();
			MB_ErrorCodes err = modbus.ExecuteUserFunction(MB_SubFunctions.MB_OPENING_FILE, info, out byte[] data);
			if (err == MB_ErrorCodes.NO_ERROR)
			{
				fileInfo = new FileInfo_t(data);
			}
			return err;
		}
	}
}
