using Melissa.Model;
using Melissa.Model.ConfigMelissa2_0;
using Melissa.Model.Func0x41.UserTypes;
using MelissaDevice;
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Melissa.Tests
{
    /// <summary>
    /// Страница Melissa 2.0 ниже интерфейса: файл конфигурации, ModbusMelissa2_0 и функции 0x41
    /// против заглушки прибора 2.0 через настоящий TcpTransport
    /// </summary>
    public class Melissa2Tests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which is read back through server.Port. xUnit
        /// creates a new instance for each test, so every test starts with a fresh server and
        /// device state.
        /// </summary>
        private readonly DeviceServer server = new DeviceServer(new MelissaDevice.MelissaDevice(155), "127.0.6.1", 0);
        private readonly ModbusClient client;
        private readonly ModbusMelissa2_0 melissa;

        public Melissa2Tests()
        {
            // Runs after the field initializer has started the listener, because Port is taken
            // from the listener's bound endpoint.
            client = new ModbusClient("127.0.6.1", server.Port);
            melissa = new ModbusMelissa2_0(client);
        }

        public void Dispose()
        {
            // The client disconnects first, so the stub's session thread gets a closed stream and
            // leaves its loop. Disposing the server then clears the running flag and stops the
            // listener.
            client.Disconnect();
            server.Dispose();
        }

        /// <summary>
        /// Minimal configuration shared by the config tests: two sensors in one group. The device
        /// name, Bluetooth name, group name and serial number 7001 on sensor index 1 are markers
        /// that are checked after a round trip.
        /// </summary>
        private static DeviceConfig Config(string deviceName)
        {
            var config = new DeviceConfig();
            config.DeviceSettings.DeviceName = deviceName;
            config.DeviceSettings.BluetoothName = "BT 7";
            config.GroupSensors.TotalSensors = 2;
            config.GroupSensors.GroupCount = 1;
            config.GroupSensors.GroupDescriptions[0] = 2;
            config.GroupSensorsSettings.GroupParametersArray[0].GroupName = "Ввод 1";
            config.SensorsSettings.SensorParametersArray[1].SerialNumber = 7001;
            return config;
        }

        [Fact]
        public void ConfigFileRoundTrips()
        {
            var config = Config("Щит 7");
            config.Header.ProjectName = new string('П', 30);       // 60 байт UTF-8 в поле из 50
            byte[] file = config.ToByteArray(1);
            var read = new DeviceConfig();

            Assert.Equal(CfgResultCode.SUCCESS, read.FromByteArray(file, 0, file.Length));
            Assert.Equal(("Щит 7", "BT 7", "Ввод 1", 7001u), (read.DeviceSettings.DeviceName, read.DeviceSettings.BluetoothName,
                read.GroupSensorsSettings.GroupParametersArray[0].GroupName, read.SensorsSettings.SensorParametersArray[1].SerialNumber));
            // Each 'П' takes two UTF-8 bytes, so the 50-byte field keeps 25 whole characters. The
            // read value is cut on a character boundary, not in the middle of one.
            Assert.Equal(new string('П', 25), read.Header.ProjectName);
            // разделы после заголовка (в нём время записи) - байт в байт
            Assert.Equal(file.Skip(164).SkipLast(2), read.ToByteArray(1).Skip(164).SkipLast(2));
            // A file cut to its first 1000 bytes must not parse. Any result other than SUCCESS
            // passes, so the exact error code is not fixed here.
            Assert.NotEqual(CfgResultCode.SUCCESS, new DeviceConfig().FromByteArray(file.Take(1000).ToArray(), 0, 1000));
        }

        [Fact]
        public void ConfigIsDownloadedAndBadCrcRefused()
        {
            // по умолчанию у заглушки - конфигурация 2.0 с именем прибора
            Assert.Equal("Melissa 2.0", melissa.GetMelissaData(out _).NameStr);

            // Replacing Config on the stub changes what the next GetMelissaData returns, so the
            // configuration is read from the device on each call.
            server.Device.Config = Config("Щит 7").ToByteArray(1);
            MelissaBaseData data = melissa.GetMelissaData(out ushort[] status);
            // SensorsCount 2 and GroupCount 1 come from Config. "2.0.3" is not set by Config, so
            // it comes from the device side, and the status array has 17 words.
            Assert.Equal(("Щит 7", 2, 1, "2.0.3"), (data.NameStr, data.SensorsCount, data.GroupCount, data.FirmwareVersionStr));
            Assert.Equal(17, status.Length);

            // Flipping the lowest bit of one byte keeps the file length but breaks the checksum.
            // GetMelissaData reports that by returning null, not by throwing.
            server.Device.Config[100] ^= 1;
            Assert.Null(melissa.GetMelissaData(out _));
        }

        /// <summary>
        /// Builds one 276-byte system-journal record. The 64-bit number is split into a high word
        /// at offset 0 and a low word at offset 4, a time word sits at 8, and the UTF-8 title
        /// starts at 18; all other bytes stay zero.
        /// </summary>
        private static byte[] SystemRecord(ulong number, string title)
        {
            byte[] record = new byte[276];
            ModbusConvert.PutBytes(record, 0, (uint)(number >> 32));
            ModbusConvert.PutBytes(record, 4, (uint)number);
            ModbusConvert.PutBytes(record, 8, 0x0006_0000u);     // время, мкс с 1970
            Encoding.UTF8.GetBytes(title).CopyTo(record, 18);
            return record;
        }

        [Fact]
        public void JournalPagesEndAndNewRecords()
        {
            // Adds 40 records numbered 1 to 40 in ascending order; the reads below return them
            // newest first.
            server.Device.Journals[(byte)TypeJournal.JournalMessage].Records.AddRange(Enumerable.Range(1, 40).Select(i => SystemRecord((ulong)i, $"Сообщение {i}")));
            // 44-byte telecontrol record with number 9 in the low word at offset 4 (the high word
            // at 0 stays zero) and the message type at 18, followed by its parameters.
            byte[] teleControl = new byte[44];
            ModbusConvert.PutBytes(teleControl, 4, 9u);
            teleControl[18] = (byte)MsgTypeID.SetpointChange;
            ModbusConvert.PutBytes(teleControl, 22, 3u);                    // номер уставки
            ModbusConvert.PutBytes(teleControl, 38, 75u);                   // новое значение (младшие байты)
            server.Device.Journals[(byte)TypeJournal.TeleControl].Records.Add(teleControl);

            // первая страница (LoadLog), следующая (прокрутка), за последней записью - конец журнала
            Assert.Equal(MB_ErrorCodes.NO_ERROR, melissa.DownloadLogsInRange(TypeJournal.JournalMessage, 0, 35, ulong.MaxValue, out var page));
            // Start 0, count 35 and last number ulong.MaxValue ask for the newest page: 35 of the
            // 40 records, starting at record 40.
            Assert.Equal((35, 40ul, "Сообщение 40"), (page.Count, page[0].RecordNumber, page[0].MsgTitle));
            // The next page starts 35 records below record 40 and asks for 10. Only records 5 to 1
            // remain, so it returns 5 entries.
            melissa.DownloadLogsInRange(TypeJournal.JournalMessage, 35, 10, 40, out page);
            Assert.Equal(new ulong[] { 5, 4, 3, 2, 1 }, page.Select(r => r.RecordNumber));
            // An offset equal to the record count, 40, is past the oldest record, and the client
            // returns DL_ILLEGAL_DATA_ADDRESS.
            Assert.Equal(MB_ErrorCodes.DL_ILLEGAL_DATA_ADDRESS, melissa.DownloadLogsInRange(TypeJournal.JournalMessage, 40, 10, 40, out page));

            Assert.Equal(MB_ErrorCodes.NO_ERROR, melissa.DownloadTeleControlLogsInRange(TypeJournal.TeleControl, 0, 35, ulong.MaxValue, out var teleControlPage));
            // Assert.Single also fails if the telecontrol journal holds any record other than the
            // one added above.
            EventTeleControlElement element = Assert.Single(teleControlPage);
            // NewValue is compared as a long, so 75L matches the 75 placed in the low bytes of its
            // field.
            Assert.Equal((9ul, MsgTypeID.SetpointChange, 3u, 75L), (element.RecordNumber, element.MsgTypeId, element.ParamsTeleControl.SettingID, element.ParamsTeleControl.NewValue));

            // новые записи при опросе (Model_MessageLogsChanged): номер последней, затем записи новее известной
            server.Device.Journals[(byte)TypeJournal.JournalMessage].Records.AddRange(new[] { SystemRecord(41, "Сообщение 41"), SystemRecord(42, "Сообщение 42") });
            Assert.Equal(MB_ErrorCodes.NO_ERROR, melissa.GetEventLogInfo(TypeJournal.JournalMessage, out InfoJournal info));
            // IdLastRecord is the highest record number now in the journal: 42 after two records
            // were added to the 40.
            Assert.Equal(42ul, info.IdLastRecord);
            // The count is the number of records newer than the last known one: 42 - 40 = 2, with
            // 40 as the last known number. Only 42 and 41 come back, newest first.
            melissa.GetUpdatedMessageLog(TypeJournal.JournalMessage, 0, (uint)(info.IdLastRecord - 40), 40, out page);
            Assert.Equal(new ulong[] { 42, 41 }, page.Select(r => r.RecordNumber));
        }

        /// <summary>
        /// Закрытые шаги загрузки журналов ModbusMelissa2_0 (DownloadLog, DownloadArchiveMeasure без окна прогресса)
        /// </summary>
        private T Call<T>(string method, params object[] args)
        {
            // GetMethod by name finds private instance or static methods. It throws if the name is
            // overloaded and returns null if the name no longer exists, which makes Invoke fail.
            // Values the method writes to out parameters are copied back into args, which is how
            // the tests read those results.
            return (T)typeof(ModbusMelissa2_0).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(melissa, args);
        }

        [Fact]
        public void EventJournalIsReadWithTemperaturesOfItsRecords()
        {
            // как DownloadLog до разбора: записи разбирает Events_VM_2.AddEventsFromBuff, чьи строки сообщений
            // берут язык из App (WPF), поэтому здесь - описание журнала, записи от последней и температуры событий
            server.Device.AddEvent2(1700000000000000, 0, 7, 3, 0, 3, 65, 0, 0, 0, 0, 0, 40, 60);
            server.Device.Registers[8320] = 0x410C;                         // Т макс. 65 °C, дельта 12 °C
            // On success ReadLogInfo stores the journal description in the static
            // ConfigContainer.logInfo, which the next assertion reads. The value reflects only the
            // most recent call.
            Assert.True(Call<bool>("ReadLogInfo", MelissaDevice.MelissaDevice.EVENT_LOG));
            Assert.Equal((51u, 4u), (ConfigContainer.logInfo.recordSize, ConfigContainer.logInfo.eventsCount));
            // The null in the last slot is the out buffer. The call reads 2 entries starting at
            // offset 0 and puts the raw bytes in that slot.
            object[] args = { MelissaDevice.MelissaDevice.EVENT_LOG, 0u, 2u, null };
            Assert.True(Call<bool>("ReadLogEntries", args));
            byte[] events = (byte[])args[3];

            // температуры по номеру первой записи: самое новое событие - первые регистры
            Assert.Equal(new byte[] { 0x41, 0x0C, 0, 0, 0, 0, 0, 0 }, Call<byte[]>("ReadEventsTemperatures", events, 2u));
        }

        [Fact]
        public void ArchiveRecordIsParsedWithItsTemperatures()
        {
            // 64 distinct values from -30 to 33, so a parse that shifts or reorders bytes fails
            // the comparison.
            sbyte[] temperatures = Enumerable.Range(0, 64).Select(i => (sbyte)(i - 30)).ToArray();
            server.Device.AddArchiveRecord(1700000000000, temperatures);
            Assert.True(Call<bool>("ReadLogInfo", MelissaDevice.MelissaDevice.ARCHIVE_LOG));
            // Count 25 matches the 24 hourly archive records the stub creates by itself
            // (AddArchiveDay) plus the one added here.
            Assert.Equal((84u, 25u), (ConfigContainer.logInfo.recordSize, ConfigContainer.logInfo.eventsCount));
            object[] args = { MelissaDevice.MelissaDevice.ARCHIVE_LOG, 0u, 1u, null };
            Assert.True(Call<bool>("ReadLogEntries", args));

            var record = Call<ArchiveMeasureSensors>("ParseArchiveMeasure", args[3], 8);
            // recordNumber comes from the journal's incrementing index, so it is 25. timeOffset is
            // 0 because AddArchiveRecord writes a zero offset.
            Assert.Equal((25ul, 1700000000000ul, 0ul), (record.recordNumber, record.timeStemp, record.timeOffset));
            Assert.Equal(temperatures, record.temperatureArray);
        }

        [Fact]
        public void Rs485SettingsWrittenAreReadBack()
        {
            // Reading before any write shows the stub defaults: 115200 baud and no parity.
            Assert.Equal(MB_ErrorCodes.NO_ERROR, melissa.Func0x41.GetRsConfig(0, out RsConfig config));
            Assert.Equal((115200, System.IO.Ports.Parity.None), (config.GetIntBaudrate(), config.GetSystemParity()));

            var written = new RsConfig { RsBaudrate = RsBaudrateCode.Baud_9600, DataBits = DataBits.Bits_8, StopBits = StopBits.Two, Parity = Parity.Even, Addr = 17 };
            Assert.Equal(MB_ErrorCodes.NO_ERROR, melissa.Func0x41.SetRsConfig(written));
            melissa.Func0x41.GetRsConfig(0, out config);
            // Comparing GetBytes checks every field, including address 17, 8 data bits and two
            // stop bits, not just the two values converted to .NET types.
            Assert.Equal(written.GetBytes(), config.GetBytes());
            // GetSystemParity maps the device's parity code to System.IO.Ports.Parity, and Even
            // must survive the round trip.
            Assert.Equal(System.IO.Ports.Parity.Even, config.GetSystemParity());
        }

        [Fact]
        public void VersionsOfAllModulesAreRead()
        {
            // Sets only the main firmware version. The other three modules keep the stub's
            // defaults, which appear in the expected strings.
            server.Device.FirmwareVersion = new uint[] { 2, 1, 5 };
            Assert.Equal(MB_ErrorCodes.NO_ERROR, melissa.GetActualFirmWareVersions(out VersionPo main, out VersionPo subG, out VersionPo esp, out VersionPo loader));
            Assert.Equal(new[] { "2.1.5(#0)", "2.0.1(#5E6F)", "1.0.2(#7081)", "1.0.0(#1A2B)" }, new[] { main, subG, esp, loader }.Select(v => v.VersionStr));

            server.Device.Versions.Remove((byte)DeviceIdentificationVersionPo.VersionPO_AUX);
            // With one module's version missing, the call returns NOT_ENOUGH_DATA rather than
            // partial results, so all four must be present.
            Assert.Equal(MB_ErrorCodes.NOT_ENOUGH_DATA, melissa.GetActualFirmWareVersions(out _, out _, out _, out _));
        }

        [Fact]
        public void FirmwareFileIsUploadedInBlocksAndApplied()
        {
            // как ModbusMelissa2_0.UploadFile: открытие, блоки по 235 байт, закрытие; затем применение
            byte[] firmware = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            // In WRITE mode OpenFile returns the file id in info, and every block and the close
            // must carry that id.
            Assert.Equal(MB_ErrorCodes.NO_ERROR, Func_0x1F.OpenFile(client, "base_2.1.0.enc", OpenFileMode.WRITE, out FileInfo_t info));
            // Splits 600 bytes by MAX_LENGHT_BLOCK. At 235 per block, as the comment above says,
            // that gives blocks of 235, 235 and 130.
            for (int offset = 0; offset < firmware.Length; )
            {
                // FragmentLength never exceeds MAX_LENGHT_BLOCK, so the cast to byte keeps the
                // value whole. ByteOffset tells the device where the block goes in the file.
                var fragment = new FileFragmentData { FileId = info.id, ByteOffset = offset, FragmentLength = (byte)Math.Min(FileFragmentData.MAX_LENGHT_BLOCK, firmware.Length - offset) };
                Array.Copy(firmware, offset, fragment.Fragment, 0, fragment.FragmentLength);
                offset += fragment.FragmentLength;
                // A new fragment is built on each pass, so nothing that WriteBlockFile changes
                // through ref carries over to the next block.
                Assert.Equal(MB_ErrorCodes.NO_ERROR, Func_0x20.WriteBlockFile(client, ref fragment));
            }
            Assert.Equal(MB_ErrorCodes.NO_ERROR, Func_0x22.CloseFile(client, info));
            Assert.Equal(MB_ErrorCodes.NO_ERROR, Func_0x24.ApplyFileConfigMelissa(client, out _));

            // The stub stores the uploaded file by name. An exact match shows the blocks were
            // joined in order, with none lost or repeated.
            Assert.Equal(firmware, server.Device.Files["base_2.1.0.enc"].Data);
            Assert.Equal("base_2.1.0.enc", server.Device.AppliedFile);
        }

        [Fact]
        public void InterfaceAndProtocolParametersWrittenAreReadBack()
        {
            // как команды страницы: интерфейс с параметрами и протоколы на нём
            var rs485 = new IdentificatorInteface { InterfaceType = InterfaceType.RS485, Parameters = new RS485Parameters { BaudRateCode = 3, DataBitsCode = 2, StopBitsCode = 1, ParityCode = 2, Protocols = 3 } };
            var ethernet = new IdentificatorInteface { InterfaceType = InterfaceType.Ethernet, Parameters = new EthernetParameters { MACAddress = new byte[] { 2, 0, 0, 0, 6, 1 }, DataRateCode = 1, Protocols = 0x13 } };
            var protocols = new List<IdentificatorProtocol>
            {
                new IdentificatorProtocol { IdentificatorInteface = rs485, Protocol = CodeCommunicationProtocols.IEC101Ver1, Parameters = new IEC60870_5_101_V1_Parameters { CommonAddress = 12, SessionTimeout = 300 } },
                new IdentificatorProtocol { IdentificatorInteface = ethernet, Protocol = CodeCommunicationProtocols.IP, Parameters = new IPParameters { IPAddress = 0x7F000601, SubnetMask = 0xFFFFFF00, FlagDHCP = true } },
                new IdentificatorProtocol { IdentificatorInteface = ethernet, Protocol = CodeCommunicationProtocols.IEC104Ver1, Parameters = new IEC104ProtocolParameters { CommonAsduAddress = 5, ConsiderTimeZone = true } },
                new IdentificatorProtocol { IdentificatorInteface = ethernet, Protocol = CodeCommunicationProtocols.SNTP, Parameters = new SNTPParameters { Enabled = 1, IPAddress1 = 0x0A000001, Port1 = 123 } },
            };
            // Both interfaces and all four protocols are written in a single call.
            Assert.Equal(MB_ErrorCodes.NO_ERROR, melissa.Func0x41.WriteCommunicationInterfacesAndProtocols(new List<IdentificatorInteface> { rs485, ethernet }, protocols));

            // чтение как GetParamsInterfacesAndProtocols: новые идентификаторы, параметры заполняет чтение
            var readInterfaces = new List<IdentificatorInteface> { new IdentificatorInteface { InterfaceType = InterfaceType.Ethernet }, new IdentificatorInteface { InterfaceType = InterfaceType.RS485 } };
            // The read requests copy only the interface and protocol code, so the read must fill
            // in Parameters. The extra IPDHCP request was never written, yet the read still
            // answers it.
            var readProtocols = protocols.Select(p => new IdentificatorProtocol { IdentificatorInteface = p.IdentificatorInteface, Protocol = p.Protocol })
                .Append(new IdentificatorProtocol { IdentificatorInteface = ethernet, Protocol = CodeCommunicationProtocols.IPDHCP }).ToList();
            Assert.Equal(MB_ErrorCodes.NO_ERROR, melissa.Func0x41.ReadCommunicationInterfacesAndProtocols(readInterfaces, readProtocols));

            // readInterfaces lists Ethernet before RS485, the reverse of the write order, and the
            // expected list is reversed too. Matching bytes show that parameters are placed by
            // interface type, not by position.
            Assert.Equal(new[] { ethernet, rs485 }.Select(i => i.Parameters.ToByteArray()), readInterfaces.Select(i => i.Parameters.ToByteArray()));
            // Take(4) leaves out the IPDHCP entry, whose parameters were never written; only its
            // type is checked.
            Assert.Equal(protocols.Select(p => p.Parameters.ToByteArray()), readProtocols.Take(4).Select(p => p.Parameters.ToByteArray()));
            Assert.IsType<IPDHCPParameters>(readProtocols[4].Parameters);
        }
    }
}
