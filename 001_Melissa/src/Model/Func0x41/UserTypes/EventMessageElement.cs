using ModbusLib.Utility;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
	/// <summary>
	/// Parsed from a 276-byte system journal record: the same layout as EventSyncJournalElement,
	/// but the title holds up to 256 UTF-8 bytes from byte 18, then CRC at byte 274.
	/// </summary>
	public class EventMessageElement : EventSyncJournalElement
	{
		public static new EventMessageElement FromByteArray(int offset, byte[] data)
		{
			EventMessageElement element = new EventMessageElement
			{
				RecordNumber = ModbusConvert.ToUInt64(data, offset, 0),
				Timestamp = ModbusConvert.ToUInt64(data, offset + 8, 0),
				TimeOffset = ModbusConvert.ToUInt16(data, offset + 16, 0),
				MsgTitle = Encoding.UTF8.GetString(data, offset + 18, 256).Split('\0')[0],
				Crc16 = ModbusConvert.ToUInt16(data, offset + 274, 0),
			};

			element.Logger.Trace($"Номер - {element.RecordNumber} - время - {element.Timestamp} - оффсет - {element.TimeOffset} - форматированное время - {element.DateTimestr}");
			return element;
		}
	}
}
