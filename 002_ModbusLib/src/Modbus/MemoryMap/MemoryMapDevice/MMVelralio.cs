/*
 * Maps the operations of one Modbus device onto fixed holding-register addresses and onto user
 * function 65 requests, overriding the members of MMBaseDevice. Most methods build an address and
 * a payload, make one or more calls on the shared modbusTransport, and decode the reply bytes (two
 * per register, as the indexing shows) into numbers, flags, strings or dates. A null reply is the
 * failure signal, and most methods turn it into null, false, zero or a default value. Register 1
 * works as a command register that several methods write single codes to, and settings are located
 * through the VelralioUst table. Some flows need a fixed order: a file transfer opens a file to
 * get its id, sends blocks, closes the file and then applies it, and the bit setters read a
 * register before writing it back.
 */
using Modbus.Utility;
using ModbusLib.ModbusClient.MemoryMapDevice.Param;
using ModbusLib.Utility;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Register addresses are fixed inside each method, and the COUNT_ overrides below set the
    /// array sizes and loop bounds that the status readers use.
    /// </summary>
    public	class MMVelralio: MMBaseDevice
    {
        /// <summary>
        /// Two consecutive registers at 0x011C (284) hold the serial number as one double word.
        /// GetSerialNum and both SetSerialNum overloads use them.
        /// </summary>
        const int ADDR_SERIAL_NUM = 0x0100 + 28;
        /// <summary>
        /// Number of sensor slots. GetIsUseSensorsIdx, GetIsFreeCellSesor and the parameterless
        /// GetAOSSecondary size their results from it.
        /// </summary>
        const int MAX_COUNT_SENSORS = 22;
        /// <summary>
        /// 0x0140 is the first register of the signal bit field that both GetDOS overloads read.
        /// GetPOOsc starts one register after it.
        /// </summary>
        const int ADDR_LOG_SIGN = 0x140 + 0;
        /// <summary>
        /// 0x0130 is a base register. GetDI and GetDO read it directly, SetDo writes ADDR_DO+1,
        /// GetBOS reads ADDR_DO+4 (0x0134) and GetBIS reads ADDR_DO+7 (0x0137).
        /// </summary>
        const int ADDR_DO = 0x0130;
        /// <summary>
        /// Akk names start at 0x02CB and take SIZE_NAME_AKK_WORD (32) registers each, so idxAkk 2
        /// begins at 0x02CB + 64 = 0x030B.
        /// </summary>
        const int ADDR_NAME_AKKS = 0x02C8 + 3;
        /// <summary>
        /// 0x05C9, with two registers per sensor serial number, so sensor 3 starts at 0x05CF.
        /// </summary>
        const int ADDR_SERIALNUM_SENSORS = 0x05C4 + 5;
        /// <summary>
        /// 0x05F5, where sensor names take SIZE_NAME_SENS_WORD (10) registers each.
        /// </summary>
        const int ADDR_NAME_SENSORS = 0x05C4 + 0x2C + 5;
        /// <summary>
        /// 0x06D1, with two registers per sensor version, read as two words joined by a dot.
        /// </summary>
        const int ADDR_VERSHIONS_SENSORS = 0x05C4 + 0x0108 + 5;
        /// <summary>
        /// 0x2100, where channel data blocks of LengthOneData registers each are read by
        /// GetBasaChanelData.
        /// </summary>
        const int BASA_DATA_CALIBR = 0x2100 + 0x0000;
        /// <summary>
        /// 0x2010 holds four registers of calibration date, and the settings of channel idx then
        /// start at 0x2014 + 44 * idx.
        /// </summary>
        const int BASA_SETTINGS_CALIBR = 0x2000 + 0x0010;
        /// <summary>
        /// 0x2300 is the sensor counterpart of BASA_DATA_CALIBR and is read by GetChanelData.
        /// </summary>
        const int SENSOR_DATA_CALIBR = 0x2300 + 0x0000;
        /// <summary>
        /// 0x2210 holds the sensor calibration date header and channel settings, laid out like
        /// BASA_SETTINGS_CALIBR. SetIdxCurSens, SetCommandSens and GetSostCommand use registers
        /// 0x2201 to 0x2203, just below it.
        /// </summary>
        const int SENSOR_SETTINGS_CALIBR = 0x2200 + 0x0010;
        /// <summary>
        /// A channel data block is six registers: three 4-byte values at byte offsets 0, 4 and 8.
        /// </summary>
        const int LengthOneData = 0x0006;
        /// <summary>
        /// 0x14E0. GetKoefGarmonic reads a float two registers into each LengthOneSetting-sized
        /// block counted from here.
        /// </summary>
        const int StartAddrAosSettings = 0x14E0;
        /// <summary>
        /// The settings table used to look up register addresses, sizes and types by id. Some
        /// methods use VelralioUst.Instance directly, which is the same object.
        /// </summary>
        public override IUst IvaUst => VelralioUst.Instance;
        /// <summary>
        /// 44 registers. This is the stride of the channel settings blocks and of the blocks after
        /// StartAddrAosSettings, and it is also the register count GetAOSSecondary reads (22
        /// floats).
        /// </summary>
        const int LengthOneSetting = 0x002c;
        public override string NAME_DEVICE => "Репей";
        /// <summary>
        /// With zero blinkers, the loop in SetSostBlinkers(int) never runs, so that method writes
        /// 0.
        /// </summary>
        public override int COUNT_BLINKERS => 0;
        /// <summary>
        /// GetAOSAdc() makes one request per ADC, six requests in all.
        /// </summary>
        public override int COUNT_ADC => 6;
        public override int COUNT_AOS => 12;
        /// <summary>
        /// GetDI reads ceil(1/16) = 1 register and fills only the first element of its 544-long
        /// result.
        /// </summary>
        public override int COUNT_DI => 1;
        /// <summary>
        /// GetDO reads one register for its two flags.
        /// </summary>
        public override int COUNT_DO => 2;
        /// <summary>
        /// GetBOS reads ceil(11/16) = 1 register for these 11 flags.
        /// </summary>
        public override int COUNT_BOS => 11;
        public override int COUNT_DIODS => 6;
        /// <summary>
        /// GetBIS reads ceil(24/16) = 2 registers for these 24 flags.
        /// </summary>
        public override int COUNT_BIS => 24;
        public override int COUNT_SIGN_DIAG => 17;
        /// <summary>
        /// This is a count of registers, not characters. An akk name is 32 registers and is padded
        /// to 64 characters before conversion.
        /// </summary>
        const int SIZE_NAME_AKK_WORD = 32;
        /// <summary>
        /// A sensor name is 10 registers and is padded to 20 characters. ApplyUstsWithoutResponse
        /// also passes this constant as its wait argument.
        /// </summary>
        const int SIZE_NAME_SENS_WORD = 10;
        
        /// <summary>
        /// 0x1500, that is StartAddrAosSettings + 0x20. GetInformationSetnsor offsets from here by
        /// 12 registers per sensor.
        /// </summary>
        const int ADDR_BASE_SENSOR_INFORMATION = 0x14E0 + 0x0020;
        /// <summary>
        /// Sets the device id field inherited from MMBaseDevice. Nothing is sent to the device.
        /// </summary>
        public MMVelralio()
        {
            idDevice_ = 40960;
        }

        /// <summary>
        /// Reads register 0x0137 and returns true when either of its two bytes is nonzero, false
        /// when both are zero, and null when no reply arrives. GetBIS reads the same register as
        /// part of its input bits.
        /// </summary>
        public override bool? GetIsFCiC()
        {
            int addrAdcValFciC = 0x0137;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrAdcValFciC, 1, null, 1000);
            if(ret!=null)
                return (ret[1] != 0) || (ret[0] != 0); else
                return null;
        }

        /// <summary>
        /// Writes the code 0xA0A1 to command register 1 and returns true without checking the
        /// reply.
        /// </summary>
        public override bool SetModeFCiC()
        {
            ushort[] data = new ushort[] { 0xA0A1 };
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, 1, data, 1000);

            return true;
        }

        /// <summary>
        /// Uses the same command register as SetModeFCiC, with the code 0xA0A0, and also returns
        /// true whatever the reply.
        /// </summary>
        public override bool ResetModeFCiC()
        {
            ushort[] data = new ushort[] { 0xA0A0 };
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, 1, data, 1000);
            return true;
        }

        /// <summary>
        /// Combines the two registers at ADDR_SERIAL_NUM into one double word taken from reply byte
        /// 0.
        /// </summary>
        public override int GetSerialNum()
        {
            return Convert.GetDWord(modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, ADDR_SERIAL_NUM, 2, null,1000), 0);
        }
        /// <summary>
        /// Splits the number into words with GetWords and writes as many registers as that call
        /// returns. The reply is not checked.
        /// </summary>
        public override void SetSerialNum(uint SerialNum)
        {
            ushort[] dataWrite = Modbus.Utility.Convert.GetWords(SerialNum);
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, ADDR_SERIAL_NUM, dataWrite.Length, dataWrite);
        }
        /// <summary>
        /// Only strings that parse as an unsigned integer are written. Anything else, such as "12a"
        /// or a negative number, does nothing and reports nothing.
        /// </summary>
        public override void SetSerialNum(string SerialNum)
        {
            uint Num;
            if (uint.TryParse(SerialNum, out Num))
               SetSerialNum(Num);
            
        }
        /// <summary>
        /// Reads 8 registers from 290, which gives 16 bytes holding four double words, and formats
        /// them as A0.A1.A2(#A3 in hex). For example, double words 1, 2, 3 and 255 give
        /// "1.2.3(#ff)". A missing or short reply returns an empty string.
        /// </summary>
        public override string GetVersionPO()
        {
            string version = "";
            var bbs = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, 290, 8, null, 1000);
            if (bbs != null && bbs.Length >= 8)
            {
                int i = 0;
                uint A0 = (UInt32)Convert.GetDWord(bbs, i);
                i += 4;
                uint A1 = (UInt32)Convert.GetDWord(bbs, i);
                i += 4;
                uint A2 = (UInt32)Convert.GetDWord(bbs, i);
                i += 4;
                uint A3 = (UInt32)Convert.GetDWord(bbs, i);
                version = A0.ToString() + "." + A1.ToString() + "." + A2.ToString() + "(#" + System.Convert.ToString(A3,16) + ")";
            }
            return version;
        }
        /// <summary>
        /// Reads the two registers at 298, right after the block GetVersionPO reads, and formats
        /// their two words as A0.A1.0. For example, words 4 and 7 give "4.7.0". A missing or short
        /// reply returns an empty string.
        /// </summary>
        public override string GetVersionBLE()
        {
            string version = "";
            var bbs = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, 298, 2, null, 1000);
            if (bbs != null && bbs.Length >= 4)
            {
                int i = 0;
                uint A0 = Convert.GetWord(bbs,i);
                i += 2;
                uint A1 = Convert.GetWord(bbs, i);
                i += 4;
                version = A0.ToString() + "." + A1.ToString() + "." + 0;
            }
            return version;
        }
        /// <summary>
        /// Uses the same request and decoding as GetVersionPO but drops the fourth double word, so
        /// the reply from the GetVersionPO example gives "1.2.3".
        /// </summary>
        public override string GetVersionPOShort()
        {
            string version = "";
            var bbs = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, 290, 8, null, 1000);
            if (bbs != null && bbs.Length >= 8)
            {
                int i = 0;
                uint A0 = (UInt32)Convert.GetDWord(bbs, i);
                i += 4;
                uint A1 = (UInt32)Convert.GetDWord(bbs, i);
                i += 4;
                uint A2 = (UInt32)Convert.GetDWord(bbs, i);
                i += 4;
                uint A3 = (UInt32)Convert.GetDWord(bbs, i);
                version = A0.ToString() + "." + A1.ToString() + "." + A2.ToString();
            }
            return version;
        }
        /// <summary>
        /// Register 258 packs the month into the upper four bits of its first byte and the year
        /// into the remaining twelve bits of the register. The day is always set to 1 and the time
        /// to midnight.
        /// </summary>
        public override DateTime GetDateTimeProductionDevice()
        {
            var arr = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, 258, 1, null, 1000);
            if (arr == null) return new DateTime();
            int pos = 0;
            int month = arr[pos] >> 4;
            int year = ((arr[pos] << 8 | arr[pos + 1]) & 0x0FFF);
            int day = 0;
            int hour = 0;
            int min = 0;

            // A missing reply, a year below 1970 or a month outside 1 to 12 all give the default
            // DateTime. This keeps the DateTime constructor from receiving out-of-range parts.
            if (year < 1970 || month < 1 || month > 12) return new DateTime();
            return new DateTime(year, month, day + 1, hour, min, 0);       
        }
        /// <summary>
        /// Установка даты производства устройства
        /// </summary>
        /// <param name="dateTime">время</param>
        public override void SetDateTimeProductionDevice(DateTime dateTime)
        {
            // Packs four bytes. Byte 0 holds the day in its upper five bits and the upper three
            // month bits below them. Byte 1 holds the lowest month bit in bit 7 and the year minus
            // 2000 in bits 0 to 6. Byte 2 holds the minute and byte 3 the hour. For example, day 1
            // and month 3 give byte 0 = 0x09 and set bit 7 of byte 1.
            byte[] dataWrite = new byte[0x0004];
            int pos = 0;
            dataWrite[pos] = (byte)(dateTime.Day << 3);
            dataWrite[pos] = (byte)((dataWrite[pos] & 0xF8) | (dateTime.Month >> 1));
            pos++;
            dataWrite[pos] = (byte)((dateTime.Month & 0x01) << 7);
            dataWrite[pos] = (byte)((dataWrite[pos] & 0x80) | (dateTime.Year - 2000));
            pos++;
            dataWrite[pos] = (byte)dateTime.Minute;
            pos++;
            dataWrite[pos] = (byte)dateTime.Hour;
            // The four bytes become two registers through GetWord at offsets 0 and 2. They are
            // written to register 259, one past the register GetDateTimeProductionDevice reads.
            ushort[] ddata = new ushort[2];
            ddata[0] = (ushort)Convert.GetWord(dataWrite, 0);
            ddata[1] = (ushort)Convert.GetWord(dataWrite, 2);
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 259, 0x02, ddata);
        }
        /// <summary>
        /// Decodes register 263 with the bit layout SetDateTimeProductionDevice writes. The day
        /// comes from the upper five bits of byte 0, the month from the next four bits plus 1, and
        /// the year from the low seven bits of byte 1 plus 2000.
        /// </summary>
        public override DateTime GetDateTimeProductionPO()
        {
            var arr = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, 263, 1, null, 1000);
            if (arr == null) return new DateTime();
            int pos = 0;
            int date = arr[pos] >> 3;
            int month = (((arr[pos] << 1 | arr[pos + 1] >> 7) & 0x0F) + 1);
            int year = ((arr[pos + 1] & 0x7F) + 2000);
            return new DateTime(year, month, date);
        }
        /// <summary>
        /// Reads the 8 registers from 264 (0x0108), the block that SynchTime writes, in the order
        /// millisecond, second, minute, hour, day of week, day, month, year. It walks backwards
        /// from byte 15 and takes each byte pair, high byte first, as one field. A missing reply
        /// gives the default DateTime.
        /// </summary>
        public override DateTime GetDateTime()
        {
            var arr = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, 264, 8, null, 1000);
            if (arr == null) return new DateTime();
            int pos = 16-1;
            int year = arr[pos-1] << 8 | arr[pos];
            pos -= 2;
            int month = arr[pos-1] << 8 | arr[pos];
            pos -= 2;
            int day = arr[pos-1] << 8 | arr[pos];
            pos -= 2;
            // The day of week is decoded but does not enter the result.
            int dow = arr[pos-1] << 8 | arr[pos];

            pos -= 2;
            int hour = arr[pos-1] << 8 | arr[pos];
            pos -= 2;
            int minute = arr[pos-1] << 8 | arr[pos];
            pos -= 2;
            int second = arr[pos-1] << 8 | arr[pos];
            pos -= 2;
            int millisecond = arr[pos-1] << 8 | arr[pos];

            return new DateTime(year, month, day, hour, minute, second,millisecond);
        }
        /// <summary>
        /// Writes a word with only bit numBit set to register 0x011F, so numBit 3 writes 0x0008. It
        /// returns false only when no reply arrives.
        /// </summary>
        public bool SetTestDiods(int numBit)
        {
            //задаём запись одного регистра
            ushort AddrMb = 0x0100+0x001F;
            ushort[] dataWrite = new ushort[] { (ushort)(1<<numBit) };
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, AddrMb, dataWrite.Length, dataWrite);
            if (ret == null) return false;
            return true;
        }
        #region Устсавки
        /// <summary>
        /// Reads byteSize/2 registers at the setting's address and decodes them by TypeUst. Types 0
        /// and 4 give a double word when byteSize is 4 and a word otherwise, types 1 and 2 give the
        /// word masked to bit NumBit, and type 3 gives a string with its NUL characters removed. An
        /// unknown id returns 0, a missing reply returns null, and any other type returns the
        /// unsigned 0.
        /// </summary>
        public override object GetUstObj(int idUst)
        {
            uint res = 0;
            Settings s = VelralioUst.Instance.GetSetting(idUst);
            if (s == null) return 0;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, s.AddrMb, (int)s.byteSize/2);
            if (ret == null) return null;

            if (s.TypeUst == 0)
            {
                return s.byteSize == 4 ? Convert.GetDWord(ret, 0) : Convert.GetWord(ret[0], ret[1]);
            }
            else if (s.TypeUst == 1 || s.TypeUst == 2)
            {
                // Returns the masked value, not 0 or 1, so with NumBit 3 set the result is 8.
                return (1 << s.NumBit) & Convert.GetWord(ret[0], ret[1]);
            }
            else if (s.TypeUst == 3)
                return Convert.GetString(ret).Replace("\0","");
            else if (s.TypeUst == 4)
            {
                return s.byteSize == 4 ? Convert.GetDWord(ret, 0) : Convert.GetWord(ret[0],ret[1]);
                
            }
            return res;
        }


        /// <summary>
        /// Reads idUst.Length registers in one request, starting at the address of the first id, so
        /// the ids must be consecutive one-register settings. Each word is read as a signed 16-bit
        /// value, so 0xFFFE gives -2. A missing reply returns null.
        /// </summary>
        public override int[] GetUstsCons(VelralioIdUst[] idUst)
        {
            var resArr = new int[idUst.Length];
            ushort addrConsUstLoop = IvaUst.GetAddrSetting((int)idUst[0]);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addrConsUstLoop, idUst.Length, null);
            if (ret == null) return null;
            for (int i = 0; i < ret.Length / 2; i++)
                resArr[i] = (short)Convert.GetWord(ret[i * 2], ret[i * 2 + 1]);

            return resArr;
        }

        /// <summary>
        /// Makes one GetUstObj request per id, so the settings may sit at any address and have any
        /// size, at the cost of one round trip each.
        /// </summary>
        public override int[] GetUstsConsReadEachAddr(VelralioIdUst[] idUst)
        {
            var resArr = new int[idUst.Length];
            for (int i = 0; i < idUst.Length; i++)
                resArr[i] = (int)GetUstObj((int)idUst[i]);

            return resArr;
        }
        /// <summary>
        /// Divides each raw value by the setting's Divider, so a raw 1234 with Divider 100 gives
        /// 12.34.
        /// </summary>
        public override float[] GetUstsConsReadEachAddrFloat(VelralioIdUst[] idUst)
        {
            var resArr = new float[idUst.Length];
            for (int i = 0; i < idUst.Length; i++)
            {
                Settings s = IvaUst.GetSetting((int)idUst[i]);
                resArr[i] = (float)(int)GetUstObj((int)idUst[i])/s.Divider;
            }

            return resArr;
        }
        /// <summary>
        /// Reads ceil(n/16) registers from the first id's address, so 20 ids read 2 registers.
        /// After GetByteModbus, flag i is bit i%8 of byte i/8, so the ids must be consecutive bits
        /// of adjacent registers.
        /// </summary>
        public override bool[] GetUstsConsBool(VelralioIdUst[] idUst)
        {
            var resArr = new bool[idUst.Length];
            ushort addrConsUstLoop = IvaUst.GetAddrSetting((int)idUst[0]);
            ushort numRg = (ushort)((idUst.Length / 16) + (idUst.Length%16>0?1:0));
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addrConsUstLoop, numRg, null);
            if (ret == null) return null;
            ret = Convert.GetByteModbus(ret);
            for (int i = 0; i < idUst.Length; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << ( i%8))) > 0?true:false ;
            }

            return resArr;
        }
        /// <summary>
        /// Reads 0x72 (114) registers starting at 0x0750 and returns the raw bytes, or null when no
        /// reply arrives.
        /// </summary>
        public override byte[] GetSettingsDO()
        {
            ushort addrSetDiskNormDo = (ushort)(0x0748 + 8);
            int numRg = 0x0008 + 0x006A;

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addrSetDiskNormDo, numRg, null);
            if (ret == null) return null;
            return ret;
        }
        
        
        /// <summary>
        /// Получение уставки
        /// </summary>
        /// <param name="idUst">код уставки</param>
        /// <returns>значение уставки</returns>
        public uint? GetIsUst(IvaIdUst idUst)
        {
            uint res = 0;
            ushort addrConsUstLoop = IvaUst.GetAddrSetting(idUst);
            // Reads a single register with a wait of 150 and a last argument of 5. It returns the
            // word, or null when no reply arrives.
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addrConsUstLoop, 1, null, 150, 5);
            if (ret == null) return null;
            if (ret.Length == 2)
                res = Convert.GetWord(ret[0], ret[1]);
            else if (ret.Length == 2)
                res = (uint)Convert.GetDWord(ret, 0);

            return res;
        }

        /// <summary>
        /// Установка уставки
        /// </summary>
        /// <param name="idUst">код уставки</param>
        /// <param name="val">значения уставки</param>
        /// <returns>результат записи</returns>
        public override bool SetUst(int idUstt, int val)
        {
            // The data is always the two-word form of val, while the register count comes from the
            // setting's byteSize. A 2-byte setting therefore asks the transport for one register
            // and a 4-byte setting for two.
            VelralioIdUst idUst = (VelralioIdUst)idUstt;
            ushort[] data = Convert.GetDWord(val);
            var conf = VelralioUst.Instance.GetSetting((int)idUst);

            ushort address = conf.AddrMb;
            int numWords = (int)conf.byteSize / 2;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, numWords, data);
            // A reply that starts with the bytes FF FF 80 is treated as a refusal and gives false.
            // Otherwise any reply at all counts as success, and no reply gives false. The setters
            // below use the same check.
            if(ret!=null &&ret.Length>=3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }
            return ret!=null;
        }

        /// <summary>
        /// Read-modify-write of one bit in a single register. A missing read reply returns false
        /// and nothing is written.
        /// </summary>
        public override bool SetUst(int idUstt, bool val, int numBit)
        {
            ushort address = VelralioUst.Instance.GetAddrSetting(idUstt);
            
            int cnt = 1;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, address, cnt, null);
            ushort value = 0;
            if(ret!=null && ret.Length >= 3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }
            if (ret == null) return false;
            value = (ushort)Convert.GetWord(ret, 0);
            // For a register holding 0x0005, setting bit 1 writes 0x0007 and clearing bit 0 writes
            // 0x0004. All bits other than numBit are written back as they were read.
            ushort valueNew = 0;
            if(val)
                valueNew = (ushort)(value | (ushort)(1<<numBit));
            else
                valueNew = (ushort)(value & ~((ushort)(1<<numBit)));
                
                
            // The new word goes through GetDWord, but only one register is requested, matching the
            // single register read above.
            ushort[] data =Convert.GetDWord(valueNew);
            var ret_2 = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, address, cnt, data);
            if (ret_2 != null && ret_2.Length >= 3 && ret_2[0] == 0xFF && ret_2[1] == 0xFF && ret_2[2] == 0x80)
            {
                return false;
            }
            return ret_2 != null;
        }


        /// <summary>
        /// Установка уставки
        /// </summary>
        /// <param name="idUst">код уставки</param>
        /// <param name="val">значения уставки</param>
        /// <returns>результат записи</returns>
        public override bool SetUst(int idUstt, string val)
        {
            // Pads val with NUL characters up to byteSize characters, so a short string clears the
            // rest of the field. PadRight does not shorten a longer string, and the register count
            // still comes from byteSize.
            Settings conf = VelralioUst.Instance.GetSetting(idUstt);

            int numWords = (int)conf.byteSize / 2;
            ushort[] data = Convert.GetDWords(val.PadRight((int)conf.byteSize, '\0'));
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, conf.AddrMb, numWords, data);
            if (ret != null && ret.Length >= 3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }
            return ret != null;

        }

        /// <summary>
        /// применить уставки
        /// </summary>
        /// <returns>результат записи</returns>
        public override bool ApplyUst()
        {
            // Writes 1 to register 0x07F4. Any reply counts as success.
            ushort addr = (ushort)(0x07F0 + 4);
            ushort[] data = new ushort[1];
            data[0] = 0x0001;
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER,addr,data.Length,data)!=null;
        }

        /// <summary>
        /// применить уставки
        /// </summary>
        /// <returns>результат записи</returns>
        public override bool ApplyUsts()
        {
            // Writes 0x1111 to command register 1. ApplyUstsWithoutResponse sends the same code.
            ushort[] data = new ushort[1];
            data[0] = 0x1111;
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)0x0001, data.Length, data) != null;
        }

        /// <summary>
        /// применить уставки без ожидания ответа 
        /// </summary>
        public override void ApplyUstsWithoutResponse()
        {
            ushort[] data = new ushort[1];
            data[0] = 0x1111;
            // The fifth argument is the reply wait in milliseconds, as checkIsFirmwareForTest
            // names it, and here it is SIZE_NAME_SENS_WORD (10). The result is discarded.
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)0x0001, data.Length, data, SIZE_NAME_SENS_WORD, 2);
        }

        /// <summary>
        /// установка id -Прибора для 1-рой границы сигнализации
        /// </summary>
        /// <returns>результат записи</returns>
        public override bool SetIdDo1(int NumSign, ushort value)
        {
            // Each signal takes two registers from 0x0755: the id value and then the constant 2.
            // NumSign 3 writes 0x075B and 0x075C.
            ushort addr = (ushort)(0x0754 + 1 + NumSign * 2);
            ushort[] data = new ushort[2];
            data[0] = value;
            data[1] = 2;
            var ret =  modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            if (ret != null && ret.Length >= 3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }
            return ret!=null;
        }

        /// <summary>
        /// установка id -Прибора для 2-рой границы сигнализации
        /// </summary>
        /// <returns>результат записи</returns>
        public override bool SetIdDo2(int NumSign, ushort value)
        {

            ushort addr;
            // Uses the same two-register layout as SetIdDo1 but starts from 0x078E, so NumSign 3
            // writes 0x0794 and 0x0795.
            addr = (ushort)(0x078E + NumSign * 2);
            ushort[] data = new ushort[2];
            data[0] = value;
            data[1] = 2;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            if (ret != null && ret.Length >= 3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }
            return ret != null;
        }

        /// <summary>
        /// Установка имени аккумулятора
        /// </summary>
        /// <param name="idxAkk">индекс аккумулятора</param>
        /// <param name="val">имя</param>
        /// <returns></returns>
        public override bool SetNameAkk(int idxAkk, string val)
        {
            // idxAkk 1 writes 32 registers at 0x02EB. The name is padded with NUL characters to 64
            // characters before GetDWords converts it.
            ushort addr = (ushort)(ADDR_NAME_AKKS + SIZE_NAME_AKK_WORD * idxAkk);
            ushort[] data = Modbus.Utility.Convert.GetDWords(val.PadRight(SIZE_NAME_AKK_WORD * 0x02, '\0'));
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, SIZE_NAME_AKK_WORD, data);
            if (ret != null && ret.Length >= 3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }
            return ret != null;
        }

        /// <summary>
        /// Получение имени аккумулятора
        /// </summary>
        /// <param name="idxAkk">индекс аккумулятора</param>
        /// <returns></returns>
        public override string GetNameAkk(int idxAkk)
        {
            // Reads the 32-register slot that SetNameAkk writes and strips the NUL padding. It
            // returns null when no reply arrives.
            ushort addr = (ushort)(ADDR_NAME_AKKS + SIZE_NAME_AKK_WORD * idxAkk);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, SIZE_NAME_AKK_WORD, null);
            if (ret == null) return null;
            return Modbus.Utility.Convert.GetString(ret).Replace("\0",""); 
        }

        /// <summary>
        /// Установка времени тревоги АКБ
        /// </summary>
        /// <param name="idxAkk">индекс аккумулятора</param>
        /// <param name="dateTime">дата/время</param>
        /// <returns></returns>
        public override DateTime SetDateTimeAkk(int idxAkk, DateTime dateTime)
        {
            // Each akk has four registers from 0x054B, so idxAkk 2 writes 0x0553 to 0x0556 with
            // the epoch seconds of dateTime split into words.
            ushort addr = (ushort)(0x54B + idxAkk * 4);
            ushort sizeData = 4;
            var date = new DateTime();

            ushort[] data = Modbus.Utility.Convert.GetWords(Modbus.Utility.Convert.ToEpochTime(dateTime));
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr,
                           sizeData, data);

            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return date;
            }
            // The returned value is the default DateTime on both paths. Only the log lines tell
            // success from failure.
            Logger.Debug("Получено установки предупедительной тревоги дата/время:" + date.ToString());
            return date;
        }

        /// <summary>
        /// Получение времени тревоги АКБ
        /// </summary>
        /// <param name="idxAkk">индекс аккумулятора</param>
        /// <returns></returns>
        public override DateTime GetDateTimeAkk(int idxAkk)
        {
            // Reads the four registers, reorders the 8 bytes with GetByteModbusInvert, takes them
            // as one 64-bit count of seconds and converts it with FromUnixTimeSec. A missing reply
            // gives the default DateTime.
            ushort addr = (ushort)(0x54B + idxAkk * 4);
            ushort sizeData = 4;
            var date = new DateTime();

            var ret = modbusTransport.SendRequest(
                IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, sizeData, null);

            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return date;
            }
            date = Modbus.Utility.Convert.FromUnixTimeSec(Modbus.Utility.Convert.GetDDWordInd(Modbus.Utility.Convert.GetByteModbusInvert(ret),
                0));
            Logger.Debug("Получено установки предупедительной тревоги дата/время:" + date.ToString());
            return date;
        }

        /// <summary>
        /// Получение времени тревоги АКБ
        /// </summary>
        /// <param name="countAkks">количество аккумуляторов</param>
        /// <param name="offset">смещение</param>
        /// <returns></returns>
        public override DateTime[] GetDateTimeAkks(int countAkks, int offset = 0)
        {
            // offset 2 with countAkks 3 reads 12 registers from 0x0553. Each 8-byte slice is then
            // decoded as in GetDateTimeAkk.
            ushort addr = (ushort)(0x54B + offset * 4);
            ushort sizeData = (ushort)(4 * countAkks);
            var dates = new DateTime[countAkks];
            for(int i=0;i<dates.Length;i++)
                dates[i] = new DateTime();

            var ret = modbusTransport.SendRequest(
                IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, sizeData, null);

            // When no reply arrives, the array of default DateTime values is returned rather than
            // null.
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return dates;
            }
            for(int i=0;i<countAkks;i++)
            {
                byte[] data = new byte[8];
                Array.Copy(ret, i * 8, data, 0, data.Length);
                ulong sec = Modbus.Utility.Convert.GetDDWordInd(Modbus.Utility.Convert.GetByteModbusInvert(data),
                0);
                dates[i] = Modbus.Utility.Convert.FromUnixTimeSec(sec);
            }
            Logger.Debug("Получено установки предупедительной тревоги дата/время:" + dates.ToString());
            return dates;
        }

        /// <summary>
        /// получение списка используемых для контроля датчиков по измерительным делителям напряжения
        /// </summary>
        /// <returns>флаги использования датчиков</returns>
        public override bool[] GetIsUseSensorsIdx()
        {
            // Reads the two registers at 0x05C7, which give 32 bits, of which only the first
            // MAX_COUNT_SENSORS (22) become flags. After GetByteModbus, flag i is bit i%8 of byte
            // i/8. A missing reply returns null.
            ushort addr = (ushort)(0x05C4 + 3);
            var resArr = new bool[MAX_COUNT_SENSORS];
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 2, null);
            if (ret == null) return null;
            ret = Convert.GetByteModbus(ret);
            for (int i = 0; i < MAX_COUNT_SENSORS; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }

            return resArr;
        }

        /// <summary>
        /// получение списка используемых для контроля датчиков по измерительным делителям напряжения
        /// </summary>
        /// <returns>флаги использования датчиков</returns>
        public override bool[] GetIsFreeCellSesor()
        {
            // A cell counts as occupied when its serial number is nonzero. GetSerialSensor returns
            // a zero-filled array rather than null when no reply arrives, so in that case every
            // cell reads false.
            uint[] ids = GetSerialSensor(MAX_COUNT_SENSORS);
            if (ids == null) return null;
            bool[] cells = new bool[MAX_COUNT_SENSORS];
            for (int i = 0; i < MAX_COUNT_SENSORS; i++)
                cells[i] = ids[i] != 0;
            return cells;
        }

        /// <summary>
        /// установка использования датчика по измемрительному делиелю
        /// </summary>
        /// <param name="idxSens">прядковый номер дитчика</param>
        /// <param name="value">значение</param>
        /// <returns>результат выполнения операции</returns>
        public override bool SetIsUseSensorsIdx(int idxSensors, bool value)
        {
            // Sensors 0 to 15 live in register 0x05C7, and sensors 16 and up in 0x05C8, so sensor
            // 18 is bit 2 of 0x05C8. The register is read, the bit changed and the whole word
            // written back, as in the bit overload of SetUst.
            ushort addr = (ushort)(0x05C4 + 3 + (idxSensors < 16 ? 0 : 1));
            int cnt = 1;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, cnt, null);
            ushort value16 = 0;
            if (ret != null && ret.Length >= 3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }
            if (ret == null) return false;
            value16 = (ushort)Convert.GetWord(ret, 0);
            ushort valueNew = 0;
            ushort numBit = (ushort)(idxSensors%16);
            if (value)
                valueNew = (ushort)(value16 | (ushort)(1 << numBit));
            else
                valueNew = (ushort)(value16 & ~((ushort)(1 << numBit)));

            ushort[] data = Convert.GetDWord(valueNew);
            var ret_2 = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, cnt, data);
            if (ret_2 != null && ret_2.Length >= 3 && ret_2[0] == 0xFF && ret_2[1] == 0xFF && ret_2[2] == 0x80)
            {
                return false;
            }
            return ret_2 != null;
        }

        /// <summary>
        /// получение списка id Датчиков, подключенных к аккумуляторам
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override uint[] GetIdsSensorOnAkk(int countAkks, int offset = 0)
        {
            // One register per akk from 1435 + offset, each word widened to uint. A missing reply
            // is logged and returns null.
            ushort addr = (ushort)(1435 + offset);
            ushort cntReg = (ushort)countAkks;
            var resArr = new uint[countAkks];
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, cntReg, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return null;
            }
            for (int i = 0; i < countAkks; i++)
                resArr[i] = Convert.GetWord(ret, i*2);
            return resArr;
        }
        
        /// <summary>
        /// получение id Датчик, подключенного к одному аккмулятору
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override uint GetIdSensorOnAkk(int idxAkk)
        {
            // Single-register form of GetIdsSensorOnAkk. A missing reply returns 0, which looks
            // the same as a stored 0.
            ushort addr = (ushort)(1435 + idxAkk);
            ushort dataSize = 1;
            uint result = 0;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, dataSize, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return result;
            }
            result = Convert.GetWord(ret, 0);
            return result;
        }
        
        /// <summary>
        /// Задание id Датчика, подключенного к одному аккмулятору
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override bool SetIdSensorOnAkk(int idxAkk,uint val)
        {
            // The value goes through GetWords, but the request asks for only one register at 1435
            // + idxAkk.
            ushort addr = (ushort)(1435 + idxAkk);
            ushort dataSize = 1;

            ushort[] data = Convert.GetWords(val);
            if (modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                addr, dataSize, data) == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return false;
            }
            return true;
        }


        /// <summary>
        /// получение списка id Датчиков, подключенных к аккумуляторам
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override ushort[] GetChanelsSensorOnAkk(int countAkks, int offset = 0)
        {
            // The channels sit 20 registers after the ids, one register per akk from 1455 +
            // offset.
            ushort addr = (ushort)(1455 + offset);
            ushort cntReg = (ushort)countAkks;
            var resArr = new ushort[countAkks];
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, cntReg, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return null;
            }
            for (int i = 0; i < countAkks; i++)
                resArr[i] = (ushort)Convert.GetWord(ret,i*2);
            return resArr;
        }

        /// <summary>
        /// получение id Датчик, подключенного к одному аккмулятору
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override uint GetChanelSensorOnAkk(int idxAkk)
        {
            // A missing reply returns 0, which looks the same as channel 0.
            ushort addr = (ushort)(1455 + idxAkk);
            ushort dataSize = 1;
            uint result = 0;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, dataSize, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return result;
            }
            result = (ushort)Convert.GetWord(ret, 0);
            return result;
        }

        /// <summary>
        /// Задание канала Датчика, подключенного к одному аккмулятору
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override bool SetChanelsSensorOnAkk(int idxAkk,uint val)
        {
            // The value is cast to ushort, so bits above the low 16 are dropped: 0x10005 writes 5.
            ushort addr = (ushort)(1455 + idxAkk);
            ushort dataSize = 1;

            ushort[] data = new ushort[] { (ushort)val };
            if (modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                addr, dataSize, data) == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return false;
            }
            return true;
        }


        /// <summary>
        /// считывание серийных номеров датчиков
        /// </summary>
        /// <param name="countSensors">количество серийных номеров</param>
        /// <param name="offset">смещение</param>
        /// <returns>серийные номера</returns>
        public override uint[] GetSerialSensor(int countSensors, int offset = 0)
        {
            // Two registers per sensor, so offset 3 with countSensors 2 reads 4 registers from
            // 0x05CF, and each 4-byte slice becomes one serial number. A missing reply returns a
            // zero-filled array.
            ushort addr = (ushort)(ADDR_SERIALNUM_SENSORS + offset*2);
            ushort modbusSize = (ushort)(countSensors * 2);

            var resSerialSens = new uint[countSensors];
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr,
                modbusSize, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return resSerialSens;
            }

            for (int i = 0; i < countSensors; i++)
            {
                resSerialSens[i] = (uint)Convert.GetDWord(ret, i * 4);
            }
            return resSerialSens;
        }


        public override bool SetSerialSensor(int idxSensor, uint val)
        {
            ushort dataSize = 2;
            // idxSensor 3 writes registers 0x05CF and 0x05D0.
            ushort addr = (ushort)(ADDR_SERIALNUM_SENSORS + idxSensor * dataSize);

            ushort[] data = Convert.GetWords(val);
            if (modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                addr, dataSize, data) == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return false;
            }
            return true;
        }


        /// <summary>
        /// считывание версии датчиков
        /// </summary>
        /// <param name="countSensors">количество серийных номеров</param>
        /// <param name="offset">смещение</param>
        /// <returns>серийные номера</returns>
        public override string[] GetNumVersionSensor(int countSensors, int offset = 0)
        {
            // Each entry is two words formatted as first.second, so words 2 and 10 give "2.10". A
            // missing reply leaves every entry null.
            ushort addr = (ushort)(ADDR_VERSHIONS_SENSORS + offset * 2);
            ushort modbusSize = (ushort)(countSensors * 2);

            var resSerialSens = new string[countSensors];
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr,
                modbusSize, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return resSerialSens;
            }

            for (int i = 0; i < countSensors; i++)
            {
                resSerialSens[i] = ((ushort)Convert.GetWord(ret, i * 4)).ToString()+"."+((ushort)Convert.GetWord(ret, i * 4+2)).ToString();
            }
            return resSerialSens;
        }


        public override bool SetNumVersionSensor(int idxSensor, uint val)
        {
            ushort dataSize = 2;
            // Uses the same addressing as SetSerialSensor, over the version block at 0x06D1.
            ushort addr = (ushort)(ADDR_VERSHIONS_SENSORS + idxSensor * dataSize);

            ushort[] data = Convert.GetWords(val);
            if (modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                addr, dataSize, data) == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return false;
            }
            return true;
        }


        /// <summary>
        /// получение id Датчик по температуре шкафа
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override uint GetIdSensorCabinet()
        {
            // The cabinet id is register 1475 and its channel is 1476. The Pomesh id and channel
            // follow at 1477 and 1478. A missing reply returns 0.
            ushort addr = (ushort)(1475);
            ushort dataSize = 1;
            uint result = 0;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, dataSize, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return result;
            }
            result = Convert.GetWord(ret, 0);
            return result;
        }
        /// <summary>
        /// Задание id Датчика по температуре шкафа
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override bool SetIdSensorCabinet(int idxAkk, uint val)
        {
            // The register written is 1475 + idxAkk, and the value is cast to ushort.
            ushort addr = (ushort)(1475 + idxAkk);
            ushort dataSize = 1;

            ushort[] data = new ushort[] { (ushort)val };
            if (modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                addr, dataSize, data) == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return false;
            }
            return true;
        }

        /// <summary>
        /// получение канала Датчик по температуре шкафа
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override uint GetChanelSensorCabinet()
        {
            ushort addr = (ushort)(1476);
            ushort dataSize = 1;
            uint result = 0;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, dataSize, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return result;
            }
            result = (ushort)Convert.GetWord(ret, 0);
            return result;
        }


        /// <summary>
        /// Задание канала Датчика по температуре шкафа
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override bool SetChanelsSensorCabinet(int idxAkk, uint val)
        {
            // The register written is 1476 + idxAkk, and the value is cast to ushort.
            ushort addr = (ushort)(1476 + idxAkk);
            ushort dataSize = 1;

            ushort[] data = new ushort[] { (ushort)val };
            if (modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                addr, dataSize, data) == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return false;
            }
            return true;
        }


        /// <summary>
        /// получение id Датчик, для вычисления ёмкости по результатам обследования
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override uint GetIdSensorPomesh()
        {
            // Reads register 1477. A missing reply returns 0.
            ushort addr = (ushort)(1477);
            ushort dataSize = 1;
            uint result = 0;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, dataSize, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return result;
            }
            result = Convert.GetWord(ret, 0);
            return result;
        }

        /// <summary>
        /// Задание id Датчика для вычисления ёмкости по результатам обследования
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override bool SetIdSensorPomesh(int idxAkk, uint val)
        {
            ushort addr = (ushort)(1477 + idxAkk);
            ushort dataSize = 1;

            ushort[] data = new ushort[] { (ushort)val };
            if (modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                addr, dataSize, data) == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return false;
            }
            return true;
        }

        /// <summary>
        /// получение канала Датчик, для вычисления ёмкости по результатам обследования
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override uint GetChanelSensorPomesh()
        {
            ushort addr = (ushort)(1478);
            ushort dataSize = 1;
            uint result = 0;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, dataSize, null);
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return result;
            }
            result = (ushort)Convert.GetWord(ret, 0);
            return result;
        }


        /// <summary>
        /// Задание канала Датчика для вычисления ёмкости по результатам обследования
        /// </summary>
        /// <returns>SN-датчиков</returns>
        public override bool SetChanelsSensorPomesh(int idxAkk, uint val)
        {
            // Unlike the other single-register setters in this group, the value goes through
            // GetWords here, while the request still asks for one register at 1478 + idxAkk.
            ushort addr = (ushort)(1478 + idxAkk);
            ushort dataSize = 1;

            ushort[] data = Convert.GetWords(val);
            if (modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                addr, dataSize, data) == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Установка имени датчика
        /// </summary>
        /// <param name="idxSens">индекс датчика</param>
        /// <param name="val">имя</param>
        /// <returns></returns>
        public override bool SetNameSensor(int idxSens, string val)
        {
            // idxSens 2 writes 10 registers at 0x0609. The name is padded with NUL characters to
            // 20 characters.
            ushort addr = (ushort)(ADDR_NAME_SENSORS + SIZE_NAME_SENS_WORD * idxSens);
            ushort[] data = Modbus.Utility.Convert.GetDWords(val.PadRight(SIZE_NAME_SENS_WORD * 0x02, '\0'));
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, SIZE_NAME_SENS_WORD, data);
            if (ret != null && ret.Length >= 3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }
            return ret != null;
        }

        /// <summary>
        /// Получение имени датчика
        /// </summary>
        /// <param name="idxSens">индекс датчика</param>
        /// <returns></returns>
        public override string GetNameSensor(int idxSens)
        {
            // Reads the slot that SetNameSensor writes and strips the NUL padding. It returns null
            // when no reply arrives.
            ushort addr = (ushort)(ADDR_NAME_SENSORS + SIZE_NAME_SENS_WORD * idxSens);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, SIZE_NAME_SENS_WORD, null);
            if (ret == null) return null;
            return Modbus.Utility.Convert.GetString(ret).Replace("\0", "");
        }

        /// <summary>
        /// Количество подключённых датчиков
        /// </summary>
        /// <returns>количество датчиков</returns>
        public override uint? GetCountSensors()
        {
            // Counts the true flags from GetIsUseSensorsIdx, so the result lies between 0 and 22.
            // It returns null when that read fails.
            bool[] val = GetIsUseSensorsIdx();
            if (val == null) return null;
            uint sumVal = 0;
            foreach (var v in val)
                if (v)
                    sumVal++;
            return sumVal;
        }
        #endregion

        /// <summary>
        /// ввод пароля доступа
        /// </summary>
        /// <returns>результат записи</returns>
        public bool SetAccessAll()
        {
            // Writes the fixed value 0x80F7 to register 0x0201, the same register SetAccess
            // writes, and returns true whatever the reply.
            ushort addr = 0x0200+0x0001;
            ushort[] data = new ushort[] { 0x80F7 };
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, data);
            return true;
        }

        /// <summary>
        /// ввод пароля доступа
        /// </summary>
        /// <returns>результат записи</returns>
        public override bool SetAccess(ushort Pass)
        {
            // Only a reply that starts with FF FF 80 returns false. A missing reply still returns
            // true.
            ushort addr = 0x0200 + 0x0001;
            ushort[] data = new ushort[] { Pass };
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, data);
            if (ret != null && ret.Length >= 3 && ret[0] == 0xFF && ret[1] == 0xFF && ret[2] == 0x80)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Уровень доступа
        /// </summary>
        /// <returns>уровень доступа</returns>
        public override byte? GetAccess()
        {
            // Returns only the second reply byte of register 0x0200, or null when no reply
            // arrives.
            ushort addr = 0x0200;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 1, null);
            if (ret == null) return null;
            return (byte)ret[1];
        }

        #region Инициализация и проверка работы
        /// <summary>
        /// Синхронизация времени (журналов) устройства
        /// </summary>
        /// <param name="dateTime">>Синхронизируемое значение: дата и время</param>
        /// <returns>результат записи</returns>
        public override bool SynchTime(DateTime dateTime, TimeZoneInfo timeZone)
        {
            // Writes nine registers from 0x0108: millisecond, second, minute, hour, day of week
            // counted from 1 for Sunday, day, month, year, and the zone's base UTC offset in
            // minutes. GetDateTime reads back the first eight registers and ReadTime reads all
            // nine. The method returns true whatever the reply.
            ushort addr = 0x0100+0x0008;
            ushort[] data = new ushort[]{ (ushort)dateTime.Millisecond,(ushort)dateTime.Second, (ushort)dateTime.Minute,
                (ushort)dateTime.Hour,(ushort)((int)dateTime.DayOfWeek+1),(ushort)dateTime.Day,(ushort)dateTime.Month,
                (ushort)dateTime.Year, (ushort)timeZone.BaseUtcOffset.TotalMinutes};
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addr, data.Length, data);
            return true;
        }

        public override byte[] ReadTime()
        {
            ushort addr = 0x0100 + 0x0008;
            // Returns the raw 18 bytes of the nine time registers, or null.
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 9, null);
        }
        
        #endregion
        #region чтение состояния выходного реле

        public override byte[] GetStatistic(int numAkk)
        {
            // Each akk owns 62 registers from 0x0C00, so numAkk 2 starts at 0x0C7C.
            ushort addrAmp = (ushort)(0x0C00 + numAkk * 62);
            ushort cntAmp = (ushort)(62);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addrAmp, cntAmp, null);
            if (ret == null) return null;
                return ret;
            
        }

        public override byte[] GetStatistics(int numAkk,int countAkk)
        {
            // Reads countAkk blocks of 62 registers in one request, so 3 akks read 186 registers.
            ushort addrAmp = (ushort)(0x0C00 + numAkk * 62);
            ushort cntAmp = (ushort)(countAkk * 62);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addrAmp, cntAmp, null);
            if (ret == null) return null;
            return ret;

        }

        public override bool[] GetSignalssSelfDiagnostic()
        {
            // Reads 5 registers from 0x0906 and unpacks 55 flags in five groups, each starting on
            // a register boundary. The groups are 15 bits from bytes 0-1, 16 from bytes 2-3, 4
            // from byte 4, 16 from bytes 6-7 and 4 from byte 8. The remaining bits of those
            // registers are skipped.
            ushort addrAmp = (ushort)(0x0900 + 6);
            ushort cntAmp = (ushort)(5);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addrAmp, cntAmp, null);
            if (ret == null) return null;
            bool[] res = new bool[15 + 16 + 4 + 16 + 4];
            ret = Convert.GetByteModbus(ret);
            int curRes = 0;
            for (int i = 0; i < 15; i++)
            {
                int idxByte = i / 8;
                res[curRes+i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            curRes += 15;
            for (int i = 0; i < 16; i++)
            {
                int idxByte = 2+i / 8;
                res[curRes + i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            curRes += 16;
            for (int i = 0; i < 4; i++)
            {
                int idxByte = 4 + i / 8;
                res[curRes + i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            curRes += 4;
            for (int i = 0; i < 16; i++)
            {
                int idxByte = 6+i / 8;
                res[curRes + i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            curRes += 16;
            for (int i = 0; i < 4; i++)
            {
                int idxByte = 8 + i / 8;
                res[curRes + i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            curRes += 4;
            return res;
        }

        /// <summary>
        /// чтение состояния дискретных входов
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDI()
        {
            // The result has 544 slots, but only COUNT_DI of them are filled from register 0x0130.
            // The rest stay false.
            var resArr = new bool[544];
            int addrReg = ADDR_DO ;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)COUNT_DI / 16), null);
            if (ret == null) return null;
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            for (int i = 0; i < COUNT_DI; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i))) > 0 ? true : false;
            }
            return resArr;
        }
        /// <summary>
        /// чтение состояния дискретных входов
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDI(int numWord)
        {
            // Returns all 16 bits of register 0x0130 + numWord. After GetByteModbus, bit i comes
            // from bit i%8 of byte i/8.
            var resArr = new bool[16];
            int addrReg = ADDR_DO + numWord;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, 1, null);
            if (ret == null) return null;
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            for (int i = 0; i < 16; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            return resArr;
        }

        /// <summary>
        /// чтение состояния выходного реле
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDO()
        {
            // Reads the same register as GetDI. The two relay flags are its bits 0 and 1.
            var resArr = new bool[COUNT_DO];
            int addrReg = ADDR_DO ;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)COUNT_DO/16), null);
            if (ret == null) return null;
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            for (int i = 0; i < COUNT_DO; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i%8))) > 0 ? true : false;
            }
            return resArr;
        }

        /// <summary>
        /// установка состояния выходного реле
        /// </summary>
        /// <param name="numDo">номер реле</param>
        /// <param name="val">значние состояния</param>
        /// <returns></returns>
        public override void SetDo(int numDo, bool val)
        {
            // Writes a whole register at 0x0131, so other bits are not kept. For numDo below 16
            // with val true, only bit numDo is set, so numDo 1 writes 0x0002. val false writes 0.
            int addrDo = ADDR_DO+1;
            ushort[] dataWrite = new ushort[(int)((int)Math.Floor((double)(numDo / 16d)) == 0  ? 1d : Math.Floor((double)(numDo / 16))) ];
            if(val)
                dataWrite[numDo/16] = (ushort)(1 << numDo%16);
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrDo, dataWrite.Length, dataWrite);
        }

        /// <summary>
        /// чтение состояния процесса запуска осциллографирования 
        /// </summary>
        /// <returns></returns>
        public override bool GetProcessPuskOscill()
        {
            // True when bit 0 of the second reply byte of register 0x0905 is set. A missing reply
            // also gives false.
            int addrReg = 0x0900 + 0x0005;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, 1, null);
            if (ret == null) return false;
            return ((ret[1] & 1) != 0);
        }
        /// <summary>
        /// чтение состояния выходной сигнализации
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDOS(int countSign =544)
        {
            // Reads ceil(countSign/16) registers from 0x0140, so the default of 544 reads 34
            // registers.
            var resArr = new bool[countSign];
            int addrReg = ADDR_LOG_SIGN ;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)countSign / 16), null);
            if (ret == null) return null;
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            for (int i = 0; i < countSign; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            return resArr;
        }

        public override bool[] GetBSS()
        {
            // Bit i of the registers at 0x01D0 is stored at index VelralioSignsDO.SignBssForMb[i].
            // Mapped indices of 72 or more are dropped, and result slots that no bit maps to stay
            // false.
            var resArr = new bool[72];
            int addrReg = 0x01D0;
            
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)VelralioSignsDO.SignBssForMb.Length / 16), null);
            if (ret == null) return null;
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            for (int i = 0; i < VelralioSignsDO.SignBssForMb.Length; i++)
            {
                int idxByte = i / 8;
                if ((int)VelralioSignsDO.SignBssForMb[i] < resArr.Length)
                    resArr[(int)VelralioSignsDO.SignBssForMb[i]] = (ret[idxByte] & (1 << (i % 8))) > 0;
            }
            return resArr;
        }

        /// <summary>
        /// чтение состояния выходной сигнализации
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDOS()
        {
            // Fixed form of GetDOS(countSign) with 544 signals, which reads 34 registers.
            var resArr = new bool[544];
            int addrReg = ADDR_LOG_SIGN;
            int cntData = 544 / 16;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, 
                (int)Math.Ceiling((double)cntData), null);
            if (ret == null) return null;
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            for (int i = 0; i < 544; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            return resArr;
        }
        /// <summary>
        /// чтение состояния выходной сигнализации
        /// </summary>
        /// <returns></returns>
        public override bool[] GetPO()
        {
            // Reads 0x46 (70) registers from 0x0170, which gives 1120 bits. The first 15 bits fill
            // results 0 to 14, and bits 15 to 31 are skipped. From bit 32 up to bit 527, only the
            // first 20 bits of each 32-bit group are kept, so bits 32 to 51 fill results 15 to 34
            // and bits 52 to 63 are skipped.
            var resArr = new bool[375];
            int addrReg = 0x0170;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, 0x0046, null);
            if (ret == null) return null;
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            for (int i = 0; i < 15; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            int idxRes = 15;
            // This fills 15 + 300 + 16 = 331 of the 375 slots: fifteen full groups give 300 bits
            // and bits 512 to 527 add 16. The remaining slots stay false.
            for (int i = idxRes+16+1; i < 528; i++)
            {
                if(i%32 < 20)
                {
                    int idxByte = i / 8;
                    resArr[idxRes] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
                    idxRes++;
                }
            }
            return resArr;
        }

        /// <summary>
        /// чтение состояния выходной сигнализации
        /// </summary>
        /// <returns></returns>
        public override bool[] GetPOOsc()
        {
            // Math.Ceiling(0.375) is 1, so one register at 0x0141 is read and its six low bits
            // become the result.
            var resArr = new bool[376-370];
            int addrReg = 0x0140+1;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)0.375), null);
            if (ret == null) return null;
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            for (int i = 0; i < 6; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            return resArr;
        }

        /// <summary>
        /// чтение состояния выходной сигнализации
        /// </summary>
        /// <returns></returns>
        public override bool[] GetFlagOscPO()
        {
            // Applies the same six-bit decoding to register 0x0380.
            var resArr = new bool[376 - 370];
            int addrReg = 0x0380;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)0.375), null);
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            if (ret == null) return null;
            for (int i = 0; i < 6; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            return resArr;
        }


        /// <summary>
        /// Returns the raw two bytes of register 0x0380 without decoding. SetOscPoFlags takes its
        /// current word from here.
        /// </summary>
        public override byte[] GetMaskFlagOscPO()
        {
            var resArr = new bool[376 - 370];
            int addrReg = 0x0380;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)0.375), null);
            if (ret == null) return null;
            return ret;
        }


        /// <summary>
        /// чтение состояния выходной сигнализации
        /// </summary>
        /// <returns></returns>
        public override bool[] GetFlagPO()
        {
            // Applies the same six-bit decoding to register 0x0384.
            var resArr = new bool[376 - 370];
            int addrReg = 0x0380 + 4;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)0.375), null);
            ret = Modbus.Utility.Convert.GetByteModbus(ret);
            if (ret == null) return null;
            for (int i = 0; i < 6; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }
            return resArr;
        }

        /// <summary>
        /// Returns the raw bytes of register 0x0384, which are the starting value for SetPoFlags.
        /// </summary>
        public override byte[] GetMaskFlagPO()
        {
            var resArr = new bool[376 - 370];
            int addrReg = 0x0380 + 4;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrReg, (int)Math.Ceiling((double)0.375), null);
            if (ret == null) return null;
            return ret;
        }

        /// <summary>
        /// установка состояния выходного реле
        /// </summary>
        /// <param name="numDo">номер реле</param>
        /// <param name="val">значние состояния</param>
        /// <returns></returns>
        public override void SetPoFlag(int numDo, bool val)
        {
            // Like SetDo, this writes the whole register 0x0384 with at most bit numDo set.
            // SetPoFlags keeps the other flags instead.
            int addrDo = 0x0380 + 4;
            ushort[] dataWrite = new ushort[(int)((int)Math.Floor((double)(numDo / 16d)) == 0  ? 1d : Math.Floor((double)(numDo / 16))) ];
            if(val)
                dataWrite[numDo/16] = (ushort)(1 << numDo%16);
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrDo, dataWrite.Length, dataWrite);
        }

        /// <summary>
        /// установка состояния выходного реле
        /// </summary>
        /// <param name="maskEdit">маска изменяемых флагов</param>
        /// <param name="maskVal">значения флагов</param>
        /// <returns></returns>
        public override void SetPoFlags(bool[] maskEdit,bool[] maskVal)
        {
            // Does a read-modify-write of the six low bits of register 0x0384. A bit changes only
            // where maskEdit is true, and then it takes the maskVal value, so both arrays need at
            // least six entries. A current 0x0021 with edits that clear bit 0 and set bit 2 writes
            // 0x0024. Bits 6 to 15 are written back as read, and a failed read writes nothing.
            int addrDo = 0x0380 + 4;
            var maskPo = GetMaskFlagPO();
            if (maskPo == null) return;
            //считываем регистр
            int resCurrentVal = (int)Modbus.Utility.Convert.GetWord(maskPo, 0);
            for (int i = 0; i < 6; i++)
            {
                if (maskEdit[i])
                {
                    if (maskVal[i] == false)
                        resCurrentVal &= ~(1 << i);
                    else
                        resCurrentVal |= (1 << i);
                }
            }
            ushort[] dataWrite = new ushort[] { (ushort)resCurrentVal };
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addrDo, dataWrite.Length, dataWrite);
        }

        /// <summary>
        /// установка состояния выходного реле
        /// </summary>
        /// <param name="numDo">номер реле</param>
        /// <param name="val">значние состояния</param>
        /// <returns></returns>
        public override void SetOscPoFlag(int numDo, bool val)
        {
            // The same whole-register write as SetPoFlag, but on register 0x0380.
            int addrDo = 0x0380;
            ushort[] dataWrite = new ushort[(int)((int)Math.Floor((double)(numDo / 16d)) == 0  ? 1d : Math.Floor((double)(numDo / 16))) ];
            if(val)
                dataWrite[numDo/16] = (ushort)(1 << numDo%16);
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrDo, dataWrite.Length, dataWrite);
        }

        /// <summary>
        /// установка состояния выходного реле
        /// </summary>
        /// <param name="maskEdit">маска изменяемых флагов</param>
        /// <param name="maskVal">значения флагов</param>
        /// <returns></returns>
        public override void SetOscPoFlags(bool[] maskEdit,bool[] maskVal)
        {
            // The same read-modify-write as SetPoFlags, but on register 0x0380, read through
            // GetMaskFlagOscPO. A failed read writes nothing.
            int addrDo = 0x0380;
            var maskPo = GetMaskFlagOscPO();
            if (maskPo == null) return;
            //считываем регистр
            int resCurrentVal = (int)Modbus.Utility.Convert.GetWord(maskPo, 0);
            for (int i = 0; i < 6; i++)
            {
                if (maskEdit[i])
                {
                    if (maskVal[i] == false)
                        resCurrentVal &= ~(1 << i);
                    else
                        resCurrentVal |= (1 << i);
                }
            }
            ushort[] dataWrite = new ushort[] { (ushort)resCurrentVal };
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addrDo, dataWrite.Length, dataWrite);
        }

        #region Работа с максиметрами
        /// <summary>
        /// Работа с максиметрами
        /// </summary>
        /// <param name="numMaxim"></param>
        /// <returns></returns>
        public override Maximetr GetMaximetr(int numMaxim)
        {
            // Each maximeter takes 8 registers (16 bytes) from 0x0168, so numMaxim 2 starts at
            // 0x0178.
            int addrDiod = (int)(0x0168+0+ numMaxim * 16 / 2);
            ushort cntReg = 8;  //количество регистров

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrDiod, cntReg, null);
            if (ret == null) return null;
            return new Maximetr(ret, 0);
            
        }

        /// <summary>
        /// Работа с максиметрами
        /// </summary>
        /// <returns></returns>
        public override List<Maximetr> GetMaximetrs()
        {
            var res = new List<Maximetr>();
            int startAdrr = 0x0168;
            // Reads 12 entries of 8 registers, 96 registers in one request. Entry i is parsed from
            // byte i * 16.
            int cnt = 12 * 1 * 16 / 2;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAdrr, cnt, null);
            if (ret == null) return null;
            for (int i = 0; i < (12); i++)
            {
                var resData = new Maximetr(ret, i * (16));
                res.Add(resData);
            }
            return res;

        }

        #endregion
        #region входные аналоговые сигналы
        public override float GetAOSAdc(int numAos)
        {
            // Two registers per input from 0x0200. The bytes of each register are swapped before
            // BitConverter.ToSingle, so reply bytes A B C D are converted as B A D C. A missing
            // reply gives 0.0.
            int addrAOS = (int)(0x0200 + numAos *0x0004 /2);
            ushort cntData = 2;

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrAOS, cntData, null);
            if (ret == null) return (0.0f);
            for (int i = 0; i < cntData; i++)
            {
                int currIdx = i * 2;
                byte c = ret[currIdx];
                ret[currIdx] = ret[currIdx + 1];
                ret[currIdx + 1] = c;
            }

            return BitConverter.ToSingle(ret, 0);
        }

        public override float[] GetAOSAdc()
        {
            // Makes one request per input, so a failure shows as 0.0 in that input's slot and does
            // not stop the rest.
            var resArr = new float[COUNT_ADC];

            for (int i = 0; i < COUNT_ADC; i++)
                resArr[i] = GetAOSAdc(i);
            return resArr;
        }
        public override float GetAOSSecondary(int numAos,int baseAddr)
        {
            // Two registers per value from baseAddr, so numAos 3 reads baseAddr + 6. Decoding uses
            // Convert.GetFloat instead of the byte swap in GetAOSAdc.
            int addrAOS = baseAddr + numAos * 4 / 2;
            ushort cntData = 2;

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrAOS, cntData, null);
            if (ret == null) return (0.0f);
            return Utility.Convert.GetFloat(ret, 0);
        }
        /// <summary>
        /// аналоговые измеряемые секундные значения
        /// </summary>
        /// <returns>Аналоговый сигнал</returns>
        public override float[] GetAOSSecondary()
        {
            // The 44 registers from 0x0980 hold 22 floats, one per sensor slot.
            int addrAos = 0x0980;
            var resArr = new float[MAX_COUNT_SENSORS];
            int cntData = (int)LengthOneSetting;

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrAos, cntData, null);
            if (ret == null) return null;
            for (int i = 0; i < MAX_COUNT_SENSORS; i++)
            {
                resArr[i] = (float)Modbus.Utility.Convert.GetFloat(ret, i * 4);
            }
            return resArr;
        }

        public override float[] GetAOSSecondaryAkk()
        {
            // Reads 200 registers from 0x09C0, which hold 100 floats.
            int addrAos = 0x09C0;
            var resArr = new float[100];
            int cntData = 100 * 2;

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrAos, cntData, null);
            if (ret == null) return null;
            for (int i = 0; i < 100; i++)
            {
                resArr[i] = (float)Modbus.Utility.Convert.GetFloat(ret, i * 4);
            }
            return resArr;
        }
        public override float GetAOSSecondaryAkk(int numSign)
        {
            // Reads one float of the block that GetAOSSecondaryAkk reads, so numSign 5 reads
            // 0x09CA.
            int addrAOS = 0x09C0 + numSign * 4 / 2;
            ushort cntData = 2;

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrAOS, cntData, null);
            if (ret == null) return (0.0f);
            return Utility.Convert.GetFloat(ret, 0);
        }

        public override float[] GetAOSSecondarySensor()
        {
            // Reads 210 registers from 0x0B00, which hold 105 floats.
            int addrAos = 0x0B00;
            var resArr = new float[105];
            int cntData = 105*2;

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrAos, cntData, null);
            if (ret == null) return null;
            for (int i = 0; i < 105; i++)
            {
                resArr[i] = (float)Modbus.Utility.Convert.GetFloat(ret, i * 4);
            }
            return resArr;
        }
        #endregion

        #region Статусы блоков блоков
        public override bool[] GetBOS()
        {
            var resArr = new bool[COUNT_BOS];
            // Reads one register at 0x0134 and takes the 11 flags straight from the reply bytes,
            // without GetByteModbus.
            int addrBOS = ADDR_DO + 4;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrBOS, (int)Math.Ceiling((double)COUNT_BOS / 16), null);
            if (ret == null) return null;
            for (int i = 0; i < COUNT_BOS; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }

            return resArr;
        }
        #endregion
        #region Статусы блоков блоков
        public override bool[] GetBIS()
        {
            var resArr = new bool[COUNT_BIS];
            // Two registers from 0x0137 give the 24 flags, read from the raw reply bytes as in
            // GetBOS.
            int addrBIS = ADDR_DO + 7;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrBIS, (int)Math.Ceiling((double)COUNT_BIS / 16), null);
            if (ret == null) return null;
            for (int i = 0; i < COUNT_BIS; i++)
            {
                int idxByte = i / 8;
                resArr[i] = (ret[idxByte] & (1 << (i % 8))) > 0 ? true : false;
            }

            return resArr;
        }
        #endregion

        #region Калибровка
        /// <summary>
        /// The reply is read as integers or as floats depending on the device's current ADC-value
        /// mode, which costs one more request per call. A missing reply returns null.
        /// </summary>
        public override ChannelsData GetBasaChanelData(int idxChannels)
        {
            var res = new ChannelsData();
            // Six registers per channel from 0x2100, so channel 2 starts at 0x210C. The three
            // values sit at bytes 0, 4 and 8.
            int addrStart = BASA_DATA_CALIBR + idxChannels * LengthOneData;
            ushort cnt = (ushort)LengthOneData;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrStart, cnt, null);
            if (ret == null) return null;
            if (IsAdcValFCiC())
            {
                res.constVal = Modbus.Utility.Convert.GetDWord(ret, 0);
                res.AdcMinVal = Modbus.Utility.Convert.GetDWord(ret, 4);
                res.AdcMaxVal = Modbus.Utility.Convert.GetDWord(ret, 8);
            }
            else
            {
                res.constVal = Modbus.Utility.Convert.GetFloat(ret, 0);
                res.AdcMinVal = Modbus.Utility.Convert.GetFloat(ret, 4);
                res.AdcMaxVal = Modbus.Utility.Convert.GetFloat(ret, 8);
            }
            return res;
        }

        public override ChannelsSetting GetBasaChanelSettings(int idxChannels)
        {
            // Channel settings start 4 registers past each 44-register stride point, after the
            // date header that GetBasaDateCalibr reads, so channel 1 starts at 0x2040. The mode
            // from IsAdcValFCiC is handed to ChannelsSetting for decoding.
            int addrStart = BASA_SETTINGS_CALIBR + idxChannels * LengthOneSetting + 4;//LengthOneSetting - это для заголовка дата/время - 4*2
            ushort cntReg = LengthOneSetting;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrStart, cntReg, null);
            if (ret == null) return null;
            bool isAdcValFCiC = IsAdcValFCiC();
            return new ChannelsSetting(ret, 0, isAdcValFCiC);
        }

        public override DateTime GetBasaDateCalibr()
        {
            // Reads the 4 header registers at 0x2010 as one 64-bit count of seconds, as
            // GetDateTimeAkk does. It returns the default DateTime when no reply arrives.
            int addrStart = BASA_SETTINGS_CALIBR;
            ushort cntReg = (ushort)4;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrStart, cntReg, null);
            DateTime date = new DateTime();
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return date;
            }
            date = Modbus.Utility.Convert.FromUnixTimeSec(
                    Modbus.Utility.Convert.GetDDWordInd(Modbus.Utility.Convert.GetByteModbusInvert(ret),
                0));
            return date;
        }


        public override byte[] GetInformationSetnsor(int numSensor)
        {
            // Sensor entries start 12 registers apart from 0x1500, and each call reads 24
            // registers, so sensor 2 reads from 0x1518.
            int addrStartSensors = (int)(ADDR_BASE_SENSOR_INFORMATION + numSensor * 24 / 2);
            ushort cnt = 12 * 2;
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrStartSensors, cnt, null);
        }
        public override DateTime GetSensorDateCalibr(int idxSens)
        {
            // The address is the fixed header at 0x2210, and idxSens does not change it.
            int addrStart = SENSOR_SETTINGS_CALIBR;
            ushort cntReg = (ushort)4;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrStart, cntReg, null);
            DateTime date = new DateTime();
            if (ret == null)
            {
                Logger.Error("Не получено значение \'сброса теревоги\' дата/время");
                return date;
            }
            date = Modbus.Utility.Convert.FromUnixTimeSec(
                    Modbus.Utility.Convert.GetDDWordInd(Modbus.Utility.Convert.GetByteModbusInvert(ret),
                0));
            return date;
        }

        /// <summary>
        /// The address depends only on idxChannels; idxSensor is ignored. A missing reply returns
        /// null.
        /// </summary>
        public override ChannelsData GetChanelData(int idxSensor, int idxChannels)
        {
            var res = new ChannelsData();
            // Channel 1 reads from 0x2306. The three values are always decoded as floats.
            int addrStart = SENSOR_DATA_CALIBR + idxChannels * LengthOneData;
            ushort cnt = (ushort)LengthOneData;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrStart, cnt, null);
            if (ret == null) return null;
            res.constVal = Modbus.Utility.Convert.GetFloat(ret, 0);
            res.AdcMinVal = Modbus.Utility.Convert.GetFloat(ret, 4);
            res.AdcMaxVal = Modbus.Utility.Convert.GetFloat(ret, 8);
            return res;
        }

        public override ChannelsSetting GetChanelSettings(int idxSensor,int idxChannels)
        {
            // Uses the same layout as GetBasaChanelSettings, but at 0x2210. Decoding always uses
            // the float form, and idxSensor does not change the address.
            int addrStart = SENSOR_SETTINGS_CALIBR + idxChannels * LengthOneSetting + 4;//LengthOneSetting - это для заголовка дата/время - 4*2
            ushort cntReg = LengthOneSetting;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrStart, cntReg, null);
            if (ret == null) return null;
            bool isAdcValFCiC = false;
            return new ChannelsSetting(ret, 0, isAdcValFCiC);
        }

        /// <summary>
        /// Проверка режима работы ФиЦ
        /// </summary>
        /// <returns></returns>
        public override bool IsAdcValFCiC()
        {
            // Register 0x2000 equal to 1 selects the integer mode. Any other value, or no reply,
            // gives false, so a failed read makes callers use float decoding.
            int addrFCiCEnable = 0x2000;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrFCiCEnable, 1, null);
            if (ret == null) return false;
            if (Modbus.Utility.Convert.GetWord(ret, 0) == 1)
                return true;
            return false;
        }

        /// <summary>
        /// Установка режима работы ФиЦ
        /// </summary>
        /// <returns></returns>
        public override bool SetTypeValueFCiC(bool isAdcValue)
        {
            // 8192 is 0x2000, the register that IsAdcValFCiC reads. The method returns true
            // whatever the reply.
            int addrFCiCEnable = 8192;
            //задаём запись одного регистра
            ushort[] data = new ushort[1];
            data[0] = (ushort)(isAdcValue?1:0);
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrFCiCEnable, 1, data);
            return true;
        }

        /// <summary>
        /// Установка коэффициента смещения датчиков 
        /// </summary>
        /// <param name="idxChannel">Индекс канала</param>
        /// <param name="idxInterval">Индекс интервала чувствительность датчика\ синус\ др</param>
        /// <returns></returns>
        public override bool SetBasaKoefOffset(int idxChannel, int idxInterval, float val)
        {
            // Each interval holds two 2-register values, the offset at +0 and the transform at +2,
            // so channel 0, interval 1 writes its offset at 0x2018. In integer mode val is
            // truncated to int first, so 2.7 is sent as 2. Otherwise it is sent as a float.
            int addrStart = BASA_SETTINGS_CALIBR + idxChannel * LengthOneSetting + 4 + idxInterval * 4;
            ushort[] data = IsAdcValFCiC() ? (ushort[])Modbus.Utility.Convert.GetDWord((int)val) : (ushort[])Modbus.Utility.Convert.GetDWord(val);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addrStart, data.Length, data);
            return ret != null;
        }

        /// <summary>
        /// Установка коэффициента преобразования датчиков 
        /// </summary>
        /// <param name="idxChannel">Индекс канала</param>
        /// <param name="idxInterval">Индекс интервала чувствительность датчика\ синус\ др</param>
        /// <returns></returns>
        public override bool SetBasaKoefTransform(int idxChannel, int idxInterval, float val)
        {
            // Writes two registers after the offset of the same interval, so channel 0, interval 1
            // writes 0x201A. The value is always sent as a float, even in integer mode.
            int addrStart = BASA_SETTINGS_CALIBR + idxChannel * LengthOneSetting + 4 + idxInterval * 4 + 2;
            ushort[] data = Modbus.Utility.Convert.GetDWord(val);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addrStart, data.Length, data);
            return ret != null;
        }
        /// <summary>
        /// Установка команды для калибровки интервалов
        /// </summary>
        /// <param name="command">Команда</param>
        /// <returns></returns>
        public override bool SetCommandSens(ushort command)
        {
            // 8706 is 0x2202. GetSostCommand reads 0x2203 and SetIdxCurSens writes 0x2201.
            int addrStart = 8706;
            ushort[] data = new ushort[]{ command};
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addrStart, data.Length, data);
            return ret != null;
        }

        /// <summary>
        /// Установка обрабатываемого датчика
        /// </summary>
        /// <param name="idxSens">Индекс датчика</param>
        /// <returns></returns>
        public override bool SetIdxCurSens(ushort idxSens)
        {
            // Writes register 0x2201. Any reply counts as success.
            int addrStart = 8705;
            ushort[] data = new ushort[] { idxSens };
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addrStart, data.Length, data);
            return ret != null;
        }


        /// <summary>
        /// считывание состояния выполнения калибровки
        /// </summary>
        /// <returns></returns>
        public override ushort? GetSostCommand()
        {
            // Returns the word at 0x2203, or null when no reply arrives.
            ushort? res = null;
            int addrStart = 8707;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrStart, 0x0001, null);
            if (ret == null)
                return res;
            res = (ushort)Convert.GetWord(ret, 0);
            return res;
        }
        /// <summary>
        /// Установка коэффициента смещения датчиков 
        /// </summary>
        /// <param name="idxChannel">Индекс канала</param>
        /// <param name="idxInterval">Индекс интервала вчисления</param>
        /// <returns></returns>
        public override bool SetSensKoefOffset(int idxSens,int idxChannel, int idxInterval, float val)
        {
            // Uses the same offset layout as SetBasaKoefOffset, but at 0x2210, and always sends a
            // float. idxSens does not enter the address.
            int addrStart = SENSOR_SETTINGS_CALIBR + idxChannel * LengthOneSetting + idxInterval * 4 + 4;
            ushort[] data = (ushort[])Modbus.Utility.Convert.GetDWord(val);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addrStart, data.Length, data);
            return ret != null;
        }

        /// <summary>
        /// Установка коэффициента преобразования датчиков 
        /// </summary>
        /// <param name="idxChannel">Индекс канала</param>
        /// <param name="idxInterval">Индекс интервала вчисления</param>
        /// <returns></returns>
        public override bool SetSensKoefTransform(int idxSens, int idxChannel, int idxInterval, float val)
        {
            int addrStart = SENSOR_SETTINGS_CALIBR + idxChannel * LengthOneSetting + idxInterval * 4 + 4+2;
            ushort[] data = (ushort[])Modbus.Utility.Convert.GetDWord(val);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)addrStart, data.Length, data);
            return ret != null;
        }
        #endregion


        /// <summary>
        /// коеффициент гамоники
        /// </summary>
        /// <param name="numAos">Номер входного аналогового сигнала</param>
        /// <returns></returns>
        public override float GetKoefGarmonic(int numAos)
        {
            // Reads a float two registers into the 44-register block of input numAos, counted from
            // 0x14E0, so input 1 reads 0x150E. A missing reply gives 0.0.
            int numReg = StartAddrAosSettings+ numAos * LengthOneSetting+2;
            const int regCount = 2;
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(numReg), regCount, null);
            float val = 0.0f;
            if (ret != null)
                val = (float)Modbus.Utility.Convert.GetFloat(ret, 0);
            return val;
        }
        /// <summary>
        /// обновление прошивки ПО ip-модуля
        /// </summary>
        /// <returns></returns>
        public override bool UpdatePO()
        {
            // Sends user function 65 request 3 with a single 0 byte. Any reply counts as success.
            // RebootToBootloader uses request 3 with no payload.
            ushort addr = 3;
            byte[] data = new byte[1];
            data[0] = 0;
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, 1, data) != null;
        }

        /// <summary>
        /// чтение настроек USB устройства
        /// </summary>
        /// <returns></returns>
        public override byte[] GetSettingsUsb()
        {
            // Sends user function 65 request 250 with the byte 1 and returns the raw reply, or
            // null.
            ushort addr = 250;
            byte[] data = new byte[1];
            data[0] = 1;
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, 1, data);
        }

        /// <summary>
        /// запись настроек RS485 USB устройства
        /// </summary>
        /// <returns></returns>
        public override byte[] SetSettingsRs485Usb(byte[] settings)
        {
            // Request 251 carries the settings bytes unchanged.
            ushort addr = 251;
            
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, settings.Length, settings);
        }

        /// <summary>
        /// запрос работает ли прошивка (SOFT) а не BLE
        /// </summary>
        /// <returns></returns>
        public override bool checkIsFirmware()
        {
            ushort addr = (ushort)0x0100;
            // Reads 64 registers from 0x0100 with the transport's default wait. Any reply counts
            // as running firmware.
            var resp = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 0x40);
            return resp != null;
        }

        /// <summary>
        /// запрос работает ли прошивка (SOFT) а не BLE
        /// </summary>
        /// <returns></returns>
        public override bool checkIsFirmwareForTest(int timeWaitResponse_ms)
        {
            ushort addr = (ushort)0x0100;
            // The same request, with the caller's wait in milliseconds.
            var resp = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, addr, 0x40, null, timeWaitResponse_ms);
            return resp != null;
        }
        #region Тестирование
        /// <summary>
        /// Проверка сторожевого таймера
        /// </summary>
        /// <returns>результат записи</returns>
        public override bool SetTestWd()
        {
            // Writes 0x8000 to register 295. GetSostTestWd reads the same register.
            ushort val = 0x8000;
            ushort addrTestKn = 295;
            var resp = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER,
                addrTestKn, 1, new ushort[] { val });
            return resp != null;
        }

        /// <summary>
        /// Состояние проверки сторожевого таймера
        /// </summary>
        /// <returns>ответ устройства</returns>
        public override byte[] GetSostTestWd()
        {
            ushort addrTestWd = 295;

            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS,
                addrTestWd, 1, null); ;
        }

        /// <summary>
        /// Запуск проверки клавиатуры
        /// </summary>
        /// <returns>результат записи</returns>
        public override bool SetTestKeyboard(byte timeoutTest = 0)
        {
            // The low byte 1 starts the test and the high byte carries the timeout, so timeoutTest
            // 5 writes 0x0501 to register 293. GetSostTestKb reads register 292.
            ushort val = 1;
            val = (ushort)(val | (timeoutTest << 8));
            ushort addrTestKn = 293;
            var resp = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER,
                addrTestKn, 1, new ushort[] { val });
            return resp != null;
        }

        /// <summary>
        /// Состояние проверки клавиатуры
        /// </summary>
        /// <returns>ответ устройства</returns>
        public override byte[] GetSostTestKb()
        {
            ushort addrTestKn = 292;

            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS,
                addrTestKn, 1, null); 
        }
        public override byte[] get4toto()
        {
            // Reads one register at 0x1000 and returns the raw bytes.
            ushort addrTestKn = 0x1000;

            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS,
                addrTestKn, 1, null);
        }
        #endregion


        #endregion

        /// <summary>
        /// получение информации об устройстве
        /// </summary>
        /// <returns></returns>
        public override byte[] GetDevInfo(byte[] listParam)
        {
            // Sends user function 65 request 254 with the caller's parameter bytes and a wait of
            // 10000.
            ushort addr = (ushort)(254);
            
            return  modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, listParam.Length, listParam,10000);
        }
        
        

        /// <summary>
        /// перевод устройства в загрузчик прошивки
        /// </summary>
        /// <returns></returns>
        public override bool RebootToBootloader()
        {
            // Request 3 with no payload. The method returns true whatever the reply.
            ushort addr = 3;
            modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, 0, null,10000);
           
            return true;
        }
        #region Работа со светодиодами
        /// <summary>
        /// Установка состояний светодиодо в один режим
        /// </summary>
        /// <param name="Sost">режим работы: 0-откл.,1-перемигивания,2, 3- горит-не горит по 0,5сек, 4-вкл</param>
        /// <returns></returns>
        public override bool SetSostDiods(int Sost) //
        {
            // Register 0x0122 holds three 2-bit fields, one per signal. Sost is copied into all
            // three, so Sost 1 writes 0x15.
            int addrDiod = 0x0120 + 2;
            ushort[] data = new ushort[1];
            data[0] = (ushort)(Sost |(Sost<<2) |(Sost<<4));
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrDiod, 1, data);
            return ret != null;
        }
        /// <summary>
        /// Установка состояния светодиода
        /// </summary>
        /// <param name="Sost">режим работы: 0-откл.,1-перемигивания,2, 3- горит-не горит по 0,5сек, 4-вкл</param>
        /// <param name="numSign">Номер сигнализации 0 (1P), 1 (2P), 2 (Р)</param>
        /// <returns></returns>
        public override bool SetSostDiod(int Sost,int numSign) //
        {
            // Only the field for numSign is set and the other fields are written as 0, so Sost 3
            // for numSign 2 writes 0x30.
            int addrDiod = 0x0120 + 2;
            ushort[] data = new ushort[1];
            data[0] = (ushort)((Sost) << (numSign*2));
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrDiod, 1, data);
            return ret != null;
        }
        /// <summary>
        /// Установка состояния блинкерса
        /// </summary>
        /// <param name="Sost"></param>
        /// <returns></returns>
        public override bool SetSostBlinkers(int Sost)
        {
            // With COUNT_BLINKERS at 0 the loop never runs, so 0 is written to 0x0120.
            int addrBlinker = 0x0120;
            ushort[] data = new ushort[1];
            for (int i = 0; i < COUNT_BLINKERS; i++)
                data[0] |= (ushort)(Sost << i);

            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrBlinker, 1, data);
            return ret != null;
        }
        /// <summary>
        /// Установка состояния блинкерса
        /// </summary>
        /// <param name="numBlinker">номер блинкера</param>
        /// <param name="Sost">режим работы: 0-откл.,1-перемигивания,2, 3- горит-не горит по 0,5сек, 4-вкл</param>
        /// <returns></returns>
        public override bool SetSostBlinkers(int numBlinker, int Sost)
        {
            // Shifts Sost by numBlinker, one bit position per blinker, and writes only that value
            // to 0x0120, so the other blinkers are written as 0.
            int addrBlinker = 0x0120;
            ushort[] data = new ushort[1];
            data[0] |= (ushort)(Sost << numBlinker);
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrBlinker, 1, data);
            return ret != null;
        }

        #endregion
        #region Файловый менеджер
        /// <summary>
        /// выполняет открытие файла с указанием режимом доступа к файлу
        /// открытие файла
        /// </summary>
        /// <param name="typeOpen">режим открытия</param>
        /// <param name="pathFile">путь (открывается всегда файл из памяти)</param>
        /// <returns>дескриптор открытого файла</returns>
        public override FileInfomations OpenFileInf(byte typeOpen, string pathFile)
        {
            // Wraps the open reply in FileInfomations. It returns null when OpenFile gets no
            // reply.
            byte[] buffer = OpenFile(typeOpen, pathFile);
            if (buffer == null) return null;
            return new FileInfomations(buffer);
        }

        /// <summary>
        /// выполняет открытие файла с указанием режимом доступа к файлу
        /// открытие файла
        /// </summary>
        /// <param name="typeOpen">режим открытия</param>
        /// <param name="pathFile">путь (открывается всегда файл из памяти)</param>
        /// <returns>дескриптор открытого файла</returns>
        public override FileInfomations OpenFileInfPack(byte typeOpen, string pathFile)
        {
            // The packed variant, which goes through OpenFilePack with its default pack type.
            byte[] buffer = OpenFilePack(typeOpen, pathFile);
            if (buffer == null) return null;
            return new FileInfomations(buffer);
        }
        #endregion


        /// <summary>
        /// выполняет общесистемный сброс
        /// </summary>
        /// <returns></returns>
        public override bool SjemAlarm()
        {
            // Writes 0xA081 to command register 1. Any reply counts as success.
            ushort[] data = new ushort[]{ 0xA081 };
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, data.Length, data)!=null;

        }

        /// <summary>
        /// выполняет пуск аварийного осциллографирования
        /// </summary>
        /// <returns></returns>
        public override bool PuskOscill()
        {
            // Writes 1 to register 2, not to command register 1.
            ushort[] data = new ushort[] { 1 };
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, 2, data.Length, data)!=null;

        }
        /// <summary>
        /// выполняет сброс статистики
        /// </summary>
        /// <returns></returns>
        public override bool ResetStatisctic()
        {
            ushort[] data = new ushort[] { 0x1FFF };
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, data.Length, data)!=null;
        }
        /// <summary>
        /// выполняет сброс статистики аккумулятора
        /// </summary>
        /// <returns></returns>
        public override bool ResetStatiscticAkk(ushort idxAkk)
        {
            // Adds the akk index to 0x2000, so idxAkk 3 sends 0x2003.
            ushort[] data = new ushort[] { (ushort)(0x2000+idxAkk) };
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, data.Length, data)!=null;
        }
        /// <summary>
        /// Функция – выполняет перезагрузку.
        /// </summary>
        /// <returns></returns>
        public override bool RestartDevice()
        {
            // Writes code 5 to register 1. Any reply counts as success.
            ushort addr = 1;
            ushort[] data = new ushort[] { (5) };
            return modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, data.Length, data)!=null;

        }
        /// <summary>
        /// Сохранение результатов калибровки
        /// </summary>
        /// <returns></returns>
        public override bool SaveTableCalibr()
        {
            ushort addr = 1;
            ushort[] data = new ushort[] { 0xA0B3 };
            // Waits up to 1500 ms and returns true whatever the reply.
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, data.Length, data, 1500);
            return true;

        }
        /// <summary>
        /// Возвращение заводских настроек каллибровки 
        /// </summary>
        /// <returns></returns>
        public override bool RecoveryFactoryTableCalibr()
        {
            ushort addr = 1;
            ushort[] data = new ushort[] { 0xA0B2 };
            // Same wait as SaveTableCalibr with code 0xA0B2. True is returned whatever the reply.
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, data.Length, data, 1500);
            return true;

        }
        /// <summary>
        /// Возврат к заводским настройкам
        /// </summary>
        /// <returns></returns>
        public override bool RecoveryDefaultUst()
        {
            ushort addr = 1;
            ushort[] data = new ushort[] { 0x0009 };
            // Code 9 here, and code 6 in DeleteAllOscill, go to register 1 with the reply ignored.
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, data.Length, data);
            return true;
        }
        /// <summary>
        /// Удаление всех файлов осциллограмм
        /// </summary>
        /// <returns></returns>
        public override bool DeleteAllOscill()
        {
            ushort addr = 1;
            ushort[] data = new ushort[] { 0x0006 };
            modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, data.Length, data);
            return true;
        }

        #region работа с осциллограммами
        public override  ushort? ReadCountOscill()
        {
            // Sends user function 65 request 21 with no payload. The first word of the reply is
            // the count, and the result is null when no reply arrives.
            ushort addr = 21;
            var dataRequest = modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, 0x00, null,10000);
            if (dataRequest == null) return null;
            ushort count = (ushort)Modbus.Utility.Convert.GetWord(dataRequest, 0);
            return count;
        }
        /// <summary>
        /// Получение списка осциллограмм
        /// </summary>
        /// <param name="count"></param>
        /// <param name="idxBaseOscil"></param>
        /// <returns></returns>
        public override List<OscillInfomations> GetOscillsList(ushort count,ushort idxBaseOscil)
        {
            // Each pass asks request 22 for entries starting at idxBaseOscil + idxReadOscil,
            // sending that start and the full count as 2-byte values. It parses every whole
            // 19-byte entry in the reply and ends once count entries have been parsed. With count
            // 10, a 95-byte reply gives 5 entries and the next request starts 5 entries further
            // on.
            var resOscill = new List<OscillInfomations>();
            const int sizeOneItemList = 19;
            ushort addrReq = 22;
            ushort idxReadOscil = 0;
            //формируем запрос
            while (count > idxReadOscil)
            {
                ushort addr = (ushort)(idxBaseOscil + idxReadOscil);
                ushort cnt = count;
                byte[] idxBaseOscillB = Modbus.Utility.Convert.GetByte((ushort)addr);
                byte[] countOscillB = Modbus.Utility.Convert.GetByte((ushort)cnt);
                byte[] req = new byte[4];
                req[0] = idxBaseOscillB[0];
                req[1] = idxBaseOscillB[1];
                req[2] = countOscillB[0];
                req[3] = countOscillB[1];
                byte[] resData = modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addrReq, req.Length, req,10000);
                if (resData == null || resData.Length < sizeOneItemList) return null;
                // A reply that holds no whole 19-byte entry is treated as no reply.
                for (int i = 0; i < resData.Length / sizeOneItemList; i++)
                {
                    idxReadOscil++;
                    resOscill.Add(new OscillInfomations(resData, i * sizeOneItemList));
                }
            }
            return resOscill;
        }
        #endregion

        public override byte[] OpenFile(byte typeOpen, string pathFile)
        {
            ushort addr = 31;
            // The request is the open-mode byte, then the ASCII bytes of the path, then a closing
            // 0, so "/a" with mode 0 gives 4 bytes. SetFileConfiguration uses the first reply byte
            // as the file id.
            byte[] pathByte = System.Text.Encoding.ASCII.GetBytes(pathFile);
            byte[] req = new byte[1+pathByte.Length+1];
            byte[] dataWrite = new byte[] { typeOpen};
            Array.Copy(dataWrite, 0, req, 0, dataWrite.Length);
            Array.Copy(pathByte, 0, req, 1, pathByte.Length);
            req[req.Length - 1] = 0x00;
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, req.Length, req,10000);
        }
        public override byte[] CloseFile(byte id)
        {
            // Request 34 with the file id.
            ushort addr = 34;
            byte idLocal = id;
            byte[] data = new byte[] { idLocal };
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, data.Length, data,10000);
        }
        public override byte[] GetBlockFile(byte id, int offset, byte lenghtData)
        {
            ushort addr = 33;
            byte idLocal = id; int idLocal2 = offset; byte lenghtDataLocal = lenghtData;
            // Six bytes: the file id, the 4-byte offset from GetByte, and the block length.
            var pack = new byte[6];
            pack[0] = idLocal;
            var offsetArr = Modbus.Utility.Convert.GetByte(idLocal2);
            Array.Copy(offsetArr, 0, pack, 1, offsetArr.Length);
            pack[5] = lenghtDataLocal;
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, pack.Length, pack,10000);
        }

        public override byte[] GetFile(FileInfomations inf)
        {
            // Reads blocks of at most 241 bytes until sizeFile bytes have arrived, so a 500-byte
            // file takes blocks of 241, 241 and 18. Block data starts at reply byte 5. Bytes 1 to
            // 4 are read as a double word whose value is not used. Any missing or empty block
            // reply returns null.
            var res = new byte[inf.sizeFile];
            int sizeFile = 0;
            while (sizeFile < inf.sizeFile)
            {
                byte sizeBlock = (inf.sizeFile - sizeFile) / 241 > 0 ? (byte)241 : (byte)((inf.sizeFile - sizeFile) % 241);
                byte[] data = GetBlockFile(inf.id, sizeFile, sizeBlock);
                if (data == null || data.Length == 0) return null;
                Modbus.Utility.Convert.GetDWord(data, 1);

                Array.Copy(data, 5, res, sizeFile, sizeBlock);
                sizeFile += sizeBlock;
            }
            return res;
        }

        public override byte[] SetBlockFile(byte id, int offset, byte[] data, int lenghtData)
        {
            ushort addr = 32;
            // Request 32 carries the file id, the 4-byte offset, and then the first lenghtData
            // bytes of data.
            var dataSend = new byte[0x05 + lenghtData];
            byte idd = id;
            dataSend[0] = idd;
            Array.Copy(Modbus.Utility.Convert.GetByte(offset), 0, dataSend, 1, 4);
            Array.Copy(data, 0, dataSend, 5, lenghtData);
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, dataSend.Length, dataSend, 10000);
        }

        #region Файловый менеджер запакованный
        public override byte[] OpenFilePack(byte typeOpen, string pathFile, byte typePack = 1)
        {
            // Like OpenFile, but with a second header byte for the pack type, so the path starts
            // at byte 2.
            ushort addr = 42;
            byte[] pathByte = System.Text.Encoding.ASCII.GetBytes(pathFile);
            byte[] req = new byte[2 + pathByte.Length + 1];
            byte[] dataWrite = new byte[] { (byte)typeOpen, (byte)typePack };
            Array.Copy(dataWrite, 0, req, 0, dataWrite.Length);
            Array.Copy(pathByte, 0, req, 2, pathByte.Length);
            req[req.Length - 1] = 0x00;
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, req.Length, req, 10000);
        }
        public override byte[] CloseFilePack(byte id)
        {
            ushort addr = 45;
            byte idLocal = (byte)id;
            byte[] data = new byte[] { idLocal };
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, data.Length, data, 10000);
        }
        public override byte[] GetBlockFilePack(byte id, int offset, byte lenghtData)
        {
            ushort addr = 44;
            byte idLocal = (byte)id; 
            int idLocal2 = (int)offset; 
            byte lenghtDataLocal = (byte)lenghtData;
            // Five bytes, id and offset only; lenghtData is not sent. The first try uses a wait of
            // 1000 with 30 as the last argument. Only a missing reply leads to one more try with a
            // wait of 10000.
            var pack = new byte[5];
            pack[0] = idLocal;
            var offsetArr = Modbus.Utility.Convert.GetByte(idLocal2);
            Array.Copy(offsetArr, 0, pack, 1, offsetArr.Length);
            var res = modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, pack.Length, pack , 1000, 30);
            if (res == null)
            {
                res = modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, pack.Length, pack, 10000);
            }
            return res;
        }
        public override byte[] GetFilePack(FileInfomations inf)
        {
            const int PACK_SIZE = 241;
            // Uses the same 241-byte stepping as GetFile, but a reply of exactly 9 bytes also ends
            // the loop after its block is copied.
            var res = new byte[inf.sizeFile];
            int sizeFile = 0;
            bool isLastPack = false;
            while ((!isLastPack) && (sizeFile < inf.sizeFile))
            {
                byte sizeBlock =  (inf.sizeFile - sizeFile) / PACK_SIZE > 0 ? (byte)PACK_SIZE : (byte)((inf.sizeFile - sizeFile) % PACK_SIZE);
                byte[] data = GetBlockFilePack(inf.id, (int)sizeFile, (byte)sizeBlock);
                if (data == null || data.Length == 0) return null;
                Modbus.Utility.Convert.GetDWord(data, 1);
                Modbus.Utility.Convert.GetDWord(data, 5);

                if (data.Length == 9)
                {
                    isLastPack = true;
                }
                Array.Copy(data, 5, res, sizeFile, sizeBlock);
                sizeFile += sizeBlock;
            }
            return res;
        }

        public override byte[] SetBlockFilePack(byte id, int offset, byte[] data, int lenghtData)
        {
            ushort addr = 43;
            // Request 43 uses the same id, offset and data layout as SetBlockFile.
            var dataSend = new byte[5 + lenghtData];
            byte idd = (byte)id;
            dataSend[0] = (byte)idd;
            Array.Copy(Modbus.Utility.Convert.GetByte((int)offset),
                0, dataSend, 1, 4);
            Array.Copy(data,0, dataSend, 5, lenghtData);
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, dataSend.Length, dataSend, 10000);
        }
        #endregion
        /// <summary>
        /// устанавливает файл конфигурации и запускает его на выполнение
        /// </summary>
        /// <param name="fileFk">поток открытого файла</param>
        /// <returns>результат выполнения операции</returns>
        public override bool SetFileConfiguration(FileStream fileFk)
        {
            //настройка режима записи файла
            byte[] dataModbusRead = OpenFile(0, @"/PRJ/project.bin");
            // The first reply byte is the file id, used for every block and for CloseFile.
            if (dataModbusRead == null || dataModbusRead.Length == 0) return false;
            //подготавливаем буфер для пересылки
            var buffWrite = new byte[0xEB];
            // Sends 235-byte (0xEB) chunks, so a 600-byte file goes as 235, 235 and 130. Each
            // chunk gets up to three tries at the same offset. A third failure returns false at
            // once, without CloseFile or ApplyFileConfig.
            int sizeWriteLocal = 0;
            //цикл работает пока конец файла не будет достигнут
            while (sizeWriteLocal < fileFk.Length)
            {
                //чтение порции данных из файла настроек на прибор
                int resReadLocal = fileFk.Read(buffWrite, 0, 0xEB);
                //цикл пересылки одной порции данных
                //3 попытки записи
                for (int SendTryCur = 1, cou = 3; SendTryCur <= cou; SendTryCur++)
                {
                    //запись данных
                    byte[] resRead = SetBlockFile( dataModbusRead[0], (int)sizeWriteLocal, buffWrite, resReadLocal);
                    //если неудачно и попытка последняя, то выходим с ошибкой
                    if (resRead == null)
                    {
                        if (SendTryCur == cou)
                            return false;
                    }
                    else
                        //если удачно то следующий порция данных
                        break;
                }
                //если передача порции конфигурации прошла успешно, то смещение на порцию дальше
                sizeWriteLocal += resReadLocal;
            }
            // Closing and applying run only after every chunk has been accepted. Their replies are
            // not checked, so true reports only that the transfer went through.
            CloseFile(dataModbusRead[0]);
            //в этом месте файл конфигурации передан
            //теперь применяем файл конфигурации
            ApplyFileConfig(0);
            return true;
        }

        /// <summary>
        /// устанавливает файл конфигурации и запускает его на выполнение
        /// </summary>
        /// <param name="fileFk">данные файла конфигурации</param>
        /// <returns>результат выполнения операции</returns>
        public override bool SetFileConfiguration(byte[] fileFk)
        {
            //настройка режима записи файла
            MemoryStream fileFk2 = new MemoryStream(fileFk);
            // Does the same transfer as the FileStream overload, reading through a MemoryStream
            // over the array.
            byte[] dataModbusRead = OpenFile(0, @"/PRJ/project.bin");
            if (dataModbusRead == null || dataModbusRead.Length == 0) return false;
            //подготавливаем буфер для пересылки
            var buffWrite = new byte[0xEB];
            int sizeWriteLocal = 0;
            //цикл работает пока конец файла не будет достигнут
            while (sizeWriteLocal < fileFk.Length)
            {
                //чтение порции данных из файла настроек на прибор
                int resReadLocal = fileFk2.Read(buffWrite, 0, 0xEB);
                //цикл пересылки одной порции данных
                //3 попытки записи
                for (int SendTryCur = 1, cou = 3; SendTryCur <= cou; SendTryCur++)
                {
                    //запись данных
                    byte[] resRead = SetBlockFile(dataModbusRead[0], sizeWriteLocal, buffWrite, resReadLocal);
                    //если неудачно и попытка последняя, то выходим с ошибкой
                    if (resRead == null)
                    {
                        if (SendTryCur == cou)
                            return false;
                    }
                    else
                        //если удачно то следующий порция данных
                        break;
                }
                //если передача порции конфигурации прошла успешно, то смещение на порцию дальше
                sizeWriteLocal += resReadLocal;
            }
            CloseFile(dataModbusRead[0]);
            //в этом месте файл конфигурации передан
            //теперь применяем файл конфигурации
            ApplyFileConfig(0);
            return true;
        }
        #region применение файла конфигурации
        public override byte[] ApplyFileConfig(byte typeApply = 0)
        {

            // Request 36 with the apply-type byte. Both SetFileConfiguration overloads pass 0.
            ushort addr = 36;
            byte[] data = new byte[1];
            data[0] = typeApply;
            return modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, data.Length, data);
        }
        #endregion

        /// <summary>
        /// получение информации об журнале(журналах)
        /// </summary>
        /// <param name="typeJounal">тип журнала</param>
        /// <returns></returns>
        public override JournalListInformation GetJournal(ushort typeJounal)
        {
            // Returns a new empty event list without asking the device. typeJounal is not used.
            return new JournalListInformation(JournalListInformation.TypeJournal.Event);
        }

        public override JournalListInformation GetJournalAppend(ref JournalListInformation journalList)
        {
            // res is the caller's own object, so records are appended to journalList in place.
            // Journal type 1 is queried and reading starts at the current list count, so a device
            // count of 50 with 20 records already held asks for 30 records from index 20.
            JournalListInformation res = journalList;
            var typeJureach = res.JournalType;
            //Читаем информацию по журналу
            JournalInformation journalInformations = GetJournalInformation(1);
            if (journalInformations == null)
                return null;
            // The count is unsigned, so if the list already holds more records than the device
            // reports, nothing is read.
            uint countReadRecord = journalInformations.RecordCount > (uint)res.JournalList.Count() ? journalInformations.RecordCount - (uint)res.JournalList.Count() : 0;
            uint idxCurRead = (uint)res.JournalList.Count();
            // Any exception during reading is swallowed, and the list built so far is returned.
            try
            {
                while (countReadRecord > 0)
                {
                    // A missing or empty reply returns null, even if earlier passes already added
                    // records to the list.
                    byte[] readData = GetRecordsJournalSignalization((int)idxCurRead, (int)countReadRecord);
                    if (readData == null || readData.Length == 0)
                        return null;
                    // AddData sets the newRecond fields that steer the loop. The count just read
                    // is subtracted, and an error flag, a stack index below the read position, or
                    // zero records added all stop the loop.
                    res.AddData(readData, 0);
                    //прибавляем новые записи
                    if (res.newRecondCont > countReadRecord)
                        countReadRecord = 0;
                    else
                        countReadRecord -= res.newRecondCont;
                    if ((res.isNewRecondError))
                        countReadRecord = 0;
                    if ((res.newRecondIdStackIndex < idxCurRead))
                        countReadRecord =0;
                    if (res.newRecondContAdd==0)
                        countReadRecord = 0;
                    //смещаем 
                    idxCurRead += res.newRecondCont>1? res.newRecondCont-1 : 1;
                }
            }
            catch(Exception)
            {

            }
            return res;
        }

        /// <summary>
        /// Получение записей журнала сигнализации
        /// </summary>
        /// <param name="NumRecord"></param>
        /// <param name="countRecord"></param>
        /// <returns></returns>
        public override byte[] GetRecordsJournalSignalization(int NumRecord,int countRecord)
        {
            // Request 25 takes nine bytes: journal type 1, then the record number and the record
            // count as 4-byte values from GetByte. Replies shorter than 5 bytes give null.
            // Otherwise the first 8 bytes of the reply are dropped and the rest is returned.
            ushort addr = 25;
            byte[] req = new byte[4 + 4 + 1];
            int pos = 0;
            //тип журнала
            req[pos] = (byte)1;
            pos += 1;

            //номер записи
            var NumRecordArr = Modbus.Utility.Convert.GetByte(NumRecord);
            Buffer.BlockCopy(NumRecordArr, 0, req, pos, NumRecordArr.Length);
            pos += 4;

            var countRecordArr = Modbus.Utility.Convert.GetByte(countRecord);
            Buffer.BlockCopy(countRecordArr, 0, req, pos, countRecordArr.Length);
            pos += 4;
            var Resp = modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr,
            req.Length, req, 10000);
            if (Resp == null || Resp.Length < 5)
                return null;
            byte[] arr = new byte[Resp.Length - 8];
            Buffer.BlockCopy(Resp, 8, arr, 0, arr.Length);
            return arr;
        }
        /// <summary>
        /// Получение записей журнала аналоговых измерений
        /// </summary>
        /// <param name="NumRecord"></param>
        /// <param name="countRecord"></param>
        /// <returns></returns>
        public override byte[] GetRecordsJournalAnalogMeas(int NumRecord, int countRecord)
        {
            // The same request as GetRecordsJournalSignalization, with journal type 6.
            ushort addr = 25;
            byte[] req = new byte[4 + 4 + 1];
            int pos = 0;
            //тип журнала
            req[pos] = (byte)6;
            pos += 1;

            //номер записи
            var NumRecordArr = Modbus.Utility.Convert.GetByte(NumRecord);
            Buffer.BlockCopy(NumRecordArr, 0, req, pos, NumRecordArr.Length);
            pos += 4;

            var countRecordArr = Modbus.Utility.Convert.GetByte(countRecord);
            Buffer.BlockCopy(countRecordArr, 0, req, pos, countRecordArr.Length);
            pos += 4;
            var Resp = modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr,
            req.Length, req, 10000);
            if (Resp == null || Resp.Length < 5)
                return null;
            byte[] arr = new byte[Resp.Length - 8];
            Buffer.BlockCopy(Resp, 8, arr, 0, arr.Length);
            return arr;
           
        }


        /// <summary>
        /// Получение записей системного журнала
        /// </summary>
        /// <param name="NumRecord"></param>
        /// <param name="countRecord"></param>
        /// <returns></returns>
        public override byte[] GetRecordsJournalSystem(int NumRecord, int countRecord)
        {
            // The same request as GetRecordsJournalSignalization, with journal type 2.
            ushort addr = 25;
            byte[] req = new byte[4 + 4 + 1];
            int pos = 0;
            //тип журнала
            req[pos] = (byte)2;
            pos += 1;

            //номер записи
            var NumRecordArr = Modbus.Utility.Convert.GetByte(NumRecord);
            Buffer.BlockCopy(NumRecordArr, 0, req, pos, NumRecordArr.Length);
            pos += 4;

            var countRecordArr = Modbus.Utility.Convert.GetByte(countRecord);
            Buffer.BlockCopy(countRecordArr, 0, req, pos, countRecordArr.Length);
            pos += 4;
            var Resp = modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr,
            req.Length, req, 10000);
            if (Resp == null || Resp.Length < 5)
                return null;
            byte[] arr = new byte[Resp.Length - 8];
            Buffer.BlockCopy(Resp, 8, arr, 0, arr.Length);
            return arr;
         }

        
        public override JournalInformation GetJournalInformation(byte typeJournal)
        {
            // Request 23 with the journal type. The reply is parsed from byte 0.
            ushort addr = 23;
            byte[] data = new byte[] { typeJournal };
            var Resp = modbusTransport.SendRequest_fun65(IrisTransport.MB_Functions.MB_USER_FUNCTION_65, addr, data.Length, data, 10000);
            if (Resp == null) return null;
            return new JournalInformation(Resp, 0);
        }
        /// <summary>
        /// Получение количества неквитированных событий
        /// </summary>
        public override ushort GetCountActualEventsJSignalization()
        {
            // Reads register 281 (278 + 3) and returns the second reply byte. A missing reply
            // gives 0, the same as having no events.
            var ret = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, 278+3, 0x0001);
            if (ret == null)
                return 0x0000;
            return ret[1];
        }

        
        public override DevData GetDeviceData()
        {
            // Reads 64 registers from ADDR_ID_DEVICE and hands them, together with the active
            // transport and Modbus address, to GetDeviceDataFromBuff.
            byte[] buff = modbusTransport.SendRequest(IrisTransport.MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)ADDR_ID_DEVICE, 64);
            return GetDeviceDataFromBuff(buff, modbusTransport.SerialPortActive, modbusTransport.AddrMb);
        }

        
        public override DevData GetDeviceDataFromBuff(byte[] buff, IrisTransport.ITransport transport, uint addrMb)
        {
            //проверкаданных
            VelralioDevData devData = null;
            // Needs a transport and at least 40 bytes (4*4*2 + 4 + 4), and returns null otherwise.
            // Port settings are copied only for a serial transport.
            if (buff != null && transport != null && buff.Length >= 4 * 4 * 2 + 4 + 4)
            {
                devData = new VelralioDevData();
                devData.Id = IdDevice;
                devData.Name = NAME_DEVICE;
                devData.AddrMb = addrMb;
                if ((IrisTransport.TransportType)transport.Type == IrisTransport.TransportType.Serial)
                {
                    devData.PortName = ((IrisTransport.SerialTransport)transport).serialPort.PortName;
                    devData.Baudrate = ((IrisTransport.SerialTransport)transport).serialPort.BaudRate;
                    devData.Parity = (int)((IrisTransport.SerialTransport)transport).serialPort.Parity;
                    devData.StopBit = (int)((IrisTransport.SerialTransport)transport).serialPort.StopBits;
                }
                // The serial number is the double word at byte 56 (4*4*2 + 6*4).
                devData.SerialNum = Modbus.Utility.Convert.GetDWord(buff, 4 * 4*2+6*4);
                
            }
            return devData;
        }
    }
}
