/*
 * Reads the configuration backups kept on the device. One call returns how many exist; another
 * returns a range of 108-byte descriptors, each parsed by BackUpConfig.FromByteArray into a
 * timestamp and a project name.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Collections.ObjectModel;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
	public class BackUpConfig
	{
		/// <summary>
		/// GMT
		/// </summary>
		public ulong TimeStamp { get; set; }
		public string NameProject { get; set; }
		public string DateTime
		{
			get
			{
				// TimeStamp is taken as seconds and scaled to milliseconds, so 86400 formats as
				// 02.01.1970 00:00:00. There is no range check, so a value beyond
				// DateTime.MaxValue makes AddMilliseconds throw.
				double milliseconds = (double)this.TimeStamp * 1000;
				DateTime UTCBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				DateTime time = UTCBaseTime.AddMilliseconds(milliseconds);
				return time.ToString("dd.MM.yyyy HH:mm:ss");
			}
		}
		public static BackUpConfig FromByteArray(byte[] bytes, int offset)
		{
			BackUpConfig backUpConfig = new BackUpConfig();
			backUpConfig.TimeStamp = ModbusConvert.ToUInt64(bytes, offset);
			// Bytes 0–7 hold the timestamp, and bytes 8–107 a UTF-8 name cut at the first null.
			backUpConfig.NameProject = Encoding.UTF8.GetString(bytes, offset + 8, 100).Split('\0')[0];
			return backUpConfig;
		}
	}
	public class Func_0x33
	{
		/// <summary>
		/// Чтение информации о всех конфигурациях количество структур - countBackUp
		/// </summary>
		/// <param name="numberBackUp">Номер конфигурации, с которой начинать чтение</param>
		/// <param name="countBackUp">Количество структур для чтения</param>
		/// <param name="backUpConfigs">Все конфигурации</param>
		internal static MB_ErrorCodes ReadInfoBackUpConfigs(ModbusClient modbus, ushort numberBackUp, ushort countBackUp, out ObservableCollection<BackUpConfig> backUpConfigs)
		{
			backUpConfigs = null;
			var subFunc = MB_SubFunctions.MB_READING_INFORMATION_ABOUT_CONFIGURATION_BACKUPS;
			// Four-byte request: start number at bytes 0–1, count at 2–3.
			byte[] data = new byte[1 + 1 + 2];
			ModbusConvert.PutBytes(data, 0, numberBackUp);
			ModbusConvert.PutBytes(data, 2, countBackUp);
			var err = modbus.ExecuteUserFunction(subFunc, data, out byte[] answer);
			// An empty answer leaves backUpConfigs null even when err is NO_ERROR.
			if (err == MB_ErrorCodes.NO_ERROR && answer.Length != 0)
			{
				backUpConfigs = new ObservableCollection<BackUpConfig>();
				int offset = 0;
				// Parsing follows the requested count, not the answer length. A count of 3 reads
				// offsets 0, 108 and 216 and needs 324 bytes.
				for (ushort i = 0; i < countBackUp; i++)
				{
					backUpConfigs.Add(BackUpConfig.FromByteArray(answer, offset));
					offset += 8 + 100;
				}
			}
			return err;
		}
		/// <summary>
		/// Чтение количества конфигураций проекта в архиве
		/// </summary>
		internal static MB_ErrorCodes ReadCountBackUpConfigs(ModbusClient modbus, out ushort countBackUps)
		{
			countBackUps = 0;
			var subFunc = MB_SubFunctions.MB_READING_NUMBER_OF_CONFIGURATION_BACKUPS;
			byte[] data = new byte[] { };
			var err = modbus.ExecuteUserFunction(subFunc, data, out byte[] answer);
			if (err == MB_ErrorCodes.NO_ERROR)
			{
				// The request is empty, and the count comes from the first two reply bytes.
				countBackUps = ModbusConvert.ToUInt16(answer, 0, SwapFormat.LittleEndianByteSwap);
			}
			return err;
		}
	}
}
