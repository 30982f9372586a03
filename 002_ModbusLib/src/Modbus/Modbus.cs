/*
 * Builds Modbus RTU request frames, writes them to an ITransport, waits for the reply, checks its
 * CRC and returns the payload bytes. GenerateRequest and GenerateRequest_Fun65 set the instance
 * field MbCount, which is the reply length the receive loops wait for, so a frame must be built
 * and read back on the same instance before the next one is built. SendRequestToPort splits long
 * register requests into chunks and holds the AutoResetEvent MutexIOMb_ as a lock across all of
 * them. SendRequestToPort_fun65 wraps the unlocked function-65 path in the same lock. SendRequest
 * and SendRequest_fun65 use the stored transport and device address and turn any exception into
 * null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using IrisTransport;
using Modbus.Utility;
using NLog;

namespace Modbus
{
	public class Modbus
	{
		private delegate bool delThread(uint addrMm, MB_Functions mB_Functions, byte[] buf, uint count);

		/// <summary>
		/// Incremented once for every frame written, retries included.
		/// </summary>
		public uint counterSend;

		/// <summary>
		/// Incremented for each reply whose CRC matches.
		/// </summary>
		public uint counterSucc;

		/// <summary>
		/// Incremented on failed connects, timeouts, malformed replies and caught read errors.
		/// </summary>
		public uint counterErr;

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private ITransport SerialPortActive_;

		/// <summary>
		/// Used as a binary lock. It is created signalled, so the first WaitOne passes, and every
		/// return from SendRequestToPort sets it again; a path that skipped Set would block all
		/// later callers.
		/// </summary>
		private AutoResetEvent MutexIOMb_ = new AutoResetEvent(true);

		/// <summary>
		/// Function of the last frame built by GenerateRequest; it is handed to ReadResponse when
		/// that frame's reply arrives.
		/// </summary>
		private MB_Functions MbFuncReq;

		/// <summary>
		/// Reply length in bytes that the receive loops wait for. For a holding-register read of N
		/// registers it is 2N+5: address, function, byte count, the data and two CRC bytes.
		/// </summary>
		private int MbCount;

		/// <summary>
		/// Start address of the last frame built by GenerateRequest; GenerateRequest_Fun65 leaves
		/// it unchanged.
		/// </summary>
		private ushort AddrMMReq;

		private uint AddrMb_;

		public ITransport SerialPortActive => SerialPortActive_;

		public uint AddrMb => AddrMb_;

		public Modbus()
		{
		}

		/// <summary>
		/// A null transport is ignored, and the field stays unset.
		/// </summary>
		public Modbus(ITransport serialPortActive)
		{
			if (serialPortActive != null)
			{
				SerialPortActive_ = serialPortActive;
			}
		}

		public Modbus(ITransport serialPortActive, uint addrMb)
			: this(serialPortActive)
		{
			AddrMb_ = addrMb;
		}

		/// <summary>
		/// When the transport is null, neither the transport nor the address changes.
		/// </summary>
		public void SetSerial(ITransport serialPortActive, uint addrMb)
		{
			if (serialPortActive != null)
			{
				SerialPortActive_ = serialPortActive;
				AddrMb_ = addrMb;
			}
		}

		public void SetModbassAddr(uint modbusAddr)
		{
			AddrMb_ = modbusAddr;
		}

		/// <summary>
		/// Signals the lock before disconnecting, so a thread blocked in WaitOne can go on even if
		/// a request in progress never released it. Exceptions from Set, such as on a disposed
		/// event, are swallowed.
		/// </summary>
		public void ResetSerial()
		{
			if (MutexIOMb_ != null)
			{
				try
				{
					MutexIOMb_.Set();
				}
				catch
				{
				}
			}
			SerialPortActive_?.Disconnect();
		}

		public bool SerialIsOpen()
		{
			if (SerialPortActive_?.IsConnected() ?? false)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Disposes only the lock and leaves the transport open. Later WaitOne calls throw
		/// ObjectDisposedException.
		/// </summary>
		public void Dispose()
		{
			MutexIOMb_.Dispose();
		}

		/// <summary>
		/// Only opens the given port; portName, addrMb and baudrate are not applied to it. Any
		/// exception from Open makes the result false.
		/// </summary>
		public bool OpenComPort(ref SerialPort serialPort, string portName, int addrMb, int baudrate)
		{
			try
			{
				serialPort.Open();
				if (serialPort.IsOpen)
				{
					return true;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Frame layout: device address, function, low byte of addrMM, a zero byte, count, count
		/// payload bytes, then the CRC low byte and high byte, 7 + count bytes in all. For example,
		/// count 5 gives 12 bytes with the CRC at offsets 10 and 11.
		/// </summary>
		public byte[] GenerateRequest_Fun65(uint addrMb, MB_Functions mB_Functions, ushort addrMM, int count, byte[] val)
		{
			byte[] array = new byte[7 + count];
			int num = 0;
			array[num++] = (byte)addrMb;
			array[num++] = (byte)mB_Functions;
			// 255 only bounds the first wait; the receive loop replaces it with the length given
			// in the reply header.
			MbCount = 255;
			array[num++] = (byte)(addrMM & 0xFF);
			array[num++] = 0;
			array[num++] = (byte)count;
			for (int i = 0; i < count; i++)
			{
				array[num++] = val[i];
			}
			Crc crc = new Crc();
			// The CRC covers every byte written so far and is stored low byte first.
			ushort num2 = crc.crc16(array, (uint)num);
			array[num++] = (byte)(num2 & 0xFF);
			array[num++] = (byte)((num2 & 0xFF00) >> 8);
			return array;
		}

		/// <summary>
		/// The buffer has 8 bytes (address, function, two address bytes, two count or value bytes,
		/// CRC). A multi-register write adds a byte-count byte and two bytes per register, so
		/// writing 3 registers gives 8 + 7 = 15 bytes.
		/// </summary>
		public byte[] GenerateRequest(uint addrMb, MB_Functions mB_Functions, ushort addrMM, int count, ushort[] val = null)
		{
			byte[] array = new byte[8 + ((mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS) ? (count * 2 + 1) : 0)];
			try
			{
				// Expected reply length for a read; 10 registers give 25 bytes.
				MbCount = count * 2 + 5;
				if (mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS)
				{
					// Write replies echo a fixed frame of 8 bytes, for a multi-register write and
					// for a single one.
					MbCount = 8;
				}
				if (mB_Functions == MB_Functions.MB_WRITE_SINGLE_REGISTER)
				{
					MbCount = 8;
				}
				MbFuncReq = mB_Functions;
				AddrMMReq = addrMM;
				int num = 0;
				array[num++] = (byte)addrMb;
				array[num++] = (byte)mB_Functions;
				switch (mB_Functions)
				{
				case MB_Functions.MB_WRITE_SINGLE_REGISTER:
					// With a null value only the address, function and CRC are written, and the
					// rest of the buffer stays zero.
					if (val == null)
					{
						break;
					}
					array[num++] = (byte)((addrMM & 0xFF00) >> 8);
					array[num++] = (byte)(addrMM & 0xFF);
					array[num++] = (byte)((val[0] & 0xFF00) >> 8);
					array[num++] = (byte)(val[0] & 0xFF);
					break;
				case MB_Functions.MB_WRITE_MULTIPLE_REGISTERS:
					if (val == null)
					{
						break;
					}
					array[num++] = (byte)((addrMM & 0xFF00) >> 8);
					array[num++] = (byte)(addrMM & 0xFF);
					array[num++] = (byte)((count & 0xFF00) >> 8);
					array[num++] = (byte)(count & 0xFF);
					// The byte count of the data fits in one byte, and SendRequestToPort's chunks
					// of at most 117 registers keep it at or below 234.
					array[num++] = (byte)(count * 2);
					for (int i = 0; i < count; i++)
					{
						array[num++] = (byte)((val[i] & 0xFF00) >> 8);
						array[num++] = (byte)(val[i] & 0xFF);
					}
					break;
				case MB_Functions.MB_READ_HOLDING_REGISTERS:
					array[num++] = (byte)((addrMM & 0xFF00) >> 8);
					array[num++] = (byte)(addrMM & 0xFF);
					array[num++] = (byte)((count & 0xFF00) >> 8);
					array[num++] = (byte)(count & 0xFF);
					break;
				// These functions get no body, so their frame holds only the address, function and
				// CRC.
				case MB_Functions.MB_READ_COILS:
					break;
				case MB_Functions.MB_READ_DISCRETE_INPUTS:
					break;
				case MB_Functions.MB_READ_INPUT_REGISTERS:
					break;
				case MB_Functions.MB_WRITE_SINGLE_COIL:
					break;
				}
				Crc crc = new Crc();
				ushort num2 = crc.crc16(array, (uint)num);
				array[num++] = (byte)(num2 & 0xFF);
				array[num++] = (byte)((num2 & 0xFF00) >> 8);
			}
			catch
			{
			}
			return array;
		}

		/// <summary>
		/// Sends a function-65 frame and tries up to CountTry times without taking the lock, so the
		/// caller must hold it. The reply is read in two steps: 5 header bytes, whose word at
		/// offset 3 gives the full length, and then the rest. If the status byte at offset 5 has
		/// its top bit set, a long block follows: the first 244 bytes come from this reply, and the
		/// remainder is fetched by recursive function-65 requests at register 241, ending with an
		/// empty request.
		/// </summary>
		public byte[] SendRequestToPort_fun65WithOutMutex(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, ushort addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 10000, int CountTry = 3)
		{
			if (serial == null)
			{
				return null;
			}
			Logger.Debug(string.Format("Модбас адрес {0} 65 функция {1} регистр адрес{2} кол-во {3} ", addrMb, Enum.GetName(typeof(MB_Functions), mB_Functions), addrMM.ToString("X2"), count));
			// On a wired serial port the caller's timeout is replaced by one chosen from the baud
			// rate; a "BTHENUM" port keeps the caller's timeout.
			if (serial.Type == TransportType.kUsbSerial && !(serial.getPortType() == "BTHENUM"))
			{
				timeWaitResponse_ms = GetTimeOut_func65(((SerialTransport)serial).serialPort.BaudRate);
			}
			byte[] array = GenerateRequest_Fun65(addrMb, mB_Functions, addrMM, count, val);
			byte[] array2 = null;
			bool flag = false;
			int i;
			for (i = 0; i < CountTry; i++)
			{
				if (flag)
				{
					break;
				}
				try
				{
					if (serial.IsConnected())
					{
						serial.Write(array, 0, array.Length);
					}
					else
					{
						// On a "BTHENUM" port a dropped connection is retried through Connect on
						// the next attempt. Any other transport gives up at once and returns null.
						if (serial.Type == TransportType.kUsbSerial && serial.getPortType() == "BTHENUM")
						{
							try
							{
								serial.Connect();
							}
							catch (Exception)
							{
							}
							Logger.Error($"Соединение не установлено {serial.ToString()} ,осталось попыток:{CountTry - i}");
							counterErr++;
							continue;
						}
						Logger.Error("Соединение не установлено " + serial.ToString());
						return array2;
					}
				}
				catch (Exception ex)
				{
					if (serial.Type == TransportType.kUsbSerial && serial.getPortType() == "BTHENUM")
					{
						Logger.Debug($"Ошибка отправки {ex.Message},осталось попыток:{CountTry - i} ");
						try
						{
							serial.Disconnect();
							serial.Connect();
						}
						catch (Exception)
						{
						}
						counterErr++;
						continue;
					}
					Logger.Debug("Ошибка отправки " + ex.Message);
					return array2;
				}
				counterSend++;
				bool flag2 = false;
				if (serial.IsConnected())
				{
					byte[] array3 = new byte[5];
					Stopwatch stopwatch = new Stopwatch();
					int num = 0;
					// Waits until the buffered bytes plus those already taken reach MbCount. Start
					// does nothing on a stopwatch that is already running, so the timeout counts
					// from the first pass.
					while (serial.IsConnected() && ((SerialTransport)(object)serial).serialPort.BytesToRead + num < MbCount)
					{
						stopwatch.Start();
						if (((SerialTransport)(object)serial).serialPort.BytesToRead + num >= 5 && num == 0)
						{
							if (serial.Read(array3, 0, 5) == 5)
							{
								// The full length is 7 plus the word GetWord reads at offset 3; a
								// word of 20 makes MbCount 27, which is 5 header bytes, 20 bytes
								// and 2 CRC bytes.
								MbCount = 7 + Utility.Convert.GetWord(array3, 3);
							}
							num = 5;
						}
						if (stopwatch.ElapsedMilliseconds >= timeWaitResponse_ms)
						{
							stopwatch.Stop();
							// A 5-byte reply that echoes the function with its top bit set and
							// carries exception code 6 (server busy) undoes the attempt count, so
							// the frame is sent again without using up a try.
							if (array3.Length != 5 || array3[1] != (array[1] | 0x80) || array3[2] != 6)
							{
								break;
							}
							i--;
							flag2 = true;
							break;
						}
					}
					if (!flag2)
					{
						// A non-serial transport can't report buffered bytes, so 255 are requested
						// and Read's return value gives the real length.
						uint num2 = (uint)((serial.Type == TransportType.kUsbSerial) ? ((SerialTransport)(object)serial).serialPort.BytesToRead : 255);
						if (num2 != 0)
						{
							try
							{
								// The header bytes already taken are copied to the front and Read
								// continues at offset num, so array4 holds the whole frame.
								byte[] array4 = new byte[array3.Length + num2];
								Buffer.BlockCopy(array3, 0, array4, 0, array3.Length);
								int num3 = serial.Read(array4, num, (int)num2) + num;
								if (checkResponse(array4, (uint)num3))
								{
									flag = true;
									counterSucc++;
									if (ReadResponse(AddrMMReq, MbFuncReq, array4, (uint)num3))
									{
										// Byte 4 is the payload length, counting the status byte
										// at offset 5; the data returned are the num4 - 1 bytes
										// from offset 6.
										int num4 = array4[4];
										if (num4 < 1 || 5 + num4 > num3)
										{
											Logger.Error("ошибка расспозновании ответа " + BitConverter.ToString(array4));
											counterErr++;
											continue;
										}
										if ((array4[5] & 0x80) == 0)
										{
											array2 = new byte[num4 - 1];
											Buffer.BlockCopy(array4, 6, array2, 0, num4 - 1);
											// A non-empty result reaches continue, and because
											// flag is now set, the next pass ends the retries.
											if (array2.Length != 0)
											{
												continue;
											}
										}
										else
										{
											array2 = new byte[244];
											// The dword at offset 6 is the total block length, and
											// the data begin at offset 10.
											uint num5 = (uint)Utility.Convert.GetDWordInd(array4, 6);
											Buffer.BlockCopy(array4, 10, array2, 0, 244);
											if (array2.Length == 0)
											{
												break;
											}
											List<byte> list = new List<byte>(array2);
											int j = 244;
											while (num5 > j)
											{
												byte[] array5 = new byte[5];
												byte[] array7 = Utility.Convert.GetByte(j);
												Buffer.BlockCopy(array7, 0, array5, 0, array7.Length);
												// Each follow-up request carries the bytes GetByte
												// gives for the count already received, then a chunk
												// size of at most 210. For a total of 500, with each
												// reply bringing what was asked, it requests 210 at
												// 244 and then 46 at 454.
												array5[4] = (byte)((num5 - j >= 210) ? 210 : (num5 - j));
												byte[] array6 = SendRequestToPort_fun65WithOutMutex(ref serial, addrMb, MB_Functions.MB_USER_FUNCTION_65, 241, 5, array5);
												if (array6 == null || array6.Length <= 4)
												{
													return null;
												}
												// The first 4 bytes of each follow-up reply are
												// dropped, and the rest is appended.
												j += array6.Length - 4;
												byte[] array8 = new byte[array6.Length - 4];
												Buffer.BlockCopy(array6, 4, array8, 0, array8.Length);
												list.AddRange(array8);
											}
											// After the last chunk an empty request is sent, and
											// its reply is ignored.
											SendRequestToPort_fun65WithOutMutex(ref serial, addrMb, MB_Functions.MB_USER_FUNCTION_65, 241, 0, null);
											return list.ToArray();
										}
									}
								}
								else
								{
									Logger.Error("ошибка расспозновании ответа " + BitConverter.ToString(array4));
								}
							}
							catch (Exception ex2)
							{
								Logger.Debug(ex2);
								counterErr++;
							}
						}
					}
					else
					{
						counterErr++;
					}
				}
				else
				{
					counterErr++;
				}
			}
			if (!flag)
			{
				Logger.Debug("прерван по ошибке ответа");
			}
			return array2;
		}

		/// <summary>
		/// Holds the lock for the whole exchange, including the follow-up requests that the inner
		/// method makes recursively for long blocks.
		/// </summary>
		public byte[] SendRequestToPort_fun65(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, ushort addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 10000, int CountTry = 3)
		{
			byte[] result = null;
			// The lock is released even if the inner call throws.
			MutexIOMb_.WaitOne();
			try
			{
				result = SendRequestToPort_fun65WithOutMutex(ref serial, addrMb, mB_Functions, addrMM, count, val, timeWaitResponse_ms, CountTry);
			}
			finally
			{
				MutexIOMb_.Set();
			}
			return result;
		}

		/// <summary>
		/// Splits count registers into chunks of at most 117. Each chunk starts at addrMM plus the
		/// registers already done, uses val shifted to match, and copies its data into one result
		/// of count * 2 bytes. For example, 250 registers go as 117, 117 and 16 at offsets 0, 117
		/// and 234. The result is null when no chunk produced data, and a reply carrying an
		/// exception code makes it the 3 bytes {255, 255, 128}.
		/// </summary>
		public byte[] SendRequestToPort(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, ushort addrMM, int count, ushort[] val = null, int timeWaitResponse_ms = 1000, int CountTry = 3)
		{
			if (serial == null)
			{
				return null;
			}
			// Only a serial transport is cast to SerialTransport to read its baud rate.
			int baudRate = (serial.Type == TransportType.kUsbSerial) ? ((SerialTransport)(object)serial).serialPort.BaudRate : 0;
			if (serial.Type == TransportType.kUsbSerial && !(serial.getPortType() == "BTHENUM"))
			{
				timeWaitResponse_ms = GetTimeOut_ReadWriteCoils(baudRate);
			}
			int num = count;
			MutexIOMb_.WaitOne();
			byte[] array = null;
			byte[] array2 = null;
			int num2 = 0;
			while (num > 0)
			{
				int num3 = num;
				num2 = count - num;
				if (num > 117)
				{
					num3 = 117;
					num -= 117;
				}
				else
				{
					num = 0;
				}
				// Building the frame here sets MbCount and the request fields for this chunk, so
				// the wait below uses this chunk's length.
				byte[] array3 = GenerateRequest(addrMb, mB_Functions, (ushort)(addrMM + num2), num3, val?.Skip(num2).ToArray());
				bool flag = false;
				bool flag2 = false;
				Logger.Debug(string.Format("Модбас адрес {0} функция {1} регистр адрес{2} кол-во {3} ", addrMb, Enum.GetName(typeof(MB_Functions), mB_Functions), $"0x{addrMM:X}", num3));
				int i;
				for (i = 0; i < CountTry; i++)
				{
					if (flag)
					{
						break;
					}
					try
					{
						if (serial.IsConnected())
						{
							serial.Write(array3, 0, array3.Length);
						}
						else
						{
							if (serial.Type == TransportType.kUsbSerial && serial.getPortType() == "BTHENUM")
							{
								try
								{
									serial.Connect();
								}
								catch (Exception)
								{
								}
								Logger.Error($"Соединение не установлено {serial.ToString()} ,осталось попыток-{CountTry - i}");
								counterErr++;
								continue;
							}
							MutexIOMb_.Set();
							Logger.Error("Соединение не установлено " + serial.ToString());
							return array;
						}
					}
					catch (Exception ex)
					{
						if (serial.Type == TransportType.kUsbSerial && serial.getPortType() == "BTHENUM")
						{
							Logger.Debug($"Ошибка отправки {ex.Message},осталось попыток-{CountTry - i} ");
							try
							{
								serial.Disconnect();
								serial.Connect();
							}
							catch (Exception)
							{
							}
							counterErr++;
							continue;
						}
						Logger.Debug("Ошибка отправки " + ex.Message);
						MutexIOMb_.Set();
						return array;
					}
					counterSend++;
					flag2 = false;
					if (serial.IsConnected())
					{
						if (serial.Type == TransportType.kUsbSerial)
						{
							Stopwatch stopwatch = new Stopwatch();
							try
							{
								// Waits for MbCount bytes. If time runs out with exactly 5 bytes
								// buffered, they are read as an exception frame, and code 6
								// repeats the attempt without counting it.
								while (serial.IsConnected() && ((SerialTransport)(object)serial).serialPort.BytesToRead < MbCount)
								{
									stopwatch.Start();
									if (stopwatch.ElapsedMilliseconds >= timeWaitResponse_ms)
									{
										stopwatch.Stop();
										if (((SerialTransport)(object)serial).serialPort.BytesToRead == 5)
										{
											Logger.Debug("возможно был получен с ошибкой пакет");
											byte[] array4 = new byte[5];
											serial.Read(array4, 0, 5);
											flag2 = true;
											if (array4[2] != 6)
											{
												break;
											}
											i--;
											break;
										}
										flag2 = true;
										break;
									}
								}
							}
							catch (Exception ex2)
							{
								Logger.Debug(ex2);
								counterErr++;
							}
						}
						if (!flag2)
						{
							uint num4 = 0u;
							if (serial.Type == TransportType.kUsbSerial)
							{
								try
								{
									num4 = (uint)(serial.IsConnected() ? ((SerialTransport)(object)serial).serialPort.BytesToRead : 0);
								}
								catch (Exception ex3)
								{
									Logger.Debug(ex3);
									counterErr++;
								}
							}
							else
							{
								// A non-serial transport can't report buffered bytes, so up to 256
								// are read.
								num4 = 256u;
							}
							if (num4 != 0)
							{
								try
								{
									array2 = new byte[num4];
									int num5 = serial.IsConnected() ? serial.Read(array2, 0, (int)num4) : 0;
									// The top bit of the function byte marks a Modbus exception
									// reply.
									if (array2.Length > 2 && (array2[1] & 0x80u) > 0)
									{
										array = new byte[3] { 255, 255, 128 };
										Logger.Error("Получен ответ с кодом ошибки:" + BitConverter.ToString(array2));
									}
									else if (mB_Functions == MB_Functions.MB_USER_FUNCTION_65 || MbCount <= num5)
									{
										if (checkResponse(array2, (uint)num5))
										{
											flag = true;
											counterSucc++;
											if (ReadResponse(AddrMMReq, MbFuncReq, array2, (uint)num5))
											{
												if (array == null)
												{
													array = new byte[count * 2];
												}
												// The data begin after the address, function and
												// byte count. Each chunk lands at twice its register
												// offset, so the third chunk of the 250-register
												// example fills bytes 468 to 499.
												Buffer.BlockCopy(array2, 3, array, num2 * 2, num3 * 2);
											}
										}
									}
								}
								catch (Exception ex4)
								{
									counterErr++;
									Logger.Debug(ex4);
								}
							}
						}
						else
						{
							// Bytes that arrived after the timeout are read and dropped, so they
							// are not taken as the start of the next reply.
							uint num6 = (uint)(serial.IsConnected() ? ((SerialTransport)(object)serial).serialPort.BytesToRead : 0);
							array2 = new byte[num6];
							if (serial.IsConnected())
							{
								serial.Read(array2, 0, (int)num6);
							}
							counterErr++;
							Logger.Debug("Данные получены после окончания ожидания ответа");
						}
					}
					else
					{
						Logger.Debug($"Не открыт {serial}");
						counterErr++;
					}
				}
				if (!flag)
				{
					Logger.Debug("прерван по ошибке ответа");
				}
			}
			MutexIOMb_.Set();
			return array;
		}

		/// <summary>
		/// Passes the transport field by ref with the stored address, and tries twice by default.
		/// Any exception makes the result null.
		/// </summary>
		public byte[] SendRequest(MB_Functions mB_Functions, ushort addrMM, int count, ushort[] val = null, int timeWaitResponse_ms = 1000, int countTry = 2)
		{
			try
			{
				return SendRequestToPort(ref SerialPortActive_, AddrMb_, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public byte[] SendRequest_fun65(MB_Functions mB_Functions, ushort addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 10000, int countTry = 2)
		{
			try
			{
				return SendRequestToPort_fun65(ref SerialPortActive_, AddrMb_, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// addrMm and mB_Functions are not examined; the result is the CRC check alone.
		/// </summary>
		public bool ReadResponse(uint addrMm, MB_Functions mB_Functions, byte[] buf, uint count)
		{
			if (checkResponse(buf, count))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Recomputes the CRC over all but the last two bytes and compares it with those two bytes,
		/// low byte first. For count 7, bytes 0 to 4 are checked against byte 5 (low) and byte 6
		/// (high).
		/// </summary>
		public bool checkResponse(byte[] buf, uint count)
		{
			if (count == 0)
			{
				Logger.Error("Пустой ответ");
				return false;
			}
			Crc crc = new Crc();
			ushort num = crc.crc16(buf, count - 2);
			ushort num2 = (ushort)((buf[count - 1] << 8) | buf[count - 2]);
			if (num == num2)
			{
				return true;
			}
			Logger.Error($"CRC {num2} не равен {num} из {BitConverter.ToString(buf)}");
			return false;
		}

		/// <summary>
		/// Shows the address and transport only while the transport reports that it is connected.
		/// </summary>
		public override string ToString()
		{
			string text = string.Empty;
			if (SerialIsOpen())
			{
				return $"Адрес{AddrMb_},{SerialPortActive_.ToString()}";
			}
			return "не активен";
		}

		/// <summary>
		/// Maps a baud rate to a reply timeout in milliseconds, and any rate not listed gets 1000.
		/// It differs from GetTimeOut_ReadWriteCoils only at 115200, which gets 3000 here.
		/// </summary>
		private int GetTimeOut_func65(int baudRate)
		{
			int result = 1000;
			if (baudRate == 115200)
			{
				result = 3000;
			}
			if (baudRate == 57600)
			{
				result = 300;
			}
			if (baudRate == 38400)
			{
				result = 400;
			}
			if (baudRate == 19200)
			{
				result = 700;
			}
			if (baudRate == 14400)
			{
				result = 700;
			}
			if (baudRate == 9600)
			{
				result = 1500;
			}
			if (baudRate == 4800)
			{
				result = 1500;
			}
			if (baudRate == 2400)
			{
				result = 4000;
			}
			return result;
		}

		/// <summary>
		/// Used for every SendRequestToPort call on a wired serial port, whatever the function.
		/// Slower rates get longer waits; for example, 9600 gives 1500 ms.
		/// </summary>
		private int GetTimeOut_ReadWriteCoils(int baudRate)
		{
			int result = 1000;
			if (baudRate == 115200)
			{
				result = 200;
			}
			if (baudRate == 57600)
			{
				result = 300;
			}
			if (baudRate == 38400)
			{
				result = 400;
			}
			if (baudRate == 19200)
			{
				result = 700;
			}
			if (baudRate == 14400)
			{
				result = 700;
			}
			if (baudRate == 9600)
			{
				result = 1500;
			}
			if (baudRate == 4800)
			{
				result = 1500;
			}
			if (baudRate == 2400)
			{
				result = 4000;
			}
			return result;
		}
	}
}
