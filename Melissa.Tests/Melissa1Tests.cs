using MelissaDevice;
using Melissa.Helpers;
using Melissa.Model;
using Melissa.ViewModel;
using ModbusLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace Melissa.Tests
{
    /// <summary>
    /// Страница Melissa 1.0 против заглушки устройства (id 154) через настоящий TcpTransport: методы ModbusMelissa,
    /// а где метод касается WPF - те же запросы и код программы под интерфейсом (разбор журнала, структуры, CRC)
    /// </summary>
    public class Melissa1Tests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the server choose a free port, read back through server.Port.
        /// </summary>
        private readonly DeviceServer server = new DeviceServer(new MelissaDevice.MelissaDevice(154), "127.0.5.1", 0);
        private readonly ModbusClient client;
        private MelissaDevice.MelissaDevice Device => server.Device;

        public Melissa1Tests()
        {
            client = new ModbusClient("127.0.5.1", server.Port);
            // The result of Connect is not checked here; a failed connection shows up as failed
            // requests in the test.
            client.Connect();
        }

        public void Dispose()
        {
            client.Disconnect();
            // The client is closed before the server it talks to.
            server.Dispose();
        }

        [Fact]
        public void HeldConfigComesBackAsVersion1ContainerAndWrittenConfigIsReadBack()
        {
            Device.Config = MelissaDevice.MelissaDevice.DefaultConfig1(1);
            byte[] held = DownloadConfig();
            Assert.True(CrcValid(held));
            // The first byte of the held configuration is its version, 1 here.
            Assert.Equal(1, held[0]);
            // The downloaded length must equal the marshalled size of ConfigRawVer1, or ToStruct
            // below would read a misaligned structure.
            Assert.Equal(Marshal.SizeOf<ConfigRawVer1>(), held.Length);
            ConfigRawVer1 config = ToStruct<ConfigRawVer1>(held);
            Assert.Equal("БС Мелисса", ByteConvert.GetStringWithoutZeroes(config.systemConfig.deviceName));
            Assert.Equal(1234, config.systemConfig.mbusPwd);
            Assert.Equal(new byte[] { 2, 0, 1 }, config.listOfTempSensorGroups.listOfTempSensorGroups.Take(3));

            ByteConvert.CopyStringToByteBuff(ref config.systemConfig.deviceName, "Шкаф 2");
            // UploadConfig overwrites the last two bytes with a fresh CRC before sending.
            UploadConfig(ToBytes(config));
            Assert.Equal("Шкаф 2", ByteConvert.GetStringWithoutZeroes(ToStruct<ConfigRawVer1>(DownloadConfig()).systemConfig.deviceName));

            // CRC не сходится - конфигурация не принимается
            Device.Config[200] ^= 1;
            Assert.False(CrcValid(DownloadConfig()));
        }

        [Fact]
        public void Version1FileIsConvertedForVersion2Device()
        {
            // Starts from a blank version-2 structure, so every value asserted below can only come
            // from the conversion.
            ConfigContainer.workCopy = ToStruct<ConfigRaw>(new byte[Marshal.SizeOf<ConfigRaw>()]);
            ConfigContainerVer1.workCopy = ToStruct<ConfigRawVer1>(MelissaDevice.MelissaDevice.DefaultConfig1(1));

            // ConvertConfig reads ConfigContainerVer1.workCopy and writes
            // ConfigContainer.workCopy; both are static fields set just above.
            ConfigContainer.ConvertConfig();

            ConfigRaw converted = ConfigContainer.workCopy;
            Assert.Equal(2u, converted.header.version);
            Assert.Equal("БС Мелисса", ByteConvert.GetStringWithoutZeroes(converted.systemConfig.deviceName));
            Assert.Equal(1, converted.listOfTempSensorGroups.allGroupCount);
            Assert.Equal("Группа 1", ByteConvert.GetStringWithoutZeroes(converted.tempSensorsGroupSettingsList.tempSensorGroupSettingsList[0].groupName));
            // The 8-byte extAddr of the second sensor is read as a little-endian 64-bit number.
            Assert.Equal(0x00124B0000100002UL, BitConverter.ToUInt64(converted.sensorsSettingsList.tempSensorSettingsList[1].extAddr, 0));
            Assert.Equal(40, converted.sensorsSettingsList.tMax_st1);
        }

        [Fact]
        public void EventRecordsComeBackWithSignalAndParametersAndBadCrcIsRefused()
        {
            Device.AddEvent(1700000000000, 1, 192, 3, 0, 5);
            Device.AddEvent(1700000060000, 1, 193, 3, 0, 7);
            Device.AddEvent(1700000120000, 1, 192, 3, 1, 9);
            // Corrupts byte 30 of the second added record (signal 193), so only the two records
            // with signal 192 survive parsing.
            Device.Journals[MelissaDevice.MelissaDevice.EVENT_LOG].Records[1][30] ^= 1;

            // как DownloadLog: описание журнала, затем записи от последней
            Assert.Equal(MB_ErrorCodes.NO_ERROR, client.ExecuteUserFunction(MB_SubFunctions.USER_GET_EVENT_LOG_INFO, new[] { MelissaDevice.MelissaDevice.EVENT_LOG }, out byte[] info));
            ConfigContainer.InitLogInfo(info);
            // InitLogInfo takes the record size from the info reply: 47 bytes per record.
            Assert.Equal(47u, ConfigContainer.logInfo.recordSize);
            Events_VM events = NewEventsVM();
            events.AddEventsFromBuff(ReadLog(MelissaDevice.MelissaDevice.EVENT_LOG, 0, 3), 3, ConfigContainer.logInfo.recordSize, new byte[12]);

            // Records come back newest first: parameters 9 then 5, and the first parameters 1 then
            // 0, with the corrupted 193 record dropped.
            Assert.Equal(new ushort[] { 192, 192 }, events.emergency.Select(e => e.signalID));
            Assert.Equal(new uint[] { 9, 5 }, events.emergency.Select(e => e.paramList[1]));
            Assert.Equal(new uint[] { 1, 0 }, events.emergency.Select(e => e.paramList[0]));
        }

        [Fact]
        public void NewEventAfterRecordWithoutTimeIsRead()
        {
            Device.AddEvent(1700000000000, 1, 193, 3, 0, 4);
            // An all-zero record with no timestamp follows the real one.
            Device.AddEvent(0, 0, 0, 0);
            Events_VM events = NewEventsVM();

            // как DownloadNewEvents: новые записи, вставляемые в начало списков
            events.AddEventsFromBuff_InsertToIndex(ReadLog(MelissaDevice.MelissaDevice.EVENT_LOG, 0, 2), 2, 47, 0, new byte[8]);

            // Of the two records read, only the one with signal 193 is kept; the record without
            // time produces no entry.
            Assert.Equal(193, Assert.Single(events.emergency).signalID);
        }

        [Fact]
        public void TimeSyncWritesClockAndKeepsOtherWords()
        {
            // Words 264 and 268 are not clock fields and must come through TimeSync unchanged.
            Device.Registers[264] = 0x0102;
            Device.Registers[268] = 0x0304;
            var melissa = new ModbusMelissa(client);
            // часы, прочитанные при открытии устройства (DownloadConfig)
            client.ReadHoldingRegisters(264, 9, out byte[] clock);
            // Sets the private deviceTime field by reflection, as if DownloadConfig had read the
            // clock when the device was opened.
            typeof(ModbusMelissa).GetField("deviceTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(melissa, clock);
            DateTime before = DateTime.UtcNow.AddSeconds(-1);

            melissa.TimeSync();

            ushort[] time = Device.Registers.Skip(264).Take(9).ToArray();
            Assert.Equal(new ushort[] { 0x0102, 0x0304 }, new[] { time[0], time[4] });
            // The nine words from 264 are: untouched, seconds, minutes, hours, untouched, day,
            // month, year and UTC offset in minutes; the time is UTC, so it must lie between one
            // second before the call and now.
            Assert.InRange(new DateTime(time[7], time[6], time[5], time[3], time[2], time[1]), before, DateTime.UtcNow);
            // The offset word stores local minutes from UTC, for example 180 for UTC+3, as a
            // signed 16-bit value.
            Assert.Equal((short)DateTimeOffset.Now.Offset.TotalMinutes, (short)time[8]);
        }

        [Fact]
        public void FkikRebootIsReportedAndLeft()
        {
            var melissa = new ModbusMelissa(client);
            Assert.False(melissa.CheckIsFKIKEnabled());

            // RebootWithFkik reports success and the device then reports FKIK enabled.
            Assert.True(melissa.RebootWithFkik());
            Assert.True(melissa.CheckIsFKIKEnabled());

            // выход (RebootWithoutFkik): команда 13
            client.WriteSingleRegisters(1, 13);
            Assert.False(melissa.CheckIsFKIKEnabled());
        }

        [Fact]
        public void TestModeReadsSensorCountersAndSignalLevel()
        {
            // The stub keeps these diagnostic words 64 registers above bases 4098, 4099 and 4126
            // for the sensor index passed below.
            Device.Registers[4098 + 32 * 2] = 120;
            Device.Registers[4099 + 32 * 2] = 117;
            // -71 is stored as its 16-bit two's complement and must be read back signed.
            Device.Registers[4126 + 32 * 2] = unchecked((ushort)-71);
            var result = new OptionsSensorsForTest();

            new ModbusMelissa(client).ReadSensorDiagDataForTest(3, result);

            // 3 equals 120 - 117, consistent with transfer errors being the difference of the two
            // counters.
            Assert.Equal(3, result.ErrorTransfer);
            Assert.Equal(117, result.CountSendMessage);
            Assert.Equal(-71, result.LevelSignalDbm);
        }

        [Fact]
        public void ResetSignalizationHasItsEventString()
        {
            // AddEventsFromBuff определяет тип и текст записи только для сигнала, у которого есть строка
            // (signalID < eventsLog_Strings.Count); сам выбор текста берёт язык из App (WPF) и здесь не выполняется,
            // поэтому - строки, как их загружает программа при запуске (MainWindow)
            Events_VM events = NewEventsVM();
            events.FormEventsLog_Strings();
            // Entry 451 holds one text per language, Russian first, as loaded by
            // FormEventsLog_Strings.
            Assert.Equal(new[] { "Съем сигнализации", "Reset signalization" }, events.eventsLog_Strings[451].message);
        }

        /// <summary>
        /// Как DownloadConfig: размер, порции по 244 байта [смещение][кол-во] - [смещение][данные]
        /// </summary>
        private byte[] DownloadConfig()
        {
            // The reply holds the total size as a 32-bit value; pieces are requested until that
            // many bytes have arrived.
            client.ExecuteUserFunction(MB_SubFunctions.USER_DL_CFG_GET_SIZE, new byte[0], out byte[] size);
            var config = new List<byte>();
            while (config.Count < ByteConvert.ReadInt32FromBuff(size))
            {
                byte[] request = new byte[5];
                ByteConvert.WriteUint32ToBuff(ref request, 0, (uint)config.Count);
                // At most 244 bytes per request: a 1000-byte config takes pieces of 244, 244, 244,
                // 244 and 24.
                request[4] = (byte)Math.Min(244, ByteConvert.ReadInt32FromBuff(size) - config.Count);
                Assert.Equal(MB_ErrorCodes.NO_ERROR, client.ExecuteUserFunction(MB_SubFunctions.USER_DL_CFG_READ, request, out byte[] part));
                // The first 4 reply bytes echo the offset and are dropped.
                config.AddRange(part.Skip(4));
            }
            return config.ToArray();
        }

        /// <summary>
        /// Как UploadConfig: CRC в конец, порции по 240 байт [размер][смещение][данные], затем сохранение с настройками RS-485
        /// </summary>
        private void UploadConfig(byte[] config)
        {
            // The CRC replaces whatever the last two bytes held, so the structure's own trailing
            // bytes are not sent as they were.
            WriteCrc(config);
            byte[] reply = null;
            for (int offset = 0; offset < config.Length; offset += 240)
            {
                // Each request is an 8-byte header (total size, offset) plus up to 240 data bytes:
                // a 500-byte config goes as 240, 240 and 20.
                byte[] request = new byte[8 + Math.Min(240, config.Length - offset)];
                ByteConvert.WriteUint32ToBuff(ref request, 0, (uint)config.Length);
                ByteConvert.WriteUint32ToBuff(ref request, 4, (uint)offset);
                Array.Copy(config, offset, request, 8, request.Length - 8);
                client.ExecuteUserFunction(MB_SubFunctions.USER_UL_CFG_WRITE, request, out reply);
            }
            // Only the reply to the last piece is checked: it must be five zero bytes.
            Assert.Equal(new byte[5], reply);
            // Storing is a separate request after all pieces; its 6-byte payload is all zeros
            // here.
            Assert.Equal(MB_ErrorCodes.NO_ERROR, client.ExecuteUserFunction(MB_SubFunctions.USER_UL_CFG_STORE, new byte[6], out _));
        }

        private static bool CrcValid(byte[] config)
        {
            // The CRC covers everything except the last two bytes, which hold the stored CRC.
            return new Crc().crc16(config, (uint)config.Length - 2) == ByteConvert.ReadСrc16FromBuff(config, (short)(config.Length - 2));
        }

        private static void WriteCrc(byte[] config)
        {
            // Written into the last two bytes so that CrcValid accepts the result.
            BitConverter.GetBytes(new Crc().crc16(config, (uint)config.Length - 2)).CopyTo(config, config.Length - 2);
        }

        /// <summary>
        /// Записи журнала от последней: [код][с какой u32][сколько u32] - [с какой][сколько][записи]
        /// </summary>
        private byte[] ReadLog(byte code, uint start, uint count)
        {
            // Request layout: log code in byte 0, start record at 1 and record count at 5, both
            // 32-bit.
            byte[] request = new byte[9];
            request[0] = code;
            ByteConvert.WriteUint32ToBuff(ref request, 1, start);
            ByteConvert.WriteUint32ToBuff(ref request, 5, count);
            Assert.Equal(MB_ErrorCodes.NO_ERROR, client.ExecuteUserFunction(MB_SubFunctions.USER_GET_EVENT_LOG_ENTRIES, request, out byte[] reply));
            return reply;
        }

        /// <summary>
        /// Конструктор Events_VM подписывается на событие App (WPF): списки, которые заполняет разбор журнала,
        /// задаются здесь; без строк сообщений запись остаётся с типом по умолчанию (авария)
        /// </summary>
        private static Events_VM NewEventsVM()
        {
            // GetUninitializedObject skips the constructor, so every field is null; only the lists
            // the parser uses are created below.
            var events = (Events_VM)RuntimeHelpers.GetUninitializedObject(typeof(Events_VM));
            events.eventsLog_Strings = new List<EventsLog_Strings>();
            events.emergency = new ObservableCollection<EventLogRecord>();
            events.emergency_FilteredList = new ObservableCollection<EventLogRecord>();
            return events;
        }

        private static T ToStruct<T>(byte[] bytes)
        {
            // Pinning keeps the array in place while its address is marshalled into the structure.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        private static byte[] ToBytes<T>(T value)
        {
            byte[] bytes = new byte[Marshal.SizeOf<T>()];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // The reverse of ToStruct: the structure is marshalled into a pinned array of its
            // marshalled size.
            Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return bytes;
        }
    }
}
