/*
 * Device operations become holding-register reads and writes or user function 65 requests through
 * the inherited modbusTransport, with replies decoded into dates, floats, flags and word arrays.
 * Settings move as a 147-slot uint array indexed by IvaIdUst: the nested Ust table gives each slot
 * a register address, and per-block ID lists give register order, so reads scatter words into
 * slots and writes gather them back. Files need a call order: the first byte of the OpenFile reply
 * is the handle, blocks then move by offset, and CloseFile plus ApplyFileConfig end an upload.
 * Most methods map a null reply to null, false or 0.
 */
using Modbus.ModbusClient.MemoryMapDevice;
using Modbus.Utility;
using System;
using System.Collections.Generic;
using System.Text;

using NLog;

using IrisTransport;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Concrete MMBaseDevice whose overrides turn the base class's device operations into this
    /// device's register addresses, function 65 codes and payload layouts.
    /// </summary>
    public class MMIris : MMBaseDevice
    {
        /// <summary>
        /// Register address of channel 0's measurement block in GetAdcChanelData and
        /// GetAdcChanelNumGarmonic; later channels follow at LengthOneData-register steps, so
        /// channel 2 starts at 0x1100 + 2 * 96 = 0x11C0.
        /// </summary>
        private const int StartAddrAosData = 0x1100;
        /// <summary>
        /// Register stride between channel measurement blocks and also the count read per channel;
        /// GetMaximetrs reads this many registers too, 96 registers being 192 bytes, which it
        /// splits into 12 records of 16 bytes.
        /// </summary>
        private const int LengthOneData = 96;
        /// <summary>
        /// Register address of channel 0's calibration block; channel n sits at 0x14E0 + n * 256,
        /// so channel 1 starts at 0x15E0 and channel 5 at 0x19E0.
        /// </summary>
        private const int StartAddrAosSettings = 0x14E0;
        /// <summary>
        /// Register stride between calibration blocks; GetAdcChanelSetting reads only the first 128
        /// registers of a block, in two requests of 64.
        /// </summary>
        private const int LengthOneSetting = 256;

        #region Получаем Уставки и Настройки

        /// <summary> Регистры с 0300 по 030E </summary>
        public override IUst IvaUst { get { return Ust.Instance; } }
        /// <summary>
        /// Reported as the Name of the DevData built by GetDeviceDataFromBuff.
        /// </summary>
        public override string NAME_DEVICE { get { return "Ирис"; } }
        /// <summary>
        /// Number of bit positions SetSostBlinkers(int) fills in register 0x120.
        /// </summary>
        public override int COUNT_BLINKERS { get { return 7; } }
        /// <summary>
        /// Number of channels GetAOSAdc() and the GetAdcChanels* loops query, with one request per
        /// channel.
        /// </summary>
        public override int COUNT_ADC { get { return 6; } }
        public override int COUNT_AOS { get { return 12; } }
        /// <summary>
        /// GetDI reads Math.Ceiling(COUNT_DI / 16) registers, here 1, and decodes this many bits;
        /// GetDO uses COUNT_DO the same way.
        /// </summary>
        public override int COUNT_DI { get { return 1; } }
        public override int COUNT_DO { get { return 1; } }
        /// <summary>
        /// GetBOS reads ceil(11 / 16) = 1 register; COUNT_DIODS likewise needs one register, while
        /// COUNT_BIS needs ceil(24 / 16) = 2.
        /// </summary>
        public override int COUNT_BOS { get { return 11; } }
        public override int COUNT_DIODS { get { return 6; } }
        public override int COUNT_BIS { get { return 24; } }
        /// <summary>
        /// Number of flags GetSignalssSelfDiagnostic returns after it skips five bit positions.
        /// </summary>
        public override int COUNT_SIGN_DIAG { get { return 17; } }

        /// <summary>
        /// Only stores 26 in the inherited idDevice_ field; nothing here sets modbusTransport,
        /// which the request methods dereference.
        /// </summary>
        public MMIris()
        {
            idDevice_ = 26;
        }
        /// <summary> Адрес регистра - 0x008B </summary>
        public override int GetSerialNum()
        {
            // Reads two registers starting one past ADDR_ID_DEVICE and joins them with
            // Convert.GetDWord; GetDeviceDataFromBuff takes the serial number from byte offset 2
            // of a block read at ADDR_ID_DEVICE, which is the same register.
            return Convert.GetDWord(modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(ADDR_ID_DEVICE + 1), 2), 0);
        }
        /// <summary> Адрес регистра - 0x008B </summary>
        public override void SetSerialNum(uint SerialNum)
        {
            // Splits the number into register words with Convert.GetWords and writes them to the
            // register GetSerialNum reads; the reply is not checked.
            ushort[] data = Convert.GetWords(SerialNum);
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(ADDR_ID_DEVICE + 1), data.Length, data);
        }
        /// <summary> Адрес регистра - 0x008B </summary>
        public override void SetSerialNum(string SerialNum)
        {
            // parse to uint
            uint num;
            // A string that is not a valid unsigned 32-bit number (empty, negative, non-digits,
            // above 4294967295) fails TryParse, and then nothing is sent and nothing is reported.
            if (uint.TryParse(SerialNum, out num))
            {
                SetSerialNum(num);
            }
        }
        /// <summary> Все регистры - 0x0105 - 0x0107 </summary>
        public override string GetVersionPO()
        {
            // Stays empty when the read fails or yields fewer than 6 bytes.
            string res = "";
            int offset = 0;
            // Reads registers 0x105–0x107, but only the first four bytes are decoded; register
            // 0x107 is the one GetDateTimeProductionPO decodes as a date.
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0105, 3, null);
            if (data != null && data.Length >= 6)
            {
                // The first register packs three fields: the top five bits of byte 0, then four
                // bits made from byte 0's low bits and byte 1's top bits, then byte 1's low six
                // bits. For bytes 0x0A 0x45: 0x0A >> 3 = 1, (0x14 | 0x01) & 0x0F = 5, 0x45 & 0x3F
                // = 5, giving "1.5.5." followed by the word from bytes 2–3.
                int ver = (data[offset] >> 3);
                int month = (((data[offset] << 1) | (data[offset + 1] >> 6)) & 0x0F);
                int day = ((data[offset + 1] & 0x3F));
                int num = Convert.GetWord(data[2], data[3]);
                res = ver + "." + month + "." + day + "." + num;
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x0103 </summary>
        public override DateTime GetDateTimeProductionDevice()
        {
            // Reads registers 0x103–0x104; a missing reply yields new DateTime(), which is
            // DateTime.MinValue.
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0103, 2, null);
            if (data == null)
                return new DateTime();
            int offset = 0;
            // Byte 0 holds the day in its top five bits and the upper month bits in its low bits;
            // byte 1 holds the lowest month bit in bit 7 and a seven-bit year offset from 2000.
            // For bytes 0x7A 0x85: day = 0x7A >> 3 = 15, month = (0xF4 | 1) & 0x0F = 5, year
            // offset = 0x85 & 0x7F = 5.
            int day = data[offset] >> 3;
            int month = ((data[offset] << 1 | (data[offset + 1] >> 7)) & 0x0F);
            int year = 2000 + ((data[offset + 1]) & 0x7F);
            offset += 2;            //переходим 2 байта(1 регистр) вперед
            // The second register gives minutes from its first byte and hours from its second;
            // seconds are always 0. Out-of-range fields such as day 0 or month 13 make the
            // DateTime constructor throw ArgumentOutOfRangeException.
            int minutes = data[offset];
            offset += 1;
            int hours = data[offset];
            return new DateTime(year, month, day, hours, minutes, 0);
        }
        /// <summary> Адрес регистра - 0x0103 </summary>
        public override void SetDateTimeProductionDevice(DateTime dateTime)
        {
            // Builds the same four-byte layout GetDateTimeProductionDevice decodes and writes it
            // to register 259, which is 0x103.
            byte[] data = new byte[4];
            int offset = 0;
            data[offset] = (byte)(dateTime.Day << 3);
            // The mask keeps the day bits just shifted in and clears the low three bits before the
            // month's upper bits are ORed in: day 15, month 5 gives 0x78 | 2 = 0x7A.
            data[offset] = (byte)((data[offset] & 0xF8) | (dateTime.Month >> 1));
            offset += 1;
            data[offset] = (byte)((dateTime.Month & 0x01) << 7);
            // Bit 7 already holds the month's lowest bit, and the low seven bits take the year as
            // an offset from 2000 (0–127): month 5 with offset 5 gives 0x80 | 5 = 0x85, which
            // decodes back to the same values.
            data[offset] = (byte)((data[offset] & 0x80) | (dateTime.Year - 2000));
            offset += 1;
            data[offset] = (byte)dateTime.Minute;
            offset += 1;
            data[offset] = (byte)dateTime.Hour;
            // Pairs bytes 0–1 and 2–3 into the two register words with Convert.GetWord; the
            // write's reply is not checked.
            ushort[] bytes = new ushort[2];
            bytes[0] = (ushort)Convert.GetWord(data, 0);
            bytes[1] = (ushort)Convert.GetWord(data, 2);
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 259, 2, bytes);
        }
        /// <summary> Адрес регистра - 0x0107 </summary>
        public override DateTime GetDateTimeProductionPO()
        {
            // Reads only register 0x107, packed like the device production date except that 1 is
            // added to the month, so the stored month is zero-based: bytes 0x7A 0x85 decode to day
            // 15, month 6, year offset 5.
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0107, 1, null);
            if (data == null)
                return new DateTime();
            int offset = 0;
            int day = data[offset] >> 3;
            int month = ((data[offset] << 1 | (data[offset + 1] >> 7)) & 0x0F) + 1;
            int year = 2000 + ((data[offset + 1]) & 0x7F);
            return new DateTime(year, month, day);
        }
        /// <summary> Адрес регистра - 0x0108 </summary>
        public override DateTime GetDateTime()
        {
            // Reads eight registers from 0x108 (16 bytes) and walks them from the end, each
            // register taken as high byte then low byte: bytes 14–15 give the year, 12–13 the
            // month, 10–11 the day, 8–9 the weekday, then hour, minute, second and, at bytes 0–1,
            // milliseconds. This is the order SynchTime writes; the weekday is read but unused,
            // and a reply shorter than 16 bytes throws IndexOutOfRangeException.
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0108, 8, null);
            if (data == null)
                return new DateTime();
            int offset = 16 - 1;
            int v1 = (data[offset - 1] << 8 | data[offset]);
            offset -= 2;
            int v2 = (data[offset - 1] << 8 | data[offset]);
            offset -= 2;
            int v3 = data[offset - 1] << 8 | data[offset];
            offset -= 2;
            int wd = data[offset - 1] << 8 | data[offset];
            offset -= 2;
            int hour = (data[offset - 1] << 8 | data[offset]);
            offset -= 2;
            int min = (data[offset - 1] << 8 | data[offset]);
            offset -= 2;
            int sec = (data[offset - 1] << 8 | data[offset]);
            offset -= 2;
            int ms = (data[offset - 1] << 8 | data[offset]);
            return new DateTime(v1, v2, v3, hour, min, sec, ms);
        }
        /// <summary> Адрес регистра - 0x011F </summary>
        public bool SetTestDiods(int numBit)
        {
            // Register 287 is 0x11F. Exactly one bit is set, so numBit 3 sends 0x0008 and every
            // other bit goes out as 0; for numBit 16–31 the shifted bit lies above 16 bits and the
            // ushort cast leaves 0.
            ushort addr = (ushort)287;

            ushort[] data = { (ushort)(1 << numBit) };

            // True means only that some reply came back; its content is not inspected.
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, data.Length, data) != null;
        }
        /// <summary> Адрес регистра - по идентификатору уставки </summary>
        public override uint GetUst(IvaIdUst idUst)
        {
            uint res = 0;
            // GetAddrSetting returns 0 for an ID with no table entry, so such an ID reads register
            // 0; an ID value of 147 or more throws IndexOutOfRangeException inside the lookup.
            ushort addr = IvaUst.GetAddrSetting(idUst);
            byte[] buff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 1, null);
            if (buff == null)
                return 0;
            // A failed read and a reply of any length other than two bytes both give 0, so callers
            // cannot tell them from a stored 0; GetIsUst separates the failed-read case.
            if (buff.Length == 2)
                res = Convert.GetWord(buff[0], buff[1]);
            return res;
        }
        /// <summary> Адрес регистра - по идентификатору уставки </summary>
        public uint? GetIsUst(IvaIdUst idUst)
        {
            uint res = 0;
            ushort addr = IvaUst.GetAddrSetting(idUst);
            // Same lookup and read as GetUst, but with 150 and 5 passed to SendRequest in the
            // positions where checkIsFirmwareForTest passes its response wait time and a count.
            byte[] buff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 1, null, 150, 5);
            // A missing reply returns null instead of 0; a reply of the wrong length still returns
            // 0.
            if (buff == null)
                return null;
            if (buff.Length == 2)
                res = Convert.GetWord(buff[0], buff[1]);
            return res;
        }
        /// <summary>
        /// Setting table shared through IvaUst: it maps each IvaIdUst value to a Settings entry
        /// holding the register address, and per contiguous register block it lists the IDs in
        /// register order. Position i of a block list stands for register start + i, so
        /// s_pSETTINGS_0x0330_0x0338[3] belongs to 0x333; IVA_ID_SET_dummy fills positions without
        /// their own slot. The 0x03D0 list differs: each of its three IDs covers two registers, at
        /// 0x3D0, 0x3D2 and 0x3D4.
        /// </summary>
        public class Ust : IUst
        {
            /// <summary>
            /// Assigned by the static constructor, which runs before Instance is first read, so the
            /// lazy check in Instance finds it already set.
            /// </summary>
            protected static Ust _model;
            /// <summary>
            /// Every caller gets the same object, and since the table it serves is static, a
            /// separately constructed Ust reads the same entries.
            /// </summary>
            public static MMIris.Ust Instance
            {
                get
                {
                    if (_model == null)
                        _model = new MMIris.Ust();
                    return _model;
                }
            }

            /// <summary> Адрес регистра - 0x0300 по 0x030E </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0300_0x030E = {
                IvaIdUst.IVA_ID_SET_SYS_RS485, IvaIdUst.IVA_ID_SET_SYS_COLOR, IvaIdUst.IVA_ID_SET_SYS_OSC,
                IvaIdUst.IVA_ID_SET_SYS_time_bt, IvaIdUst.IVA_ID_SET_SYS_time_2, IvaIdUst.IVA_ID_SET_SYS_time_lpress,
                IvaIdUst.IVA_ID_SET_SYS_time_dbl, IvaIdUst.IVA_ID_SET_SYS_time_dbl2, IvaIdUst.IVA_ID_SET_SYS_time_dvr,
                IvaIdUst.IVA_ID_SET_SYS_time_r1, IvaIdUst.IVA_ID_SET_SYS_time_r2, IvaIdUst.IVA_ID_SET_SYS_DGs,
                IvaIdUst.IVA_ID_SET_SYS_DGt, IvaIdUst.IVA_ID_SET_tn, IvaIdUst.IVA_ID_SET_tt
                };
            /// <summary> Адрес регистра - 0x0311 по 0x0328 </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0311_0x0328 = {
                IvaIdUst.IVA_ID_SET_U2n, IvaIdUst.IVA_ID_SET_U2nd, IvaIdUst.IVA_ID_SET_I1n,
                IvaIdUst.IVA_ID_SET_I2n, IvaIdUst.IVA_ID_SET_pwd, IvaIdUst.IVA_ID_SET_md,
                IvaIdUst.IVA_ID_SET_dP, IvaIdUst.IVA_ID_SET_f, IvaIdUst.IVA_ID_SET_m,
                IvaIdUst.IVA_ID_SET_k, IvaIdUst.IVA_ID_SET_auto, IvaIdUst.IVA_ID_SET_dummy,
                IvaIdUst.IVA_ID_SET_OSCt_a, IvaIdUst.IVA_ID_SET_OSCt, IvaIdUst.IVA_ID_SET_DSP,
                IvaIdUst.IVA_ID_SET_zero, IvaIdUst.IVA_ID_SET_update, IvaIdUst.IVA_ID_SET_hyst,
                IvaIdUst.IVA_ID_SET_bright, IvaIdUst.IVA_ID_SET_tau, IvaIdUst.IVA_ID_SET_OSCd,
                IvaIdUst.IVA_ID_SET_OSCch, IvaIdUst.IVA_ID_SET_Iinv, IvaIdUst.IVA_ID_SET_tn_type
                };
            /// <summary> Адрес регистра - 0x0330 по 0x0338 </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0330_0x0338 = {
                IvaIdUst.IVA_ID_SET_d_m, IvaIdUst.IVA_ID_SET_d_c, IvaIdUst.IVA_ID_SET_d_ic1,
                IvaIdUst.IVA_ID_SET_d_ic2, IvaIdUst.IVA_ID_SET_d_ic3, IvaIdUst.IVA_ID_SET_dummy,
                IvaIdUst.IVA_ID_SET_dummy, IvaIdUst.IVA_ID_SET_i_stp1, IvaIdUst.IVA_ID_SET_i_stp2
                };
            /// <summary> Адрес регистра - 0x033C по 0x0344 </summary>
            public static IvaIdUst[] s_pSETTINGS_0x033C_0x0344 = {
                IvaIdUst.IVA_ID_SET_u_stp1, IvaIdUst.IVA_ID_SET_u_stp2, IvaIdUst.IVA_ID_SET_u_stp3,
                IvaIdUst.IVA_ID_SET_u_stp4, IvaIdUst.IVA_ID_SET_d_uc1, IvaIdUst.IVA_ID_SET_d_uc2,
                IvaIdUst.IVA_ID_SET_d_uc3, IvaIdUst.IVA_ID_SET_d_uc4, IvaIdUst.IVA_ID_SET_d_uc5
                };
            /// <summary> Адрес регистра - 0x0345 по 0x034D </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0345_0x034D = {
                IvaIdUst.IVA_ID_SET_prot_60870_5_101, IvaIdUst.IVA_ID_SET_chAd, IvaIdUst.IVA_ID_SET_asduAd,
                IvaIdUst.IVA_ID_SET_chL, IvaIdUst.IVA_ID_SET_asduL, IvaIdUst.IVA_ID_SET_cotL,
                IvaIdUst.IVA_ID_SET_ioaL, IvaIdUst.IVA_ID_SET_acceptTimeout, IvaIdUst.IVA_ID_SET_repeatTimeout
                };
            /// <summary> Адрес регистра - 0x0360 по 0x0366 </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0360_0x0366 =
            {
                 IvaIdUst.IVA_ID_SET_DOlogic, IvaIdUst.IVA_ID_SET_DOttype, IvaIdUst.IVA_ID_SET_DOrtype,
                 IvaIdUst.IVA_ID_SET_DOinv, IvaIdUst.IVA_ID_SET_DOttime, IvaIdUst.IVA_ID_SET_DOrtime,
                 IvaIdUst.IVA_ID_SET_DIl
            };
            /// <summary> Адрес регистра - 0x0370 по 0x037F </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0370_0x037F =
            {
                IvaIdUst.IVA_ID_SET_Imax, IvaIdUst.IVA_ID_SET_3I0max, IvaIdUst.IVA_ID_SET_Imin,
                IvaIdUst.IVA_ID_SET_Iu, IvaIdUst.IVA_ID_SET_Iuh, IvaIdUst.IVA_ID_SET_Umax,
                IvaIdUst.IVA_ID_SET_Umin, IvaIdUst.IVA_ID_SET_Uu, IvaIdUst.IVA_ID_SET_Uuh,
                IvaIdUst.IVA_ID_SET_Ulmax, IvaIdUst.IVA_ID_SET_3U0max, IvaIdUst.IVA_ID_SET_Ulmin,
                IvaIdUst.IVA_ID_SET_Ulu, IvaIdUst.IVA_ID_SET_Uluh, IvaIdUst.IVA_ID_SET_SYS_Iconstmax,
                IvaIdUst.IVA_ID_SET_SYS_Uconstmax
            };
            /// <summary> Адрес регистра - 0x0390 по 0x039D </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0390_0x039D =
            {
                IvaIdUst.IVA_ID_SET_osc_Imax, IvaIdUst.IVA_ID_SET_osc_3I0max, IvaIdUst.IVA_ID_SET_osc_Imin,
                IvaIdUst.IVA_ID_SET_osc_Iu, IvaIdUst.IVA_ID_SET_osc_Iuh, IvaIdUst.IVA_ID_SET_osc_Umax,
                IvaIdUst.IVA_ID_SET_osc_Umin, IvaIdUst.IVA_ID_SET_osc_Uu, IvaIdUst.IVA_ID_SET_osc_Uuh,
                IvaIdUst.IVA_ID_SET_osc_Ulmax, IvaIdUst.IVA_ID_SET_osc_3U0max, IvaIdUst.IVA_ID_SET_osc_Ulmin,
                IvaIdUst.IVA_ID_SET_osc_Ulu, IvaIdUst.IVA_ID_SET_osc_Uluh
            };
            /// <summary> Адрес регистра - 0x03A0 по 0x03A3 </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03A0_0x03A3 =
            {
                IvaIdUst.IVA_ID_SET_address, IvaIdUst.IVA_ID_SET_speed, IvaIdUst.IVA_ID_SET_parity, IvaIdUst.IVA_ID_SET_stopbits
            };
            /// <summary> Адрес регистра - 0x03B0 по 0x03BA </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03B0_0x03BA =
            {
                IvaIdUst.IVA_ID_SET_SYS_size, IvaIdUst.IVA_ID_SET_SYS_power, IvaIdUst.IVA_ID_SET_SYS_dinCount,
                IvaIdUst.IVA_ID_SET_SYS_doutCount, IvaIdUst.IVA_ID_SET_SYS_analogCount, IvaIdUst.IVA_ID_SET_SYS_special,
                IvaIdUst.IVA_ID_SET_SYS_Tcomp, IvaIdUst.IVA_ID_SET_SYS_sec_sign, IvaIdUst.IVA_ID_SET_SYS_ADCcomp,
                IvaIdUst.IVA_ID_SET_SYS_Icount, IvaIdUst.IVA_ID_SET_SYS_Ucount
            };
            /// <summary>  Адрес регистра - 0x03D0 по 0x03D4 </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03D0_0x03D4 =
            {
                IvaIdUst.IVA_ID_SET_btname0, IvaIdUst.IVA_ID_SET_btname1, IvaIdUst.IVA_ID_SET_btname2,
            };

            /// <summary>
            /// Indexed by (int)IvaIdUst, with 147 slots to match the 147-element arrays GetSettings
            /// returns and SetSettings reads. Slots 67, 68, 100 and 126–146 are never filled and
            /// stay null.
            /// </summary>
            private static Settings[] AddrToUst = new Settings[147];

            /// <summary>
            /// The first Settings argument is the register address, exposed as AddrMb, the only
            /// field this class reads; the other four are stored but not read here. Slots are not
            /// in address order (0x325 goes to slot 33, 0x328 to slot 15), so a slot's address must
            /// come from this table, not its index. The entries at 0x30F, 0x380–0x386 and
            /// 0x3D0–0x3D4 are handled as two registers elsewhere in this class, and the next table
            /// address skips one register after each.
            /// </summary>
            static Ust()
            {
                _model = new Ust();
                AddrToUst[0] = new Settings(0x300, 0, 1, 1, 1);
                AddrToUst[1] = new Settings(0x301, 0, 1, 1, 1);
                AddrToUst[2] = new Settings(0x302, 0, 1, 1, 1);
                AddrToUst[3] = new Settings(0x303, 1, 3600, 1, 1);
                AddrToUst[4] = new Settings(0x304, 1, 180, 1, 1);
                AddrToUst[5] = new Settings(0x305, 1, 180, 1, 1);
                AddrToUst[6] = new Settings(0x306, 1, 180, 1, 1);
                AddrToUst[7] = new Settings(0x307, 1, 180, 1, 1);
                AddrToUst[8] = new Settings(0x308, 1, 180, 1, 1);
                AddrToUst[9] = new Settings(0x309, 60, 200, 1, 1);
                AddrToUst[10] = new Settings(0x30A, 60, 1200, 1, 1);
                AddrToUst[11] = new Settings(0x30B, 50, 50, 1, 1);
                AddrToUst[12] = new Settings(0x30C, 10, 10, 1, 1);
                AddrToUst[13] = new Settings(0x30D, 0, 1, 1, 1);
                AddrToUst[14] = new Settings(0x30E, 0, 1, 1, 1);
                // Slot 15 is filled further down with 0x328; slot 16 holds the two-register value
                // that GetSettings stores at index 0x10.
                AddrToUst[16] = new Settings(0x30F, 100, 750000, 1, 1);
                AddrToUst[17] = new Settings(0x311, 0, 2, 1, 1);
                AddrToUst[18] = new Settings(0x312, 0, 2, 1, 1);
                AddrToUst[19] = new Settings(0x313, 1, 40000, 1, 1);
                AddrToUst[20] = new Settings(0x314, 0, 1, 1, 1);
                AddrToUst[21] = new Settings(0x315, 0, 9999, 1, 1);
                AddrToUst[22] = new Settings(0x316, 0, 5, 1, 1);
                AddrToUst[23] = new Settings(0x317, 0, 3, 1, 1);
                AddrToUst[24] = new Settings(0x318, 0, 1, 1, 1);
                AddrToUst[25] = new Settings(0x319, 0, 1, 1, 1);
                AddrToUst[26] = new Settings(0x31A, 0, 1, 1, 1);
                AddrToUst[27] = new Settings(0x31B, 0, 1, 1, 1);
                // Register 0x31C has no entry; in the 0x0311 block list its position holds
                // IVA_ID_SET_dummy. Slots 28–33 and 36 are assigned later in this list.
                AddrToUst[34] = new Settings(0x31D, 1, 5, 1, 10);
                AddrToUst[35] = new Settings(0x31E, 5, 20, 1, 10);
                AddrToUst[37] = new Settings(0x31F, 0, 1, 1, 1);
                AddrToUst[38] = new Settings(0x320, 0, 20, 1, 10);
                AddrToUst[39] = new Settings(0x321, 1, 300, 1, 10);
                AddrToUst[40] = new Settings(0x322, 0, 50, 1, 10);
                AddrToUst[41] = new Settings(0x323, 25, 100, 25, 1);
                AddrToUst[42] = new Settings(0x324, 0, 300, 1, 10);
                AddrToUst[33] = new Settings(0x325, 0, 1, 1, 1);
                AddrToUst[36] = new Settings(0x326, 0, 128, 1, 1);
                AddrToUst[114] = new Settings(0x327, 0, 65535, 1, 1);
                AddrToUst[15] = new Settings(0x328, 0, 1, 1, 1);
                AddrToUst[43] = new Settings(0x330, 0, 1, 1, 1);
                AddrToUst[44] = new Settings(0x331, 0, 2, 1, 1);
                AddrToUst[45] = new Settings(0x332, 0, 2, 1, 1);
                AddrToUst[46] = new Settings(0x333, 0, 2, 1, 1);
                AddrToUst[47] = new Settings(0x334, 0, 2, 1, 1);
                // Registers 0x335 and 0x336 have no entries; the 0x0330 block list marks both with
                // IVA_ID_SET_dummy.
                AddrToUst[53] = new Settings(0x337, 100, 5000, 1, 1000);
                AddrToUst[54] = new Settings(0x338, 1000, 10000, 1, 1000);
                AddrToUst[55] = new Settings(0x33C, 10, 4800, 1, 10);
                AddrToUst[56] = new Settings(0x33D, 10, 4800, 1, 10);
                AddrToUst[57] = new Settings(0x33E, 10, 4800, 1, 10);
                AddrToUst[58] = new Settings(0x33F, 10, 4800, 1, 10);
                AddrToUst[48] = new Settings(0x340, 0, 2, 1, 1);
                AddrToUst[49] = new Settings(0x341, 0, 2, 1, 1);
                AddrToUst[50] = new Settings(0x342, 0, 2, 1, 1);
                AddrToUst[51] = new Settings(0x343, 0, 2, 1, 1);
                AddrToUst[52] = new Settings(0x344, 0, 2, 1, 1);
                AddrToUst[101] = new Settings(0x345, 0, 1, 1, 1);
                AddrToUst[106] = new Settings(0x346, 1, 65534, 1, 1);
                AddrToUst[107] = new Settings(0x347, 1, 65534, 1, 1);
                AddrToUst[108] = new Settings(0x348, 1, 2, 1, 1);
                AddrToUst[109] = new Settings(0x349, 1, 2, 1, 1);
                AddrToUst[110] = new Settings(0x34A, 1, 2, 1, 1);
                AddrToUst[111] = new Settings(0x34B, 2, 3, 1, 1);
                AddrToUst[112] = new Settings(0x34C, 50, 2000, 1, 1);
                AddrToUst[113] = new Settings(0x34D, 50, 2000, 1, 1);
                AddrToUst[59] = new Settings(0x360, 0, 1, 1, 1);
                AddrToUst[60] = new Settings(0x361, 0, 1, 1, 1);
                AddrToUst[61] = new Settings(0x362, 0, 1, 1, 1);
                AddrToUst[62] = new Settings(0x363, 0, 1, 1, 1);
                AddrToUst[63] = new Settings(0x364, 0, 9999, 1, 100);
                AddrToUst[64] = new Settings(0x365, 0, 9999, 1, 100);
                AddrToUst[69] = new Settings(0x366, 0, 3, 1, 1);
                AddrToUst[70] = new Settings(0x370, 10, 9900, 1, 100);
                AddrToUst[71] = new Settings(0x371, 1, 9900, 1, 100);
                AddrToUst[72] = new Settings(0x372, 10, 9900, 1, 100);
                AddrToUst[73] = new Settings(0x373, 10, 9900, 1, 100);
                AddrToUst[74] = new Settings(0x374, 0, 1000, 1, 10);
                AddrToUst[75] = new Settings(0x375, 100, 999900, 1, 100);
                AddrToUst[76] = new Settings(0x376, 100, 999900, 1, 100);
                AddrToUst[77] = new Settings(0x377, 100, 999900, 1, 100);
                AddrToUst[78] = new Settings(0x378, 0, 1000, 1, 10);
                AddrToUst[79] = new Settings(0x379, 100, 999900, 1, 100);
                AddrToUst[80] = new Settings(0x37A, 100, 999900, 1, 100);
                AddrToUst[81] = new Settings(0x37B, 100, 999900, 1, 100);
                AddrToUst[82] = new Settings(0x37C, 100, 999900, 1, 100);
                AddrToUst[83] = new Settings(0x37D, 0, 1000, 1, 10);
                AddrToUst[98] = new Settings(0x37E, 10, 9900, 1, 100);
                AddrToUst[99] = new Settings(0x37F, 100, 999900, 1, 100);
                AddrToUst[31] = new Settings(0x380, 0, 100000, 1, 1);
                AddrToUst[32] = new Settings(0x382, 0, 100000, 1, 1);
                AddrToUst[65] = new Settings(0x384, 0, 100000, 1, 1);
                AddrToUst[66] = new Settings(0x386, 0, 100000, 1, 1);
                AddrToUst[84] = new Settings(0x390, 10, 9900, 1, 100);
                AddrToUst[85] = new Settings(0x391, 1, 9900, 1, 100);
                AddrToUst[86] = new Settings(0x392, 10, 9900, 1, 100);
                AddrToUst[87] = new Settings(0x393, 10, 9900, 1, 100);
                AddrToUst[88] = new Settings(0x394, 0, 1000, 1, 10);
                AddrToUst[89] = new Settings(0x395, 100, 999900, 1, 100);
                AddrToUst[90] = new Settings(0x396, 100, 999900, 1, 100);
                AddrToUst[91] = new Settings(0x397, 100, 999900, 1, 100);
                AddrToUst[92] = new Settings(0x398, 0, 1000, 1, 10);
                AddrToUst[93] = new Settings(0x399, 100, 999900, 1, 100);
                AddrToUst[94] = new Settings(0x39A, 100, 999900, 1, 100);
                AddrToUst[95] = new Settings(0x39B, 100, 999900, 1, 100);
                AddrToUst[96] = new Settings(0x39C, 100, 999900, 1, 100);
                AddrToUst[97] = new Settings(0x39D, 0, 1000, 1, 10);
                AddrToUst[102] = new Settings(0x3A0, 1, 246, 1, 1);
                AddrToUst[103] = new Settings(0x3A1, 0, 6, 1, 1);
                AddrToUst[104] = new Settings(0x3A2, 0, 2, 1, 1);
                AddrToUst[105] = new Settings(0x3A3, 0, 2, 1, 1);
                AddrToUst[115] = new Settings(0x3B0, 96, 120, 1, 1);
                AddrToUst[116] = new Settings(0x3B1, 24, 220, 1, 1);
                AddrToUst[117] = new Settings(0x3B2, 0, 1, 1, 1);
                AddrToUst[118] = new Settings(0x3B3, 0, 1, 1, 1);
                AddrToUst[119] = new Settings(0x3B4, 0, 0, 1, 1);
                AddrToUst[120] = new Settings(0x3B5, 0, 1, 1, 1);
                AddrToUst[28] = new Settings(0x3B6, 0, 1, 1, 1);
                AddrToUst[29] = new Settings(0x3B7, 0, 1, 1, 1);
                AddrToUst[30] = new Settings(0x3B8, 0, 1, 1, 1);
                AddrToUst[121] = new Settings(0x3B9, 0, 3, 1, 1);
                AddrToUst[122] = new Settings(0x3BA, 0, 3, 1, 1);
                // These three 32-bit entries are the IDs of the 0x03D0 block list; SetBluetothName
                // and GetBluetothName treat the same six registers as twelve bytes of text.
                AddrToUst[123] = new Settings(0x3D0, 0, 268435455, 1, 1);
                AddrToUst[124] = new Settings(0x3D2, 0, 268435455, 1, 1);
                AddrToUst[125] = new Settings(0x3D4, 0, 268435455, 1, 1);
            }
            /// <summary>
            /// Neither overload checks bounds: an index of 147 or more throws
            /// IndexOutOfRangeException, and a gap slot returns null.
            /// </summary>
            public Settings GetSetting(IvaIdUst ivaId) { return AddrToUst[(int)ivaId]; }
            public Settings GetSetting(int ivaId) { return AddrToUst[ivaId]; }
            /// <summary>
            /// Returns the static array itself, so a change made through it is seen by every later
            /// lookup.
            /// </summary>
            public Settings[] GetSettings() { return AddrToUst; }
            /// <summary>
            /// Returns 0 for a gap slot instead of failing; GetUst and SetUst then send their
            /// request to register 0.
            /// </summary>
            public ushort GetAddrSetting(IvaIdUst ivaId)
            {
                if (AddrToUst[(int)ivaId] != null)
                    return AddrToUst[(int)ivaId].AddrMb;
                else
                    return 0;
            }

            /// <summary>
            /// Instances can be created apart from Instance, but all of them read the same static
            /// table.
            /// </summary>
            public Ust() { }
        }
        #endregion

        #region Получаем Уставки и Настройки

        /// <summary> Адрес регистра - 0x0300-0x02F9-0x030E </summary>
        public override uint[] GetSettingsForService()
        {
            // Fills a zeroed 147-slot array from three reads in this order: 0x300–0x30E copied to
            // slots 0–14, then 0x311–0x328 and 0x3B0–0x3BA scattered by their ID lists. Any failed
            // read returns null and drops what was gathered; all other slots, including the
            // two-register values, stay 0.
            uint[] buff = new uint[147];
            int index = 0;
            int countReg = MMIris.Ust.s_pSETTINGS_0x0300_0x030E.Length;
            byte[] res = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x300, (ushort)countReg);
            if (res == null) return null;
            // The first block is stored by position, not by ID, which agrees with the table, where
            // slots 0–14 hold 0x300–0x30E.
            for (int i = 0; i < (res.Length / 2); i++)
            {
                buff[i] = Convert.GetWord(res, i * 2);
            }
            //
            index += countReg;
            countReg = MMIris.Ust.s_pSETTINGS_0x0311_0x0328.Length;
            byte[] res_0x311 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x311, (ushort)countReg);
            if (res_0x311 == null) return null;
            for (int i = 0; i < (res_0x311.Length / 2); i++)
            {
                // The check skips any ID outside the 147 slots; the loop follows the reply length,
                // so a short reply leaves the later slots at 0.
                if ((int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i] < 147)
                    buff[(int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i]] =
                           Convert.GetWord(res_0x311, i * 2);
            }
            index += countReg;
            //
            int len_0x03B0_0x03BA = MMIris.Ust.s_pSETTINGS_0x03B0_0x03BA.Length;
            byte[] res_0x03B0_0x03Ba = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x3B0, (ushort)len_0x03B0_0x03BA);
            if (res_0x03B0_0x03Ba == null) return null;
            for (int i = 0; i < (res_0x03B0_0x03Ba.Length / 2); i++)
            {
                buff[(int)MMIris.Ust.s_pSETTINGS_0x03B0_0x03BA[i]] = Convert.GetWord(res_0x03B0_0x03Ba, i * 2);
            }
            index += len_0x03B0_0x03BA;
            //
            return buff;
        }

        /// <summary> Адрес регистра - 0x0300 - 0x03D4 </summary>
        public override uint[] GetSettings()
        {
            // Reads the settings in fourteen requests in address order into a zeroed 147-slot
            // array: single-register blocks are scattered by their ID lists, the two-register
            // values at 0x30F, 0x380 and 0x384 go to fixed slots 16, 31 and 65, and the 0x3D0
            // block goes to its three IDs. The first failed request returns null. Slots 32 and 66,
            // whose table addresses are 0x382 and 0x386, are not read and stay 0.
            uint[] buff = new uint[147];
            int index = 0;
            int len_0x0300_0x030E = MMIris.Ust.s_pSETTINGS_0x0300_0x030E.Length;
            byte[] res_0x0300_0x030E = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x300, (ushort)len_0x0300_0x030E);
            if (res_0x0300_0x030E == null) return null;
            for (int i = 0; i < (res_0x0300_0x030E.Length / 2); i++)
                buff[i] = Convert.GetWord(res_0x0300_0x030E, i * 2);
            index += len_0x0300_0x030E;
            //
            byte[] res_0x30F = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x30F, (ushort)2);
            if (res_0x30F == null) return null;
            // Slot 0x10 (16) receives the 32-bit value built from registers 0x30F–0x310.
            buff[0x10] = (uint)Convert.GetDWord(res_0x30F, 0);
            var len_0x0311_0x0328 = MMIris.Ust.s_pSETTINGS_0x0311_0x0328.Length;
            byte[] res_0x0311_0x0328 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x311, (ushort)len_0x0311_0x0328);
            if (res_0x0311_0x0328 == null) return null;
            for (int i = 0; i < (res_0x0311_0x0328.Length / 2); i++)
            {
                if ((int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i] < 147)
                    buff[(int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i]] =
                           Convert.GetWord(res_0x0311_0x0328, i * 2);
            }
            index += len_0x0311_0x0328;
            //
            int ints_0x0330_0x0338 = MMIris.Ust.s_pSETTINGS_0x0330_0x0338.Length;
            byte[] res_0x0330_0x0338 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x330, (ushort)ints_0x0330_0x0338);
            if (res_0x0330_0x0338 == null)
                return null;
            for (int i = 0; i < res_0x0330_0x0338.Length / 2; i++)
            {
                // IVA_ID_SET_dummy occurs twice in this list and once in the 0x0311 list, so, if
                // its value passes the 147 check, its slot is written three times and ends up
                // holding register 0x336, the last one read.
                if ((int)MMIris.Ust.s_pSETTINGS_0x0330_0x0338[i] < 147)
                    buff[(int)MMIris.Ust.s_pSETTINGS_0x0330_0x0338[i]] =
                           Convert.GetWord(res_0x0330_0x0338, i * 2);
            }
            index += ints_0x0330_0x0338;
            int bytes_0x033C_0x0344 = MMIris.Ust.s_pSETTINGS_0x033C_0x0344.Length;
            byte[] res_0x033C_0x0344 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x33C, (ushort)bytes_0x033C_0x0344);
            if (res_0x033C_0x0344 == null)
                return null;
            for (int i = 0; i < (res_0x033C_0x0344.Length / 2); i++)
            {
                buff[(int)MMIris.Ust.s_pSETTINGS_0x033C_0x0344[i]] = Convert.GetWord(res_0x033C_0x0344, i * 2);
            }
            index += bytes_0x033C_0x0344;
            int len_0x0345_0x034D = MMIris.Ust.s_pSETTINGS_0x0345_0x034D.Length;
            byte[] res_0x0345_0x034D = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x345, (ushort)len_0x0345_0x034D);
            if (res_0x0345_0x034D == null)
                return null;
            for (int i = 0; i < (res_0x0345_0x034D.Length / 2); i++)
            {
                buff[(int)MMIris.Ust.s_pSETTINGS_0x0345_0x034D[i]] = Convert.GetWord(res_0x0345_0x034D, i * 2);
            }
            index += len_0x0345_0x034D;
            int len_0x0360_0x0366 = MMIris.Ust.s_pSETTINGS_0x0360_0x0366.Length;
            byte[] res_0x0360_0x0366 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x360, (ushort)len_0x0360_0x0366);
            if (res_0x0360_0x0366 == null)
                return null;
            for (int i = 0; i < (res_0x0360_0x0366.Length / 2); i++)
                buff[(int)MMIris.Ust.s_pSETTINGS_0x0360_0x0366[i]] = Convert.GetWord(res_0x0360_0x0366, i * 2);
            index += len_0x0360_0x0366;
            int len_0x0370_0x037F = MMIris.Ust.s_pSETTINGS_0x0370_0x037F.Length;
            byte[] res_0x0370_0x037F = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x370, (ushort)len_0x0370_0x037F);
            if (res_0x0370_0x037F == null)
                return null;
            for (int i = 0; i < (res_0x0370_0x037F.Length / 2); i++)
            {
                buff[(int)MMIris.Ust.s_pSETTINGS_0x0370_0x037F[i]] = Convert.GetWord(res_0x0370_0x037F, i * 2);
            }
            index += len_0x0370_0x037F;
            byte[] res_0x0380 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x380, (ushort)2);
            if (res_0x0380 == null)
                return null;
            // Slots 31 and 65 agree with the table entries for 0x380 and 0x384, each read as a
            // pair of registers.
            buff[0x1F] = (uint)Convert.GetDWord(res_0x0380, 0);
            byte[] res_0x0384 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x384, (ushort)2);
            if (res_0x0384 == null)
                return null;
            buff[0x41] = (uint)Convert.GetDWord(res_0x0384, 0);
            int len_0x0390_0x039D = MMIris.Ust.s_pSETTINGS_0x0390_0x039D.Length;
            byte[] res_0x0390_0x039D = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x390, (ushort)len_0x0390_0x039D);
            if (res_0x0390_0x039D == null)
                return null;
            for (int i = 0; i < (res_0x0390_0x039D.Length / 2); i++)
            {
                buff[(int)MMIris.Ust.s_pSETTINGS_0x0390_0x039D[i]] = Convert.GetWord(res_0x0390_0x039D, i * 2);
            }
            index += len_0x0390_0x039D;
            index += 1;
            int len_0x03A0_0x03A3 = MMIris.Ust.s_pSETTINGS_0x03A0_0x03A3.Length;
            byte[] res_0x03A0_0x03A3 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x3A0, (ushort)len_0x03A0_0x03A3);
            if (res_0x03A0_0x03A3 == null)
                return null;
            for (int i = 0; i < (res_0x03A0_0x03A3.Length / 2); i++)
            {
                buff[(int)MMIris.Ust.s_pSETTINGS_0x03A0_0x03A3[i]] = Convert.GetWord(res_0x03A0_0x03A3, i * 2);
            }
            index += len_0x03A0_0x03A3;
            int len_0x03B0_0x03BA = MMIris.Ust.s_pSETTINGS_0x03B0_0x03BA.Length;
            byte[] res_0x03B0_0x03BA = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x3B0, (ushort)len_0x03B0_0x03BA);
            if (res_0x03B0_0x03BA == null)
                return null;
            for (int i = 0; i < (res_0x03B0_0x03BA.Length / 2); i++)
            {
                buff[(int)MMIris.Ust.s_pSETTINGS_0x03B0_0x03BA[i]] = Convert.GetWord(res_0x03B0_0x03BA, i * 2);
            }
            index += len_0x03B0_0x03BA;
            int len_0x03D0_0x03D4 = MMIris.Ust.s_pSETTINGS_0x03D0_0x03D4.Length;
            // The count is doubled because each of the three IDs takes two registers: six
            // registers, 12 bytes, decoded in 4-byte steps.
            byte[] res_0x03D0_0x03D4 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x3D0, (ushort)(len_0x03D0_0x03D4 * 2));
            if (res_0x03D0_0x03D4 == null)
                return null;
            for (int i = 0; i < (res_0x03D0_0x03D4.Length / 4); i++)
            {
                buff[(int)MMIris.Ust.s_pSETTINGS_0x03D0_0x03D4[i]] = (uint)Convert.GetDWord(res_0x03D0_0x03D4, i * 4);
            }
            //
            index += len_0x03D0_0x03D4;
            //
            return buff;
        }

        ///  <summary> Адрес регистра - 0x0300-0x02F9-0x030E </summary>
        public override bool SetSettings(uint[] data, bool isAccessSettings = true)
        {
            // Writes the slot array back block by block, each block gathered from data by its ID
            // list and sent as one write-multiple request; the first failed write returns false
            // and earlier blocks are not undone. isAccessSettings false selects the full write;
            // true skips 0x300–0x30C, the last two registers of the 0x0370 block and the whole
            // 0x03B0 block. Each value is cast to ushort, so single-register slots keep only their
            // low 16 bits.
            int index = 0;
            if (isAccessSettings == false) //произведено подтверждение административного доступа
            {
                int countReg = MMIris.Ust.s_pSETTINGS_0x0300_0x030E.Length;
                ushort[] buff_0x0300_0x030E = new ushort[countReg];
                for (int i = 0; i < buff_0x0300_0x030E.Length; i++)
                    buff_0x0300_0x030E[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0300_0x030E[i]];
                byte[] res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x300, (ushort)countReg, buff_0x0300_0x030E);
                if (res == null) return false;
                index += countReg;
            }
            else    //нет подтверждения административного доступа
            {
                int countReg = 2;
                // With 15 registers in the block and countReg 2, offswet is 13, so only 0x30D and
                // 0x30E are written, from the IDs at positions 13 and 14 of the list.
                int offswet = MMIris.Ust.s_pSETTINGS_0x0300_0x030E.Length - countReg;
                ushort[] buff_0x0300_0x030E = new ushort[countReg];
                for (int i = 0; i < buff_0x0300_0x030E.Length; i++)
                    buff_0x0300_0x030E[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0300_0x030E[offswet + i]];
                byte[] res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(0x300 + offswet), (ushort)countReg, buff_0x0300_0x030E);
                if (res == null) return false;
                index += MMIris.Ust.s_pSETTINGS_0x0300_0x030E.Length;
            }
            // In both modes slot 16 is split into words and written to 0x30F–0x310.
            var buff_0x30F = Convert.GetWords(data[0x10]);
            byte[] res_0x30F = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x30F, 2, buff_0x30F);
            if (res_0x30F == null) return false;
            index++;
            int count_0x0311_0x0328 = MMIris.Ust.s_pSETTINGS_0x0311_0x0328.Length;
            ushort[] buff_0x0311_0x0328 = new ushort[count_0x0311_0x0328];
            for (int i = 0; i < buff_0x0311_0x0328.Length; i++)
            {
                if ((int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i] < 147)
                    buff_0x0311_0x0328[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i]];
            }
            byte[] res_0x0311_0x0328 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x311, (ushort)count_0x0311_0x0328, buff_0x0311_0x0328);
            if (res_0x0311_0x0328 == null) return false;
            index += count_0x0311_0x0328;
            int count_0x0330_0x0338 = MMIris.Ust.s_pSETTINGS_0x0330_0x0338.Length;
            ushort[] buff_0x0330_0x0338 = new ushort[count_0x0330_0x0338];
            for (int i = 0; i < buff_0x0330_0x0338.Length; i++)
            {
                // An ID that fails the check leaves its buffer entry 0, so that register is
                // written as 0 rather than skipped; the three dummy positions (0x31C, 0x335,
                // 0x336) all receive the single value of the dummy slot.
                if ((int)MMIris.Ust.s_pSETTINGS_0x0330_0x0338[i] < 147)
                    buff_0x0330_0x0338[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0330_0x0338[i]];
            }
            byte[] res_0x0330_0x0338 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x330, (ushort)count_0x0330_0x0338, buff_0x0330_0x0338);
            if (res_0x0330_0x0338 == null)
                return false;
            index += count_0x0330_0x0338;
            int count_0x033C_0x0344 = MMIris.Ust.s_pSETTINGS_0x033C_0x0344.Length;
            ushort[] buff_0x033C_0x0344 = new ushort[count_0x033C_0x0344];
            for (int i = 0; i < buff_0x033C_0x0344.Length; i++)
                buff_0x033C_0x0344[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x033C_0x0344[i]];
            byte[] res_0x033C_0x0344 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x33C, (ushort)count_0x033C_0x0344, buff_0x033C_0x0344);
            if (res_0x033C_0x0344 == null)
                return false;
            index += count_0x033C_0x0344;
            int count_0x0345_0x034D = MMIris.Ust.s_pSETTINGS_0x0345_0x034D.Length;
            ushort[] buff_0x0345_0x034D = new ushort[count_0x0345_0x034D];
            for (int i = 0; i < buff_0x0345_0x034D.Length; i++)
            {
                buff_0x0345_0x034D[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0345_0x034D[i]];
            }
            byte[] res_0x0345_0x034D = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x345, (ushort)count_0x0345_0x034D, buff_0x0345_0x034D);
            if (res_0x0345_0x034D == null)
                return false;
            index += count_0x0345_0x034D;
            int count_0x0360_0x0366 = MMIris.Ust.s_pSETTINGS_0x0360_0x0366.Length;
            ushort[] buff_0x0360_0x0366 = new ushort[count_0x0360_0x0366];
            for (int i = 0; i < buff_0x0360_0x0366.Length; i++)
                buff_0x0360_0x0366[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0360_0x0366[i]];
            byte[] res_0x0360_0x0366 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x360, (ushort)count_0x0360_0x0366, buff_0x0360_0x0366);
            if (res_0x0360_0x0366 == null)
                return false;
            index += count_0x0360_0x0366;
            if (isAccessSettings == false) //произведено подтверждение административного доступа
            {
                int count_0x0370_0x037F = MMIris.Ust.s_pSETTINGS_0x0370_0x037F.Length;
                ushort[] buff_0x0370_0x037F = new ushort[count_0x0370_0x037F];
                for (int i = 0; i < buff_0x0370_0x037F.Length; i++)
                    buff_0x0370_0x037F[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0370_0x037F[i]];
                byte[] res_0x0370_0x037F = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x370, (ushort)count_0x0370_0x037F, buff_0x0370_0x037F);
                if (res_0x0370_0x037F == null)
                    return false;
                index += count_0x0370_0x037F;
            }
            else
            {
                // Subtracting 2 from 16 writes 0x370–0x37D only; the IDs at positions 14 and 15,
                // registers 0x37E and 0x37F, are not sent.
                int count_0x0370_0x037F = MMIris.Ust.s_pSETTINGS_0x0370_0x037F.Length - 2;
                ushort[] buff_0x0370_0x037F = new ushort[count_0x0370_0x037F];
                for (int i = 0; i < buff_0x0370_0x037F.Length; i++)
                    buff_0x0370_0x037F[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0370_0x037F[i]];
                byte[] res_0x0370_0x037F = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x370, (ushort)count_0x0370_0x037F, buff_0x0370_0x037F);
                if (res_0x0370_0x037F == null)
                    return false;
                index += count_0x0370_0x037F;
            }
            // Slots 31 and 65 go back as register pairs to 0x380 and 0x384, mirroring GetSettings;
            // slots 32 and 66 are not written.
            var buff_0x0380 = Convert.GetWords(data[0x1F]);
            byte[] res_0x0380 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x380, 2, buff_0x0380);
            if (res_0x0380 == null)
                return false;
            index++;
            var buff_0x0384 = Convert.GetWords(data[0x41]);
            byte[] res_0x0384 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x384, 2, buff_0x0384);
            if (res_0x0384 == null)
                return false;
            index++;
            int count_0x0390_0x039D = MMIris.Ust.s_pSETTINGS_0x0390_0x039D.Length;
            ushort[] buff_0x0390_0x039D = new ushort[count_0x0390_0x039D];
            for (int i = 0; i < buff_0x0390_0x039D.Length; i++)
            {
                buff_0x0390_0x039D[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x0390_0x039D[i]];
            }
            byte[] res_0x0390_0x039D = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x390, (ushort)count_0x0390_0x039D, buff_0x0390_0x039D);
            if (res_0x0390_0x039D == null)
                return false;
            index += count_0x0390_0x039D;
            int count_0x03A0_0x03A3 = MMIris.Ust.s_pSETTINGS_0x03A0_0x03A3.Length;
            ushort[] buff_0x03A0_0x03A3 = new ushort[count_0x03A0_0x03A3];
            for (int i = 0; i < buff_0x03A0_0x03A3.Length; i++)
            {
                buff_0x03A0_0x03A3[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x03A0_0x03A3[i]];
            }
            byte[] res_0x03A0_0x03A3 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x3A0, (ushort)count_0x03A0_0x03A3, buff_0x03A0_0x03A3);
            if (res_0x03A0_0x03A3 == null)
                return false;
            index += count_0x03A0_0x03A3;
            // The 0x03B0 block is written only in the full mode.
            if (isAccessSettings == false) //произведено подтверждение административного доступа
            {
                int count_0x03B0_0x03BA = MMIris.Ust.s_pSETTINGS_0x03B0_0x03BA.Length;
                ushort[] buff_0x03B0_0x03BA = new ushort[count_0x03B0_0x03BA];
                for (int i = 0; i < buff_0x03B0_0x03BA.Length; i++)
                    buff_0x03B0_0x03BA[i] = (ushort)data[(int)MMIris.Ust.s_pSETTINGS_0x03B0_0x03BA[i]];
                byte[] res_0x03B0_0x03BA = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x3B0, (ushort)count_0x03B0_0x03BA, buff_0x03B0_0x03BA);
                if (res_0x03B0_0x03BA == null)
                    return false;
            }
            // Each of the three 32-bit values becomes two consecutive words, so six registers go
            // to 0x3D0–0x3D5 in one request; word order is whatever Convert.GetWords produces.
            int count_0x03D0_0x03D4 = MMIris.Ust.s_pSETTINGS_0x03D0_0x03D4.Length;
            ushort[] buff_0x03D0_0x03D4 = new ushort[count_0x03D0_0x03D4 * 2];
            for (int i = 0; i < count_0x03D0_0x03D4; i++)
            {
                ushort[] words = Convert.GetWords(data[(int)MMIris.Ust.s_pSETTINGS_0x03D0_0x03D4[i]]);
                buff_0x03D0_0x03D4[i * 2] = words[0];
                buff_0x03D0_0x03D4[i * 2 + 1] = words[1];
            }
            byte[] res_0x03D0_0x03D4 = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x3D0, buff_0x03D0_0x03D4.Length, buff_0x03D0_0x03D4);
            if (res_0x03D0_0x03D4 == null)
                return false;
            index += count_0x03D0_0x03D4;
            return true;
        }

        ///  <summary> Адрес регистра - 0x0311 - 0x0328 </summary>
        public override uint[] GetFastSettings()
        {
            // Reads only the two-register value at 0x30F into slot 16 and the 0x0311–0x0328 block
            // by ID; other slots stay 0 and either failed read returns null.
            uint[] buff = new uint[147];
            int index = 0;
            byte[] res_0x30F = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x30F, (ushort)2);
            if (res_0x30F == null) return null;
            buff[16] = (uint)Convert.GetDWord(res_0x30F, 0);
            int len_0x0311_0x0328 = MMIris.Ust.s_pSETTINGS_0x0311_0x0328.Length;
            byte[] res_0x0311_0x0328 = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x311, (ushort)len_0x0311_0x0328);
            if (res_0x0311_0x0328 == null) return null;
            for (int i = 0; i < (res_0x0311_0x0328.Length / 2); i++)
            {
                if ((int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i] < 147)
                    buff[(int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i]] =
                           Convert.GetWord(res_0x0311_0x0328, i * 2);
            }
            index += len_0x0311_0x0328;
            return buff;
        }

        /// <summary> Адрес регистра - 0x0311 </summary>
        public override uint[] GetFastSettings(ref ITransport serialPort, uint addrMb)
        {
            // Same reads as the parameterless overload, but sent with SendRequestToPort to the
            // transport and Modbus address given, plus the extra arguments 1000 and 3;
            // GetDeviceDataFromBuff relies on it.
            uint[] buff = new uint[147];
            int index = 0;
            byte[] res = modbusTransport.SendRequestToPort(ref serialPort, addrMb, MB_Functions.MB_READ_HOLDING_REGISTERS, 0x30F, (ushort)2, null, 1000, 3);
            if (res == null) return null;
            buff[16] = (uint)Convert.GetDWord(res, 0);
            int len_0x0311_0x0328 = MMIris.Ust.s_pSETTINGS_0x0311_0x0328.Length;
            byte[] res_0x0311_0x0328 = modbusTransport.SendRequestToPort(ref serialPort, addrMb, MB_Functions.MB_READ_HOLDING_REGISTERS, 0x311, (ushort)len_0x0311_0x0328, null, 1000, 3);
            if (res_0x0311_0x0328 == null) return null;
            for (int i = 0; i < (res_0x0311_0x0328.Length / 2); i++)
            {
                if ((int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i] < 147)
                    buff[(int)MMIris.Ust.s_pSETTINGS_0x0311_0x0328[i]] =
                           Convert.GetWord(res_0x0311_0x0328, i * 2);
            }
            index += len_0x0311_0x0328;
            return buff;
        }

        ///  <summary> Адрес регистра -  0x0311- 0x0328 </summary>
        public override bool SetUst(int idUstt, int val)
        {
            // The integer is converted with Convert.GetDWord and written as one or two registers:
            // two for IVA_ID_SET_U1n and for the table addresses holding 32-bit values
            // (0x380–0x386, 0x3D0–0x3D4), one for any other setting. An ID without a table entry
            // writes to register 0.
            IvaIdUst idUst = (IvaIdUst)idUstt;
            var data = Convert.GetDWord(val);
            ushort addr = IvaUst.GetAddrSetting(idUst);
            int reg = 1;
            if (idUst == IvaIdUst.IVA_ID_SET_U1n || addr == 0x380 || addr == 0x382 || addr == 0x384 || addr == 0x386 || addr == 0x3D0 || addr == 0x3D2 || addr == 0x3D4)
                reg = 2;
            byte[] buff = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, reg, data);
            // A reply beginning with FF FF 80 counts as refusal and gives false, as does no reply;
            // any other reply gives true. SetBluetothName and SetAccess test replies the same way.
            if (buff != null && buff.Length >= 3 && buff[0] == 0xFF && buff[1] == 0xFF && buff[2] == 0x80)
                return false;
            return buff != null;
        }

        ///  <summary> Адрес регистра -  Модуль Bluetooth - 0x03D0-0x03D5 </summary>
        public override bool SetBluetothName(string val)
        {
            // The name is encoded with Encoding.Default into a 12-byte buffer; shorter names leave
            // zero bytes at the end, and one whose encoding needs more than 12 bytes makes
            // GetBytes throw ArgumentException.
            byte[] buff = new byte[12];
            System.Text.Encoding.Default.GetBytes(val, 0, val.Length, buff, 0);
            ushort[] data = new ushort[6];
            // Each register gets the second byte of its pair as the first GetWord argument,
            // swapping the two: "AB" becomes GetWord('B', 'A').
            data[0] = Convert.GetWord(buff[1], buff[0]);
            data[1] = Convert.GetWord(buff[3], buff[2]);
            data[2] = Convert.GetWord(buff[5], buff[4]);
            data[3] = Convert.GetWord(buff[7], buff[6]);
            data[4] = Convert.GetWord(buff[9], buff[8]);
            data[5] = Convert.GetWord(buff[11], buff[10]);
            //
            ushort addr = 976;
            // Address 976 is 0x3D0, the start of the three 32-bit settings of the 0x03D0 block, so
            // writing the name overwrites those six registers.
            byte[] result = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            if (result != null && result.Length >= 3 && result[0] == 0xFF && result[1] == 0xFF && result[2] == 0x80)
                return false;
            return result != null;
        }
        #endregion

        #region Установка Административного доступа
        /// <summary> Адрес регистра -  0x012A  </summary>
        public bool SetAccessAll()
        {
            // Writes the fixed word 0x80F7 to 0x12A, the register SetAccess writes its password
            // to, and returns true whatever the reply.
            ushort[] buff = { 0x80F7 };
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x12A, 1, buff);
            return true;
        }
        /// <summary> Адрес регистра -  0x012A  </summary>
        public override bool SetAccess(ushort Pass)
        {
            ushort[] buff = { Pass };
            byte[] res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x12A, 1, buff);
            // Only a reply starting with FF FF 80 gives false; a missing reply still gives true.
            if (res != null && res.Length >= 3 && res[0] == 0xFF && res[1] == 0xFF && res[2] == 0x80)
                return false;
            return true;
        }
        /// <summary> Адрес регистра -  0x0129  </summary>
        public override byte? GetAccess()
        {
            byte[] res = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x129, 1);
            if (res == null)
                return null;
            // Returns the second byte of the 0x129 reply, or null when no reply came.
            return res[1];
        }
        #endregion

        #region Синхронизация часов

        /// <summary> Адрес регистра - 0x0108 </summary>
        public override bool SynchTime(DateTime dateTime, TimeZoneInfo timeZone)
        {
            ushort addr = 0x0108;
            // Nine registers from 0x108 in ascending order: millisecond, second, minute, hour,
            // weekday, day, month, year, then the zone offset; GetDateTime reads the first eight
            // back.
            ushort[] dateTimeBytes = new ushort[9];
            int offset = 0;
            dateTimeBytes[offset++] = (ushort)dateTime.Millisecond;
            dateTimeBytes[offset++] = (ushort)dateTime.Second;
            dateTimeBytes[offset++] = (ushort)dateTime.Minute;
            dateTimeBytes[offset++] = (ushort)dateTime.Hour;
            // DayOfWeek counts Sunday as 0, so the device gets 1 for Sunday through 7 for
            // Saturday.
            dateTimeBytes[offset++] = (ushort)(dateTime.DayOfWeek + 1);
            dateTimeBytes[offset++] = (ushort)dateTime.Day;
            dateTimeBytes[offset++] = (ushort)dateTime.Month;
            dateTimeBytes[offset++] = (ushort)dateTime.Year;
            // BaseUtcOffset excludes daylight saving, so the standard offset is sent in minutes,
            // for example 180 for UTC+3.
            dateTimeBytes[offset++] = (ushort)(timeZone.BaseUtcOffset.TotalMinutes);
            // The reply is not checked, and true is returned in every case.
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, dateTimeBytes.Length, dateTimeBytes);
            return true;
        }
        /// <summary> Адрес регистра - 0x0108/0x0110 </summary>
        public override byte[] ReadTime()
        {
            ushort addr = 0x0108;
            // Returns the raw reply for registers 0x108–0x110, 18 bytes including the zone offset,
            // or null.
            byte[] result = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 9);
            return result;
        }
        /// <summary> Адрес регистра - 0x0390 </summary>
        public override bool[] GetSignalssSelfDiagnostic()
        {
            // Reads two registers at 0x390 (4 bytes), the address where the 0x0390 settings block
            // also starts.
            ushort addr = 0x0390;
            byte[] buff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 2);
            if (buff == null)
                return null;
            bool[] res = new bool[COUNT_SIGN_DIAG];
            // j walks bit positions while i counts flags kept; positions 3, 4, 9, 10 and 11 are
            // skipped, so the 17 flags come from positions 0–21.
            for (int i = 0, j = 0; i < COUNT_SIGN_DIAG; j++)
            {
                int offset = j / 8;
                // Byte indices are swapped within each pair (0↔1, 2↔3), taking each register's
                // second byte first: bit 0 comes from buff[1], bit 8 from buff[0], bit 16 from
                // buff[3].
                offset = offset % 2 == 1 ? offset - 1 : offset + 1;
                if (j != 0x03 && j != 0x04 && j != 0x09 && j != 0x0A && j != 0x0B)
                {
                    res[i] = (((buff[offset] & (1 << (j % 8))) > 0) ? true : false);
                    i++;
                }
            }
            return res;
        }
        #endregion
        /// <summary> Адрес регистра - 0x0130 </summary>
        public override bool[] GetDI()
        {
            bool[] res = new bool[COUNT_DI];
            int addr = 0x0130;
            // ceil(1 / 16) is one register at 0x130; the reply passes through
            // Convert.GetByteModbus before its bits are tested, unlike GetBOS.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(COUNT_DI / 16d));
            if (buffD == null)
                return null;
            buffD = Convert.GetByteModbus(buffD);
            for (int i = 0; i < COUNT_DI; i++)
            {
                int offset = i / 8;
                // With one input only i = 0 runs, testing bit 0 of the first converted byte.
                res[i] = (((buffD[offset] & (1 << i)) > 0) ? true : false);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x0131 </summary>
        public override bool[] GetDO()
        {
            bool[] res = new bool[COUNT_DO];
            int addr = 0x0131;
            // Same as GetDI for register 0x131, but masking with i % 8 so bits past 7 come from
            // the next byte.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(COUNT_DO / 16d));
            if (buffD == null)
                return null;
            buffD = Convert.GetByteModbus(buffD);
            for (int i = 0; i < COUNT_DO; i++)
            {
                int offset = i / 8;
                res[i] = (((buffD[offset] & (1 << (i % 8))) > 0) ? true : false);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x0131 </summary>
        public override void SetDo(int numDo, bool val)
        {
            int addr = 0x131;
            // numDo / 16 is already integer division, so Floor changes nothing; outputs 0–15 get a
            // one-register buffer.
            var count = Math.Floor((double)(numDo / 16));
            ushort[] buff = new ushort[(int)((count == 0) ? 1 : count)];
            // The whole register is written, so setting output 5 to true sends 0x0020 and clears
            // the other outputs in it, while false sends 0.
            if (val)
                buff[numDo / 16] = (ushort)(1 << (numDo % 16));
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addr, buff.Length, buff);
        }
        /// <summary> Адрес регистра - 0x0200 </summary>
        public override bool GetProcessPuskOscill()
        {
            int addr = 0x200;
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 1);
            if (buffD == null)
                return false;
            // True when the second byte of register 0x200 is non-zero; a missing reply reads as
            // false.
            return buffD[1] != 0;
        }
        /// <summary> Адрес регистра - 0x0140 </summary>
        public override bool[] GetPO()
        {
            bool[] res = new bool[6];
            int addr = 0x140;
            // Math.Ceiling(0.375), that is 6 / 16 rounded up, is 1, so one register at 0x140 holds
            // the six flags, each bit i of the first converted byte.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(0.375));
            if (buffD == null)
                return null;
            buffD = Convert.GetByteModbus(buffD);
            for (int i = 0; i < 6; i++)
            {
                int offset = i / 8;
                res[i] = (((buffD[offset] & (1 << (i % 8))) > 0) ? true : false);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x141 </summary>
        public override bool[] GetPOOsc()
        {
            bool[] res = new bool[6];
            int addr = 0x141;
            // Same decoding for register 0x141.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(0.375));
            if (buffD == null)
                return null;
            buffD = Convert.GetByteModbus(buffD);
            for (int i = 0; i < 6; i++)
            {
                int offset = i / 8;
                res[i] = (((buffD[offset] & (1 << (i % 8))) > 0) ? true : false);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x380 </summary>
        public override bool[] GetFlagOscPO()
        {
            bool[] res = new bool[6];
            int addr = 0x380;
            // Reads only the first register of 0x380, which GetSettings and SetOscPoFlags treat as
            // the first half of a 32-bit value.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(0.375));
            buffD = Convert.GetByteModbus(buffD);
            if (buffD == null)
                return null;
            for (int i = 0; i < 6; i++)
            {
                int offset = i / 8;
                res[i] = (((buffD[offset] & (1 << (i % 8))) > 0) ? true : false);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x380 </summary>
        public override byte[] GetMaskFlagOscPO()
        {
            bool[] res = new bool[6];
            int addr = 0x380;
            // Returns the raw two-byte reply for register 0x380 without decoding, or null.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(0.375));
            if (buffD == null)
                return null;
            return buffD;
        }
        /// <summary> Адрес регистра - 0x384 </summary>
        public override bool[] GetFlagPO()
        {
            bool[] res = new bool[6];
            int addr = 0x384;
            // Same decoding as GetFlagOscPO for register 0x384.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(0.375));
            buffD = Convert.GetByteModbus(buffD);
            if (buffD == null)
                return null;
            for (int i = 0; i < 6; i++)
            {
                int offset = i / 8;
                res[i] = (((buffD[offset] & (1 << (i % 8))) > 0) ? true : false);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x384 </summary>
        public override byte[] GetMaskFlagPO()
        {
            bool[] res = new bool[6];
            int addr = 0x384;
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(0.375));
            if (buffD == null)
                return null;
            return buffD;
        }
        /// <summary> Адрес регистра - 0x384 </summary>
        public override void SetPoFlag(int numDo, bool val)
        {
            // Writes register 0x384 with only bit numDo set when val is true, or 0 when false, so
            // every other flag in it is cleared; SetPoFlags keeps the others.
            int addr = 0x384;
            var count = Math.Floor((double)(numDo / 16));
            ushort[] buff = new ushort[(int)((count == 0) ? 1 : count)];
            if (val)
                buff[numDo / 16] = (ushort)(1 << (numDo % 16));
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addr, buff.Length, buff);
        }
        /// <summary> Адрес регистра - 0x384 </summary>
        public override void SetPoFlags(bool[] maskEdit, bool[] maskVal)
        {
            int addr = 0x384;
            // Read-modify-write over both registers of 0x384: a failed read returns without
            // writing, and the write's reply is not checked.
            var val = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 2);
            if (val == null) return;
            int res = Convert.GetDWord(val, 0);
            // The else binds to the inner if, so entries with maskEdit false keep their bit; both
            // masks need at least six entries. Bits 000101 with bit 1 edited to true and bit 2 to
            // false become 000011.
            for (int i = 0; i < 6; i++)
                if (maskEdit[i])
                    if (!maskVal[i])
                        res &= ~(1 << i);
                    else
                        res |= (1 << i);
            var buff = Convert.GetWords((uint)res);
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addr, buff.Length, buff);
        }
        /// <summary> Адрес регистра - 0x380 </summary>
        public override void SetOscPoFlag(int numDo, bool val)
        {
            // Same single-register write as SetPoFlag, at 0x380.
            int addr = 0x380;
            var count = Math.Floor((double)(numDo / 16));
            ushort[] buff = new ushort[(int)((count == 0) ? 1 : count)];
            if (val)
                buff[numDo / 16] = (ushort)(1 << (numDo % 16));
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addr, buff.Length, buff);
        }
        /// <summary> Адрес регистра - 0x0380 </summary>
        public override void SetOscPoFlags(bool[] maskEdit, bool[] maskVal)
        {
            int addr = 0x380;
            // Same read-modify-write as SetPoFlags, on the pair at 0x380.
            var val = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 2);
            if (val == null) return;
            int res = Convert.GetDWord(val, 0);
            for (int i = 0; i < 6; i++)
                if (maskEdit[i])
                    if (!maskVal[i])
                        res &= ~(1 << i);
                    else
                        res |= (1 << i);
            var buff = Convert.GetWords((uint)res);
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addr, buff.Length, buff);
        }
        /// <summary> Адрес регистра - 0x0168 </summary>
        public override Maximetr GetMaximetr(int numMaxim)
        {
            // Each record is 16 bytes, 8 registers, so record 2 starts at 0x168 + 16 = 0x178.
            int addr = (int)(0x168 + ((numMaxim * 16) / 2));
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 8);
            if (buffD == null)
                return null;
            return new Maximetr(buffD, 0);
        }
        /// <summary> Адрес регистра - 0x0168 </summary>
        public override List<Maximetr> GetMaximetrs()
        {
            List<Maximetr> res = new List<Maximetr>();
            int addr = 0x168;
            int len = LengthOneData;
            // One request of 96 registers, 192 bytes, split into twelve 16-byte Maximetr records;
            // this covers the same span GetMaximetr reads one record at a time.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)(len));
            if (buffD == null)
                return null;
            for (int i = 0; i < 12; i++)
            {
                Maximetr maximetr = new Maximetr(buffD, i * 16);
                res.Add(maximetr);
            }
            return res;
        }
        #region получить электрические величины

        /// <summary> Адрес регистра - 0x200 </summary>
        public override float GetAOSAdc(int numAos)
        {
            // Channel n's float sits 2n registers past 0x200, so channel 3 reads 0x206–0x207; a
            // failed read returns 0, the same as a real zero.
            int addr = 0x200 + ((numAos * 4) / 2);
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 2);
            if (buf == null)
                return 0;
            // Swaps the two bytes inside each register in place before BitConverter.ToSingle,
            // which decodes in the machine's byte order: bytes b0 b1 b2 b3 become b1 b0 b3 b2.
            for (int i = 0; i < 2; i++)
            {
                int ind = i * 2;
                byte tmpb = buf[ind];
                buf[ind] = buf[ind + 1];
                buf[ind + 1] = tmpb;
            }
            return BitConverter.ToSingle(buf, 0);
        }
        /// <summary> Адрес регистра - 0x200 </summary>
        public override float[] GetAOSAdc()
        {
            // One request per channel; a channel whose read fails shows 0.
            float[] res = new float[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                res[i] = GetAOSAdc(i);
            }
            return res;
        }
        /// <summary> Адрес регистра - baseAddr </summary>
        public override float GetAOSSecondary(int numAos, int baseAddr)
        {
            // Same addressing as GetAOSAdc(int) but relative to the caller's base and decoded with
            // Convert.GetFloat; GetAOSPowerSecondary passes 0x746.
            int addr = baseAddr + ((numAos * 4) / 2);
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 2);
            if (buf == null)
                return 0;
            return Convert.GetFloat(buf, 0);
        }
        /// <summary> Адрес регистра - 0x700 </summary>
        public override float[] GetAOSSecondary()
        {
            int addr = 0x700;
            float[] res = new float[55];
            // 110 registers, 220 bytes, give 55 floats at 4-byte steps; one failed request returns
            // null for all of them.
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 110);
            if (buf == null)
                return null;
            for (int i = 0; i < 55; i++)
            {
                res[i] = Convert.GetFloat(buf, (i * 2) * 2);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x746 </summary>
        public override float[] GetAOSPowerSecondary()
        {
            // Three separate reads at 0x746, 0x748 and 0x74A; 0x746 is float 35 of the
            // GetAOSSecondary() block, since 0x46 is 70 registers.
            int addrPowerVtor = 0x746;
            float[] res = new float[3];
            for (int i = 0; i < 3; i++)
            {
                res[i] = GetAOSSecondary(i, addrPowerVtor);
            }
            return res;
        }
        /// <summary> Адрес регистра - baseAddr </summary>
        public override float GetAOSPrimary(int numAos, int baseAddr)
        {
            int addr = baseAddr + ((numAos * 4) / 2);
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 2);
            if (buf == null)
                return 0;
            return Convert.GetFloat(buf, 0);
        }
        /// <summary> Адрес регистра - 0x680 </summary>
        public override float[] GetAOSPrimary()
        {
            int addr = 0x680;
            float[] res = new float[55];
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 110);
            if (buf == null)
                return null;
            for (int i = 0; i < 55; i++)
            {
                res[i] = Convert.GetFloat(buf, (i * 2) * 2);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x6C6 </summary>
        public override float[] GetAOSPowerPrimary()
        {
            // Four reads at 0x6C6–0x6CD, the same offset 0x46 into the primary block at 0x680.
            int addrPowerVtor = 0x6C6;
            float[] res = new float[4];
            for (int i = 0; i < 4; i++)
            {
                res[i] = GetAOSPrimary(i, addrPowerVtor);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x68C </summary>
        public override float GetAOSFreqPrimary()
        {
            // 0x68C is 12 registers past 0x680, which is float 6 of the GetAOSPrimary() block.
            int addr = 0x68C;
            return GetAOSPrimary(0, addr);
        }
        #endregion

        #region получить дискретные сигналы

        /// <summary> Адрес регистра - 0x0134 </summary>
        public override bool[] GetBOS()
        {
            bool[] res = new bool[COUNT_BOS];
            int addr = 0x134;
            // One register at 0x134 with no GetByteModbus step, so bits 0–7 come from the reply's
            // first byte and 8–10 from its second.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(COUNT_BOS / 16d));
            if (buffD == null)
                return null;
            for (int i = 0; i < COUNT_BOS; i++)
            {
                int offset = i / 8;
                res[i] = (((buffD[offset] & (1 << (i % 8))) > 0) ? true : false);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x0135 </summary>
        public override bool[] GetDiods()
        {
            bool[] res = new bool[COUNT_DIODS];
            var addr = 0x135;
            // Six flags from the first byte of the 0x135 reply, without conversion.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(COUNT_DIODS / 16d));
            if (buffD == null)
                return null;
            for (int i = 0; i < COUNT_DIODS; i++)
            {
                int offset = i / 8;
                res[i] = (((buffD[offset] & (1 << (i % 8))) > 0) ? true : false);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x0137 </summary>
        public override bool[] GetBIS()
        {
            bool[] res = new bool[COUNT_BIS];
            var addr = 0x137;
            // Two registers from 0x137 (4 bytes); the 24 flags are the bits of bytes 0, 1 and 2 in
            // reply order.
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, (ushort)Math.Ceiling(COUNT_BIS / 16d));
            if (buffD == null)
                return null;
            for (int i = 0; i < COUNT_BIS; i++)
            {
                int offset = i / 8;
                res[i] = (((buffD[offset] & (1 << (i % 8))) > 0) ? true : false);
            }
            return res;
        }
        #endregion

        #region Диагностика

        /// <summary> Адрес регистра - 0x1100 </summary>
        public override AdcChanelsData[] GetAdcChanelsData()
        {
            // One request per channel; the new object is replaced at once by the read result, so a
            // channel whose read fails leaves null in its slot.
            AdcChanelsData[] res = new AdcChanelsData[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                res[i] = new AdcChanelsData();
                res[i] = GetAdcChanelData(i);

            }
            return res;
        }
        /// <summary> Адрес регистра - 0x1100 </summary>
        public override AdcChanelsData GetAdcChanelData(int numAos)
        {
            AdcChanelsData adcChanel = new AdcChanelsData();
            // Channel 1 starts at 0x1100 + 96 = 0x1160; all 96 registers are requested, though
            // only the first 20 bytes are decoded.
            int addr = (StartAddrAosData + numAos * (LengthOneData));
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, LengthOneData);
            // A failed read returns null. The reply
            // layout is constant, then the first harmonic's value and angle, then ADC minimum and
            // maximum.
            if (buffD == null)
                return null;
            adcChanel.constVal = Convert.GetFloat(buffD, 0);
            Garmonica garm = new Garmonica();
            garm.curVal = Convert.GetFloat(buffD, 4);
            garm.ugol = Convert.GetFloat(buffD, 8);
            adcChanel.garmonicas[0] = garm;
            adcChanel.AdcMinVal = Convert.GetFloat(buffD, 12);
            adcChanel.AdcMaxVal = Convert.GetFloat(buffD, 16);
            //
            return adcChanel;
        }

        #endregion

        #region Функция для установки уставок каналов

        /// <summary> Адрес регистра - 0x14E0 </summary>
        public override float GetKoef(int numAos)
        {
            // Reads the first float of the channel's calibration block: channel 2 reads
            // 0x16E0–0x16E1. A failed read yields 0.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * (LengthOneSetting)));
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 2);
            float res = 0;
            if (buffD != null)
            {
                res = Convert.GetFloat(buffD, 0);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x14E0 </summary>
        public override bool SetKoef(int numAos, float val)
        {
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * (LengthOneSetting)));
            // Convert.GetDWord turns the float into register words and data.Length sets how many
            // are written; true means only that a reply arrived. The setters below work the same
            // way.
            var data = Convert.GetDWord(val);
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x14E0 </summary>
        public override bool SetKoefT(int numAos, float val)
        {
            // The channel argument is replaced by 5, so the write always lands at 0x14E0 + 5 * 256
            // + 52 = 0x1A14.
            numAos = 5;  // только на пятый канал записилаваем данным значение
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * (LengthOneSetting)) + 4 + 48);
            var data = Convert.GetDWord(val);
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x14E0 </summary>
        public override bool SetKoefTransformT(int numAos, float val)
        {
            numAos = 5; // только на пятый канал записилаваем данным значение
            // Same fixed channel 5, two registers further on: 0x1A16.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * (LengthOneSetting)) + 4 + 48 + 2);
            var data = Convert.GetDWord(val);
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x14E2 </summary>
        public override float GetKoefGarmonic(int numAos)
        {
            // Register 2 of the block, the float GetAdcChanelSetting decodes as Ku1.
            int addr = (int)(StartAddrAosSettings + (numAos * (LengthOneSetting)) + 2);
            byte[] buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(addr), 2);
            //
            float res = 0;
            if (buffD != null)
            {
                res = Convert.GetFloat(buffD, 0);
            }
            return res;
        }
        /// <summary> Адрес регистра - 0x14E2 </summary>
        public override bool SetKoefGarmonic(int numAos, float val, int numGarmonic = 0)
        {
            // numGarmonic steps two registers per value; the default 0 writes the register
            // GetKoefGarmonic reads.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * (LengthOneSetting)) + 2 + (numGarmonic * 2));
            var data = Convert.GetDWord(val);
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x14E4 </summary>
        public override bool SetLeftGranRange(int numAos, int numRange, float val)
        {
            // Range r's left boundary is register 4 + 2r, which is byte 8 + 4r in the layout
            // GetAdcChanelSetting decodes.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * (LengthOneSetting)) + 4 + (numRange * 2));
            var data = Convert.GetDWord(val);
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x150C </summary>
        public override bool SetKoefKRange(int numAos, int numRange, float val)
        {
            // Register 44 + 2r is byte 88 + 4r; GetAdcChanelSetting reads KoefK at byte 8 + 4r +
            // 4n, so the two agree when Ranges.Length n is 20.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * (LengthOneSetting)) + 4 + 40 + (numRange * 2));
            var data = Convert.GetDWord(val);
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x1534 </summary>
        public override bool SetKoefBRange(int numAos, int numRange, float val)
        {
            // Register 84 + 2r is byte 168 + 4r, where GetAdcChanelSetting reads KoefB when n is
            // 20.
            ushort addr = (ushort)(StartAddrAosSettings + (numAos * (LengthOneSetting)) + 4 + (8 * 10) + (numRange * 2));
            var data = Convert.GetDWord(val);
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x14E0 </summary>
        public override AdcChanelsSettings[] GetAdcChanelsSettings()
        {
            // One pair of requests per channel; a failed channel leaves null in its slot.
            AdcChanelsSettings[] res = new AdcChanelsSettings[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                res[i] = new AdcChanelsSettings();
                res[i] = GetAdcChanelSetting(i);

            }
            return res;
        }
        /// <summary> Адрес регистра - 0x14E0 </summary>
        public override AdcChanelsSettings GetAdcChanelSetting(int numAos)
        {
            AdcChanelsSettings adcChanel = new AdcChanelsSettings();
            int addr = (StartAddrAosSettings + numAos * LengthOneSetting);
            // Both 64-register reads are sent before either is checked, and together cover the
            // first 128 registers, 256 bytes, of the block.
            byte[] buffFirst = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 64);
            byte[] buffSecond = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(addr + 64), 64);
            if (buffFirst == null || buffSecond == null)
                return null;
            //
            byte[] buff = new byte[buffFirst.Length + buffSecond.Length];
            for (int i = 0; i < buffFirst.Length; i++)
                buff[i] = buffFirst[i];
            for (int i = 0; i < buffSecond.Length; i++)
                buff[buffFirst.Length + i] = buffSecond[i];
            //
            adcChanel.OffsetAdc = Convert.GetFloat(buff, 0);
            // With n = Ranges.Length the floats lie as: offset at byte 0, Ku1 at 4, n left
            // boundaries from byte 8, then n KoefK values, n KoefB values, OffsetAdcT and KuT.
            // With n = 2: boundaries at 8 and 12, KoefK at 16 and 20, KoefB at 24 and 28,
            // OffsetAdcT at 32, KuT at 36. For KuT to end inside the 256 bytes read, n can be at
            // most 20.
            adcChanel.Ku1 = Convert.GetFloat(buff, 0 + 4);
            int nextIndex = 0 + 8;
            int countRange = adcChanel.Ranges.Length;
            for (int i = 0; i < countRange; i++)
            {
                adcChanel.Ranges[i].LeftGran = Convert.GetFloat(buff, nextIndex + i * 4);
                adcChanel.Ranges[i].KoefK = Convert.GetFloat(buff, nextIndex + i * 4 + countRange * 4);
                adcChanel.Ranges[i].KoefB = Convert.GetFloat(buff, nextIndex + i * 4 + countRange * 4 * 2);
            }
            nextIndex += 12 * countRange;
            adcChanel.OffsetAdcT = Convert.GetFloat(buff, nextIndex);
            nextIndex += 4;
            adcChanel.KuT = Convert.GetFloat(buff, nextIndex);
            //
            return adcChanel;
        }
        /// <summary> Адрес регистра - 0x1100 </summary>
        public override float GetAdcChanelNumGarmonic(int numAos, int numGarmonic)
        {
            float res = 0;
            int addr = StartAddrAosData + numAos * (LengthOneData);
            byte[] buffD;
            // Harmonic 0 reads the first float of the channel block, the value GetAdcChanelData
            // stores as constVal.
            if (numGarmonic == 0)
                buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 2);
            else
            {
                // Harmonic k ≥ 1 occupies four registers, value then angle, starting two registers
                // in, and only the value is read: k = 1 reads register 2, the value
                // GetAdcChanelData stores for the first harmonic, and k = 3 reads register 10.
                addr = addr + 2 + ((numGarmonic - 1) * 4);
                buffD = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 2);
            }
            //
            if (buffD != null)
            {
                res = Convert.GetFloat(buffD, 0);
            }
            return res;
        }
        #endregion

        #region Чтение и запись настроек rs и usb
        /// <summary>  Адрес регистра - 0x00FA  </summary>
        public override byte[] GetSettingsUsb()
        {
            // User function 65 with code 0xFA and the single payload byte 1; the raw reply is
            // returned.
            ushort code = 0xFA;
            byte[] data = { 0x01 };
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, 1, data);
        }
        /// <summary>  Адрес регистра - 0x00FB  </summary>
        public override byte[] SetSettingsRs485Usb(byte[] settings)
        {
            ushort code = 0xFB;
            // Sends the caller's bytes unchanged under code 0xFB; a null array throws
            // NullReferenceException at settings.Length.
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, (ushort)settings.Length, settings);
        }
        #endregion

        #region функции TEST

        public override bool checkIsFirmware()
        {
            // A 64-register read from 0x100 serves as a presence probe: any reply gives true, its
            // content is not examined.
            var res = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x100, 64);
            if (res != null)
                return true;
            return false;
        }

        public override bool checkIsFirmwareForTest(int timeWaitResponse_ms)
        {
            // Same probe, passing the caller's wait time and 2 to SendRequest.
            var res = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x100, 64, null, timeWaitResponse_ms, 2);
            if (res != null)
                return true;
            return false;
        }

        /// <summary>  Адрес регистра - 0x0127  </summary>
        public override bool SetTestWd()
        {
            // Writes 0x8000 to 0x127; GetSostTestWd reads that register back raw.
            ushort[] data = { 0x8000 };
            ushort code = 0x127;
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, code, 1, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x0127  </summary>
        public override byte[] GetSostTestWd()
        {
            ushort code = 0x127;
            var buffRS = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, code, 1);
            return buffRS;
        }
        /// <summary> Адрес регистра - 0x0125 </summary>
        public override bool SetTestKeyboard(byte timeoutTest = 0)
        {
            ushort[] data = { 0x0001 };
            // Low byte 1, high byte timeoutTest: 10 gives 0x0A01. The state is read later from
            // 0x124, not from the 0x125 written here.
            data[0] |= (ushort)(timeoutTest << 8);
            ushort code = 0x125;
            var res = modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, code, 1, data);
            return res != null;
        }
        /// <summary> Адрес регистра - 0x0124 </summary>
        public override byte[] GetSostTestKb()
        {
            ushort code = 0x124;
            var buffRS = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, code, 1);
            return buffRS;
        }
        /// <summary>
        /// Reads one register at 0x1000 and returns the raw reply.
        /// </summary>
        public override byte[] get4toto()
        {
            ushort code = 0x1000;
            var buffRS = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, code, 1);
            return buffRS;
        }
        /// <summary>  Адрес регистра - 0xfe </summary>
        public override byte[] GetDevInfo(byte[] listParam)
        {
            ushort code = 0xfe;
            // Code 0xFE with the caller's bytes as payload; the reply is returned raw.
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, listParam.Length, listParam);
        }
        /// <summary> Адрес регистра - 0x0003 </summary>
        public override bool RebootToBootloader()
        {
            ushort code = 3;
            // Code 3 with no payload; the reply is ignored and true is always returned.
            modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, 0, null);
            return true;
        }
        /// <summary>  Адрес регистра - 0x0122  </summary>
        public override bool SetSostDiods(int Sost)
        {
            ushort code = 0x122;
            ushort[] data = { 0 };
            // Copies Sost into three two-bit fields at bits 0, 2 and 4: Sost 2 gives 2 | 8 | 32 =
            // 0x2A. A value above 3 spills into the next field.
            data[0] = (ushort)(Sost | (Sost << 2) | (Sost << 4));
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, code, 1, data) != null;
        }
        /// <summary>  Адрес регистра - 0x0122  </summary>
        public override bool SetSostDiod(int Sost, int numSign)
        {
            ushort code = 0x122;
            ushort[] data = { 0 };
            // Places Sost in two-bit field numSign and writes every other field as 0: numSign 2,
            // Sost 1 gives 0x10.
            data[0] = (ushort)(Sost << (numSign * 2));
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, code, 1, data) != null;
        }
        /// <summary> Адрес регистра - 0x0120  </summary>
        public override bool SetSostBlinkers(int Sost)
        {
            ushort code = 0x120;
            ushort[] data = { 0 };
            for (int i = 0; i < COUNT_BLINKERS; i++)
            {
                // ORs Sost shifted by each of the seven positions: Sost 1 gives 0x7F, Sost 0 gives
                // 0.
                data[0] |= (ushort)(Sost << i);
            }
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, code, 1, data) != null;
        }
        /// <summary> Адрес регистра - 0x0120  </summary>
        public override bool SetSostBlinkers(int numBlinker, int Sost)
        {
            ushort code = 0x120;
            ushort[] data = { 0 };
            // Only the bits of Sost shifted to numBlinker are set; the other blinkers are written
            // as 0.
            data[0] |= (ushort)(Sost << numBlinker);
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, code, 1, data) != null;
        }

        #region файловые операции

        /// <summary>  Адрес регистра - 0x1f  </summary>
        public override FileInfomations OpenFileInf(byte typeOpen, string pathFile)
        {
            // Wraps the raw OpenFile reply in FileInfomations; GetFile later takes the id and
            // sizeFile from it.
            var resOpen = OpenFile(typeOpen, pathFile);
            if (resOpen == null) return null;
            FileInfomations file = new FileInfomations(resOpen);
            return file;
        }
        /// <summary> Адрес регистра - 0x0001  </summary>
        public override bool PuskOscill()
        {
            ushort[] data = { 1 };
            // Register 0x0001 takes command codes: 1 here, then 4, 5, 6, 7, 8 and 9 below, and
            // 0x2015 in ResetModeTestCan. PuskOscill, ResetMaxim and RestartDevice report whether
            // a reply arrived; DeleteAllOscill, SaveTableCalibr, RecoveryFactoryTableCalibr and
            // RecoveryDefaultUst return true in every case.
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, data.Length, data) != null;
        }
        /// <summary> Адрес регистра - 0x0001  </summary>
        public override bool ResetMaxim()
        {
            ushort[] data = { 4 };
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, data.Length, data) != null;
        }
        /// <summary> Адрес регистра - 0x0001  </summary>
        public override bool RestartDevice()
        {
            ushort[] data = { 5 };
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, data.Length, data) != null;
        }
        /// <summary> Адрес регистра - 0x0001  </summary>
        public override bool DeleteAllOscill()
        {
            ushort[] data = { 6 };
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, data.Length, data);
            return true;
        }
        /// <summary> Адрес регистра - 0x0001  </summary>
        public override bool SaveTableCalibr()
        {
            ushort[] data = { 7 };
            // An extra argument, 1500, goes to SendRequest here and in RecoveryFactoryTableCalibr.
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, data.Length, data, 1500);
            return true;
        }
        /// <summary> Адрес регистра - 0x0001  </summary>
        public override bool RecoveryFactoryTableCalibr()
        {
            ushort[] data = { 8 };
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, data.Length, data, 1500);
            return true;
        }
        /// <summary> Адрес регистра - 0x0001  </summary>
        public override bool RecoveryDefaultUst()
        {
            ushort[] data = { 9 };
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, data.Length, data);
            return true;
        }
        /// <summary> Адрес регистра: 0x0015  </summary>
        public override ushort? ReadCountOscill()
        {
            ushort code = 0x15;
            // Code 0x15 with no payload; the count is the first two reply bytes joined by
            // Convert.GetWord.
            byte[] buffRS = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, 0, null);
            if (buffRS == null)
                return null;
            return (ushort)Convert.GetWord(buffRS, 0);
        }
        /// <summary>  Адрес регистра - 0x16  </summary>
        public override List<OscillInfomations> GetOscillsList(ushort count, ushort idxBaseOscil)
        {
            List<OscillInfomations> listOscill = new List<OscillInfomations>();
            ushort code = 0x16;
            // pos counts records received, not requests; each request starts at idxBaseOscil +
            // pos.
            ushort pos = 0;
            while (count > pos)
            {
                ushort index = (ushort)(idxBaseOscil + pos);
                // Asks for at most ten records at a time: with count 23 the requests ask for 10,
                // 10 and 3.
                ushort len = (ushort)((count - pos) / 10 == 0 ? (count - pos) % 10 : 10);
                // Payload: two bytes of start index followed by two bytes of length, each produced
                // by Convert.GetByte.
                byte[] indB = Convert.GetByte(index);
                byte[] lenB = Convert.GetByte(len);
                byte[] arrData = new byte[4];
                arrData[0] = indB[0];
                arrData[1] = indB[1];
                arrData[2] = lenB[0];
                arrData[3] = lenB[1];
                //
                byte[] res = modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, (ushort)arrData.Length, arrData);
                // A failed reply or one shorter than a record drops the records already gathered and returns null.
                if (res == null || res.Length < 19)
                    return null;
                // Records are 19 bytes; pos grows by the number actually returned, so a reply with
                // fewer than asked makes the next request resume there, and trailing bytes short
                // of a full record are ignored.
                for (int i = 0; i < res.Length / 19; i++)
                {
                    pos++;
                    listOscill.Add(new OscillInfomations(res, i * 19));
                }
            }
            return listOscill;
        }
        /// <summary> Адрес регистра - 0x001F  </summary>
        public override byte[] OpenFile(byte typeOpen, string pathFile)
        {
            ushort code = 0x1f;
            // Payload: the open type byte, the path in ASCII (characters outside ASCII become
            // '?'), then a terminating 0; type 0 with "/A" gives 00 2F 41 00.
            byte[] arrData = System.Text.Encoding.ASCII.GetBytes(pathFile);
            byte[] data = new byte[arrData.Length + 1 + 1];
            data[0] = typeOpen;
            Array.Copy(arrData, 0, data, 1, arrData.Length);
            data[data.Length - 1] = 0;
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, (ushort)data.Length, data);
        }
        /// <summary>  Адрес регистра - 0x22  </summary>
        public override byte[] CloseFile(byte id)
        {
            ushort code = 0x22;
            byte[] data = { id };
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, (ushort)data.Length, data);
        }
        /// <summary> Адрес регистра - 0x21  </summary>
        public override byte[] GetBlockFile(byte id, int offset, byte lenghtData)
        {
            ushort code = 0x21;
            // Payload: handle byte, four offset bytes from Convert.GetByte, then the requested
            // length.
            byte[] data = new byte[6];
            data[0] = id;
            byte[] res;
            res = Convert.GetByte(offset);
            Array.Copy(res, 0, data, 1, res.Length);
            data[5] = lenghtData;
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, (ushort)data.Length, data);
        }
        /// <summary> Адрес регистра - 0x21  </summary>
        public override byte[] GetFile(FileInfomations inf)
        {
            int lenfile = (int)inf.sizeFile;
            byte[] file = new byte[lenfile];
            int j = 0;
            while (j < lenfile)
            {
                // Blocks are at most 241 bytes (255 − 14): a 500-byte file is fetched as 241, 241
                // and 18 bytes, and a 0-byte file returns an empty array with no request.
                byte len = (byte)((lenfile - j) / (255 - 14) > 0 ? (255 - 14) : (lenfile - j) % (255 - 14));
                byte[] data = GetBlockFile(inf.id, j, len);
                // Any failed block returns null and discards what was read.
                if (data == null || data.Length == 0)
                    return null;
                var id = data[0];
                int posblock = Convert.GetDWord(data, 1);
                // Data starts at reply byte 5, after the handle and four offset bytes; the reply
                // must hold at least 5 + len bytes or Array.Copy throws ArgumentException.
                Array.Copy(data, 5, file, j, len);
                j += len;
            }
            return file;
        }
        /// <summary>  Адрес регистра - 0x020  </summary>
        public override byte[] SetBlockFile(byte id, int offset, byte[] data, int lenghtData)
        {
            ushort code = 0x20;
            // Payload: handle, four offset bytes, then the first lenghtData bytes of data.
            byte[] DataV = new byte[5 + lenghtData];
            DataV[0] = id;
            Array.Copy(Convert.GetByte(offset), 0, DataV, 1, 4);
            Array.Copy(data, 0, DataV, 5, lenghtData);
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, (ushort)DataV.Length, DataV);
        }
        /// <summary>  Адрес регистра - 0x20  </summary>
        public override bool SetFileConfiguration(System.IO.FileStream fileFk)
        {
            // Opens the fixed path with type 0; the first reply byte is the handle used by every
            // block write and by CloseFile.
            var res = OpenFile(0, "/PRJ/project.bin");
            if (res == null) return false;
            // The stream goes out in 235-byte blocks at their byte offsets: a 500-byte file is
            // sent as 235, 235 and 30 bytes at offsets 0, 235 and 470.
            int blockWriteSize = 235;
            byte[] bufBlock = new byte[blockWriteSize];
            int s = 0;
            while (s < fileFk.Length)
            {
                int len = fileFk.Read(bufBlock, 0, blockWriteSize);
                // Each block gets up to three attempts; after the third failure the method returns
                // false at once, without CloseFile or ApplyFileConfig.
                for (int i = 1, ctrl = 3; i <= ctrl; i++)
                {
                    if ((SetBlockFile(res[0], s, bufBlock, len) != null))
                    {
                        break;
                    }
                    if (i == ctrl)
                    {
                        return false;
                    }
                }
                s += len;
            }
            // After the last block the file is closed and the configuration applied with type 0;
            // neither reply is checked.
            CloseFile(res[0]);
            ApplyFileConfig();
            return true;
        }
        /// <summary> Адрес регистра - 0x20  </summary>
        public override bool SetFileConfiguration(byte[] fileFk)
        {
            // Same upload as the FileStream overload, reading the array through a MemoryStream.
            System.IO.Stream fileF = new System.IO.MemoryStream(fileFk);
            var res = OpenFile(0, "/PRJ/project.bin");
            int blockWriteSize = 235;
            byte[] bufBlock = new byte[blockWriteSize];
            int s = 0;
            while (s < fileFk.Length)
            {
                int len = fileF.Read(bufBlock, 0, blockWriteSize);
                for (int i = 1, ctrl = 3; i <= ctrl; i++)
                {
                    if ((SetBlockFile(res[0], s, bufBlock, len) != null))
                    {
                        break;
                    }
                    if (i == ctrl)
                    {
                        return false;
                    }
                }
                s += len;
            }
            CloseFile(res[0]);
            ApplyFileConfig();
            return true;
        }
        /// <summary> Адрес регистра - 0x24 </summary>
        public override byte[] ApplyFileConfig(byte typeApply = 0)
        {
            // Code 0x24 with the one-byte apply type as payload.
            ushort code = 0x24;
            byte[] data = new byte[1];
            data[0] = typeApply;
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, code, (ushort)data.Length, data);
        }

        #endregion
        #region функции для Can
        /// <summary> Адрес регистра - 0x2014   </summary>
        public override bool SetModeTestCan()
        {
            // Writes 1 to 0x2014; true when any reply arrives.
            ushort addrCan = 0x2014;
            ushort[] data = { 0x0001 };
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addrCan, 1, data) != null;
        }
        /// <summary> Адрес регистра - 0x2020    </summary>
        public override bool SetSpeedTestCan(ushort numSpeed)
        {
            ushort addrCan = 0x2020;
            ushort[] data = { numSpeed };
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addrCan, 1, data) != null;
        }
        /// <summary> Адрес регистра - 0x0001   </summary>
        public override bool ResetModeTestCan()
        {
            ushort addrCan = 0x0001;
            // Writes 0x2015 to the command register 0x0001, not to 0x2014, and returns true
            // whatever the reply.
            ushort[] data = { 0x2015 };
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addrCan, 1, data);
            return true;
        }
        #endregion
        #region Модуль Bluetooth
        /// <summary> Адрес регистра  3d0-3d5  Модуль bluethoot </summary>
        public override string GetBluetothName()
        {
            string res = "";
            ushort addr = 0x3d0;
            // Reads the six registers SetBluetothName writes and decodes all 12 bytes with
            // Encoding.Default in reply order, without swapping bytes and keeping any zero padding
            // in the string; a failed read gives an empty string.
            byte[] buff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 6);
            if (buff != null)
            {
                res = System.Text.Encoding.Default.GetString(buff, 0, buff.Length);
            }
            return res;
        }
        #endregion
        #endregion

        #region визуализация устройства

        /// <summary> Адрес регистра  - DevData </summary>
        public override DevData GetDeviceData()
        {
            // Reads 64 registers from ADDR_ID_DEVICE and passes them on with the active transport
            // and Modbus address.
            byte[] buff = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)ADDR_ID_DEVICE, 64);
            return GetDeviceDataFromBuff(buff, modbusTransport.SerialPortActive, modbusTransport.AddrMb);
        }
        /// <summary> Адрес регистра  - IrisDevData </summary>
        public override DevData GetDeviceDataFromBuff(byte[] buff, ITransport transport, uint addrMb)
        {
            IrisDevData devData = null;
            // A null transport or fewer than 40 bytes gives null.
            if (buff != null && transport != null && buff.Length >= 40)
            {
                devData = new IrisDevData();
                devData.Id = IdDevice;
                devData.Name = NAME_DEVICE;
                devData.AddrMb = addrMb;
                // Port settings are copied only for a serial transport; for other transports those
                // fields keep their defaults.
                if (transport.Type == TransportType.SerialTransport)
                {
                    devData.PortName = (transport as SerialTransport).serialPort.PortName;
                    devData.Baudrate = (transport as SerialTransport).serialPort.BaudRate;
                    devData.Parity = (int)(transport as SerialTransport).serialPort.Parity;
                    devData.StopBit = (int)(transport as SerialTransport).serialPort.StopBits;
                }
                // Bytes 2–5 are register ADDR_ID_DEVICE + 1, the serial number register
                // GetSerialNum reads.
                devData.SerialNum = Convert.GetDWord(buff, 2);
                // A second query through the same transport and address fetches the 0x30F value
                // and the 0x0311 block; if it fails the whole result is null even though buff was
                // usable.
                var res_0x311 = GetFastSettings(ref transport, addrMb);
                if (res_0x311 == null)
                    return null;
                // Slot 16 is the two-register value from 0x30F; the other slots read here were
                // filled by ID from the 0x0311 block.
                devData.U1n = res_0x311[16];
                devData.U2n = res_0x311[17];
                devData.I1n = res_0x311[19];
                devData.I2n = res_0x311[20];
                devData.ModeView = res_0x311[22];
            }
            return devData;
        }
        #endregion
    }
}
