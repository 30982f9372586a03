using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
	/// <summary>
	/// Параметры записи журнала телеуправления (20 байт): номер уставки (4), старое (8) и новое (8)
	/// значение уставки.
	/// </summary>
	public class ParamsTeleControl
	{
		public uint SettingID { get; set; }
		public long OldValue { get; set; }
		public long NewValue { get; set; }

		/// <summary>
		/// newOffset is the position right after the parameters.
		/// </summary>
		public void FromByteArray(byte[] data, int offset, out int newOffset)
		{
			SettingID = ModbusConvert.ToUInt32(data, offset);
			OldValue = ModbusConvert.ToInt64(data, offset + 4);
			NewValue = ModbusConvert.ToInt64(data, offset + 12);
			newOffset = offset + 20;
		}
	}
}
