/*
 * Reads device journals through the log-entry user function and turns the raw reply into element
 * lists. ReadJournal only builds the request and returns the bytes. The three typed readers share
 * one pattern: retry on failure, read an 8-byte header, then step through fixed-size records until
 * the count runs out or the record numbered lastRecordNum is reached. They differ only in element
 * type and stride: 276, 44 and 256 bytes.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;
using NLog;
using System.Collections.ObjectModel;

namespace Melissa.Model.Func0x41.UserTypes
{
	internal static class Func_0x19
	{
		public static Logger Logger { get; set; } = LogManager.GetCurrentClassLogger();
		internal static MB_ErrorCodes ReadJournal(ModbusClient modbus, TypeJournal code, uint recordNumber, uint countNumbers, out byte[] data)
		{
			// Request: journal type at byte 0, first record number at 1–4, record count at 5–8.
			byte[] info = new byte[9];
			ModbusConvert.PutBytes(info, 0, (byte)code);
			ModbusConvert.PutBytes(info, 1, recordNumber);
			ModbusConvert.PutBytes(info, 5, countNumbers);
			return modbus.ExecuteUserFunction(MB_SubFunctions.MB_READING_LOG_ENTRIES, info, out data);
		}
		internal static MB_ErrorCodes ReadJournalMessage(ModbusClient modbus, TypeJournal code, uint recordNumber, uint countNumbers, ulong lastRecordNum, out ObservableCollection<EventMessageElement> EventMessageList)
		{		  
			Logger.Trace("Чтение журнала началось");
			EventMessageList = new ObservableCollection<EventMessageElement>();
			MB_ErrorCodes err = ReadJournal(modbus, code, recordNumber, countNumbers, out byte[] data);
			// A failed first read is repeated up to three times, so at most four requests are
			// sent. If the last retry also fails, the error is returned with an empty list.
			if (err != MB_ErrorCodes.NO_ERROR)
			{
				Logger.Trace("Чтение журнала: Ошибка " + err.ToString() + " повтор запроса");
				for (int i = 0; i<3;i++)
				{
					err = ReadJournal(modbus, code, recordNumber, countNumbers, out data);
					if (err == MB_ErrorCodes.NO_ERROR)
						break;
					if (err != MB_ErrorCodes.NO_ERROR && i == 2)
					{
						Logger.Trace("Чтение журнала завершено c ошибкой - " + err.ToString());
						return err;
					}
					else
					{
						Logger.Trace("Чтение журнала: Ошибка " + err.ToString() + " повтор запроса, попытка - " + (i+1));
					}
				}
			}
			Logger.Trace("Чтение журнала завершено без ошибок");
			int offset = 0;
			// Reply header: starting record at bytes 0–3 and record count at 4–7. Records begin at
			// offset 8.
			uint StartingRecord = ModbusConvert.ToUInt32(data, offset, 0);
			offset += 4;
			uint NumberOfRecords = ModbusConvert.ToUInt32(data, offset, 0);
			offset += 4;
			Logger.Trace($"offset = {offset}, data.Length = {data.Length}, numberOfRecords = {NumberOfRecords}, startingRecord = {StartingRecord}");
			for (int i = 0; i < NumberOfRecords; i++)
			{
				// Records the count claims beyond the buffer end are skipped. The offset is not
				// advanced, so every later iteration fails this test too.
				if (offset < data.Length)
				{
					var message = EventMessageElement.FromByteArray(offset, data);
					// Reading stops at the record equal to lastRecordNum, and that record is left
					// out: for records 10, 11, 12 with lastRecordNum 11, only 10 is returned.
					if(message.RecordNumber != lastRecordNum)
						EventMessageList.Add(message);
					else
					{
						return err;
					}
					// Each message record is taken as 276 bytes.
					offset += 276;
				}
			}
			return err;
		}
		internal static MB_ErrorCodes ReadTeleControlJournal(ModbusClient modbus, TypeJournal code, uint recordNumber, uint countNumbers, ulong lastRecordNum, out ObservableCollection<EventTeleControlElement> EventMessageList)
		{
			Logger.Trace("Чтение журнала началось");
			EventMessageList = new ObservableCollection<EventTeleControlElement>();
			MB_ErrorCodes err = ReadJournal(modbus, code, recordNumber, countNumbers, out byte[] data);
			// Same retry scheme as in ReadJournalMessage.
			if (err != MB_ErrorCodes.NO_ERROR)
			{
				Logger.Trace("Чтение журнала: Ошибка " + err.ToString() + " повтор запроса");
				for (int i = 0; i < 3; i++)
				{
					err = ReadJournal(modbus, code, recordNumber, countNumbers, out data);
					if (err == MB_ErrorCodes.NO_ERROR)
						break;
					if (err != MB_ErrorCodes.NO_ERROR && i == 2)
					{
						Logger.Trace("Чтение журнала завершено c ошибкой - " + err.ToString());
						return err;
					}
					else
					{
						Logger.Trace("Чтение журнала: Ошибка " + err.ToString() + " повтор запроса, попытка - " + (i + 1));
					}
				}
			}
			Logger.Trace("Чтение журнала завершено без ошибок");
			int offset = 0;
			uint StartingRecord = ModbusConvert.ToUInt32(data, offset, 0);
			offset += 4;
			uint NumberOfRecords = ModbusConvert.ToUInt32(data, offset, 0);
			offset += 4;
			Logger.Trace($"offset = {offset}, data.Length = {data.Length}, numberOfRecords = {NumberOfRecords}, startingRecord = {StartingRecord}");
			for (int i = 0; i < NumberOfRecords; i++)
			{
				if (offset < data.Length)
				{
					var message = EventTeleControlElement.FromByteArray(offset, data);
					if (message.RecordNumber != lastRecordNum)
						EventMessageList.Add(message);
					else
					{
						return err;
					}
					// 44 bytes per record, the span EventTeleControlElement.FromByteArray reads.
					offset += 44;
				}
			}
			return err;
		}
		internal static MB_ErrorCodes ReadSyncJournal(ModbusClient modbus, TypeJournal code, uint recordNumber, uint countNumbers, ulong lastRecordNum, out ObservableCollection<EventSyncJournalElement> EventMessageList)
		{
			Logger.Trace("Чтение журнала началось");
			EventMessageList = new ObservableCollection<EventSyncJournalElement>();
			MB_ErrorCodes err = ReadJournal(modbus, code, recordNumber, countNumbers, out byte[] data);
			if (err != MB_ErrorCodes.NO_ERROR)
			{
				Logger.Trace("Чтение журнала: Ошибка " + err.ToString() + " повтор запроса");
				for (int i = 0; i < 3; i++)
				{
					err = ReadJournal(modbus, code, recordNumber, countNumbers, out data);
					if (err == MB_ErrorCodes.NO_ERROR)
						break;
					if (err != MB_ErrorCodes.NO_ERROR && i == 2)
					{
						Logger.Trace("Чтение журнала завершено c ошибкой - " + err.ToString());
						return err;
					}
					else
					{
						Logger.Trace("Чтение журнала: Ошибка " + err.ToString() + " повтор запроса, попытка - " + (i + 1));
					}
				}
			}
			Logger.Trace("Чтение журнала завершено без ошибок");
			int offset = 0;
			uint StartingRecord = ModbusConvert.ToUInt32(data, offset, 0);
			offset += 4;
			uint NumberOfRecords = ModbusConvert.ToUInt32(data, offset, 0);
			offset += 4;
			Logger.Trace($"offset = {offset}, data.Length = {data.Length}, numberOfRecords = {NumberOfRecords}, startingRecord = {StartingRecord}");
			for (int i = 0; i < NumberOfRecords; i++)
			{
				if (offset < data.Length)
				{
					var message = EventSyncJournalElement.FromByteArray(offset, data);
					if (message.RecordNumber != lastRecordNum)
						EventMessageList.Add(message);
					else
					{
						return err;
					}
					// 256 bytes per record, matching the CRC position at 254–255 in
					// EventSyncJournalElement.FromByteArray.
					offset += 256;
				}
			}
			return err;
		}
	}
}
