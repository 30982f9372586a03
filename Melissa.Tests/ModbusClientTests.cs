/*
 * Runs the client over TCP against an in-process device server, checking register read/write round
 * trips, separation by port, mapping of exception replies and the CRC helper. xUnit builds a fresh
 * instance per test, so each test gets its own server and connected client, released in Dispose.
 */
using MelissaDevice;
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melissa.Tests
{
    /// <summary>
    /// Клиент программы против заглушки устройства через настоящий TcpTransport
    /// </summary>
    public class ModbusClientTests : IDisposable
    {
        private readonly DeviceServer server = new DeviceServer(new MelissaDevice.MelissaDevice(155), "127.0.0.1", 0);
        private readonly ModbusClient client;

        public ModbusClientTests()
        {
            client = new ModbusClient("127.0.0.1", server.Port);
            client.Connect();
        }

        public void Dispose()
        {
            // The client is disconnected before its server is disposed.
            client.Disconnect();
            server.Dispose();
        }

        [Fact]
        public void RegistersWrittenAreReadBack()
        {
            Assert.Equal(MB_ErrorCodes.NO_ERROR, client.ReadHoldingRegisters(MelissaDevice.MelissaDevice.ID_REGISTER, 1, out byte[] id));
            Assert.Equal(155, ModbusConvert.ToUInt16(id, 0));

            Assert.Equal(MB_ErrorCodes.NO_ERROR, client.WriteSingleRegisters(297, 0x1234));
            Assert.Equal(MB_ErrorCodes.NO_ERROR, client.WriteMultipleRegisters(264, new ushort[] { 2026, 12, 13 }));
            Assert.Equal(MB_ErrorCodes.NO_ERROR, client.ReadHoldingRegisters(264, 3, out byte[] clock));
            // Registers come back two bytes each, high byte first: 2026 is 0x07EA, then 12 and 13.
            Assert.Equal(new byte[] { 0x07, 0xEA, 0, 12, 0, 13 }, clock);
            client.ReadHoldingRegisters(297, 1, out byte[] access);
            Assert.Equal(new byte[] { 0x12, 0x34 }, access);
        }

        [Fact]
        public void SameAddressOnAnotherPortIsAnotherDevice()
        {
            // A second server with a different identifier; its client's transport key differs only
            // by port, so disconnecting it leaves the main client alone.
            using var other = new DeviceServer(new MelissaDevice.MelissaDevice(154), "127.0.0.1", 0);
            var otherClient = new ModbusClient("127.0.0.1", other.Port);
            Assert.True(otherClient.Connect());
            Assert.Equal(MB_ErrorCodes.NO_ERROR, otherClient.ReadHoldingRegisters(MelissaDevice.MelissaDevice.ID_REGISTER, 1, out byte[] id));
            Assert.Equal(154, ModbusConvert.ToUInt16(id, 0));
            otherClient.Disconnect();
        }

        [Fact]
        public void ExceptionReplyMapsToErrorCode()
        {
            server.Device.Journals[1] = new Journal(276);
            byte[] request = new byte[9];
            request[0] = 1;
            ModbusConvert.PutBytes(request, 5, 1u);
            // The test expects exception code 2 here; ExecuteUserFunction then returns null data.
            Assert.Equal(MB_ErrorCodes.DL_ILLEGAL_DATA_ADDRESS, client.ExecuteUserFunction(MB_SubFunctions.MB_READING_LOG_ENTRIES, request, out byte[] data));
            Assert.Null(data);

            // A different exception code falls through to the generic MODBUS_EXCEPTION.
            Assert.Equal(MB_ErrorCodes.MODBUS_EXCEPTION, client.ExecuteUserFunction(MB_SubFunctions.MB_OPENING_CATALOG, new byte[0], out _));
            // Reading 100 registers from 0xFFF0 is expected to be refused with code 2, leaving the
            // out buffer null.
            Assert.Equal(MB_ErrorCodes.DL_ILLEGAL_DATA_ADDRESS, client.ReadHoldingRegisters(0xFFF0, 100, out byte[] registers));
            Assert.Null(registers);
        }

        [Fact]
        public void CrcIsModbusCrcLowByteFirst()
        {
            // Appends 0x4B37 low byte first, so CrcCheck over all 11 bytes passes.
            byte[] frame = System.Text.Encoding.ASCII.GetBytes("123456789").Concat(new byte[] { 0x37, 0x4B }).ToArray();
            Assert.Equal(0x4B37, Crc.Crc16(frame, 9));
            Assert.True(Crc.CrcCheck(frame, frame.Length));
            // Flipping one bit in the data must make the check fail.
            frame[0] ^= 1;
            Assert.False(Crc.CrcCheck(frame, frame.Length));
        }
    }
}
