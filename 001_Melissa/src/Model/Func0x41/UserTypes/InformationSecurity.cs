/*
 * Mirrors an 11-byte settings block of three single bytes and two four-byte values, converting it
 * both ways with FromByteArray and ToByteArray in the same layout. Only two members are bindable,
 * with change notifications through Notifier: one count byte, and one timeout held in thousandths
 * but exposed in whole units.
 */
using Melissa.Model.Func0x41.UserTypes;
using ModbusLib;
using ModbusLib.Utility;

namespace Melissa.Model.Func0x41.UserTypes
{
	public class InformationSecurity : Notifier
	{
		private byte minLengthPass;
		private byte maxLengthPass;
		private byte countWrongPass;
		private uint timeOutWritePass;
		private uint timeoutSessionStay;

		public uint TimeOutWritePassSec
		{
			get
			{
				// Integer division truncates: a stored 2500 reads as 2, and writing 2 stores 2000.
				return (timeOutWritePass / 1000);
			}
			set
			{
				timeOutWritePass = value * 1000;
				NotifyPropertyChanged("TimeOutWritePassSec");
			}
		}
		public byte CountWrongPass
		{
			get
			{
				return countWrongPass;
			}
			set
			{
				countWrongPass = value;
				NotifyPropertyChanged("CountWrongPass");
			}
		}

		
		public void SetValues(InformationSecurity informationSecurity)
		{
			// Copies all five private fields, then raises one notification with a null name, which
			// in INotifyPropertyChanged terms means every property changed.
			minLengthPass = informationSecurity.minLengthPass;
			maxLengthPass = informationSecurity.maxLengthPass;
			countWrongPass = informationSecurity.countWrongPass;
			timeOutWritePass = informationSecurity.timeOutWritePass;
			timeoutSessionStay = informationSecurity.timeoutSessionStay;
			NotifyPropertyChanged(null);
		}
		public void FromByteArray(byte[] bytes)
		{
			// Bytes 0, 1 and 2 are single values; bytes 3–6 and 7–10 are the two 32-bit values. No
			// notifications are raised here, so bound views refresh only through SetValues or a
			// setter.
			minLengthPass = bytes[0];
			maxLengthPass = bytes[1];
			countWrongPass = bytes[2];
			timeOutWritePass = ModbusConvert.ToUInt32(bytes, 3);
			timeoutSessionStay = ModbusConvert.ToUInt32(bytes, 7);
		}
		public byte[] ToByteArray()
		{
			byte[] bytes = new byte[1 + 1 + 1 + 4 + 4];
			bytes[0] = minLengthPass;
			bytes[1] = maxLengthPass;
			bytes[2] = countWrongPass;
			ModbusConvert.PutBytes(bytes, 3, timeOutWritePass);
			ModbusConvert.PutBytes(bytes, 7, timeoutSessionStay);
			return bytes;
		}
	}
}
