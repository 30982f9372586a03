/*
 * Turns calls on a single measuring device into Modbus requests sent through the inherited
 * modbusTransport, and decodes the replies. Holding-register reads are unpacked into bit arrays,
 * 32-bit floats, per-channel ADC records and a date. Setters build whole 16-bit register values
 * and write them. User function 65 with a sub-code in the address field carries interface
 * settings, device info, the bootloader reboot and a file transfer. The file transfer runs
 * OpenFile, then SetBlockFile once per block, then CloseFile, then ApplyFileConfig. The nested Ust
 * class keeps one static table of setting register addresses and limits, which every instance
 * shares through IvaUst.
 */
using System;
using System.IO;
using System.Text;
using Modbus.ModbusClient;
using Modbus.ModbusClient.MemoryMapDevice;
using Modbus.Utility;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// The COUNT_ values size the result arrays and bound the loops in the getters below. For
    /// example, COUNT_SIGN_DIAG sets how many self-diagnostic flags are produced, and COUNT_ADC
    /// sets how many channels the all-channel getters request one by one.
    /// </summary>
    public class MMLutik : MMBaseDevice
    {
        /// <summary>
        /// Channel n's data block starts at this address plus n * LengthOneData. For example,
        /// channel 2 starts at 0x1100 + 2 * 0x60 = 0x11C0.
        /// </summary>
        const int StartAddrAosData = 0x1100; //стартовый адрес данных всех каналов
        /// <summary>
        /// This is counted in registers, not bytes. GetAdcChanelData uses it both as the address
        /// step and as the register count it requests, so every read covers a channel's whole
        /// block.
        /// </summary>
        const int LengthOneData = 0x60; //длина данных одного канала АЦП

        /// <summary>
        /// Channel n's settings block starts at this address plus n * LengthOneSetting. For
        /// example, channel 1 starts at 0x14E0 + 0x80 = 0x1560. SetKoef, GetKoefGarmonic and
        /// SetKoefGarmonic all address registers inside this block.
        /// </summary>
        const int StartAddrAosSettings = 0x14E0; //стартовый адрес настроек всех каналов
        /// <summary>
        /// Counted in registers. GetAdcChanelSetting reads the full 0x80 registers but decodes only
        /// the first 8 bytes.
        /// </summary>
        const int LengthOneSetting = 0x80; //длина настроек одного канала АЦП

        /// <summary>
        /// Returns the one static Ust instance, so every MMLutik object shares the same settings
        /// table.
        /// </summary>
        public override IUst IvaUst => Ust.Instance;

        public MMLutik()
        {
            // Sets the inherited idDevice_ field to 0 for this device type.
            idDevice_ = 0;
        }

        /// <summary>
        /// Возвращает  имя устройства
        /// </summary>
        /// <returns></returns>
        public override String NAME_DEVICE => "Лютик";

        /// <summary>
        /// Возвращает  кол-во мигалок
        /// </summary>
        /// <returns></returns>
        public override int COUNT_BLINKERS => 7;

        /// <summary>
        /// Возвращает  кол-во АЦП
        /// </summary>
        /// <returns></returns>
        public override int COUNT_ADC => 12;

        /// <summary>
        /// Возвращает  кол-во ДВХ
        /// </summary>
        /// <returns></returns>
        public override int COUNT_DI => 4;

        /// <summary>
        /// Возвращает  кол-во ДВЫХ
        /// </summary>
        /// <returns></returns>
        public override int COUNT_DO => 4;

        /// <summary>
        /// Возвращает  кол-во БОС
        /// </summary>
        /// <returns></returns>
        public override int COUNT_BOS => 11;

        /// <summary>
        /// Возвращает  кол-во Диодов
        /// </summary>
        /// <returns></returns>
        public override int COUNT_DIODS => 6;

        /// <summary>
        /// Возвращает  кол-во БИС
        /// </summary>
        /// <returns></returns>
        public override int COUNT_BIS => 24;

        /// <summary>
        /// Возвращает  кол-во сигналов самодиагностики
        /// </summary>
        /// <returns></returns>
        public override int COUNT_SIGN_DIAG => 17;


        /// <summary>
        /// получить из устройства системное время/дату
        /// </summary>
        /// <returns></returns>
        public override DateTime GetDateTime()
        {
            // Reads 8 registers starting at 0x0108, which gives 16 data bytes. The decoding below
            // reads indexes 0 to 15.
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0108, 8);
            // With no reply the result is new DateTime(), which equals DateTime.MinValue, so
            // callers can't tell a failure apart from a real time.
            if (buf == null) return new DateTime();
            // The pointer starts at the last byte and moves back two bytes per field. Each pair is
            // read high byte first. So the year sits in the last register and the milliseconds in
            // the first: bytes 14–15 hold the year, 12–13 the month, 10–11 the day, 6–7 the hour,
            // and so on down to 0–1.
            int iLocalPointer = 15;
            ushort year = (ushort)(((ushort)(buf[iLocalPointer - 1]) << 8) | buf[iLocalPointer]);
            iLocalPointer -= 2;
            ushort month = (ushort)(((ushort)(buf[iLocalPointer - 1]) << 8) | buf[iLocalPointer]);
            iLocalPointer -= 2;
            ushort day = (ushort)(((ushort)(buf[iLocalPointer - 1]) << 8) | buf[iLocalPointer]);
            iLocalPointer -= 2;
            // Bytes 8 and 9 are read as two separate bytes into sys and sla. Neither value goes
            // into the returned DateTime.
            byte sys = buf[iLocalPointer - 1];
            byte sla = buf[iLocalPointer];
            iLocalPointer -= 2;
            ushort hour = (ushort)(((ushort)(buf[iLocalPointer - 1]) << 8) | buf[iLocalPointer]);
            iLocalPointer -= 2;
            ushort minute = (ushort)(((ushort)(buf[iLocalPointer - 1]) << 8) | buf[iLocalPointer]);
            iLocalPointer -= 2;
            ushort seconds = (ushort)(((ushort)(buf[iLocalPointer - 1]) << 8) | buf[iLocalPointer]);
            iLocalPointer -= 2;
            ushort milliseconds = (ushort)(((ushort)(buf[iLocalPointer - 1]) << 8) | buf[iLocalPointer]);
            // The DateTime constructor throws ArgumentOutOfRangeException when a decoded field is
            // out of range, for example month 0 or minute 60.
            return new DateTime(year, month, day, hour, minute, seconds, milliseconds);
        }

        /// <summary>
        /// Получить сигналы самодиагностики
        /// </summary>
        public override bool[] GetSignalssSelfDiagnostic()
        {
            ushort startAddr = 0x0390;
            // Requests two registers, which is four bytes or 32 raw bits. Only the first 22 raw
            // bits are visited: 17 flags plus 5 skipped positions.
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 2);
            if (buf == null) return null;
            bool[] state = new bool[COUNT_SIGN_DIAG];
            // i indexes the output and j indexes the raw bit. They start together and drift apart
            // by one for each skipped position.
            int j = 0;
            for (int i = 0; i < COUNT_SIGN_DIAG; i++, j++)
            {
                int numByte = j / 8;
                // Swaps each byte pair (0↔1, 2↔3) because every register arrives high byte first.
                // Raw bit j therefore counts from the low byte of the first register. For example,
                // j = 0..7 come from buf[1] and j = 8..15 from buf[0].
                numByte = (numByte % 2 == 1) ? numByte - 1 : numByte + 1;
                // For a skipped position, i-- cancels the loop's own i++, so the same output slot
                // is filled by the next raw bit while j still advances. Example: j = 12 lands in i
                // = 7, because five positions were skipped before it, and comes from buf[0] bit 4.
                if (j == 3 || j == 4 || j == 9 || j == 10 || j == 11)
                {
                    //скипаем эти сигналы т.к. их не существует
                    i--;
                    continue;
                }
                // When all 17 flags are filled, j has reached 21, and it came from buf[3] bit 5.
                // Only buf[1], buf[0] and buf[3] are ever read.
                state[i] = ((buf[numByte] & (0x01 << j % 8)) > 0) ? true : false;
            }
            return state;
        }

        /// <summary>
        /// Возвращает состояния ДВХ
        ///  ДВХ 1-4
        /// </summary>
        public override bool[] GetDI()
        {
            bool[] state = new bool[COUNT_DI];
            int addrDi = 0x130;
            // Math.Ceiling(4 / 16.0) = 1, so a single register is requested.
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrDi, (int)Math.Ceiling(((double)COUNT_DI) / 16));
            if (buf == null) return null;
            for (int i = 0; i < COUNT_DI; i++)
            {
                // Only buf[1] is tested, which is the low byte of the big-endian register. Bit i
                // gives input i. For example, the register value 0x0005 marks inputs 0 and 2 as
                // on.
                state[i] = ((buf[1] & (0x01 << i)) > 0) ? true : false;
            }
            return state;
        }

        /// <summary>
        /// Возвращает состояния ДВЫХ
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDO()
        {
            bool[] state = new bool[COUNT_DO];
            int addrDo = 0x0134;
            // Reads one register from 0x0134, the same register SetDo writes.
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrDo, (int)Math.Ceiling(((double)COUNT_DO) / 16));
            if (buf == null) return null;
            for (int i = 0; i < COUNT_DO; i++)
            {
                // Register bytes arrive high byte first, so the byte pair is swapped as in
                // GetSignalssSelfDiagnostic: bits 0-7 are in buf[1], as SetDo writes them.
                int numByte = i / 8;
                numByte = (numByte % 2 == 1) ? numByte - 1 : numByte + 1;
                state[i] = ((buf[numByte] & (0x01 << i % 8)) > 0) ? true : false;
            }
            return state;
        }

        /// <summary>
        ///  Установка вкл/выкл ДВЫХ
        /// </summary>
        /// <param name="numDo"></param>
        /// <param name="val"></param>
        public override void SetDo(int numDo, bool val)
        {
            // numDo / 16 is already integer division before Math.Floor. For outputs 0 to 15 the
            // count is 0, so a one-element array is created.
            double count = Math.Floor(((double)(numDo / 16)));
            ushort[] data = new ushort[count == 0 ? 1 : (int)count];
            // The whole register is written. Only the chosen output's bit is set, so every other
            // output in that register is written as 0, and val == false writes 0 to all of them.
            // Example: numDo = 2, val = true gives 0x0004.
            if (val) data[numDo / 16] = (ushort)(0x01 << numDo % 16);
            // Uses the single-register write to 0x134, the register GetDO reads back. The reply is
            // not checked.
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x134, data.Length, data);
        }

        /// <summary>
        /// Получить состояние АИС выбранного числового значения
        ///  numAos от 0 до COUNT_ADC - 1
        /// </summary>
        /// <param name="numAos"></param>
        /// <returns></returns>
        public override float GetAOSAdc(int numAos)
        {
            int baseAddrAis = 0x021C;
            // The address moves 4 registers per channel, while each request reads 2 registers. For
            // example, numAos = 3 reads from 0x021C + 12 = 0x0228.
            int shift = (numAos * sizeof(float));
            int startAddr = baseAddrAis + shift;
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            // A missing reply gives 0, which looks the same as a measured zero.
            if (buf == null) return 0;
            // Runs twice and swaps the bytes inside each register: [a b c d] becomes [b a d c].
            for (int i = 0; i < (sizeof(float) / 2); i++)
            {
                int j = i * 2;
                byte tmpChar = buf[j];
                buf[j] = buf[j + 1];
                buf[j + 1] = tmpChar;
            }
            // BitConverter.ToSingle uses the host's byte order. On a little-endian host this makes
            // the first register the low 16 bits of the float.
            return BitConverter.ToSingle(buf, 0);
        }

        /// <summary>
        /// Получить состояние АИС всех числовых значений
        /// </summary>
        /// <returns></returns>
        public override float[] GetAOSAdc()
        {
            float[] data = new float[COUNT_ADC];
            // Sends one request per channel, 12 in all. A channel with no reply gets 0, and the
            // remaining channels are still read.
            for (int i = 0; i < COUNT_ADC; i++) data[i] = GetAOSAdc(i);
            return data;
        }

        /// <summary>
        /// Получить состояние оборудования аналоговых измерения вторичных
        /// </summary>
        /// <param name="numAos"></param>
        /// <returns></returns>
        public override float GetAOSSecondary(int numAos)
        {
            // Same layout and decoding as GetAOSAdc but from base 0x0260. For example, numAos = 1
            // reads from 0x0264.
            int baseAddrAis = 0x0260;
            int shift = (numAos * sizeof(float));
            int startAddr = baseAddrAis + shift;
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            if (buf == null) return 0;
            for (int i = 0; i < (sizeof(float) / 2); i++)
            {
                int j = i * 2;
                byte tmpChar = buf[j];
                buf[j] = buf[j + 1];
                buf[j + 1] = tmpChar;
            }
            return BitConverter.ToSingle(buf, 0);
        }

        /// <summary>
        /// Получить состояние оборудования аналоговых измерения вторичных
        /// </summary>
        /// <returns></returns>
        public override float[] GetAOSSecondary()
        {
            float[] data = new float[COUNT_ADC];
            // One request per channel. Failed channels read as 0.
            for (int i = 0; i < COUNT_ADC; i++) data[i] = GetAOSSecondary(i);
            return data;
        }

        /// <summary>
        /// Возвращает состояния БОС
        /// </summary>
        /// <returns></returns>
        public override bool[] GetBOS()
        {
            bool[] state = new bool[COUNT_BOS];
            int addrBos = 0x0134;
            // 11 bits fit in one register, so Math.Ceiling(11 / 16.0) = 1.
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrBos, (int)Math.Ceiling(((double)COUNT_BOS) / 16));
            if (buf == null) return null;
            for (int i = 0; i < COUNT_BOS; i++)
            {
                int numByte = i / 8;
                // Unlike GetDO, there is no byte swap here. Bits 0–7 come from buf[0], the first
                // byte received, and bits 8–10 from buf[1]. For example, i = 9 tests buf[1] bit 1.
                state[i] = ((buf[numByte] & (0x01 << i % 8)) > 0) ? true : false;
            }
            return state;
        }

        /// <summary>
        /// Получить состояния Диодов горения входных сигналов
        ///  numDiods от 0 до COUNT_DIODS - 1
        /// </summary>
        /// <returns></returns>
        public override bool[] GetDiods()
        {
            bool[] state = new bool[COUNT_DIODS];
            int addrDiods = 0x0135;
            // Reads one register at 0x0135. All 6 bits come from buf[0], the first byte received.
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrDiods, (int)Math.Ceiling(((double)COUNT_DIODS) / 16));
            if (buf == null) return null;
            for (int i = 0; i < COUNT_DIODS; i++)
            {
                int numByte = i / 8;
                state[i] = ((buf[numByte] & (0x01 << i % 8)) > 0) ? true : false;
            }
            return state;
        }

        /// <summary>
        /// Получить состояния БИС
        ///  numBis от 0 до COUNT_BIS - 1
        /// </summary>
        /// <returns></returns>
        public override bool[] GetBIS()
        {
            bool[] state = new bool[COUNT_BIS];
            int addrBis = 0x0137;
            // Math.Ceiling(24 / 16.0) = 2 registers, which is four bytes. Bits are taken from
            // buf[0] to buf[2] in received order with no swap. For example, i = 13 tests buf[1]
            // bit 5. buf[3] is never read.
            byte[] buf = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addrBis, (int)Math.Ceiling(((double)COUNT_BIS) / 16));
            if (buf == null) return null;
            for (int i = 0; i < COUNT_BIS; i++)
            {
                int numByte = i / 8;
                state[i] = ((buf[numByte] & (0x01 << i % 8)) > 0) ? true : false;
            }
            return state;
        }

        /// <summary>
        /// Получить настройки(константа, амплитуда, фаза) гармоник АЦП всех каналов АЦП
        /// </summary>
        /// <returns></returns>
        public override AdcChanelsData[] GetAdcChanelsData()
        {
            AdcChanelsData[] data = new AdcChanelsData[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                data[i] = new AdcChanelsData();
                // The object created just above is replaced by the returned one. A channel with no
                // reply yields an object holding default values, not null. Each channel costs one
                // request of 0x60 registers.
                data[i] = GetAdcChanelData(i);
            }
            return data;
        }

        /// <summary>
        /// Получить настройки(константа, амплитуда, фаза) основной гармоники АЦП всех каналов АЦП
        /// </summary>
        /// <returns></returns>
        public override AdcChanelsData GetAdcChanelData(int numAos)
        {
            AdcChanelsData tmpAos = new AdcChanelsData();
            // For example, numAos = 2 starts at 0x1100 + 0xC0 = 0x11C0.
            int startAddr = StartAddrAosData + (numAos * LengthOneData);
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, LengthOneData);
            // On a failed read the caller receives a fresh object with default values and nothing
            // else that marks the failure.
            if (data == null) return tmpAos;
            // The offsets are in bytes. 0 is constVal, 4 is curVal and 8 is ugol, which are
            // register pairs 0–1, 2–3 and 4–5 of the block.
            tmpAos.constVal = Convert.GetFloat(data, 0);
            Garmonica gar = new Garmonica();
            gar.curVal = Convert.GetFloat(data, 4);
            gar.ugol = Convert.GetFloat(data, 8);
            // Only garmonicas[0] is filled. Other harmonics are read one value at a time through
            // GetAdcChanelNumGarmonic.
            tmpAos.garmonicas[0] = gar;
            return tmpAos;
        }

        /// <summary>
        /// Установить коэффициенты числового значения
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool SetKoef(int numAos, float val)
        {
            // Writes at offset 0 of the channel's settings block, the same place
            // GetAdcChanelSetting decodes as OffsetAdc. For example, numAos = 1 writes at 0x1560.
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting));
            ushort[] data = Convert.GetDWord(val);
            // Any non-null reply counts as success.
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, data.Length, data) != null ? true : false;
        }

        /// <summary>
        /// Получить коэффициент гармоники выбранного канала
        /// </summary>
        /// <param name="numAos"></param>
        /// <returns></returns>
        public override float GetKoefGarmonic(int numAos)
        {
            // Offset 2 registers is bytes 4–7 of the settings block. GetAdcChanelSetting decodes
            // that slot as Ku1, and SetKoefGarmonic writes it when numGarmonic is 0. For example,
            // numAos = 1 reads 0x1562.
            int startAddr = StartAddrAosSettings + (numAos * LengthOneSetting) + 2;
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            float val = 0;
            // A failed read returns 0.
            if (data != null) val = Convert.GetFloat(data, 0);
            return val;
        }

        /// <summary>
        /// Установить коэффициент гармоники выбранного канала
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool SetKoefGarmonic(int numAos, float val, int numGarmonic = 0)
        {
            // Each harmonic coefficient takes 2 registers after the first slot. For example,
            // numAos = 0, numGarmonic = 3 gives 0x14E0 + 2 + 6 = 0x14E8.
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 2 + (numGarmonic * 2));
            ushort[] data = Convert.GetDWord(val);
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, data.Length, data) != null ? true : false;
        }

        /// <summary>
        /// Получить настройки(константа, амплитуда, фаза) гармоник АЦП всех каналов АЦП
        /// </summary>
        /// <returns></returns>
        public override AdcChanelsSettings[] GetAdcChanelsSettings()
        {
            AdcChanelsSettings[] data = new AdcChanelsSettings[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                data[i] = new AdcChanelsSettings();
                // Same pattern as GetAdcChanelsData: one full-block request per channel, and the
                // placeholder object is replaced by the result.
                data[i] = GetAdcChanelSetting(i);
            }
            return data;
        }

        /// <summary>
        /// Получить настройки(константа, амплитуда, фаза) основной гармоники АЦП выбранного каналов АЦП
        /// </summary>
        /// <returns></returns>
        public override AdcChanelsSettings GetAdcChanelSetting(int numAos)
        {
            AdcChanelsSettings tmpAos = new AdcChanelsSettings();
            // For example, numAos = 1 starts at 0x1560.
            int startAddr = StartAddrAosSettings + (numAos * LengthOneSetting);
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, LengthOneSetting);
            // Floats are decoded in register byte order, like the other float reads here.
            tmpAos.OffsetAdc = Convert.GetFloat(data, 0);
            // Bytes 4–7, that is register offset 2, are the slot written by SetKoefGarmonic with
            // numGarmonic 0.
            tmpAos.Ku1 = Convert.GetFloat(data, 4);
            return tmpAos;
        }

        /// <summary>
        /// Получить состояние выбранной гармоники АЦП выбранного каналов АЦП
        /// numAos - номер канала от 0 ... 
        /// numGarmonic - номер гармоники
        /// </summary>
        /// <returns></returns>
        public override float GetAdcChanelNumGarmonic(int numAos, int numGarmonic)
        {
            float val = 0;
            int startAddr = StartAddrAosData + (numAos * LengthOneData);
            byte[] data;
            if (numGarmonic == 0)
            {
                // numGarmonic 0 reads the first two registers of the channel's data block.
                data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2); //Амплитуда основной гармоники
            } else
            {
                // For numGarmonic n ≥ 1 the offset is 2 + (n − 1) * 4 registers, so harmonics
                // after the first are 4 registers apart. n = 1 reads offset 2, the pair
                // GetAdcChanelData decodes as curVal. For example, numAos = 1, n = 3 gives 0x1160
                // + 2 + 8 = 0x116A.
                startAddr = startAddr + 2 + ((numGarmonic - 1) * 4);
                data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            }
            // With no reply the result stays 0.
            if (data != null) val = Convert.GetFloat(data, 0);
            return val;
        }

        /// <summary>
        /// Получить настройки работы с интерфейсом RS-485
        /// </summary>
        /// <returns></returns>
        public override byte[] GetSettingsRs485()
        {
            ushort startAddr = 0xFA;
            byte[] writeBuf = new byte[1];
            // Selector byte 0 under sub-code 0xFA requests the RS-485 settings. GetSettingsUsb
            // sends the same request with selector 1.
            writeBuf[0] = 0;
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, startAddr, 1, writeBuf);
        }

        /// <summary>
        /// Получить настройки работы с интерфейсом USB
        /// </summary>
        /// <returns></returns>
        public override byte[] GetSettingsUsb()
        {
            ushort startAddr = 0xFA;
            byte[] writeBuf = new byte[1];
            writeBuf[0] = 1;
            // The raw reply is returned undecoded, and it is null on failure.
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, startAddr, 1, writeBuf);
        }

        /// <summary>
        /// Установить настройки работы с интерфейсом RS-485/USB
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public override byte[] SetSettingsRs485Usb(byte[] settings)
        {
            ushort startAddr = 0xFB;
            // One setter serves both interfaces under sub-code 0xFB. The settings bytes are sent
            // as given and their length becomes the payload length. A null settings throws
            // NullReferenceException at settings.Length.
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, startAddr, settings.Length, settings);
        }

        /// <summary>
        /// Проверить: возвращает true если есть прошивка
        /// </summary>
        /// <returns></returns>
        public override bool checkIsFirmware()
        {
            // Reads 64 registers from 0x0100 and discards their content. Only whether a reply
            // arrives matters.
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0100, 0x40) != null ? true : false;
        }

        /// <summary>
        /// Проверить: возвращает true если есть прошивка
        /// </summary>
        /// <param name="timeWaitResponse_ms"></param>
        /// <returns></returns>
        public override bool checkIsFirmwareForTest(Int32 timeWaitResponse_ms)
        {
            // Same probe as checkIsFirmware, but with a caller-chosen wait for the reply and a
            // null write buffer.
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0100, 0x40, null, timeWaitResponse_ms) != null ? true : false;
        }

        /// <summary>
        /// Включить тест Wd
        /// </summary>
        /// <returns></returns>
        public override bool SetTestWd()
        {
            ushort[] writeBuf = new ushort[1];
            // Only bit 15 is set, which is the value 0x8000.
            writeBuf[0] = 0x1 << 15;
            ushort startAddr = 0x127;
            // Writes register 0x127, the register GetSostTestWd reads back.
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, writeBuf) != null ? true : false;
        }

        /// <summary>
        /// Состояние теста WD
        /// </summary>
        /// <returns></returns>
        public override byte[] GetSostTestWd()
        {
            ushort startAddr = 0x127;
            // Returns the raw bytes of one register without decoding them, or null on failure.
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 1);
        }

        /// <summary>
        /// Включить тест клавиатуры
        /// </summary>
        /// <returns></returns>
        public override bool SetTestKeyboard(byte timeoutTest = 0)
        {
            ushort[] writeBuf = new ushort[1];
            writeBuf[0] = 1;
            // The low byte holds 1 and the high byte holds the duration. For example, timeoutTest
            // = 5 gives 0x0501. Durations are limited to 0–255 by the byte parameter.
            writeBuf[0] |= (ushort)(timeoutTest << 8); //шлем длительность прогона теста
            // The test is started through 0x125, while GetSostTestKb reads its status from 0x124.
            ushort startAddr = 0x125;
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, writeBuf) != null ? true : false;
        }

        /// <summary>
        /// Состояние теста клавиатуры
        /// </summary>
        /// <returns></returns>
        public override byte[] GetSostTestKb()
        {
            ushort startAddr = 0x124;
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 1);
        }

        /// <summary>
        /// Получить 4toto
        /// </summary>
        /// <returns></returns>
        public override byte[] get4toto()
        {
            ushort startAddr = 0x1000;
            // Reads one register at 0x1000 and returns the raw bytes, or null.
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 1);
        }

        /// <summary>
        /// Запрос инфы 
        /// </summary>
        /// <param name="listParam"></param>
        /// <returns></returns>
        public override byte[] GetDevInfo(byte[] listParam)
        {
            UInt16 numFun = 0xFE;
            // listParam is forwarded as the payload of sub-code 0xFE and its length is taken from
            // the array. A null listParam throws at listParam.Length.
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, numFun, listParam.Length, listParam);
        }

        /// <summary>
        /// Перезагрузка устройства в режим бутлодера
        /// </summary>
        /// <returns></returns>
        public override Boolean RebootToBootloader()
        {
            ushort numFun = 0x0003;
            // Sub-code 3 with no payload (length 0, null buffer). The reply is not used.
            modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, numFun, 0, null);
            return true; //устройство после запроса кушает и не шлет ответ или не успевает - отсюда принимаем решение всегда выдавать true
        }

        /// <summary>
        /// Установить диоды горения входных сигналов во влюченное состояние
        /// </summary>
        /// <returns></returns>
        public override bool SetSostDiods(Int32 Sost)
        {
            ushort startAddrDiods = 0x0122;
            ushort[] data = new ushort[1];
            // Sost is placed in three 2-bit fields, at bits 0, 2 and 4. For example, Sost = 1
            // gives 0x0015 and Sost = 3 gives 0x003F.
            data[0] = (ushort)(Sost | (Sost << 2) | (Sost << 4)); //устанавливаем в 1бит 1-го, 2го и 3го диода
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddrDiods, 1, data) != null ? true : false;
        }

        /// <summary>
        /// Установить диод(горения) в выбранное состояние
        /// </summary>
        /// <returns></returns>
        public override bool SetSostDiod(Int32 Sost, Int32 numSign)
        {
            ushort startAddrDiods = 0x0122;
            ushort[] data = new ushort[1];
            // Each diode has a 2-bit field, so numSign selects the shift. For example, numSign =
            // 1, Sost = 2 gives 0x0008. The whole register is replaced, so the other diodes'
            // fields are written as 0.
            data[0] = (ushort)(Sost << (numSign * 2)); //устанавливаем состояние выбранного диода
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddrDiods, 1, data) != null ? true : false;
        }

        /// <summary>
        /// Установить  мигалки во влюченное состояние
        /// </summary>
        /// <returns></returns>
        public override bool SetSostBlinkers(Int32 Sost)
        {
            ushort startAddrBlinkers = 0x0120;
            ushort[] data = new ushort[1];
            // Repeats Sost once per blinker, 7 times. Sost = 1 gives 0x007F and Sost = 0 clears
            // the register.
            for (int i = 0; i < COUNT_BLINKERS; i++) data[0] |= (ushort)(Sost << i); //устанавливаем в 1бит 0-7 мигалок
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddrBlinkers, 1, data) != null ? true : false;
        }

        /// <summary>
        /// установить состояние мигалки
        /// </summary>
        /// <param name="numBlinker"></param>
        /// <param name="Sost"></param>
        /// <returns></returns>
        public override bool SetSostBlinkers(Int32 numBlinker, Int32 Sost)
        {
            ushort startAddrBlinkers = 0x0120;
            ushort[] data = new ushort[1];
            // The new array starts at 0, so |= acts as a plain assignment. Only the chosen
            // blinker's bit is set and the others are written as 0. For example, numBlinker = 3,
            // Sost = 1 gives 0x0008.
            data[0] |= (ushort)(Sost << numBlinker); //устанавливаем в 1бит 0-7 мигалок
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddrBlinkers, 1, data) != null ? true : false;
        }

        /// <summary>
        /// Открытие файла на выбранном устройстве для операции записи/чтения
        /// </summary>
        /// <param name="typeOpen"></param>
        /// <param name="pathFile"></param>
        /// <returns></returns>
        public override byte[] OpenFile(byte typeOpen, string pathFile)
        {
            UInt16 numFun = 0x1F;
            // Encoding.ASCII replaces each non-ASCII character with '?', so such paths reach the
            // device altered.
            byte[] bPathFile = Encoding.ASCII.GetBytes(pathFile);
            // The payload is the type byte, then the path bytes, then a terminating 0. For
            // example, the two-character path "/a" gives 4 bytes.
            byte[] tmpDate = new byte[1 + bPathFile.Length + 1];
            tmpDate[0] = typeOpen; //устанавливаем чтение файла для исполнения
            Array.Copy(bPathFile, 0, tmpDate, 1, bPathFile.Length);
            tmpDate[tmpDate.Length - 1] = 0;
            // The raw reply is returned. SetFileConfiguration takes its first byte as the file id
            // for the later block and close calls.
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, numFun, tmpDate.Length, tmpDate);
        }

        /// <summary>
        /// Закрытие файла на выбранном устройстве
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public override byte[] CloseFile(byte id)
        {
            UInt16 numFun = 0x22;
            byte[] tmpDate = new byte[1];
            tmpDate[0] = id;
            // Sub-code 0x22 with a one-byte payload, the id returned by OpenFile.
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, numFun, tmpDate.Length, tmpDate);
        }

        /// <summary>
        /// Записать блок данных в открытый файл на устройстве
        /// </summary>
        /// <param name="id"></param>
        /// <param name="offset"></param>
        /// <param name="data"></param>
        /// <param name="lenghtData"></param>
        /// <returns></returns>
        public override byte[] SetBlockFile(byte id, int offset, byte[] data, int lenghtData)
        {
            UInt16 numFun = 0x20;
            // A 5-byte header comes before the data. For example, lenghtData = 235 gives a
            // 240-byte payload.
            byte[] tmpDate = new byte[5 + lenghtData];
            tmpDate[0] = id;
            // Exactly 4 bytes of Convert.GetByte(offset) go into bytes 1–4. Their byte order is
            // whatever Convert.GetByte produces.
            Array.Copy(Convert.GetByte(offset), 0, tmpDate, 1, 4); //смещение
            // Only the first lenghtData bytes of data are sent, so a partly filled buffer from the
            // last read works.
            Array.Copy(data, 0, tmpDate, 5, lenghtData); //данные
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, numFun, tmpDate.Length, tmpDate);
        }

        /// <summary>
        /// Установить конфигурации устройству
        /// </summary>
        /// <returns></returns>
        public override bool SetFileConfiguration(FileStream fileFk)
        {
            // buf[0] of the open reply is used as the file id; a null reply returns false.
            byte[] buf = OpenFile(0, "/PRJ/project.bin");
            if (buf == null) return false;
            // Blocks are at most 235 bytes. For example, a 500-byte file goes out as 235 bytes at
            // offset 0, 235 at offset 235 and 30 at offset 470.
            byte[] data = new byte[235];
            int offsetFile = 0;
            // The offset counts bytes actually read, starting at 0, while reading starts at the
            // stream's current position. So the stream must be at its start for the offsets to
            // match the file.
            while (offsetFile < fileFk.Length)
            {
                int lengthToRead = fileFk.Read(data, 0, 235);
                const int cCountAttemptRepeatWrite = 3;
                // Each block gets up to 3 attempts with the same data and offset. After the third
                // failure the method returns false at once, and CloseFile and ApplyFileConfig are
                // not called.
                for (int i = 1; i <= cCountAttemptRepeatWrite; i++)
                {
                    if (SetBlockFile(buf[0], offsetFile, data, lengthToRead) != null) break; //выходим если записался блок без ошибок
                    if (i == cCountAttemptRepeatWrite) return false; //выходим если не смогли записать блок за cCountAttemptRepeatWrite попыток
                }
                offsetFile += lengthToRead;
            }
            // The close and apply replies are ignored. true means only that every block was
            // acknowledged. The file is closed before it is applied.
            CloseFile(buf[0]);
            ApplyFileConfig();
            return true;
        }

        /// <summary>
        /// Does the same upload from a byte array, through a MemoryStream that always starts at
        /// position 0. An empty array sends no blocks, but the file is still opened, closed and
        /// applied, and the method returns true.
        /// </summary>
        public override bool SetFileConfiguration(Byte[] fileFk)
        {
            Stream fileStreamFk = new MemoryStream(fileFk);
            byte[] buf = OpenFile(0, "/PRJ/project.bin");
            if (buf == null) return false;
            byte[] data = new byte[235];
            int offsetFile = 0;
            // The loop is bounded by the array's length, and offsets advance by the count each
            // Read returns.
            while (offsetFile < fileFk.Length)
            {
                int lengthToRead = fileStreamFk.Read(data, 0, 235);
                const int cCountAttemptRepeatWrite = 3;
                for (int i = 1; i <= cCountAttemptRepeatWrite; i++)
                {
                    if (SetBlockFile(buf[0], offsetFile, data, lengthToRead) != null) break; //выходим если записался блок без ошибок
                    if (i == cCountAttemptRepeatWrite) return false; //выходим если не смогли записать блок за cCountAttemptRepeatWrite попыток
                }
                offsetFile += lengthToRead;
            }
            CloseFile(buf[0]);
            ApplyFileConfig();
            return true;
        }

        /// <summary>
        /// Применить файл конфигурации на устройстве
        /// </summary>
        /// <returns></returns>
        public override byte[] ApplyFileConfig(byte typeApply = 0)
        {
            UInt16 numFun = 0x24;
            byte[] tmpDate = new byte[1];
            tmpDate[0] = typeApply; //скипаем файл (не его проверять)
            // Sub-code 0x24 with the one-byte typeApply. SetFileConfiguration uses the default 0.
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, numFun, tmpDate.Length, tmpDate);
        }

        /// <summary>
        /// Включить тестовый режим CAN
        /// </summary>
        /// <returns></returns>
        public override bool SetModeTestCan()
        {
            ushort startAddr = 0x2014;
            ushort[] data = new ushort[1];
            data[0] = 1;
            // Writes 1 to register 0x2014.
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, data) != null ? true : false;
        }

        /// <summary>
        /// Установить скорость тестового режима
        /// 0 до 6 скоростной значенний CAN
        /// </summary>
        /// <returns></returns>
        public override bool SetSpeedTestCan(ushort numSpeed)
        {
            ushort startAddr = 0x2020;
            ushort[] data = new ushort[1];
            // numSpeed is sent unchanged. The 0–6 range in the summary is not checked here.
            data[0] = numSpeed;
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, data) != null ? true : false;
        }

        /// <summary>
        /// Отключить тестовый режим CAN
        /// </summary>
        /// <returns></returns>
        public override bool ResetModeTestCan()
        {
            ushort[] writeBuf = new ushort[1];
            writeBuf[0] = 0x2015;
            // The value 0x2015 is written into register 0x01. The reply is not examined, so true
            // is returned whether or not the device answers.
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x01, 1, writeBuf);
            return true;
        }

        /// <summary>
        /// хранилище настроек
        /// </summary>
        public class Ust : IUst
        {

            /// <summary>
            /// The static initializer creates the instance before Ust is first used. The null
            /// branch in Instance runs only if _model has been set to null afterwards, which
            /// derived types can do because the field is protected.
            /// </summary>
            protected static Ust _model = new Ust();
            /// <summary>
            /// Singletone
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

            #region Poind to setting
            /// <summary>
            /// Each array lists setting ids for the register range in its name, one id per
            /// register. For example, this one has 15 ids for 0x0300–0x030E, and the 0x0311–0x0328
            /// array has 24.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0300_0x030E = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_SYS_RS485, IvaIdUst.IVA_ID_SET_SYS_COLOR, IvaIdUst.IVA_ID_SET_SYS_OSC, IvaIdUst.IVA_ID_SET_SYS_time_bt, IvaIdUst.IVA_ID_SET_SYS_time_2, IvaIdUst.IVA_ID_SET_SYS_time_lpress,
               IvaIdUst.IVA_ID_SET_SYS_time_dbl, IvaIdUst.IVA_ID_SET_SYS_time_dbl2, IvaIdUst.IVA_ID_SET_SYS_time_dvr, IvaIdUst.IVA_ID_SET_SYS_time_r1, IvaIdUst.IVA_ID_SET_SYS_time_r2, IvaIdUst.IVA_ID_SET_SYS_DGs,
               IvaIdUst.IVA_ID_SET_SYS_DGt, IvaIdUst.IVA_ID_SET_tn, IvaIdUst.IVA_ID_SET_tt};
            public static IvaIdUst[] s_pSETTINGS_0x0311_0x0328 = new IvaIdUst[]
              { IvaIdUst.IVA_ID_SET_U2n,IvaIdUst.IVA_ID_SET_U2nd,IvaIdUst.IVA_ID_SET_I1n,IvaIdUst.IVA_ID_SET_I2n,IvaIdUst.IVA_ID_SET_pwd,IvaIdUst.IVA_ID_SET_md,IvaIdUst.IVA_ID_SET_dP,IvaIdUst.IVA_ID_SET_f,
                           IvaIdUst.IVA_ID_SET_m,IvaIdUst.IVA_ID_SET_k,IvaIdUst.IVA_ID_SET_auto,IvaIdUst.IVA_ID_SET_dummy,IvaIdUst.IVA_ID_SET_OSCt_a,IvaIdUst.IVA_ID_SET_OSCt,IvaIdUst.IVA_ID_SET_DSP,IvaIdUst.IVA_ID_SET_zero,
                           IvaIdUst.IVA_ID_SET_update,IvaIdUst.IVA_ID_SET_hyst,IvaIdUst.IVA_ID_SET_bright,IvaIdUst.IVA_ID_SET_tau,IvaIdUst.IVA_ID_SET_OSCd,IvaIdUst.IVA_ID_SET_OSCch,IvaIdUst.IVA_ID_SET_Iinv,
                           IvaIdUst.IVA_ID_SET_tn_type};
            public static IvaIdUst[] s_pSETTINGS_0x0330_0x0338 = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_d_m, IvaIdUst.IVA_ID_SET_d_c, IvaIdUst.IVA_ID_SET_d_ic1, IvaIdUst.IVA_ID_SET_d_ic2, IvaIdUst.IVA_ID_SET_d_ic3, IvaIdUst.IVA_ID_SET_dummy, IvaIdUst.IVA_ID_SET_dummy,
                IvaIdUst.IVA_ID_SET_i_stp1, IvaIdUst.IVA_ID_SET_i_stp2};
            public static IvaIdUst[] s_pSETTINGS_0x033C_0x0344 = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_u_stp1, IvaIdUst.IVA_ID_SET_u_stp2, IvaIdUst.IVA_ID_SET_u_stp3, IvaIdUst.IVA_ID_SET_u_stp4, IvaIdUst.IVA_ID_SET_d_uc1, IvaIdUst.IVA_ID_SET_d_uc2, IvaIdUst.IVA_ID_SET_d_uc3,
                IvaIdUst.IVA_ID_SET_d_uc4, IvaIdUst.IVA_ID_SET_d_uc5};
            public static IvaIdUst[] s_pSETTINGS_0x0345_0x034D = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_prot_60870_5_101, IvaIdUst.IVA_ID_SET_chAd, IvaIdUst.IVA_ID_SET_asduAd, IvaIdUst.IVA_ID_SET_chL, IvaIdUst.IVA_ID_SET_asduL, IvaIdUst.IVA_ID_SET_cotL, IvaIdUst.IVA_ID_SET_ioaL,
                  IvaIdUst.IVA_ID_SET_acceptTimeout, IvaIdUst.IVA_ID_SET_repeatTimeout};
            public static IvaIdUst[] s_pSETTINGS_0x0360_0x0366 = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_DOlogic, IvaIdUst.IVA_ID_SET_DOttype, IvaIdUst.IVA_ID_SET_DOrtype, IvaIdUst.IVA_ID_SET_DOinv, IvaIdUst.IVA_ID_SET_DOttime, IvaIdUst.IVA_ID_SET_DOrtime, IvaIdUst.IVA_ID_SET_DIl};
            public static IvaIdUst[] s_pSETTINGS_0x0370_0x037F = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_Imax, IvaIdUst.IVA_ID_SET_3I0max, IvaIdUst.IVA_ID_SET_Imin, IvaIdUst.IVA_ID_SET_Iu, IvaIdUst.IVA_ID_SET_Iuh, IvaIdUst.IVA_ID_SET_Umax, IvaIdUst.IVA_ID_SET_Umin, IvaIdUst.IVA_ID_SET_Uu,
                   IvaIdUst.IVA_ID_SET_Uuh, IvaIdUst.IVA_ID_SET_Ulmax, IvaIdUst.IVA_ID_SET_3U0max, IvaIdUst.IVA_ID_SET_Ulmin, IvaIdUst.IVA_ID_SET_Ulu, IvaIdUst.IVA_ID_SET_Uluh, IvaIdUst.IVA_ID_SET_SYS_Iconstmax,
                   IvaIdUst.IVA_ID_SET_SYS_Uconstmax};
            public static IvaIdUst[] s_pSETTINGS_0x0390_0x039D = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_osc_Imax, IvaIdUst.IVA_ID_SET_osc_3I0max, IvaIdUst.IVA_ID_SET_osc_Imin, IvaIdUst.IVA_ID_SET_osc_Iu, IvaIdUst.IVA_ID_SET_osc_Iuh, IvaIdUst.IVA_ID_SET_osc_Umax, IvaIdUst.IVA_ID_SET_osc_Umin,
                   IvaIdUst.IVA_ID_SET_osc_Uu, IvaIdUst.IVA_ID_SET_osc_Uuh, IvaIdUst.IVA_ID_SET_osc_Ulmax, IvaIdUst.IVA_ID_SET_osc_3U0max, IvaIdUst.IVA_ID_SET_osc_Ulmin, IvaIdUst.IVA_ID_SET_osc_Ulu, IvaIdUst.IVA_ID_SET_osc_Uluh};
            public static IvaIdUst[] s_pSETTINGS_0x03A0_0x03A3 = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_address, IvaIdUst.IVA_ID_SET_speed, IvaIdUst.IVA_ID_SET_parity, IvaIdUst.IVA_ID_SET_stopbits};
            public static IvaIdUst[] s_pSETTINGS_0x03B0_0x03BA = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_SYS_size, IvaIdUst.IVA_ID_SET_SYS_power, IvaIdUst.IVA_ID_SET_SYS_dinCount, IvaIdUst.IVA_ID_SET_SYS_doutCount, IvaIdUst.IVA_ID_SET_SYS_analogCount, IvaIdUst.IVA_ID_SET_SYS_special,
                   IvaIdUst.IVA_ID_SET_SYS_Tcomp, IvaIdUst.IVA_ID_SET_SYS_sec_sign, IvaIdUst.IVA_ID_SET_SYS_ADCcomp, IvaIdUst.IVA_ID_SET_SYS_Icount, IvaIdUst.IVA_ID_SET_SYS_Ucount};
            /// <summary>
            /// Three ids for a five-register range. The matching AddrToUst entries sit at 0x03D0,
            /// 0x03D2 and 0x03D4, two registers apart.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03D0_0x03D4 = new IvaIdUst[]
               { IvaIdUst.IVA_ID_SET_btname0, IvaIdUst.IVA_ID_SET_btname1, IvaIdUst.IVA_ID_SET_btname2};
            #endregion
            /// <summary>
            /// Массив адреса и пределов настроек адреса, arg0: Addr,ar1:Min, ar2:Max, ar3:Format, ar4:Resolution
            /// </summary>
            private static Settings[] AddrToUst = new Settings[147];

            /// <summary>
            /// Runs once, before Ust is first used, and fills AddrToUst. Each slot index is the
            /// setting id's integer value, not its position by address: 0x0328 goes in slot 15 and
            /// 0x0325 in slot 33. Slots 67, 68, 100 and 126–146 are never assigned and stay null.
            /// </summary>
            static Ust()
            {
                // The arguments follow the order in the AddrToUst summary. For example, 0x0303
                // gets minimum 1 and maximum 3600.
                AddrToUst[0] = new Settings(0x0300, 0, 1, 1, 1);
                AddrToUst[1] = new Settings(0x0301, 0, 1, 1, 1);
                AddrToUst[2] = new Settings(0x0302, 0, 1, 1, 1);
                AddrToUst[3] = new Settings(0x0303, 1, 3600, 1, 1);
                AddrToUst[4] = new Settings(0x0304, 1, 180, 1, 1);
                AddrToUst[5] = new Settings(0x0305, 1, 180, 1, 1);
                AddrToUst[6] = new Settings(0x0306, 1, 180, 1, 1);
                AddrToUst[7] = new Settings(0x0307, 1, 180, 1, 1);
                AddrToUst[8] = new Settings(0x0308, 1, 180, 1, 1);
                AddrToUst[9] = new Settings(0x0309, 60, 200, 1, 1);
                AddrToUst[10] = new Settings(0x030A, 60, 1200, 1, 1);
                AddrToUst[11] = new Settings(0x030B, 50, 50, 1, 1);
                AddrToUst[12] = new Settings(0x030C, 10, 10, 1, 1);
                AddrToUst[13] = new Settings(0x030D, 0, 1, 1, 1);
                AddrToUst[14] = new Settings(0x030E, 0, 1, 1, 1);
                AddrToUst[16] = new Settings(0x030F, 100, 750000, 1, 1);
                AddrToUst[17] = new Settings(0x0311, 0, 2, 1, 1);
                AddrToUst[18] = new Settings(0x0312, 0, 2, 1, 1);
                AddrToUst[19] = new Settings(0x0313, 1, 40000, 1, 1);
                AddrToUst[20] = new Settings(0x0314, 0, 1, 1, 1);
                AddrToUst[21] = new Settings(0x0315, 0, 9999, 1, 1);
                AddrToUst[22] = new Settings(0x0316, 0, 5, 1, 1);
                AddrToUst[23] = new Settings(0x0317, 0, 3, 1, 1);
                AddrToUst[24] = new Settings(0x0318, 0, 1, 1, 1);
                AddrToUst[25] = new Settings(0x0319, 0, 1, 1, 1);
                AddrToUst[26] = new Settings(0x031A, 0, 1, 1, 1);
                AddrToUst[27] = new Settings(0x031B, 0, 1, 1, 1);
                AddrToUst[34] = new Settings(0x031D, 1, 5, 1, 10);
                AddrToUst[35] = new Settings(0x031E, 5, 20, 1, 10);
                AddrToUst[37] = new Settings(0x031F, 0, 1, 1, 1);
                AddrToUst[38] = new Settings(0x0320, 0, 20, 1, 10);
                AddrToUst[39] = new Settings(0x0321, 1, 300, 1, 10);
                AddrToUst[40] = new Settings(0x0322, 0, 50, 1, 10);
                AddrToUst[41] = new Settings(0x0323, 25, 100, 25, 1);
                AddrToUst[42] = new Settings(0x0324, 0, 300, 1, 10);
                AddrToUst[33] = new Settings(0x0325, 0, 1, 1, 1);
                AddrToUst[36] = new Settings(0x0326, 0, 128, 1, 1);
                AddrToUst[114] = new Settings(0x0327, 0, 65535, 1, 1);
                AddrToUst[15] = new Settings(0x0328, 0, 1, 1, 1);
                AddrToUst[43] = new Settings(0x0330, 0, 1, 1, 1);
                AddrToUst[44] = new Settings(0x0331, 0, 2, 1, 1);
                AddrToUst[45] = new Settings(0x0332, 0, 2, 1, 1);
                AddrToUst[46] = new Settings(0x0333, 0, 2, 1, 1);
                AddrToUst[47] = new Settings(0x0334, 0, 2, 1, 1);
                AddrToUst[53] = new Settings(0x0337, 100, 5000, 1, 1000);
                AddrToUst[54] = new Settings(0x0338, 1000, 10000, 1, 1000);
                AddrToUst[55] = new Settings(0x033C, 10, 4800, 1, 10);
                AddrToUst[56] = new Settings(0x033D, 10, 4800, 1, 10);
                AddrToUst[57] = new Settings(0x033E, 10, 4800, 1, 10);
                AddrToUst[58] = new Settings(0x033F, 10, 4800, 1, 10);
                AddrToUst[48] = new Settings(0x0340, 0, 2, 1, 1);
                AddrToUst[49] = new Settings(0x0341, 0, 2, 1, 1);
                AddrToUst[50] = new Settings(0x0342, 0, 2, 1, 1);
                AddrToUst[51] = new Settings(0x0343, 0, 2, 1, 1);
                AddrToUst[52] = new Settings(0x0344, 0, 2, 1, 1);
                AddrToUst[101] = new Settings(0x0345, 0, 1, 1, 1);
                AddrToUst[106] = new Settings(0x0346, 1, 65534, 1, 1);
                AddrToUst[107] = new Settings(0x0347, 1, 65534, 1, 1);
                AddrToUst[108] = new Settings(0x0348, 1, 2, 1, 1);
                AddrToUst[109] = new Settings(0x0349, 1, 2, 1, 1);
                AddrToUst[110] = new Settings(0x034A, 1, 2, 1, 1);
                AddrToUst[111] = new Settings(0x034B, 2, 3, 1, 1);
                AddrToUst[112] = new Settings(0x034C, 50, 2000, 1, 1);
                AddrToUst[113] = new Settings(0x034D, 50, 2000, 1, 1);
                AddrToUst[59] = new Settings(0x0360, 0, 1, 1, 1);
                AddrToUst[60] = new Settings(0x0361, 0, 1, 1, 1);
                AddrToUst[61] = new Settings(0x0362, 0, 1, 1, 1);
                AddrToUst[62] = new Settings(0x0363, 0, 1, 1, 1);
                AddrToUst[63] = new Settings(0x0364, 0, 9999, 1, 100);
                AddrToUst[64] = new Settings(0x0365, 0, 9999, 1, 100);
                AddrToUst[69] = new Settings(0x0366, 0, 3, 1, 1);
                AddrToUst[70] = new Settings(0x0370, 10, 9900, 1, 100);
                AddrToUst[71] = new Settings(0x0371, 1, 9900, 1, 100);
                AddrToUst[72] = new Settings(0x0372, 10, 9900, 1, 100);
                AddrToUst[73] = new Settings(0x0373, 10, 9900, 1, 100);
                AddrToUst[74] = new Settings(0x0374, 0, 1000, 1, 10);
                AddrToUst[75] = new Settings(0x0375, 100, 999900, 1, 100);
                AddrToUst[76] = new Settings(0x0376, 100, 999900, 1, 100);
                AddrToUst[77] = new Settings(0x0377, 100, 999900, 1, 100);
                AddrToUst[78] = new Settings(0x0378, 0, 1000, 1, 10);
                AddrToUst[79] = new Settings(0x0379, 100, 999900, 1, 100);
                AddrToUst[80] = new Settings(0x037A, 100, 999900, 1, 100);
                AddrToUst[81] = new Settings(0x037B, 100, 999900, 1, 100);
                AddrToUst[82] = new Settings(0x037C, 100, 999900, 1, 100);
                AddrToUst[83] = new Settings(0x037D, 0, 1000, 1, 10);
                AddrToUst[98] = new Settings(0x037E, 10, 9900, 1, 100);
                AddrToUst[99] = new Settings(0x037F, 100, 999900, 1, 100);
                // These four addresses are two apart, and their maximum of 9999999 is larger than
                // one 16-bit register can hold (65535).
                AddrToUst[31] = new Settings(0x0380, 0, 9999999, 1, 1);
                AddrToUst[32] = new Settings(0x0382, 0, 9999999, 1, 1);
                AddrToUst[65] = new Settings(0x0384, 0, 9999999, 1, 1);
                AddrToUst[66] = new Settings(0x0386, 0, 9999999, 1, 1);
                AddrToUst[84] = new Settings(0x0390, 10, 9900, 1, 100);
                AddrToUst[85] = new Settings(0x0391, 1, 9900, 1, 100);
                AddrToUst[86] = new Settings(0x0392, 10, 9900, 1, 100);
                AddrToUst[87] = new Settings(0x0393, 10, 9900, 1, 100);
                AddrToUst[88] = new Settings(0x0394, 0, 1000, 1, 10);
                AddrToUst[89] = new Settings(0x0395, 100, 999900, 1, 100);
                AddrToUst[90] = new Settings(0x0396, 100, 999900, 1, 100);
                AddrToUst[91] = new Settings(0x0397, 100, 999900, 1, 100);
                AddrToUst[92] = new Settings(0x0398, 0, 1000, 1, 10);
                AddrToUst[93] = new Settings(0x0399, 100, 999900, 1, 100);
                AddrToUst[94] = new Settings(0x039A, 100, 999900, 1, 100);
                AddrToUst[95] = new Settings(0x039B, 100, 999900, 1, 100);
                AddrToUst[96] = new Settings(0x039C, 100, 999900, 1, 100);
                AddrToUst[97] = new Settings(0x039D, 0, 1000, 1, 10);
                AddrToUst[102] = new Settings(0x03A0, 1, 246, 1, 1);
                AddrToUst[103] = new Settings(0x03A1, 0, 6, 1, 1);
                AddrToUst[104] = new Settings(0x03A2, 0, 2, 1, 1);
                AddrToUst[105] = new Settings(0x03A3, 0, 2, 1, 1);
                AddrToUst[115] = new Settings(0x03B0, 96, 120, 1, 1);
                AddrToUst[116] = new Settings(0x03B1, 24, 220, 1, 1);
                AddrToUst[117] = new Settings(0x03B2, 0, 1, 1, 1);
                AddrToUst[118] = new Settings(0x03B3, 0, 1, 1, 1);
                AddrToUst[119] = new Settings(0x03B4, 0, 0, 1, 1);
                AddrToUst[120] = new Settings(0x03B5, 0, 1, 1, 1);
                AddrToUst[28] = new Settings(0x03B6, 0, 1, 1, 1);
                AddrToUst[29] = new Settings(0x03B7, 0, 1, 1, 1);
                AddrToUst[30] = new Settings(0x03B8, 0, 1, 1, 1);
                AddrToUst[121] = new Settings(0x03B9, 0, 3, 1, 1);
                AddrToUst[122] = new Settings(0x03BA, 0, 3, 1, 1);
                // Same two-register spacing, with a maximum of 268435455, which is also larger
                // than 65535.
                AddrToUst[123] = new Settings(0x03D0, 0, 268435455, 1, 1);
                AddrToUst[124] = new Settings(0x03D2, 0, 268435455, 1, 1);
                AddrToUst[125] = new Settings(0x03D4, 0, 268435455, 1, 1);
            }

            #region Интерфейс
            /// <summary>
            /// Возвращает настройку по ее Ид
            /// </summary>
            /// <param name="ivaId"></param>
            /// <returns></returns>
            public Settings GetSetting(IvaIdUst ivaId)
            {
                // The id's integer value is the array index. An unset slot returns null, and a
                // value outside 0–146 throws IndexOutOfRangeException.
                return AddrToUst[(int)ivaId];
            }

            public Settings GetSetting(int ivaId)
            {
                // Same lookup by raw index, with the same null and out-of-range behaviour.
                return AddrToUst[ivaId];
            }

            /// <summary>
            /// Возвращает массив настроек 
            /// </summary>
            /// <returns></returns>
            public Settings[] GetSettings()
            {
                // Returns the table array itself, so writes through it change the settings shared
                // by every MMLutik.
                return AddrToUst;
            }

            public ushort GetAddrSetting(IvaIdUst ivaId)
            {
                // Every assigned address is 0x0300 or higher, so a returned 0 reliably means the
                // slot is unset.
                if (AddrToUst[(int)ivaId] != null)
                {
                    return AddrToUst[(int)ivaId].AddrMb;
                }
                return 0;
            }

            public ushort GetAddrSetting(int ivaId)
            {
                // Integer-index form of the lookup above, returning 0 for an unset slot.
                if (AddrToUst[ivaId] != null)
                {
                    return AddrToUst[ivaId].AddrMb;
                }
                return 0;
            }
            #endregion
        }
    }
}
