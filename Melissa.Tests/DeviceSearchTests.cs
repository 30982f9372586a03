/*
 * Tests Ethernet identification and reading of base data for both device generations, plus an
 * address where nothing listens. Each positive test builds a configuration and register values,
 * serves them from a DeviceServer on a loopback address, identifies the device through Identify,
 * parses it with the generation's ModbusMelissa class and always disconnects in finally. The
 * register and byte positions asserted here pin down the layout the search code relies on.
 */
using Melissa.Helpers;
using Melissa.Model;
using Melissa.Model.ConfigMelissa2_0;
using MelissaDevice;
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace Melissa.Tests
{
    /// <summary>
    /// Поиск по Ethernet (DeviceSearch_VM.ShowDeviceInfoEth): на адресе порт 502 (здесь - свободный порт
    /// заглушки), регистр 0x100, затем GetMelissaData поколения - против заглушки через настоящий TcpTransport
    /// </summary>
    public class DeviceSearchTests
    {
        /// <summary>
        /// Connects, reads the single ID register and checks its big-endian value; the caller owns
        /// the returned connected client and must disconnect it.
        /// </summary>
        private static ModbusClient Identify(string ip, int port, ushort expectedId)
        {
            var client = new ModbusClient(ip, port);
            Assert.True(client.Connect());
            Assert.Equal(MB_ErrorCodes.NO_ERROR, client.ReadHoldingRegisters(MelissaDevice.MelissaDevice.ID_REGISTER, 1, out byte[] id));
            Assert.Equal(expectedId, ModbusConvert.ToUInt16(id, 0));
            return client;
        }

        [Fact]
        public void Melissa1IsIdentifiedAndRead()
        {
            // конфигурация 1.0 - структура программы, как она её выгружает (Marshal)
            var raw = new ConfigRaw();
            // Sized to 60 bytes, the same width the name is later read back over at offset + 2.
            raw.systemConfig.deviceName = new byte[60];
            ByteConvert.CopyStringToByteBuff(ref raw.systemConfig.deviceName, "Щит 7");
            raw.listOfTempSensorGroups.allSensorCount = 12;
            raw.listOfTempSensorGroups.allGroupCount = 3;
            // Serialises the structure the way the program does: marshal into unmanaged memory,
            // copy out to bytes, free the memory.
            byte[] config = new byte[Marshal.SizeOf<ConfigRaw>()];
            IntPtr ptr = Marshal.AllocHGlobal(config.Length);
            Marshal.StructureToPtr(raw, ptr, false);
            Marshal.Copy(ptr, config, 0, config.Length);
            Marshal.FreeHGlobal(ptr);

            var device = new MelissaDevice.MelissaDevice(154) { Config = config, FirmwareVersion = new uint[] { 1, 18, 2025 } };
            // Register 257 comes back as the word at byte 2 of the buffer returned by
            // GetMelissaData.
            device.Registers[257] = 4321;
            device.Registers[332] = 2;                  // авария
            // Port 0 lets the server pick a free port; server.Port reports the one actually bound.
            using (var server = new DeviceServer(device, "127.0.4.1", 0))
            {
                ModbusClient client = Identify("127.0.4.1", server.Port, 154);
                try
                {
                    // разбор как в DeviceSearch_VM.CheckMelissaBaseData
                    byte[] buff = new ModbusMelissa(client).GetMelissaData(out ushort[] status, out int offset);
                    // From offset the buffer holds sensor count, group count, a 60-byte name from
                    // offset + 2 and three 32-bit firmware words from offset + 72.
                    Assert.Equal(4321, ByteConvert.ReadUInt16FromBuff(buff, 2));
                    Assert.Equal(new byte[] { 12, 3 }, buff.Skip(offset).Take(2));
                    Assert.Equal("Щит 7", ByteConvert.GetStringWithoutZeroes(buff, offset + 2, 60));
                    Assert.Equal(5, buff[offset + 62]);
                    Assert.Equal(new uint[] { 1, 18, 2025 }, Enumerable.Range(0, 3).Select(i => ByteConvert.ReadUInt32FromBuff(buff, offset + 72 + i * 4)));
                    // status[0] carries register 332.
                    Assert.Equal(2, status[0]);
                }
                finally
                {
                    client.Disconnect();
                }
            }
        }

        [Fact]
        public void Melissa2IsIdentifiedAndRead()
        {
            var config = new DeviceConfig();
            config.DeviceSettings.DeviceName = "Подстанция 2";
            config.GroupSensors.TotalSensors = 20;
            config.GroupSensors.GroupCount = 4;
            var device = new MelissaDevice.MelissaDevice(155) { Config = config.ToByteArray(1), FirmwareVersion = new uint[] { 2, 3, 4 } };
            device.Registers[257] = 5005;
            // Year sits in bits 12 and up and month in the low bits: (3 << 12) | 11 = 0x300B,
            // shown as "03.11".
            device.Registers[258] = (3 << 12) | 11;     // год 3, месяц 11
            device.Registers[348] = 4;                  // неисправность
            using (var server = new DeviceServer(device, "127.0.4.2", 0))
            {
                ModbusClient client = Identify("127.0.4.2", server.Port, 155);
                try
                {
                    MelissaBaseData data = new ModbusMelissa2_0(client).GetMelissaData(out ushort[] status);
                    Assert.Equal(5005, data.SerialNumber);
                    Assert.Equal("Подстанция 2", data.NameStr);
                    Assert.Equal((20, 4), (data.SensorsCount, data.GroupCount));
                    Assert.Equal("2.3.4", data.FirmwareVersionStr);
                    Assert.Equal("03.11", data.DateTimeStartExplStr);
                    // Two years added to year 3 with the month unchanged gives "05.11".
                    Assert.Equal("05.11", data.DateTimeWarantyStr);     // гарантия 24 месяца
                    // Register 348 lands in status[16], 16 words after register 332, which maps to
                    // status[0] in the first test.
                    Assert.Equal(4, status[16]);
                }
                finally
                {
                    client.Disconnect();
                }
            }
        }

        [Fact]
        public void AddressWhereNothingAnswersGivesNoDevice()
        {
            var client = new ModbusClient("127.0.4.3", 502);
            try
            {
                Assert.False(client.Connect());
                Assert.Null(new ModbusMelissa(client).GetMelissaData(out _, out _));
                Assert.Null(new ModbusMelissa2_0(client).GetMelissaData(out _));
            }
            finally
            {
                // Disconnect is called even though Connect failed.
                client.Disconnect();
            }
        }
    }
}
