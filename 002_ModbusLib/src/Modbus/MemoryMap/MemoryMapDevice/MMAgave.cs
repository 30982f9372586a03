/*
 * Reads and writes one device model's state over Modbus holding registers and the user function 65
 * file and snapshot channel, decoding packed dates, bit masks, floats and text into the types
 * MMBaseDevice expects. The nested Ust table maps each setting id to its register, size, group and
 * write level, and its three id lists fix the register order of the setting blocks at 768, 816 and
 * 864. Device objects cache settings in 147-slot arrays indexed by id. The Read… methods fill
 * these arrays, GetUst and SetUst patch them, and SetSettings sends them back. File transfers open
 * a file first, then move blocks by offset using the returned id.
 */
using IrisTransport;
using Modbus.ModbusClient;
using Modbus.ModbusClient.MemoryMapDevice;
using Modbus.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class MMAgave : MMBaseDevice
    {
        /// <summary>
        /// Static register map for this device's settings. AddrToUst is indexed by the numeric
        /// IvaIdUst value and holds a Settings entry for each id that has a register, and null for
        /// the rest. The three s_pSETTINGS arrays list ids in the order their registers follow one
        /// another in each block.
        /// </summary>
        public class Ust : IUst
        {
            /// <summary>
            /// Single shared instance; the static constructor assigns it before any other static
            /// member is touched.
            /// </summary>
            protected static Ust _model;

            /// <summary>
            /// 147 slots indexed by IvaIdUst value, the same size as the device's settings caches;
            /// an index of 147 or more throws IndexOutOfRangeException in every accessor.
            /// </summary>
            private static Settings[] AddrToUst;

            /// <summary>
            /// Ids of the first block, in register order from 768: position p is register 768 + p,
            /// so the 13 entries cover 768 to 780. ReadSettingsFromDevice stores the word at
            /// position p in the slot named by entry p.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0300_0x030C;

            /// <summary>
            /// Ids of the second block, 15 registers from 816; ReadSettingsFromDevice and
            /// SetSettings walk it position by position, one register per id.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0330_0x033E;

            /// <summary>
            /// Ids of the third block at 864; each id takes two registers, so the 7 ids span 14
            /// registers, 864 to 877.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0360_0x036D;

			/// <summary>
			/// The static constructor assigns _model first, so this getter ordinarily returns that
			/// instance without creating one.
			/// </summary>
			public static Ust Instance
            {
                get
                {
                    if (_model == null)
                    {
                        if (_model == null)
                        {
                            _model = new Ust();
                        }
                    }
                    return _model;
                }
            }

			/// <summary>
			/// Returns the Modbus register of a setting, or 0 when the id has no table entry, so 0
			/// also means that the id is not mapped.
			/// </summary>
			public ushort GetAddrSetting(IvaIdUst ivaId)
            {
                if (AddrToUst[(int)ivaId] != null)
                {
                    return AddrToUst[(int)ivaId].AddrMb;
                }
                return 0;
            }

            /// <summary>
            /// Returns the table entry itself, or null for an id with no register; GetUst and
            /// SetUst read byteSize from it directly, so they need a mapped id.
            /// </summary>
            public Settings GetSetting(IvaIdUst ivaId)
            {
                return AddrToUst[(int)ivaId];
            }

            public Settings GetSetting(int ivaId)
            {
                return AddrToUst[ivaId];
            }

			/// <summary>
			/// Hands out the shared table array rather than a copy, so changes made through it are
			/// seen by every device object.
			/// </summary>
			public Settings[] GetSettings()
            {
                return AddrToUst;
            }

			public ushort GetAddrSetting(int ivaId)
            {
                if (AddrToUst[ivaId] != null)
                {
                    return AddrToUst[ivaId].AddrMb;
                }
                return 0;
            }

			/// <summary>
			/// Fills the map once per process. Group 0 (registers 768–780) gets accessWriteLevel 3,
			/// group 1 (816–830) gets level 1, and group 2 (864–876) gets level 1 with byteSize 4,
			/// which is why group 2 addresses advance by two.
			/// </summary>
			static Ust()
            {
				_model = new Ust();
                AddrToUst = new Settings[147];
                s_pSETTINGS_0x0300_0x030C = new IvaIdUst[13]
                {
                    IvaIdUst.IVA_ID_SET_SYS_RS485,
                    IvaIdUst.AVE_ID_SET_SYS_matrixFreq,
                    IvaIdUst.AVE_ID_SET_SYS_matrixType,
                    IvaIdUst.IVA_ID_SET_SYS_dinCount,
                    IvaIdUst.IVA_ID_SET_SYS_doutCount,
                    IvaIdUst.IVA_ID_SET_SYS_analogCount,
                    IvaIdUst.IVA_ID_SET_SYS_time_r1,
                    IvaIdUst.IVA_ID_SET_SYS_time_r2,
                    IvaIdUst.IVA_ID_SET_SYS_power,
                    IvaIdUst.AVE_ID_SET_SYS_microphoneCount,
                    IvaIdUst.AVE_ID_SET_SYS_warringReturnProcent,
                    IvaIdUst.AVE_ID_SET_SYS_alertReturnProcent,
                    IvaIdUst.AVE_ID_SET_SYS_jounalMaxCount
                };
                s_pSETTINGS_0x0330_0x033E = new IvaIdUst[15]
                {
                    IvaIdUst.AVE_ID_SET_materlalDistance,
                    IvaIdUst.AVE_ID_SET_materlalType,
                    IvaIdUst.AVE_ID_SET_warrningLevel,
                    IvaIdUst.AVE_ID_SET_alertLevel,
                    IvaIdUst.AVE_ID_SET_relayWorkMode,
                    IvaIdUst.AVE_ID_SET_jounalTempoDelta,
                    IvaIdUst.AVE_ID_SET_jounalTempoTime,
                    IvaIdUst.AVE_ID_SET_reserved03,
                    IvaIdUst.AVE_ID_SET_compensationAlgoritm,
                    IvaIdUst.IVA_ID_SET_address,
                    IvaIdUst.IVA_ID_SET_speed,
                    IvaIdUst.IVA_ID_SET_parity,
                    IvaIdUst.IVA_ID_SET_stopbits,
                    IvaIdUst.AVE_ID_SET_pwd1,
                    IvaIdUst.AVE_ID_SET_measureUnit
                };
                s_pSETTINGS_0x0360_0x036D = new IvaIdUst[7]
                {
                    IvaIdUst.AVE_ID_SET_warrningDelay,
                    IvaIdUst.AVE_ID_SET_warrningReturn,
                    IvaIdUst.AVE_ID_SET_alertDelay,
                    IvaIdUst.AVE_ID_SET_alertRetun,
                    IvaIdUst.IVA_ID_SET_btname0,
                    IvaIdUst.IVA_ID_SET_btname1,
                    IvaIdUst.IVA_ID_SET_btname2
                };
                // Each initializer sets groupID and accessWriteLevel after the constructor; the
                // constructor's first argument is the register address that GetAddrSetting
                // returns.
                AddrToUst[0] = new Settings(768, 0.0, 1.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[126] = new Settings(769, 0.0, 7.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[127] = new Settings(770, 0.0, 1.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[117] = new Settings(771, 0.0, 1.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[118] = new Settings(772, 0.0, 1.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[119] = new Settings(773, 0.0, 1.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[9] = new Settings(774, 60.0, 200.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[10] = new Settings(775, 60.0, 1200.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[116] = new Settings(776, 24.0, 220.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[128] = new Settings(777, 0.0, 1.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[144] = new Settings(778, 0.0, 100.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[145] = new Settings(779, 0.0, 100.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                AddrToUst[146] = new Settings(780, 0.0, 1.0, 1u, 1)
                {
                    groupID = 0u,
                    accessWriteLevel = 3u
                };
                // Group 1 starts here; its addresses run from 816 to 830 with no gaps, the layout
                // ReadSettingsFromDevice reads as 15 consecutive registers.
                AddrToUst[129] = new Settings(816, 10.0, 1500.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[130] = new Settings(817, 0.0, 5.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[131] = new Settings(818, 0.0, 300.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[132] = new Settings(819, 0.0, 300.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[143] = new Settings(820, 0.0, 1.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[140] = new Settings(821, 1.0, 3400.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[141] = new Settings(822, 1.0, 65535.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[142] = new Settings(823, 0.0, 0.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[137] = new Settings(824, 0.0, 1.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[102] = new Settings(825, 1.0, 247.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[103] = new Settings(826, 0.0, 6.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[104] = new Settings(827, 0.0, 2.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[105] = new Settings(828, 0.0, 2.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[138] = new Settings(829, 0.0, 65535.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                AddrToUst[139] = new Settings(830, 0.0, 65535.0, 1u, 1)
                {
                    groupID = 1u,
                    accessWriteLevel = 1u
                };
                // Group 2 entries are 32-bit: byteSize 4 makes GetUst and SetUst move two
                // registers, so the next entry starts at 866.
                AddrToUst[133] = new Settings(864, 1000.0, 65535.0, 1u, 1)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[135] = new Settings(866, 1000.0, 65535.0, 1u, 1)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[134] = new Settings(868, 1000.0, 65535.0, 1u, 1)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[136] = new Settings(870, 1000.0, 65535.0, 1u, 1)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[123] = new Settings(872, 0.0, 2.68435455E+08, 1u, 1)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[124] = new Settings(874, 0.0, 2.68435455E+08, 1u, 1)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[125] = new Settings(876, 0.0, 2.68435455E+08, 1u, 1)
                {
                    groupID = 2u,
                    accessWriteLevel = 1u,
                    byteSize = 4u
                };
                AddrToUst[22] = new Settings(768, 0.0, 1.0, 1u, 1);
            }
        }

		public enum IdBt
		{
			PO_BT,
			PO_COUNT
		}

		public enum IdPo
		{
			PO_DO,
			PO_COUNT
		}

		public enum IdReadSign
		{
			IVA_ID_MEASURE_temperatureMin,
			IVA_ID_MEASURE_temperatureMax,
			IVA_ID_MEASURE_temperatureAvg,
			IVA_ID_MEASURE_COUNT
		}

		/// <summary>
		/// Cache returned by GetSettingsForService; it is allocated with 147 slots on first use.
		/// </summary>
		private uint[] settingsForSevice;

		/// <summary>
		/// Main settings cache, 147 slots indexed by IvaIdUst value. It stays null until
		/// GetSettings runs or SetSettings or SettingsObservable assigns it. GetUst, SetUst and
		/// GetJournalMaxCount use it only when it exists.
		/// </summary>
		private uint[] settings;

		/// <summary>
		/// Fast-settings cache of 147 slots, of which only slot 22 is filled, from register 790.
		/// </summary>
		private uint[] fastsettings;

		/// <summary>
		/// Start register of the per-channel measurement blocks; channel n begins at 4352 + n × 96,
		/// as GetAdcChanelData and GetAdcChanelNumGarmonic compute with literals.
		/// </summary>
		private const int StartAddrAosData = 4352;

		private const int LengthOneData = 96;

		/// <summary>
		/// Start register of the per-channel calibration blocks; channel n begins at 5344 + n ×
		/// 256, e.g. channel 2 at 5856, the base used by GetKoef, GetAdcChanelSetting and the
		/// Set…Range writers.
		/// </summary>
		private const int StartAddrAosSettings = 5344;

		private const int LengthOneSetting = 256;

		/// <summary>
		/// Every address and size lookup in GetUst and SetUst goes through this shared Ust table.
		/// </summary>
		public override IUst IvaUst
		{
			get
			{
				return Ust.Instance;
			}
		}

		public override string NAME_DEVICE
		{
			get
			{
				return "Кактус";
			}
		}

		public override int COUNT_BLINKERS
		{
			get
			{
				return 7;
			}
		}

		/// <summary>
		/// Number of channels that GetAOSAdc() and the per-channel data and settings loops iterate
		/// over.
		/// </summary>
		public override int COUNT_ADC
		{
			get
			{
				return 6;
			}
		}

		/// <summary>
		/// Also the record count GetMaximetrs reads: 12 blocks of 16 bytes.
		/// </summary>
		public override int COUNT_AOS
		{
			get
			{
				return 12;
			}
		}

		public override int COUNT_DI
		{
			get
			{
				return 1;
			}
		}

		public override int COUNT_DO
		{
			get
			{
				return 2;
			}
		}

		public override int COUNT_BOS
		{
			get
			{
				return 11;
			}
		}

		public override int COUNT_DIODS
		{
			get
			{
				return 6;
			}
		}

		public override int COUNT_BIS
		{
			get
			{
				return 24;
			}
		}

		public override int COUNT_SIGN_DIAG
		{
			get
			{
				// Sizes the array from GetSignalssSelfDiagnostic, which keeps 17 of the first 22
				// bit positions.
				return 17;
			}
		}

		public MMAgave()
		{
			idDevice_ = 27u;
		}

		/// <summary>
		/// Reads the two registers just after ADDR_ID_DEVICE and joins them into one 32-bit number;
		/// SetSerialNum writes the same pair.
		/// </summary>
		public override int GetSerialNum()
		{
			return Modbus.Utility.Convert.GetDWord(modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(ADDR_ID_DEVICE + 1), 2), 0);
		}

		public override void SetSerialNum(uint SerialNum)
		{
			// Splits the number into the two 16-bit words that GetSerialNum reads back.
			ushort[] i = Modbus.Utility.Convert.GetWords((uint)SerialNum);
			modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(ADDR_ID_DEVICE + 1), i.Length, i);
		}

		/// <summary>
		/// Text that is not a valid unsigned number is ignored, with no write and no error.
		/// </summary>
		public override void SetSerialNum(string SerialNum)
		{
			uint i;
			if (uint.TryParse(SerialNum, out i))
			{
				SetSerialNum(i);
			}
		}

		/// <summary>
		/// Decodes four version fields from the first four bytes of three registers at 261; a
		/// missing reply or one shorter than 6 bytes gives an empty string.
		/// </summary>
		public override string GetVersionPO()
		{
			string i = "";
			int s = 0;
			byte[] x = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 261, 3);
			if (x != null && x.Length >= 6)
			{
				int num = x[s] >> 3;
				int num2 = ((x[s] << 1) | (x[s + 1] >> 6)) & 0xF;
				int num3 = x[s + 1] & 0x3F;
				int num4 = Modbus.Utility.Convert.GetWord(x[2], x[3]);
				i = num + "." + num2 + "." + num3 + "." + num4;
			}
			return i;
		}

		/// <summary>
		/// Reads the production stamp from registers 259–260 and returns default(DateTime) when
		/// there is no reply or the fields form an invalid date.
		/// </summary>
		public override DateTime GetDateTimeProductionDevice()
		{
			DateTime result = default(DateTime);
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 259, 2);
			if (array == null)
			{
				return result;
			}
			int num = 0;
			// Byte 0 holds the day in its top 5 bits and the month's upper 3 bits in its low 3.
			// Byte 1 holds the month's lowest bit on top and the year offset in its low 7 bits.
			// For bytes 0x7B 0x18: day 0x7B>>3 = 15, month (0xF6|0)&0xF = 6, year offset 24.
			int day = array[num] >> 3;
			int month = ((array[num] << 1) | (array[num + 1] >> 7)) & 0xF;
			int year = 2000 + (array[num + 1] & 0x7F);
			num += 2;
			// Byte 2 is the minute and byte 3 the hour; seconds are not stored.
			int minute = array[num];
			num++;
			int hour = array[num];
			try
			{
				return new DateTime(year, month, day, hour, minute, 0);
			}
			catch
			{
				return result;
			}
		}

		/// <summary>
		/// Packs the date exactly as GetDateTimeProductionDevice unpacks it, so the two round-trip.
		/// Year − 2000 must be 0 to 127 to stay inside the low 7 bits of byte 1.
		/// </summary>
		public override void SetDateTimeProductionDevice(DateTime dateTime)
		{
			byte[] array = new byte[4];
			int num = 0;
			// The byte cast drops day bits shifted past bit 7; day 15 gives 0x78, and month 6 then
			// adds 6>>1 = 3 for 0x7B.
			array[num] = (byte)(dateTime.Day << 3);
			array[num] = (byte)((array[num] & 0xF8) | (dateTime.Month >> 1));
			num++;
			// The month's lowest bit goes to the top of byte 1; month 6 leaves it 0.
			array[num] = (byte)((dateTime.Month & 1) << 7);
			array[num] = (byte)((array[num] & 0x80) | (dateTime.Year - 2000));
			num++;
			array[num] = (byte)dateTime.Minute;
			num++;
			array[num] = (byte)dateTime.Hour;
			// The four bytes become two register words, built by GetWord from the byte pairs
			// starting at 0 and 2.
			ushort[] data = new ushort[2]
			{
				(ushort)Modbus.Utility.Convert.GetWord(array, 0),
				(ushort)Modbus.Utility.Convert.GetWord(array, 2)
			};
			modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 259, 2, data);
		}

		/// <summary>
		/// Reads one register at 263 with the same day, month and year bit layout as the device
		/// production stamp. The stored month is zero-based, so 1 is added here; an invalid date
		/// returns default(DateTime).
		/// </summary>
		public override DateTime GetDateTimeProductionPO()
		{
			DateTime result = default(DateTime);
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 263, 1);
			if (array == null)
			{
				return result;
			}
			int num = 0;
			int day = array[num] >> 3;
			int month = (((array[num] << 1) | (array[num + 1] >> 7)) & 0xF) + 1;
			int year = 2000 + (array[num + 1] & 0x7F);
			try
			{
				return new DateTime(year, month, day);
			}
			catch
			{
				return result;
			}
		}

		/// <summary>
		/// Reads the clock block written by SynchTime: eight registers from 264, milliseconds first
		/// and year last.
		/// </summary>
		public override DateTime GetDateTime()
		{
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 264, 8);
			if (array == null)
			{
				return default(DateTime);
			}
			// Walks backward from the last byte, taking each register as high byte then low byte.
			// Bytes 14–15 are the year, 12–13 the month and 10–11 the day. Bytes 8–9 are skipped,
			// then come hour, minute, second and milliseconds down to bytes 0–1.
			int num = 15;
			int year = (array[num - 1] << 8) | array[num];
			num -= 2;
			int month = (array[num - 1] << 8) | array[num];
			num -= 2;
			int day = (array[num - 1] << 8) | array[num];
			num -= 2;
			_ = array[num - 1];
			_ = array[num];
			num -= 2;
			int hour = (array[num - 1] << 8) | array[num];
			num -= 2;
			int minute = (array[num - 1] << 8) | array[num];
			num -= 2;
			int second = (array[num - 1] << 8) | array[num];
			num -= 2;
			int millisecond = (array[num - 1] << 8) | array[num];
			// This constructor call is not wrapped in try, unlike the production-date getters, so
			// out-of-range fields raise ArgumentOutOfRangeException to the caller.
			DateTime result = new DateTime(year, month, day, hour, minute, second, millisecond);
			Logger.Debug(string.Format("Получено имя дата/время:{0}", result));
			return result;
		}

		/// <summary>
		/// Writes a one-hot mask to register 287: numBit 3 sends 0x0008. The result says only
		/// whether a reply arrived.
		/// </summary>
		public bool SetTestDiods(int numBit)
		{
			ushort address = 287;
			ushort[] data = new ushort[1]
			{
				(ushort)(1 << numBit)
			};
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, address, data.Length, data) != null;
		}

		/// <summary>
		/// Reads one setting: the table gives the register and byteSize, and byteSize/2 registers
		/// are read (1 for a 2-byte setting, 2 for a 4-byte one). The result is also stored in the
		/// settings cache when one exists. No reply yields 0, which cannot be told from a stored 0.
		/// </summary>
		public override uint GetUst(IvaIdUst idUst)
		{
			uint num = 0u;
			ushort addrSetting = IvaUst.GetAddrSetting(idUst);
			uint byteSize = IvaUst.GetSetting(idUst).byteSize;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addrSetting, (int)(byteSize / 2));
			if (array == null)
			{
				return 0u;
			}
			// A 2-byte reply becomes one 16-bit word.
			if (array.Length == 2)
			{
				num = Modbus.Utility.Convert.GetWord(array[0], array[1]);
			}
			else if (array.Length == 2)
			{
				num = (uint)Modbus.Utility.Convert.GetDWord(array, 0);
			}
			else if (array.Length == 4)
			{
				// A 4-byte reply, from a byteSize-4 setting, becomes one 32-bit value.
				num = Modbus.Utility.Convert.GetWord32(array, 0);
			}
			if (settings != null)
			{
				settings[(uint)idUst] = num;
			}
			return num;
		}

		public uint? GetIsUst(IvaIdUst idUst)
		{
			return 0u;
		}

		public override uint[] GetSettingsForService()
		{
			return GetSettingsForService(force: false);
		}

		/// <summary>
		/// Allocates the 147-slot service cache and fills it on the first call; after that,
		/// force=true is the only way to refresh it.
		/// </summary>
		public override uint[] GetSettingsForService(bool force = false)
		{
			if (settingsForSevice == null)
			{
				settingsForSevice = new uint[147];
				ReadSettingsForServiceFromDevice();
			}
			else if (force)
			{
				ReadSettingsForServiceFromDevice();
			}
			return settingsForSevice;
		}

		/// <summary>
		/// Reads the first two setting blocks (13 registers at 768, 15 at 816) into
		/// settingsForSevice, which must already be allocated. A missing reply throws and leaves
		/// whatever was read before it in place.
		/// </summary>
		public override void ReadSettingsForServiceFromDevice()
		{
			uint[] group1 = settingsForSevice;
			int num = 0;
			int length = Ust.s_pSETTINGS_0x0300_0x030C.Length;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 768, length);
			if (array == null)
			{
				throw new Exception("recive group s_pSETTINGS_0x0300_0x030E error");
			}
			for (int i = 0; i < array.Length / 2; i++)
			{
				group1[i] = Modbus.Utility.Convert.GetWord(array, i * 2);
			}
			num += length;
			length = Ust.s_pSETTINGS_0x0330_0x033E.Length;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 816, length);
			if (array2 == null)
			{
				throw new Exception("recive group s_pSETTINGS_0x0330_0x033E error");
			}
			for (int j = 0; j < array2.Length / 2; j++)
			{
				group1[(int)Ust.s_pSETTINGS_0x0330_0x033E[j]] = Modbus.Utility.Convert.GetWord(array2, j * 2);
			}
			num += length;
		}

		public override uint[] GetSettings()
		{
			return GetSettings(force: false);
		}

		/// <summary>
		/// The first call allocates the cache and forces a read. If that read throws, the
		/// zero-filled array stays cached and later calls without force return it without reading.
		/// </summary>
		public override uint[] GetSettings(bool force = false)
		{
			if (settings == null)
			{
				settings = new uint[147];
				force = true;
			}
			if (force)
			{
				ReadSettingsFromDevice();
			}
			return settings;
		}

		/// <summary>
		/// Reads all three blocks in order, one request each, storing every value in the slot of
		/// its id. Any missing reply throws an Exception and leaves earlier blocks already stored.
		/// The settings array must already be allocated, as GetSettings does.
		/// </summary>
		public override void ReadSettingsFromDevice()
		{
			Logger.Info("Чтение уставок начато");
			int num = 0;
			int num2 = Ust.s_pSETTINGS_0x0300_0x030C.Length;
			// 13 registers from 768; word p goes to the slot of s_pSETTINGS_0x0300_0x030C[p].
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 768, num2);
			if (array == null)
			{
				throw new Exception("recive group s_pSETTINGS_0x0300_0x030E error");
			}
			for (int i = 0; i < array.Length / 2; i++)
			{
				settings[(int)Ust.s_pSETTINGS_0x0300_0x030C[i]] = Modbus.Utility.Convert.GetWord(array, i * 2);
			}
			num += num2;
			num2 = Ust.s_pSETTINGS_0x0330_0x033E.Length;
			array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 816, num2);
			if (array == null)
			{
				throw new Exception("recive group s_pSETTINGS_0x0330_0x033E error");
			}
			for (int j = 0; j < array.Length / 2; j++)
			{
				// Ids of 147 or more are skipped so that they do not index past the cache.
				if ((int)Ust.s_pSETTINGS_0x0330_0x033E[j] < 147)
				{
					settings[(int)Ust.s_pSETTINGS_0x0330_0x033E[j]] = Modbus.Utility.Convert.GetWord(array, j * 2);
				}
			}
			num += num2;
			// The third block has 7 ids but 14 registers, two per 32-bit value.
			num2 = Ust.s_pSETTINGS_0x0360_0x036D.Length * 2;
			array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 864, num2);
			if (array == null)
			{
				throw new Exception("recive group s_pSETTINGS_0x03D0_0x03D4 error");
			}
			// Each 4-byte slice becomes one 32-bit value: id k takes bytes 4k to 4k+3, e.g. the
			// fifth id (k = 4) takes bytes 16–19.
			for (int k = 0; k < array.Length / 4; k++)
			{
				if ((int)Ust.s_pSETTINGS_0x0360_0x036D[k] < 147)
				{
					settings[(int)Ust.s_pSETTINGS_0x0360_0x036D[k]] = Modbus.Utility.Convert.GetWord32(array, k * 4);
				}
			}
			num += num2;
			Logger.Info("Чтение уставок окончено");
		}

		/// <summary>
		/// Writes the cache out block by block and returns false at the first write that gets no
		/// reply; blocks already written stay on the device. The caller's array becomes the cache
		/// itself rather than a copy, so later edits to it change settings.
		/// </summary>
		public override bool SetSettings(uint[] data, bool isAccessSettings = true)
		{
			settings = data;
			int num = 0;
			// Of the first block only the last two ids are written: num3 = 13 − 2 = 11, so
			// registers 779 and 780.
			int num2 = 2;
			int num3 = Ust.s_pSETTINGS_0x0300_0x030C.Length - num2;
			ushort[] array = new ushort[num2];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0300_0x030C[num3 + i]];
			}
			if (modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(768 + num3), num2, array) == null)
			{
				return false;
			}
			num += Ust.s_pSETTINGS_0x0300_0x030C.Length;
			// The whole second block, 15 registers from 816, goes out in one request; ids of 147
			// or more leave a 0 in their position.
			int num4 = Ust.s_pSETTINGS_0x0330_0x033E.Length;
			ushort[] array2 = new ushort[num4];
			for (int j = 0; j < array2.Length; j++)
			{
				if ((int)Ust.s_pSETTINGS_0x0330_0x033E[j] < 147)
				{
					array2[j] = (ushort)data[(int)Ust.s_pSETTINGS_0x0330_0x033E[j]];
				}
			}
			if (modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 816, num4, array2) == null)
			{
				return false;
			}
			num += Ust.s_pSETTINGS_0x0330_0x033E.Length;
			// GetWords splits each third-block value into two registers, so 7 values fill 14
			// registers from 864.
			int num5 = Ust.s_pSETTINGS_0x0360_0x036D.Length * 2;
			ushort[] array3 = new ushort[num5];
			for (int k = 0; k < array3.Length / 2; k++)
			{
				ushort[] words = Modbus.Utility.Convert.GetWords(data[(int)Ust.s_pSETTINGS_0x0360_0x036D[k]]);
				array3[k * 2] = words[0];
				array3[k * 2 + 1] = words[1];
			}
			if (modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 864, num5, array3) == null)
			{
				return false;
			}
			num += Ust.s_pSETTINGS_0x0360_0x036D.Length;
			return true;
		}

		public override uint[] GetFastSettings()
		{
			return GetFastSettings(force: false);
		}

		/// <summary>
		/// Reallocates and re-reads whenever the cache is missing or force is set, so a forced call
		/// also discards the previous array.
		/// </summary>
		public override uint[] GetFastSettings(bool force = false)
		{
			if (fastsettings == null || force)
			{
				fastsettings = new uint[147];
				ReadFastSettingsFromDevice();
			}
			else if (force)
			{
				ReadFastSettingsFromDevice();
			}
			return fastsettings;
		}

		/// <summary>
		/// Reads the single register 790 into slot 22 of fastsettings, which must already exist; no
		/// reply throws.
		/// </summary>
		public override void ReadFastSettingsFromDevice()
		{
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 790, 1);
			if (array == null)
			{
				throw new Exception("recive group 0x030F error");
			}
			fastsettings[22] = (uint)Modbus.Utility.Convert.GetDWord(array, 0);
		}

		public override uint[] GetFastSettings(ref ITransport serialPort, uint addrMb)
		{
			return GetFastSettings(ref serialPort, addrMb, force: false);
		}

		/// <summary>
		/// Uses the same cache as GetFastSettings(bool), but the read goes through the given
		/// transport and Modbus address; GetDeviceDataFromBuff calls it this way.
		/// </summary>
		public override uint[] GetFastSettings(ref ITransport serialPort, uint addrMb, bool force = false)
		{
			if (fastsettings == null)
			{
				fastsettings = new uint[147];
				ReadFastSettingsFromDevice(ref serialPort, addrMb);
			}
			else if (force)
			{
				ReadFastSettingsFromDevice(ref serialPort, addrMb);
			}
			return fastsettings;
		}

		/// <summary>
		/// Sends the read through SendRequestToPort with an explicit transport and address, passing
		/// 1000 and 3 as its last two arguments; no reply throws.
		/// </summary>
		public override void ReadFastSettingsFromDevice(ref ITransport serialPort, uint addrMb)
		{
			uint[] array = fastsettings;
			byte[] array2 = modbusTransport.SendRequestToPort(ref serialPort, addrMb, MB_Functions.MB_READ_HOLDING_REGISTERS, 790, 1, null, 1000, 3);
			if (array2 == null)
			{
				throw new Exception("recive group 0x0311 error");
			}
			array[22] = (uint)Modbus.Utility.Convert.GetDWord(array2, 0);
		}

		/// <summary>
		/// Writes one setting: val is split into register words and byteSize/2 of them go to the
		/// table address. A refusal reply returns false and leaves the cache alone. Otherwise the
		/// cache slot, when present, takes val, and the result is whether any reply came.
		/// </summary>
		public override bool SetUst(int idUstt, int val)
		{
			IvaIdUst idUst = (IvaIdUst)idUstt;
			ushort[] data = Modbus.Utility.Convert.GetDWord(val);
			ushort addrSetting = IvaUst.GetAddrSetting(idUst);
			uint num = IvaUst.GetSetting(idUst).byteSize / 2;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addrSetting, (int)num, data);
			// This three-byte prefix check recurs throughout the class: a reply starting 0xFF 0xFF
			// 0x80 counts as refusal, while null means no reply at all.
			if (array != null && array.Length >= 3 && array[0] == byte.MaxValue && array[1] == byte.MaxValue && array[2] == 128)
			{
				return false;
			}
			if (settings != null)
			{
				settings[(uint)idUst] = (uint)val;
			}
			return array != null;
		}

		/// <summary>
		/// Writes a 12-byte name to six registers from 976. The bytes come from Encoding.Default
		/// and unused positions stay 0. A name that encodes to more than 12 bytes makes GetBytes
		/// throw ArgumentException.
		/// </summary>
		public override bool SetBluetothName(string val)
		{
			byte[] array = new byte[12];
			Encoding.Default.GetBytes(val, 0, val.Length, array, 0);
			// Register k takes byte 2k+1 as the first GetWord argument and byte 2k as the second,
			// so "AB" gives GetWord(0x42, 0x41).
			ushort[] array2 = new ushort[6]
			{
				Modbus.Utility.Convert.GetWord(array[1], array[0]),
				Modbus.Utility.Convert.GetWord(array[3], array[2]),
				Modbus.Utility.Convert.GetWord(array[5], array[4]),
				Modbus.Utility.Convert.GetWord(array[7], array[6]),
				Modbus.Utility.Convert.GetWord(array[9], array[8]),
				Modbus.Utility.Convert.GetWord(array[11], array[10])
			};
			ushort address = 976;
			byte[] array3 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, array2.Length, array2);
			if (array3 != null && array3.Length >= 3 && array3[0] == byte.MaxValue && array3[1] == byte.MaxValue && array3[2] == 128)
			{
				return false;
			}
			return array3 != null;
		}

		/// <summary>
		/// Writes a fixed code to the access register 298 and returns true whether or not a reply
		/// came.
		/// </summary>
		public bool SetAccessAll()
		{
			ushort[] data = new ushort[1]
			{
				33015
			};
			modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 298, 1, data);
			return true;
		}

		/// <summary>
		/// Sends the password to register 298 and returns true unless the device answers with the
		/// refusal prefix, so a missing reply also returns true.
		/// </summary>
		public override bool SetAccess(ushort Pass)
		{
			ushort[] data = new ushort[1]
			{
				Pass
			};
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 298, 1, data);
			if (array != null && array.Length >= 3 && array[0] == byte.MaxValue && array[1] == byte.MaxValue && array[2] == 128)
			{
				return false;
			}
			Logger.Debug("Отправлен пароль на доступ");
			return true;
		}

		/// <summary>
		/// Reads register 297 and returns its low byte, array[1], as the access level; it returns
		/// null on no reply or refusal.
		/// </summary>
		public override byte? GetAccess()
		{
			Logger.Debug("Запрос доступа");
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 297, 1);
			if (array != null && array.Length >= 3 && array[0] == byte.MaxValue && array[1] == byte.MaxValue && array[2] == 128)
			{
				return null;
			}
			if (array == null)
			{
				return null;
			}
			Logger.Debug(string.Format("получен уровнь доступа{0}", (array == null) ? null : new byte?(array[1])));
			return array[1];
		}

		/// <summary>
		/// Writes nine registers from 264: milliseconds, seconds, minutes, hours, weekday, day,
		/// month, year, then the zone's base offset in minutes. GetDateTime reads this layout back
		/// in reverse.
		/// </summary>
		public override bool SynchTime(DateTime dateTime, TimeZoneInfo timeZone)
		{
			ushort address = 264;
			ushort[] data = new ushort[9];
			int num = 0;
			data[num++] = (ushort)dateTime.Millisecond;
			data[num++] = (ushort)dateTime.Second;
			data[num++] = (ushort)dateTime.Minute;
			data[num++] = (ushort)dateTime.Hour;
			// DayOfWeek counts Sunday as 0, so the device gets 1 for Sunday through 7 for
			// Saturday.
			data[num++] = (ushort)(dateTime.DayOfWeek + 1);
			data[num++] = (ushort)dateTime.Day;
			data[num++] = (ushort)dateTime.Month;
			data[num++] = (ushort)dateTime.Year;
			// BaseUtcOffset ignores daylight saving; a negative offset wraps in the ushort cast,
			// so −300 minutes becomes 65236.
			data[num++] = (ushort)timeZone.BaseUtcOffset.TotalMinutes;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, data.Length, data);
			if (array != null && array.Length >= 3 && array[0] == byte.MaxValue && array[1] == byte.MaxValue && array[2] == 128)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the raw reply for the same nine clock registers, or null on no reply or refusal.
		/// </summary>
		public override byte[] ReadTime()
		{
			ushort address = 264;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, address, 9);
			if (array != null && array.Length >= 3 && array[0] == byte.MaxValue && array[1] == byte.MaxValue && array[2] == 128)
			{
				return null;
			}
			return array;
		}

		/// <summary>
		/// Reads two registers at 912 and extracts 17 diagnostic flags from the first 22 bit
		/// positions, skipping positions 3, 4, 9, 10 and 11.
		/// </summary>
		public override bool[] GetSignalssSelfDiagnostic()
		{
			ushort address = 912;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, address, 2);
			if (array == null)
			{
				return null;
			}
			bool[] array2 = new bool[COUNT_SIGN_DIAG];
			int num = 0;
			int num2 = 0;
			while (num < COUNT_SIGN_DIAG)
			{
				// Bit position b lives in byte b/8 with the two bytes of each register swapped
				// (byte 0 → 1, 1 → 0, 2 → 3), so bits 0–7 come from array[1] and bit 16 from
				// array[3].
				int num3 = num2 / 8;
				num3 = ((num3 % 2 != 1) ? (num3 + 1) : (num3 - 1));
				// Skipped positions do not advance the output index, so flag 3 is bit 5 and flag 4
				// is bit 6.
				if (num2 != 3 && num2 != 4 && num2 != 9 && num2 != 10 && num2 != 11)
				{
					array2[num] = (((array[num3] & (1 << num2 % 8)) > 0) ? true : false);
					num++;
				}
				num2++;
			}
			return array2;
		}

		/// <summary>
		/// Reads ceil(COUNT_DI/16) = 1 register at 304 and passes it through GetByteModbus before
		/// testing the input bit.
		/// </summary>
		public override bool[] GetDI()
		{
			bool[] array = new bool[COUNT_DI];
			int address = 304;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling((double)COUNT_DI / 16.0));
			if (array2 == null)
			{
				return null;
			}
			array2 = Modbus.Utility.Convert.GetByteModbus(array2);
			for (int i = 0; i < COUNT_DI; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i)) > 0) ? true : false);
			}
			return array;
		}

		/// <summary>
		/// Reads the two output bits from register 305 after GetByteModbus; output i is bit i % 8
		/// of byte i/8.
		/// </summary>
		public override bool[] GetDO()
		{
			bool[] array = new bool[COUNT_DO];
			int address = 305;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling((double)COUNT_DO / 16.0));
			if (array2 == null)
			{
				return null;
			}
			array2 = Modbus.Utility.Convert.GetByteModbus(array2);
			for (int i = 0; i < COUNT_DO; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		/// <summary>
		/// Writes the whole register 305 with only bit numDo % 16 set, or 0 when val is false, so
		/// every other output bit in that register is cleared. numDo 1 with val true sends 0x0002.
		/// </summary>
		public override void SetDo(int numDo, bool val)
		{
			int address = 305;
			double num = Math.Floor((double)(numDo / 16));
			ushort[] data = new ushort[(int)((num == 0.0) ? 1.0 : num)];
			if (val)
			{
				data[numDo / 16] = (ushort)(1 << numDo % 16);
			}
			modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)address, data.Length, data);
		}

		/// <summary>
		/// Reads register 512 and reports whether its low byte, array[1], is nonzero.
		/// </summary>
		public override bool GetProcessPuskOscill()
		{
			int address = 512;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 1);
			if (array == null)
			{
				return false;
			}
			return array[1] != 0;
		}

		/// <summary>
		/// Math.Ceiling(0.0625) is 1, so the single-flag readers here request one register; this
		/// one returns bit 0 of register 320 after GetByteModbus.
		/// </summary>
		public override bool[] GetPO()
		{
			bool[] array = new bool[1];
			int address = 320;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling(0.0625));
			if (array2 == null)
			{
				return null;
			}
			array2 = Modbus.Utility.Convert.GetByteModbus(array2);
			for (int i = 0; i < 1; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		/// <summary>
		/// Bit 0 of register 321 after GetByteModbus; null on no reply.
		/// </summary>
		public override bool[] GetPOOsc()
		{
			bool[] array = new bool[1];
			int address = 321;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling(0.0625));
			if (array2 == null)
			{
				return null;
			}
			array2 = Modbus.Utility.Convert.GetByteModbus(array2);
			for (int i = 0; i < 1; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		/// <summary>
		/// Bit 0 of register 896 after GetByteModbus.
		/// </summary>
		public override bool[] GetFlagOscPO()
		{
			bool[] array = new bool[1];
			int address = 896;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling(0.0625));
			array2 = Modbus.Utility.Convert.GetByteModbus(array2);
			if (array2 == null)
			{
				return null;
			}
			for (int i = 0; i < 1; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		/// <summary>
		/// Returns the raw reply for register 896, which SetOscPoFlags modifies.
		/// </summary>
		public override byte[] GetMaskFlagOscPO()
		{
			int address = 896;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling(0.0625));
			if (array == null)
			{
				return null;
			}
			return array;
		}

		/// <summary>
		/// Bit 0 of register 900 after GetByteModbus.
		/// </summary>
		public override bool[] GetFlagPO()
		{
			bool[] array = new bool[1];
			int address = 900;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling(0.0625));
			array2 = Modbus.Utility.Convert.GetByteModbus(array2);
			if (array2 == null)
			{
				return null;
			}
			for (int i = 0; i < 1; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		public override byte[] GetMaskFlagPO()
		{
			int address = 900;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling(0.0625));
			if (array == null)
			{
				return null;
			}
			return array;
		}

		/// <summary>
		/// The same single-register write as SetDo, on register 900.
		/// </summary>
		public override void SetPoFlag(int numDo, bool val)
		{
			int address = 900;
			double num = Math.Floor((double)(numDo / 16));
			ushort[] data = new ushort[(int)((num == 0.0) ? 1.0 : num)];
			if (val)
			{
				data[numDo / 16] = (ushort)(1 << numDo % 16);
			}
			modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)address, data.Length, data);
		}

		/// <summary>
		/// Read-modify-write of the flag register 900: the current value comes from GetMaskFlagPO,
		/// and nothing is written when that read fails. Only index 0 of maskEdit and maskVal is
		/// examined, so both need at least one element.
		/// </summary>
		public override void SetPoFlags(bool[] maskEdit, bool[] maskVal)
		{
			int address = 900;
			byte[] maskFlagPO = GetMaskFlagPO();
			if (maskFlagPO != null)
			{
				int num = Modbus.Utility.Convert.GetDWord(maskFlagPO, 0);
				for (int i = 0; i < 1; i++)
				{
					if (maskEdit[i])
					{
						if (!maskVal[i])
						{
							num &= ~(1 << i);
						}
						else
						{
							num |= (1 << i);
						}
					}
				}
				// The updated value is split into words and written from 900 with a
				// multiple-register write.
				ushort[] words = Modbus.Utility.Convert.GetWords((uint)num);
				modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)address, words.Length, words);
			}
		}

		/// <summary>
		/// The same single-register write as SetDo, on register 896.
		/// </summary>
		public override void SetOscPoFlag(int numDo, bool val)
		{
			int address = 896;
			double num = Math.Floor((double)(numDo / 16));
			ushort[] data = new ushort[(int)((num == 0.0) ? 1.0 : num)];
			if (val)
			{
				data[numDo / 16] = (ushort)(1 << numDo % 16);
			}
			modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)address, data.Length, data);
		}

		/// <summary>
		/// The same read-modify-write as SetPoFlags, using GetMaskFlagOscPO and register 896.
		/// </summary>
		public override void SetOscPoFlags(bool[] maskEdit, bool[] maskVal)
		{
			int address = 896;
			byte[] maskFlagPO = GetMaskFlagOscPO();
			if (maskFlagPO != null)
			{
				int num = Modbus.Utility.Convert.GetDWord(maskFlagPO, 0);
				for (int i = 0; i < 1; i++)
				{
					if (maskEdit[i])
					{
						if (!maskVal[i])
						{
							num &= ~(1 << i);
						}
						else
						{
							num |= (1 << i);
						}
					}
				}
				ushort[] words = Modbus.Utility.Convert.GetWords((uint)num);
				modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)address, words.Length, words);
			}
		}

		/// <summary>
		/// Each record is 8 registers (16 bytes); record n starts at 360 + n × 8, so record 3
		/// starts at 384.
		/// </summary>
		public override Maximetr GetMaximetr(int numMaxim)
		{
			int address = (int)(360 + (long)numMaxim * 16L / 2);
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 8);
			if (array == null)
			{
				return null;
			}
			return new Maximetr(array, 0);
		}

		/// <summary>
		/// Reads all twelve 16-byte records in one 96-register request from 360 and parses record n
		/// at byte 16n; a missing reply returns null for the whole list.
		/// </summary>
		public override List<Maximetr> GetMaximetrs()
		{
			List<Maximetr> list = new List<Maximetr>();
			int address = 360;
			int count = 96;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, count);
			if (array == null)
			{
				return null;
			}
			for (long num = 0L; num < 12; num++)
			{
				Maximetr item = new Maximetr(array, (int)(num * 16));
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// Reads channel numAos as two registers at 512 + numAos × 2 and swaps the two bytes inside
		/// each register before BitConverter.ToSingle. On a little-endian machine this makes the
		/// first register the low half of the float. No reply gives 0.
		/// </summary>
		public override float GetAOSAdc(int numAos)
		{
			int address = 512 + numAos * 4 / 2;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 2);
			if (array == null)
			{
				return 0f;
			}
			for (int i = 0; i < 2; i++)
			{
				int num = i * 2;
				byte b = array[num];
				array[num] = array[num + 1];
				array[num + 1] = b;
			}
			return BitConverter.ToSingle(array, 0);
		}

		/// <summary>
		/// Makes one request per channel; a failed channel reads as 0 and cannot be told from a
		/// real 0.
		/// </summary>
		public override float[] GetAOSAdc()
		{
			float[] array = new float[COUNT_ADC];
			for (int i = 0; i < COUNT_ADC; i++)
			{
				array[i] = GetAOSAdc(i);
			}
			return array;
		}

		/// <summary>
		/// Reads one float, two registers, at baseAddr + numAos × 2, decoded by Convert.GetFloat
		/// instead of the byte swap in GetAOSAdc; no reply gives 0.
		/// </summary>
		public override float GetAOSSecondary(int numAos, int baseAddr)
		{
			int address = baseAddr + numAos * 4 / 2;
			byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 2);
			if (data == null)
			{
				return 0f;
			}
			return Modbus.Utility.Convert.GetFloat(data, 0);
		}

		/// <summary>
		/// Reads three floats in one six-register request from 1792, at byte offsets 0, 4 and 8.
		/// </summary>
		public override float[] GetAOSSecondary()
		{
			int address = 1792;
			float[] array = new float[3];
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 6);
			if (array2 == null)
			{
				return null;
			}
			for (int i = 0; i < 3; i++)
			{
				array[i] = Modbus.Utility.Convert.GetFloat(array2, i * 4);
			}
			return array;
		}

		/// <summary>
		/// Three separate reads, at 1862, 1864 and 1866.
		/// </summary>
		public override float[] GetAOSPowerSecondary()
		{
			int baseAddr = 1862;
			float[] array = new float[3];
			for (int i = 0; i < 3; i++)
			{
				array[i] = GetAOSSecondary(i, baseAddr);
			}
			return array;
		}

		public override float GetAOSPrimary(int numAos, int baseAddr)
		{
			int address = baseAddr + numAos * 4 / 2;
			byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 2);
			if (data == null)
			{
				return 0f;
			}
			return Modbus.Utility.Convert.GetFloat(data, 0);
		}

		public override float[] GetAOSPrimary()
		{
			int address = 1792;
			float[] array = new float[3];
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 6);
			if (array2 == null)
			{
				return null;
			}
			for (int i = 0; i < 3; i++)
			{
				array[i] = Modbus.Utility.Convert.GetFloat(array2, i * 4);
			}
			return array;
		}

		/// <summary>
		/// Four separate reads, at 1734, 1736, 1738 and 1740.
		/// </summary>
		public override float[] GetAOSPowerPrimary()
		{
			int baseAddr = 1734;
			float[] array = new float[4];
			for (int i = 0; i < 4; i++)
			{
				array[i] = GetAOSPrimary(i, baseAddr);
			}
			return array;
		}

		/// <summary>
		/// A single float at register 1676.
		/// </summary>
		public override float GetAOSFreqPrimary()
		{
			int baseAddr = 1676;
			return GetAOSPrimary(0, baseAddr);
		}

		/// <summary>
		/// Reads one register at 308 for the 11 bits. Unlike GetDI, the bits come from the raw
		/// reply without GetByteModbus: bit i % 8 of byte i/8.
		/// </summary>
		public override bool[] GetBOS()
		{
			bool[] array = new bool[COUNT_BOS];
			int address = 308;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling((double)COUNT_BOS / 16.0));
			if (array2 == null)
			{
				return null;
			}
			for (int i = 0; i < COUNT_BOS; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		/// <summary>
		/// Six bits from one register at 309, taken from the raw bytes as in GetBOS.
		/// </summary>
		public override bool[] GetDiods()
		{
			bool[] array = new bool[COUNT_DIODS];
			int address = 309;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling((double)COUNT_DIODS / 16.0));
			if (array2 == null)
			{
				return null;
			}
			for (int i = 0; i < COUNT_DIODS; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		/// <summary>
		/// 24 bits need ceil(24/16) = 2 registers from 311, read as bytes 0–2 of the raw reply.
		/// </summary>
		public override bool[] GetBIS()
		{
			bool[] array = new bool[COUNT_BIS];
			int address = 311;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling((double)COUNT_BIS / 16.0));
			if (array2 == null)
			{
				return null;
			}
			for (int i = 0; i < COUNT_BIS; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		/// <summary>
		/// Channels whose read fails are left null in the array, because the fresh AdcChanelsData
		/// is replaced by the returned value.
		/// </summary>
		public override AdcChanelsData[] GetAdcChanelsData()
		{
			AdcChanelsData[] array = new AdcChanelsData[COUNT_ADC];
			for (int i = 0; i < COUNT_ADC; i++)
			{
				array[i] = new AdcChanelsData();
				array[i] = GetAdcChanelData(i);
			}
			return array;
		}

		/// <summary>
		/// Reads the channel's 96-register block and decodes its first 20 bytes as five floats:
		/// constant part, first harmonic value and angle, then minimum and maximum. No reply
		/// returns null.
		/// </summary>
		public override AdcChanelsData GetAdcChanelData(int numAos)
		{
			AdcChanelsData adcChanelsData = new AdcChanelsData();
			// Channel 1 starts at 4352 + 96 = 4448.
			int address = 4352 + numAos * 96;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 96);
			if (array == null)
			{
				return null;
			}
			adcChanelsData.constVal = Modbus.Utility.Convert.GetFloat(array, 0);
			Garmonica garmonica = new Garmonica();
			garmonica.curVal = Modbus.Utility.Convert.GetFloat(array, 4);
			garmonica.ugol = Modbus.Utility.Convert.GetFloat(array, 8);
			adcChanelsData.garmonicas[0] = garmonica;
			adcChanelsData.AdcMinVal = Modbus.Utility.Convert.GetFloat(array, 12);
			adcChanelsData.AdcMaxVal = Modbus.Utility.Convert.GetFloat(array, 16);
			return adcChanelsData;
		}

		/// <summary>
		/// Reads the first float of the channel's calibration block, the word GetAdcChanelSetting
		/// decodes as OffsetAdc.
		/// </summary>
		public override float GetKoef(int numAos)
		{
			ushort address = (ushort)(5344 + numAos * 256);
			byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, address, 2);
			float result = 0f;
			if (data != null)
			{
				result = Modbus.Utility.Convert.GetFloat(data, 0);
			}
			return result;
		}

		/// <summary>
		/// Writes that float back as two words at the same address.
		/// </summary>
		public override bool SetKoef(int numAos, float val)
		{
			ushort address = (ushort)(5344 + numAos * 256);
			ushort[] data = Modbus.Utility.Convert.GetDWord(val);
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, data.Length, data) != null;
		}

		public override bool SetKoefT(int numAos, float val)
		{
			numAos = 5;
			ushort address = (ushort)(5344 + numAos * 256 + 4 + 48);
			ushort[] data = Modbus.Utility.Convert.GetDWord(val);
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, data.Length, data) != null;
		}

		public override bool SetKoefTransformT(int numAos, float val)
		{
			numAos = 5;
			ushort address = (ushort)(5344 + numAos * 256 + 4 + 48 + 2);
			ushort[] data = Modbus.Utility.Convert.GetDWord(val);
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, data.Length, data) != null;
		}

		/// <summary>
		/// Reads the float two registers into the calibration block, byte offset 4, which
		/// GetAdcChanelSetting decodes as Ku1.
		/// </summary>
		public override float GetKoefGarmonic(int numAos)
		{
			int address = 5344 + numAos * 256 + 2;
			byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, 2);
			float result = 0f;
			if (data != null)
			{
				result = Modbus.Utility.Convert.GetFloat(data, 0);
			}
			return result;
		}

		/// <summary>
		/// numGarmonic selects a float slot two registers apart, counting from base + 2: 0 writes
		/// base + 2 and 1 writes base + 4.
		/// </summary>
		public override bool SetKoefGarmonic(int numAos, float val, int numGarmonic = 0)
		{
			ushort address = (ushort)(5344 + numAos * 256 + 2 + numGarmonic * 2);
			ushort[] data = Modbus.Utility.Convert.GetDWord(val);
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, data.Length, data) != null;
		}

		/// <summary>
		/// Range r's left bound sits at base + 4 + 2r registers, byte offset 8 + 4r of the block,
		/// where GetAdcChanelSetting reads LeftGran.
		/// </summary>
		public override bool SetLeftGranRange(int numAos, int numRange, float val)
		{
			ushort address = (ushort)(5344 + numAos * 256 + 4 + numRange * 2);
			ushort[] data = Modbus.Utility.Convert.GetDWord(val);
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, data.Length, data) != null;
		}

		/// <summary>
		/// KoefK for range r is at base + 44 + 2r registers, byte offset 88 + 4r.
		/// </summary>
		public override bool SetKoefKRange(int numAos, int numRange, float val)
		{
			ushort address = (ushort)(5344 + numAos * 256 + 4 + 40 + numRange * 2);
			ushort[] data = Modbus.Utility.Convert.GetDWord(val);
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, data.Length, data) != null;
		}

		/// <summary>
		/// KoefB for range r is at base + 84 + 2r registers, byte offset 168 + 4r.
		/// </summary>
		public override bool SetKoefBRange(int numAos, int numRange, float val)
		{
			ushort address = (ushort)(5344 + numAos * 256 + 4 + 80 + numRange * 2);
			ushort[] data = Modbus.Utility.Convert.GetDWord(val);
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, data.Length, data) != null;
		}

		public override AdcChanelsSettings[] GetAdcChanelsSettings()
		{
			AdcChanelsSettings[] array = new AdcChanelsSettings[COUNT_ADC];
			for (int i = 0; i < COUNT_ADC; i++)
			{
				array[i] = new AdcChanelsSettings();
				array[i] = GetAdcChanelSetting(i);
			}
			return array;
		}

		/// <summary>
		/// Reads 128 registers of the calibration block in two 64-register requests and joins them;
		/// either read failing returns null. It decodes OffsetAdc at byte 0 and Ku1 at 4. Three
		/// tables of Ranges.Length floats follow from byte 8 (left bounds, then K, then B), then
		/// OffsetAdcT and KuT.
		/// </summary>
		public override AdcChanelsSettings GetAdcChanelSetting(int numAos)
		{
			AdcChanelsSettings adcChanelsSettings = new AdcChanelsSettings();
			int num = 5344 + numAos * 256;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)num, 64);
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(num + 64), 64);
			if (array == null || array2 == null)
			{
				return null;
			}
			byte[] array3 = new byte[array.Length + array2.Length];
			for (int i = 0; i < array.Length; i++)
			{
				array3[i] = array[i];
			}
			for (int j = 0; j < array2.Length; j++)
			{
				array3[array.Length + j] = array2[j];
			}
			adcChanelsSettings.OffsetAdc = Modbus.Utility.Convert.GetFloat(array3, 0);
			adcChanelsSettings.Ku1 = Modbus.Utility.Convert.GetFloat(array3, 4);
			int num2 = 8;
			int num3 = adcChanelsSettings.Ranges.Length;
			// With n ranges, range k reads LeftGran at 8 + 4k, KoefK at 8 + 4k + 4n and KoefB at 8
			// + 4k + 8n; for n = 20 and k = 0 these are 8, 88 and 168, the offsets the Set…Range
			// writers use.
			for (int k = 0; k < num3; k++)
			{
				adcChanelsSettings.Ranges[k].LeftGran = Modbus.Utility.Convert.GetFloat(array3, num2 + k * 4);
				adcChanelsSettings.Ranges[k].KoefK = Modbus.Utility.Convert.GetFloat(array3, num2 + k * 4 + num3 * 4);
				adcChanelsSettings.Ranges[k].KoefB = Modbus.Utility.Convert.GetFloat(array3, num2 + k * 4 + num3 * 4 * 2);
			}
			// After the three tables the cursor is at 8 + 12n, e.g. 248 for n = 20, where
			// OffsetAdcT starts.
			num2 += num3 * 12;
			adcChanelsSettings.OffsetAdcT = Modbus.Utility.Convert.GetFloat(array3, num2);
			num2 += 4;
			adcChanelsSettings.KuT = Modbus.Utility.Convert.GetFloat(array3, num2);
			return adcChanelsSettings;
		}

		/// <summary>
		/// Harmonic 0 reads the float at the start of the measurement block. Harmonic h ≥ 1 reads
		/// at base + 2 + 4(h − 1), so h = 1 is base + 2 (byte 4, the value GetAdcChanelData puts in
		/// garmonicas[0]) and h = 2 is base + 6.
		/// </summary>
		public override float GetAdcChanelNumGarmonic(int numAos, int numGarmonic)
		{
			float result = 0f;
			int num = 4352 + numAos * 96;
			byte[] data;
			if (numGarmonic == 0)
			{
				data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)num, 2);
			}
			else
			{
				num = num + 2 + (numGarmonic - 1) * 4;
				data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)num, 2);
			}
			if (data != null)
			{
				result = Modbus.Utility.Convert.GetFloat(data, 0);
			}
			return result;
		}

		public override byte[] GetSettingsUsb()
		{
			return null;
		}

		public override byte[] SetSettingsRs485Usb(byte[] settings)
		{
			return null;
		}

		/// <summary>
		/// Treats any reply to a 64-register read at 256 as proof that the firmware answers.
		/// </summary>
		public override bool checkIsFirmware()
		{
			return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64) != null;
		}

		/// <summary>
		/// The same probe, with a caller-chosen wait time.
		/// </summary>
		public override bool checkIsFirmwareForTest(int timeWaitResponse_ms)
		{
			return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null, timeWaitResponse_ms) != null;
		}

		/// <summary>
		/// Writes 0x8000 to register 295; GetSostTestWd reads that register back.
		/// </summary>
		public override bool SetTestWd()
		{
			ushort[] data = new ushort[1]
			{
				32768
			};
			ushort address = 295;
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, address, 1, data) != null;
		}

		/// <summary>
		/// Returns the raw reply for register 295, or null when none came.
		/// </summary>
		public override byte[] GetSostTestWd()
		{
			ushort address = 295;
			return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, address, 1);
		}

		/// <summary>
		/// Low byte 1 starts the test and the high byte carries timeoutTest, so 10 gives 0x0A01.
		/// The state is read from register 292, not 293.
		/// </summary>
		public override bool SetTestKeyboard(byte timeoutTest = 0)
		{
			ushort[] data = new ushort[1]
			{
				1
			};
			data[0] |= (ushort)(timeoutTest << 8);
			ushort address = 293;
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, address, 1, data) != null;
		}

		public override byte[] GetSostTestKb()
		{
			ushort address = 292;
			return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, address, 1);
		}

		public override byte[] get4toto()
		{
			ushort address = 4096;
			return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, address, 1);
		}

		public override byte[] GetDevInfo(byte[] listParam)
		{
			return null;
		}

		public override bool RebootToBootloader()
		{
			return false;
		}

		public override bool SetSostDiods(int Sost)
		{
			return false;
		}

		public override bool SetSostDiod(int Sost, int numSign)
		{
			return false;
		}

		public override bool SetSostBlinkers(int Sost)
		{
			return false;
		}

		public override bool SetSostBlinkers(int numBlinker, int Sost)
		{
			return false;
		}

		/// <summary>
		/// Wraps the raw open reply in FileInfomations, or returns null when nothing came back.
		/// </summary>
		public override FileInfomations OpenFileInf(byte typeOpen, string pathFile)
		{
			byte[] array = OpenFile(typeOpen, pathFile);
			if (array == null)
			{
				return null;
			}
			return new FileInfomations(array);
		}

		public override bool PuskOscill()
		{
			return false;
		}

		public override bool ResetMaxim()
		{
			return false;
		}

		/// <summary>
		/// Writes 5 to register 1, the same command RebootDevice sends through CommandExec, but
		/// without the refusal check.
		/// </summary>
		public override bool RestartDevice()
		{
			ushort[] data = new ushort[1]
			{
				5
			};
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, data.Length, data) != null;
		}

		public override bool DeleteAllOscill()
		{
			return false;
		}

		public override bool SaveTableCalibr()
		{
			return false;
		}

		public override bool RecoveryFactoryTableCalibr()
		{
			return false;
		}

		/// <summary>
		/// Command 9 through CommandExec; false on no reply or refusal.
		/// </summary>
		public override bool RecoveryDefaultUst()
		{
			ushort cMD = 9;
			return CommandExec(cMD);
		}

		/// <summary>
		/// Function 65 sub-code 21 with no payload; the first word of the reply is the count, and
		/// there is null when no reply comes.
		/// </summary>
		public override ushort? ReadCountTermoSnapShot()
		{
			ushort fC = 21;
			byte[] array = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fC, 0, null, 10000);
			if (array == null)
			{
				return null;
			}
			return (ushort)Modbus.Utility.Convert.GetWord(array, 0);
		}

		/// <summary>
		/// Fetches snapshot records in batches of up to 10, starting at idxBaseOscil. Each request
		/// names a start index and a count, and each reply is parsed as 18-byte records.
		/// </summary>
		public override List<TermoSnapShotInfomations> GetListTermoSnapShot(ushort count, ushort idxBaseOscil)
		{
			List<TermoSnapShotInfomations> list = new List<TermoSnapShotInfomations>();
			ushort fC = 22;
			ushort num = 0;
			while (count > num)
			{
				ushort val = (ushort)(idxBaseOscil + num);
				// Batch size is 10 while at least 10 remain, otherwise the remainder, so count 23
				// gives 10, 10, 3.
				ushort val2 = (ushort)(((count - num) / 10 > 0) ? 10 : ((count - num) % 10));
				byte[] array = Modbus.Utility.Convert.GetByte(val);
				byte[] array2 = Modbus.Utility.Convert.GetByte(val2);
				byte[] array3 = new byte[4]
				{
					array[0],
					array[1],
					array2[0],
					array2[1]
				};
				byte[] array4 = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fC, array3.Length, array3, 10000);
				if (array4 == null || array4.Length < 18)
				{
					// One empty, short or missing reply discards everything fetched so far and returns
					// null.
					return null;
				}
				// num advances per parsed record, not per batch, so a reply with fewer records
				// than asked makes the next request resume right after the last record received.
				for (int i = 0; i < (long)array4.Length / 18L; i++)
				{
					num++;
					list.Add(new TermoSnapShotInfomations(array4, (int)((long)i * 18L)));
				}
			}
			return list;
		}

		/// <summary>
		/// Payload is the open-type byte, the ASCII path and a terminating 0, so "/s/calib" becomes
		/// 10 bytes; characters outside ASCII encode as '?'.
		/// </summary>
		public override byte[] OpenFile(byte typeOpen, string pathFile)
		{
			ushort fC = 31;
			byte[] bytes = Encoding.ASCII.GetBytes(pathFile);
			byte[] array = new byte[1 + bytes.Length + 1];
			array[0] = typeOpen;
			Array.Copy(bytes, 0, array, 1, bytes.Length);
			array[array.Length - 1] = 0;
			return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fC, array.Length, array, 10000);
		}

		/// <summary>
		/// Sub-code 34 with the file id as the only payload byte.
		/// </summary>
		public override byte[] CloseFile(byte id)
		{
			ushort fC = 34;
			byte[] data = new byte[1]
			{
				id
			};
			return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fC, data.Length, data, 10000);
		}

		/// <summary>
		/// Sub-code 33 with 6 bytes: the file id, four offset bytes from Convert.GetByte, then the
		/// number of bytes to read.
		/// </summary>
		public override byte[] GetBlockFile(byte id, int offset, byte lenghtData)
		{
			ushort fC = 33;
			byte[] array = new byte[6];
			array[0] = id;
			byte[] array2 = Modbus.Utility.Convert.GetByte(offset);
			Array.Copy(array2, 0, array, 1, array2.Length);
			array[5] = lenghtData;
			return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fC, array.Length, array, 10000);
		}

		/// <summary>
		/// Reads the whole file in blocks of at most 241 bytes, so a 500-byte file takes 241, 241
		/// and 18. Any empty or missing block returns null and drops what was read.
		/// </summary>
		public override byte[] GetFile(FileInfomations inf)
		{
			int sizeFile = (int)inf.sizeFile;
			byte[] array = new byte[sizeFile];
			int num = 0;
			while (num < sizeFile)
			{
				byte lenghtData = (byte)(((sizeFile - num) / 241 > 0) ? 241 : ((sizeFile - num) % 241));
				byte[] blockFile = GetBlockFile(inf.id, num, lenghtData);
				if (blockFile == null || blockFile.Length == 0)
				{
					return null;
				}
				_ = blockFile[0];
				Modbus.Utility.Convert.GetDWord(blockFile, 1);
				// Data starts after a 5-byte reply header, a byte and a 32-bit value. Exactly
				// lenghtData bytes are copied, so a shorter block makes Array.Copy throw
				// ArgumentException.
				Array.Copy(blockFile, 5, array, num, lenghtData);
				num += lenghtData;
			}
			return array;
		}

		/// <summary>
		/// Sub-code 32 with a 5-byte header (id, 4-byte offset) followed by the first lenghtData
		/// bytes of data.
		/// </summary>
		public override byte[] SetBlockFile(byte id, int offset, byte[] data, int lenghtData)
		{
			ushort fC = 32;
			byte[] array = new byte[5 + lenghtData];
			array[0] = id;
			Array.Copy(Modbus.Utility.Convert.GetByte(offset), 0, array, 1, 4);
			Array.Copy(data, 0, array, 5, lenghtData);
			return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fC, array.Length, array, 10000);
		}

		public override bool SetFileConfiguration(FileStream fileFk)
		{
			return false;
		}

		public override bool SetFileConfiguration(byte[] fileFk)
		{
			return false;
		}

		public override byte[] ApplyFileConfig(byte typeApply = 0)
		{
			return null;
		}

		/// <summary>
		/// Writes 1 to register 8212; SetSpeedTestCan writes its speed code to 8224. Each returns
		/// whether a reply came.
		/// </summary>
		public override bool SetModeTestCan()
		{
			ushort address = 8212;
			ushort[] data = new ushort[1]
			{
				1
			};
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, address, 1, data) != null;
		}

		public override bool SetSpeedTestCan(ushort numSpeed)
		{
			ushort address = 8224;
			ushort[] data = new ushort[1]
			{
				numSpeed
			};
			return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, address, 1, data) != null;
		}

		public override bool ResetModeTestCan()
		{
			return false;
		}

		/// <summary>
		/// The getter copies settings into a new collection on every call, so edits to that
		/// collection reach the cache only when assigned back through the setter, which replaces
		/// the array. A null cache makes the getter throw ArgumentNullException.
		/// </summary>
		public override System.Collections.ObjectModel.ObservableCollection<uint> SettingsObservable
		{
			get
			{
				return new System.Collections.ObjectModel.ObservableCollection<uint>(settings);
			}
			set
			{
				settings = value.ToArray();
			}
		}

		public override System.Collections.ObjectModel.ObservableCollection<uint> FastSettingsObservable
		{
			get
			{
				return new System.Collections.ObjectModel.ObservableCollection<uint>(fastsettings);
			}
			set
			{
				fastsettings = value.ToArray();
			}
		}

		/// <summary>
		/// Rebuilds the name from cache slots 123, 124 and 125, four bytes each in BitConverter
		/// order. It decodes the 12 bytes with Encoding.Default and removes NUL characters.
		/// GetSettings() may read all settings from the device first if the cache is empty.
		/// </summary>
		public override string GetBluetothName()
		{
			string text = "";
			byte[] bytes = BitConverter.GetBytes(GetSettings()[123]);
			byte[] bytes2 = BitConverter.GetBytes(GetSettings()[124]);
			byte[] bytes3 = BitConverter.GetBytes(GetSettings()[125]);
			Encoding.Default.GetChars(bytes);
			Encoding.Default.GetChars(bytes2);
			Encoding.Default.GetChars(bytes3);
			byte[] array = new byte[bytes.Length + bytes2.Length + bytes3.Length];
			Array.Copy(bytes, 0, array, 0, bytes.Length);
			Array.Copy(bytes2, 0, array, bytes.Length, bytes2.Length);
			Array.Copy(bytes3, 0, array, bytes.Length + bytes2.Length, bytes3.Length);
			text = Encoding.Default.GetString(array);
			text = text.Replace("\0", "");
			Logger.Debug("Получено имя bt:" + text);
			return text;
		}

		public override DevData GetDeviceData()
		{
			byte[] buff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)ADDR_ID_DEVICE, 64);
			return GetDeviceDataFromBuff(buff, modbusTransport.SerialPortActive, modbusTransport.AddrMb);
		}

		/// <summary>
		/// Builds device info only when buff has at least 40 bytes and a transport is given,
		/// otherwise returns null. The serial number is the 32-bit value at bytes 2–5. ModeView is
		/// fast-setting slot 22, read through the same transport and address.
		/// </summary>
		public override DevData GetDeviceDataFromBuff(byte[] buff, ITransport transport, uint addrMb)
		{
			DevData result = null;
			if (buff != null && transport != null && buff.Length >= 40)
			{
				result = new AgaveDevData();
				result.Id = (uint)IdDevice;
				result.Name = NAME_DEVICE;
				result.AddrMb = addrMb;
				// Port details are filled only for UART transports, which are cast to
				// SerialTransport.
				if (transport.Type == TransportType.Uart)
				{
					result.PortName = (transport as SerialTransport).serialPort.PortName;
					result.Baudrate = (transport as SerialTransport).serialPort.BaudRate;
					result.Parity = (int)(transport as SerialTransport).serialPort.Parity;
					result.StopBit = (int)(transport as SerialTransport).serialPort.StopBits;
				}
				result.SerialNum = Modbus.Utility.Convert.GetDWord(buff, 2);
				// Without force this reuses fastsettings once it is filled, so only the first call
				// reads slot 22 over this transport and address.
				uint[] fastSettings = GetFastSettings(ref transport, addrMb);
				result.ModeView = fastSettings[22];
			}
			return result;
		}

		/// <summary>
		/// Writes the current cache back; settings must have been loaded or assigned first.
		/// </summary>
		public override bool SaveSettings(bool isAccessSettings = true)
		{
			return SetSettings(settings, isAccessSettings);
		}

		/// <summary>
		/// Commands 12 here and 11 in RestoreUst go through CommandExec, so both return false on no
		/// reply or refusal.
		/// </summary>
		public override bool ApplyUst()
		{
			ushort cMD = 12;
			return CommandExec(cMD);
		}

		public override bool RestoreUst()
		{
			ushort cMD = 11;
			return CommandExec(cMD);
		}

		/// <summary>
		/// Writes the command to register 1 and returns false when there is no reply or the reply
		/// carries the refusal prefix.
		/// </summary>
		public bool CommandExec(uint command)
		{
			Logger.Debug(string.Format("Отправка комманды {0}", command));
			ushort[] data = Modbus.Utility.Convert.GetDWord(command);
			ushort address = 1;
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, address, 1, data);
			if (array == null || (array.Length >= 3 && array[0] == byte.MaxValue && array[1] == byte.MaxValue && array[2] == 128))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Bit 0 of register 336 after GetByteModbus; null on no reply.
		/// </summary>
		public override bool[] GetPO_BT()
		{
			bool[] array = new bool[1];
			int address = 336;
			byte[] array2 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)address, (int)Math.Ceiling(0.0625));
			if (array2 == null)
			{
				return null;
			}
			array2 = Modbus.Utility.Convert.GetByteModbus(array2);
			for (int i = 0; i < 1; i++)
			{
				int num = i / 8;
				array[i] = (((array2[num] & (1 << i % 8)) > 0) ? true : false);
			}
			return array;
		}

		public override bool SaveCurrTermoSnapshot()
		{
			ushort cMD = 1;
			return CommandExec(cMD);
		}

		public override bool EraseAllTermoSnapshot()
		{
			ushort cMD = 1;
			return CommandExec(cMD);
		}

		/// <summary>
		/// Reads four registers at 352, reorders the bytes with GetByteModbusInvert, takes a 64-bit
		/// value with GetDDWordInd and converts it from Unix time. No reply gives DateTime(0) and
		/// an error log. The three following methods differ only in address: 356, 360 and 364.
		/// </summary>
		public override DateTime GetDateTimeWarrningSet()
		{
			DateTime result = new DateTime(0L);
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 352, 4);
			if (array == null)
			{
				Logger.Error("Не получено значение 'сброса теревоги' дата/время");
				return result;
			}
			result = Modbus.Utility.Convert.FromUnixTime(Modbus.Utility.Convert.GetDDWordInd(Modbus.Utility.Convert.GetByteModbusInvert(array), 0));
			Logger.Debug("Получено установки предупедительной тревоги дата/время:" + result.ToString());
			return result;
		}

		public override DateTime GetDateTimeWarrningReset()
		{
			DateTime result = new DateTime(0L);
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 356, 4);
			if (array == null)
			{
				Logger.Error("Не получено значение 'сброса теревоги' дата/время");
				return result;
			}
			result = Modbus.Utility.Convert.FromUnixTime(Modbus.Utility.Convert.GetDDWordInd(Modbus.Utility.Convert.GetByteModbusInvert(array), 0));
			Logger.Debug("Получено сброса предупедительной тревоги дата/время:" + result.ToString());
			return result;
		}

		public override DateTime GetDateTimeAlertSet()
		{
			DateTime result = new DateTime(0L);
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 360, 4);
			if (array == null)
			{
				Logger.Error("Не получено значение 'сброса теревоги' дата/время");
				return result;
			}
			result = Modbus.Utility.Convert.FromUnixTime(Modbus.Utility.Convert.GetDDWordInd(Modbus.Utility.Convert.GetByteModbusInvert(array), 0));
			Logger.Debug("Получено установки авариной тревоги дата/время:" + result.ToString());
			return result;
		}

		public override DateTime GetDateTimeAlertReset()
		{
			DateTime result = new DateTime(0L);
			byte[] array = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 364, 4);
			if (array == null)
			{
				Logger.Error("Не получено значение 'сброса теревоги' дата/время");
				return result;
			}
			result = Modbus.Utility.Convert.FromUnixTime(Modbus.Utility.Convert.GetDDWordInd(Modbus.Utility.Convert.GetByteModbusInvert(array), 0));
			Logger.Debug("Получено сброса  аварийной тревоги дата/время:" + result.ToString());
			return result;
		}

		/// <summary>
		/// Two registers at 512 read as one 32-bit value; 0 on no reply. GetDeviceWorkSeconds does
		/// the same at 514.
		/// </summary>
		public override uint GetDeviceWorkHours()
		{
			uint result = 0u;
			byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 512, 2);
			if (data == null)
			{
				Logger.Error("Не получено значение 'часы работы'");
				return result;
			}
			result = Modbus.Utility.Convert.GetWord32(data, 0);
			Logger.Debug(string.Format("Получено значение 'часы работы':{0}", result));
			return result;
		}

		public override uint GetDeviceWorkSeconds()
		{
			uint result = 0u;
			byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 514, 2);
			if (data == null)
			{
				Logger.Error("Не получено значение 'секунды работы'");
				return result;
			}
			result = Modbus.Utility.Convert.GetWord32(data, 0);
			Logger.Debug(string.Format("Получено значение 'секунды работы':{0}", result));
			return result;
		}

		/// <summary>
		/// Builds an empty list for the journal type without contacting the device.
		/// </summary>
		public override JournalListInformation GetJournal(ushort typeJounal)
		{
			return new JournalListInformation((JournalListInformation.TypeJournal)typeJounal);
		}

		/// <summary>
		/// Uses cache slot 146 when settings exist, otherwise reads the setting from the device
		/// through GetUst; slot 146 is the entry the Ust table maps to register 780.
		/// </summary>
		public override uint GetJournalMaxCount()
		{
			uint result = 0u;
			if (settings == null)
			{
				result = GetUst(IvaIdUst.AVE_ID_SET_SYS_jounalMaxCount);
			}
			else
			{
				result = settings[146];
			}
			return result;
		}

		/// <summary>
		/// Sends command 5 and returns true even when CommandExec fails or throws.
		/// </summary>
		public override bool RebootDevice()
		{
			ushort cMD = 5;
			try
			{
				CommandExec(cMD);
			}
			catch
			{
			}
			return true;
		}

		/// <summary>
		/// Uploads the stream to "/s/calib", opened with type 1, in 235-byte chunks, then closes it
		/// by id after the last chunk. The first byte of the open reply serves as the file id.
		/// </summary>
		public override bool SetFileCalib(FileStream fileFk)
		{
			byte[] array = OpenFile(1, "/s/calib");
			if (array == null)
			{
				return false;
			}
			byte[] data = new byte[235];
			int num = 0;
			while (num < fileFk.Length)
			{
				int num2 = fileFk.Read(data, 0, 235);
				// j counts attempts 1 to 3: a non-null reply ends the retries, and a third failure
				// returns false at once.
				for (int i = 3, j = 1; j <= i; j++)
				{
					if (SetBlockFile(array[0], num, data, num2) != null)
					{
						break;
					}
					if (j == i)
					{
						return false;
					}
				}
				num += num2;
			}
			CloseFile(array[0]);
			return true;
		}

		/// <summary>
		/// Opens "/s/calib" with type 2 and downloads the whole file with GetFile. Returns false
		/// when the stream is null or the open or download fails.
		/// </summary>
		public override bool GetFileCalib(ref FileStream fileFk)
		{
			if (fileFk == null)
			{
				return false;
			}
			FileInfomations fileInfomations = OpenFileInf(2, "/s/calib");
			if (fileInfomations == null)
			{
				return false;
			}
			byte[] file = GetFile(fileInfomations);
			if (file == null)
			{
				return false;
			}
			// The file is written at the stream's current position, and the method returns true
			// once it is written.
			fileFk.Write(file, 0, file.Length);
			return file != null;
		}
	}
}
