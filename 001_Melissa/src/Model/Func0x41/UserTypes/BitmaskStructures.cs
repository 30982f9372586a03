/*
 * Decodes fixed-size telecontrol and synchronization journal records from a reply buffer and turns
 * them into display text. Each static FromByteArray reads one record at a given offset, which lets
 * the journal readers in Func_0x19 step through a buffer by record size (44 and 256 bytes). Both
 * record types share the same 18-byte header and the same time formatting: the raw stamp is
 * divided by 1000, then shifted by a per-record offset in seconds. The telecontrol record also
 * builds its title from its enum fields and adds setpoint values for setpoint changes.
 */
using Melissa.Helpers;
using ModbusLib.Utility;
using NLog;
using System;
using System.Text;

namespace Melissa.Model.Func0x41.UserTypes
{
	/// <summary>
	/// One 44-byte telecontrol journal record. Its enum fields are cast straight from single bytes,
	/// so unknown values fall through to the default title.
	/// </summary>
	public class EventTeleControlElement
	{
		public Logger Logger { get; set; } = LogManager.GetCurrentClassLogger();
		public ulong RecordNumber { get; set; }
		public ulong Timestamp { get; set; }
		public ushort TimeOffset { get; set; }
		public MsgTypeID MsgTypeId { get; set; }
		public ChannelType Channel { get; set; }
		public ProtocolType Protocol { get; set; }
		public AccessType AccessLevelID { get; set; }
		public ParamsTeleControl ParamsTeleControl { get; set; } = new ParamsTeleControl();
		public ushort Crc16 { get; set; }
		public string MsgTitle
		{
			get => GetName();
		}
		/// <summary>
		/// Joins the descriptions of message type, channel, protocol and access level obtained
		/// through EnumHelper.GetDescription.
		/// </summary>
		public string GetName()
		{
			string msgTitle = "";
			switch (MsgTypeId)
			{    
				case MsgTypeID.AlarmRemoval:
					// For a button or unknown source the title stops after the channel; any other
					// channel also gets protocol and access level.
					if (Channel == ChannelType.Button || Channel == ChannelType.UnknownSource)
						msgTitle = $"{EnumHelper.GetDescription(MsgTypeId)}" + $", {EnumHelper.GetDescription(Channel)}";
					else
						msgTitle = $"{EnumHelper.GetDescription(MsgTypeId)}" + $", {EnumHelper.GetDescription(Channel)}," +
							     $" {EnumHelper.GetDescription(Protocol)}, УД: {EnumHelper.GetDescription(AccessLevelID)}";
					return msgTitle;
				case MsgTypeID.SetpointChange:
					// Setpoint changes additionally show the setting ID with its old and new
					// values from ParamsTeleControl.
					msgTitle = $"{EnumHelper.GetDescription(MsgTypeId)}" + $", {EnumHelper.GetDescription(Channel)}," +
							  $" {EnumHelper.GetDescription(Protocol)}, УД: {EnumHelper.GetDescription(AccessLevelID)}," +
							  $" Уставка - {ParamsTeleControl.SettingID}," +
							  $" старое значение уставки - {ParamsTeleControl.OldValue}," +
							  $"новое значение уставки - {ParamsTeleControl.NewValue}";				 
					return msgTitle;
				case MsgTypeID.UDChange:
					msgTitle = $"{EnumHelper.GetDescription(MsgTypeId)}" + $", {EnumHelper.GetDescription(Channel)}," +
							    $" {EnumHelper.GetDescription(Protocol)}, УД: {EnumHelper.GetDescription(AccessLevelID)}";
					return msgTitle;
				case MsgTypeID.PasswordChange:
					msgTitle = $"{EnumHelper.GetDescription(MsgTypeId)}" + $", {EnumHelper.GetDescription(Channel)}," +
							    $" {EnumHelper.GetDescription(Protocol)}, УД: {EnumHelper.GetDescription(AccessLevelID)}";
					return msgTitle;
				case MsgTypeID.FCUpload:
					msgTitle = $"{EnumHelper.GetDescription(MsgTypeId)}" + $", {EnumHelper.GetDescription(Channel)}," +
							    $" {EnumHelper.GetDescription(Protocol)}, УД: {EnumHelper.GetDescription(AccessLevelID)}";
					return msgTitle;
				case MsgTypeID.FCWriteError:
					msgTitle = $"{EnumHelper.GetDescription(MsgTypeId)}" + $", {EnumHelper.GetDescription(Channel)}," +
							    $" {EnumHelper.GetDescription(Protocol)}, УД: {EnumHelper.GetDescription(AccessLevelID)}";
					return msgTitle;
				// Any type outside the six handled cases returns a fixed unknown-type text,
				// including byte values with no enum member.
				default:			   
					return "Неизвестный тип";
			}		
		}
		public string DateTimestr
		{
			get
			{
				try
				{
					// Timestamp is divided by 1000 before AddMilliseconds, so it is read as
					// microseconds since 1970 UTC. For example, 1,500,000 becomes 1500 ms, and
					// with TimeOffset 3600 the result is 01.01.1970 01:00:01:500.
					double milliseconds = (double)this.Timestamp / 1000;
					double maxMilliseconds = (DateTime.MaxValue - new DateTime(1970, 1, 1)).TotalMilliseconds;

					// Stamps beyond DateTime.MaxValue return a marker text instead of a date.
					if (milliseconds < 0 || milliseconds > maxMilliseconds)
					{
						return "Invalid Timestamp";
					}

					DateTime UTCBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
					DateTime time = UTCBaseTime.AddMilliseconds(milliseconds);

					time = time.AddSeconds(this.TimeOffset);
					return time.ToString("dd.MM.yyyy HH:mm:ss:fff");
				}
				catch (Exception ex)
				{
					// AddSeconds can still overflow near the upper bound; the exception is logged
					// and an error text returned.
					Logger.Error("Error " + ex.Message);
					return "Error";
				}
			}
		}
		/// <summary>
		/// Layout from offset: record number 0–7, timestamp 8–15, time offset 16–17, type 18,
		/// channel 19, protocol 20, access level 21, parameters from 22, CRC at 42–43, 44 bytes in
		/// all. The end offset returned by the parameter parse is not used.
		/// </summary>
		public static EventTeleControlElement FromByteArray(int offset, byte[] data)
		{
			EventTeleControlElement element = new EventTeleControlElement
			{
				RecordNumber = ModbusConvert.ToUInt64(data, offset, 0),
				Timestamp = ModbusConvert.ToUInt64(data, offset + 8, 0),
				TimeOffset = ModbusConvert.ToUInt16(data, offset + 16, 0),
				MsgTypeId = (MsgTypeID)data[offset + 18],
				Channel = (ChannelType)data[offset + 19],
				Protocol = (ProtocolType)data[offset + 20],
				AccessLevelID = (AccessType)data[offset + 21],
				ParamsTeleControl = new ParamsTeleControl(),
				Crc16 = ModbusConvert.ToUInt16(data, offset + 42, 0)
			};
			int newOffset;
			element.ParamsTeleControl.FromByteArray(data, offset + 22, out newOffset);

			element.Logger.Trace($"Номер - {element.RecordNumber} - время - {element.Timestamp} - оффсет - {element.TimeOffset} - форматированное время - {element.DateTimestr}");
			return element;
		}
	}
	/// <summary>
	/// One 256-byte synchronization journal record whose title is stored as text, not built from
	/// enums.
	/// </summary>
	public class EventSyncJournalElement
	{
		public Logger Logger { get; set; } = LogManager.GetCurrentClassLogger();
		public ulong RecordNumber { get; set; }
		public ulong Timestamp { get; set; }
		public ushort TimeOffset { get; set; }
		public string MsgTitle { get; set; }
		public ushort Crc16 { get; set; }
		public string DateTimestr
		{
			get
			{
				try
				{
					double milliseconds = (double)this.Timestamp / 1000;
					double maxMilliseconds = (DateTime.MaxValue - new DateTime(1970, 1, 1)).TotalMilliseconds;

					if (milliseconds < 0 || milliseconds > maxMilliseconds)
					{
						return "Invalid Timestamp";
					}

					DateTime UTCBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
					DateTime time = UTCBaseTime.AddMilliseconds(milliseconds);

					time = time.AddSeconds(this.TimeOffset);
					return time.ToString("dd.MM.yyyy HH:mm:ss:fff");
				}
				catch (Exception ex)
				{
					Logger.Error("Error " + ex.Message);
					return "Error";
				}
			}
		}
		/// <summary>
		/// Bytes 0–17 follow the telecontrol header. They are followed by a 236-byte UTF-8 title
		/// cut at its first null (bytes 18–253) and a CRC at 254–255.
		/// </summary>
		public static EventSyncJournalElement FromByteArray(int offset, byte[] data)
		{
			EventSyncJournalElement element = new EventSyncJournalElement
			{
				RecordNumber = ModbusConvert.ToUInt64(data, offset, 0),
				Timestamp = ModbusConvert.ToUInt64(data, offset + 8, 0),
				TimeOffset = ModbusConvert.ToUInt16(data, offset + 16, 0),
				MsgTitle = Encoding.UTF8.GetString(data, offset + 18, 236).Split('\0')[0],
				Crc16 = ModbusConvert.ToUInt16(data, (offset + 254), 0),
			};

			element.Logger.Trace($"Номер - {element.RecordNumber} - время - {element.Timestamp} - оффсет - {element.TimeOffset} - форматированное время - {element.DateTimestr}");
			return element;
		}
	}
}
