/*
 * Discovers Melissa units over serial Modbus, Modbus TCP and Bluetooth LE and collects them in
 * FoundDevices for the UI. StartDeviceSearch runs CreateTasksForAutoSearch on the thread pool.
 * That method starts one task per serial port, a BLE task and an IP sweep, then waits for all of
 * them. Each probe reads holding register 0x100 and compares the value with DeviceIdMelissa or
 * DeviceIdMelissa2_0. It then hands the open client to the matching Check... method, which reads
 * the unit's data through ModbusMelissa or ModbusMelissa2_0, fills a MelissaBaseData subtype and
 * adds it on the dispatcher thread unless an equal entry is already listed. All workers share the
 * stopDeviceSearch flag: true means idle or stop requested, and it is checked between ports,
 * addresses and IPs.
 */
using Melissa.Helpers;
using Melissa.Model;
using ModbusLib;
using ModbusLib.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Enumeration;

namespace Melissa.ViewModel
{
    public partial class DeviceSearch_VM : Notifier
    {
        /// <summary>
        /// The list is bound to the UI. Search threads change it only inside Dispatcher.Invoke,
        /// after an Equals check that skips units already listed.
        /// </summary>
        public ObservableCollection<MelissaBaseData> FoundDevices
        {
            get;
            set;
        }
        /// <summary>
        /// Also raises ButtonText, because that text is computed from this flag. Each worker sets
        /// it true, and only the end of CreateTasksForAutoSearch sets it back to false.
        /// </summary>
        public bool SearchInProgress
        {
            get { return searchInProgress; }
            set
            {
                searchInProgress = value;
                NotifyPropertyChanged("SearchInProgress");
                NotifyPropertyChanged("ButtonText");
            }
        }
        public string ButtonText
        {
            // Picks the m_Search or m_Stop string resource from the application resources,
            // depending on SearchInProgress.
            get { return SearchInProgress == false ? (string)Application.Current.Resources["m_Search"] : (string)Application.Current.Resources["m_Stop"]; }
        }

        /// <summary>
        /// Holds the serial parameters, the Modbus address range, the IP parts and the IsNeedSearch
        /// flags that every search path reads.
        /// </summary>
        public ConnSettings connSettings { get; set; } = new ConnSettings();

        /// <summary>
        /// StartDeviceSearch resets it, and any Check... method that parses a unit's data sets it
        /// true.
        /// </summary>
        public bool isDevicesFound;
        /// <summary>
        /// True while idle or after a stop request. Workers poll it only between ports, addresses
        /// and IPs, so a call already on the wire still runs to its end.
        /// </summary>
        public bool stopDeviceSearch;
        bool searchInProgress;
        /// <summary>
        /// Copy of the StartDeviceSearch argument. True sweeps a range of addresses or IPs; false
        /// probes only the single configured address.
        /// </summary>
        bool isAutoSearch;

        public int DeviceIdMelissa = 154;/* УМ Melissa*/
        public int DeviceIdMelissa2_0 = 155;/* УМ Melissa 2.0*/

        /// <summary>
        /// Служебный Modbus-адрес УМ для Bluetooth-канала.
        /// </summary>
        public const int BleModbusAddress = 248;

        /// <summary>
        /// The start state has stopDeviceSearch true, so the first StartDeviceSearch call is
        /// accepted.
        /// </summary>
        public DeviceSearch_VM()
        {
            FoundDevices = new ObservableCollection<MelissaBaseData>();
            isDevicesFound = false;
            stopDeviceSearch = true;
            isAutoSearch = true;
            SearchInProgress = false;
        }
        ~DeviceSearch_VM()
        {
        }
        /// <summary>
        /// Serial worker for one port. Auto mode opens one client on portName, probes
        /// BleModbusAddress first when IsNeedSearchBt is set, then each address from MinModbusAddr
        /// to MaxModbusAddr inclusive; Min 1 and Max 3 give addresses 1, 2 and 3. Manual mode opens
        /// connSettings.ComPortName and probes only MinModbusAddr. Exceptions end the worker
        /// silently, and the finally block disconnects.
        /// </summary>
        void DeviceSearch(string portName)
        {
            SearchInProgress = true;
            
            var timeStopWatch = new System.Diagnostics.Stopwatch();
            timeStopWatch.Start();

            // Waits, within a bound, for a running device poller before the port is opened.
            CheckIsPreviosNotStop();
            if (isAutoSearch)
            {
                ModbusClient modbus = null;
                try
                {
                    // The address passed here is replaced before each probe by SetDeviceAddress in
                    // SearchMelissaRS, so one open port serves the whole sweep.
                    modbus = new ModbusClient((byte)connSettings.MinModbusAddr, portName, connSettings.BaudRate,
                                             (Parity)connSettings.Parity,(StopBits)connSettings.StopBit);
                    if (modbus.Connect())
                  {
                        if (connSettings.IsNeedSearchBt)
                            SearchMelissaRS(modbus, portName, BleModbusAddress);
                        if (connSettings.IsNeedSearchRS)
                        {
                            for (int modbAddr = connSettings.MinModbusAddr; modbAddr <= connSettings.MaxModbusAddr; modbAddr++)
                            {
                                // A stop request ends the sweep before the next address is probed.
                                if (stopDeviceSearch)
                                    break;
                                SearchMelissaRS(modbus, portName, modbAddr);
                            }
                        }
                    }

                }
                catch (Exception)
                {
                }
                finally
                {
                    modbus?.Disconnect();
                }
            }
            else if(stopDeviceSearch == false)
            {
                ModbusClient modbus = null;
                try
                {
                    modbus = new ModbusClient((byte)connSettings.MinModbusAddr, connSettings.ComPortName, connSettings.BaudRate,
                                               (Parity)connSettings.Parity, (StopBits)connSettings.StopBit);
                    if (modbus.Connect())
                    {
                        if (connSettings.IsNeedSearchBt)      
                            SearchMelissaRS(modbus, connSettings.ComPortName, BleModbusAddress);
                        if (connSettings.IsNeedSearchRS)
                            SearchMelissaRS(modbus, connSettings.ComPortName, connSettings.MinModbusAddr);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    modbus?.Disconnect();
                }
            }


        }
        /// <summary>
        /// Polls IsThreadIsRunning of Global.deviceVM.modbusMelissa every 100 ms. The counter
        /// breaks out after the eleventh sleep, so it waits about 1.1 s at most and then returns
        /// even if that thread is still running.
        /// </summary>
        public void CheckIsPreviosNotStop()
        {
            if (Global.deviceVM.modbusMelissa != null)
            {
                int counter = 0;
                while(Global.deviceVM.modbusMelissa.IsThreadIsRunning)
                {
                    System.Threading.Thread.Sleep(100);
                    if (counter >= 10)
                        break;
                    counter++;
                }
              
            }
        }
        /// <summary>
        /// Points the shared client at modbusAddr and reads one register at 0x100. A read error, or
        /// a value matching neither device ID, leaves that address without an entry.
        /// </summary>
        public void SearchMelissaRS(ModbusClient modbus, string portName, int modbusAddr)
        {
            modbus.SetDeviceAddress((byte)modbusAddr);
            if (modbus.ReadHoldingRegisters(0x100, 1, out byte[] obuff) != MB_ErrorCodes.NO_ERROR)
                return;

            var id = ModbusConvert.ToUInt16(obuff, 0);
           
            if (id == DeviceIdMelissa)
            CheckMelissaBaseData( modbus,portName, modbusAddr, id);
            else
            if (id == DeviceIdMelissa2_0)
            CheckMelissaBaseData_2( modbus,portName, modbusAddr, id);
        }
        /// <summary>
        /// TCP probe of one IP on port 502, after the same bounded wait as CheckIsPreviosNotStop.
        /// The early return on a failed read still passes through finally, so the connection is
        /// closed there.
        /// </summary>
        void ShowDeviceInfoEth(string ip)
        {
            if (Global.deviceVM.modbusMelissa != null)
            {
                int counter = 0;
                while (Global.deviceVM.modbusMelissa.IsThreadIsRunning)
                {
                    System.Threading.Thread.Sleep(100);
                    if (counter >= 10)
                        break;
                    counter++;
                }

            }
            ModbusClient modbus = null;
            try
            {
                modbus = new ModbusClient(ip, 502);//стандартный порт для modbus tcp
                if (modbus.Connect())
                {
                    if (modbus.ReadHoldingRegisters(0x100, 1, out byte[] obuff) != MB_ErrorCodes.NO_ERROR)
                        return;

                    var id = ModbusConvert.ToUInt16(obuff, 0);
                    if (id == DeviceIdMelissa)
                        CheckMelissaBaseData(modbus, ip, id);
                    else
                    if (id == DeviceIdMelissa2_0)
                        CheckMelissaBaseData_2(modbus, ip, id);
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                modbus?.Disconnect();
            }
        }
        /// <summary>
        /// Builds a MelissaBaseData for a first-generation unit from the raw buffer returned by
        /// ModbusMelissa.GetMelissaData. The serial number and the packed date word sit at fixed
        /// offsets 2 and 4 of the buffer. The device block starts at offsetData: sensor count,
        /// group count, a 60-byte name, a format byte at +62 and firmware data from +63. A null
        /// buffer leaves the list unchanged.
        /// </summary>
        public void  CheckMelissaBaseData(ModbusClient modbus, string portName, int modbusAddr, uint id)
        {
            int offsetData = 0;
            MelissaBaseData melissaBaseData;
            ushort[] systemStatusArr = new ushort[17];
            var melissaModbus = new ModbusMelissa(modbus);/* модбас адаптер для Мелиссы1.0*/

            var buff = melissaModbus.GetMelissaData(out systemStatusArr, out offsetData);

            if (buff != null)
            {
                isDevicesFound = true;
                melissaBaseData = new MelissaBaseData();

                melissaBaseData.ID = id;
                melissaBaseData.SerialNumber = ByteConvert.ReadUInt16FromBuff(buff, 2);
                melissaBaseData.ModbusAddr = modbusAddr;
                melissaBaseData.portName = portName;
                melissaBaseData.stopBit = connSettings.StopBit;
                melissaBaseData.parity = connSettings.Parity;
                melissaBaseData.baudRate = connSettings.BaudRate;

                // Month and year are both unpacked from this single 16-bit word.
                var dateTimeVal = ByteConvert.ReadUInt16FromBuff(buff, 4);
                int month = ByteConvert.GetValFromBits(dateTimeVal, 0, 12);
                int year = ByteConvert.GetValFromBits(dateTimeVal, 12, 4);

                // The year comes first, padded to two digits, then the month: year 3 and month 5
                // give "03.5".
                melissaBaseData.DateTimeStartExplStr = string.Format("{0:d2}.{1}", year, month);
                // The warranty string adds WARANTY_DATE to the month number and carries whole
                // years into the year. With month 5 and WARANTY_DATE 24 the result is "05.5".
                var warantyMonths = month + Global.WARANTY_DATE - 1;
                melissaBaseData.DateTimeWarantyStr = string.Format("{0:d2}.{1}", year + warantyMonths / 12, warantyMonths % 12 + 1);
                var /*name*/  StartOffsetName = 2;
                melissaBaseData.SensorsCount = buff[offsetData];
                melissaBaseData.GroupCount = buff[offsetData + 1];

                melissaBaseData.NameStr = ByteConvert.GetStringWithoutZeroes(buff, offsetData + StartOffsetName, 60);
                melissaBaseData.NameStr_withCom = ByteConvert.GetStringWithoutZeroes(buff, offsetData + StartOffsetName, 60) +" ( "+portName+" )";

                // When the format byte is 5, an 8-byte value and one more byte are stepped over,
                // then major, minor and a third number form "a.b.c". Any other byte means four
                // numbers read from +63 form "a.b.c.d". With offsetData 10, the format byte is at
                // 72, and in the first case major is read at 82.
                if (buff[offsetData + 62] == 5)
                {
                    int startOffsetFirmwhare = offsetData + 63;
                    ByteConvert.ReadUInt64FromBuff_Reverse(buff, startOffsetFirmwhare); startOffsetFirmwhare += 8 + 1;
                  
                    var versionMajor = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var versionMinor = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var year2 = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;

                   var reserved =  ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    melissaBaseData.FirmwareVersionStr = $"{versionMajor}.{versionMinor}.{year2}";
                }
                else
                {
                    var startOffsetFirmwhare = offsetData + 63;
                    var versionMajor = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var versionMinor = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var year2 = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var year3 = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    melissaBaseData.FirmwareVersionStr = $"{versionMajor}.{versionMinor}.{year2}.{year3}";
                    startOffsetFirmwhare += 1;
                }

                // Alarm is bit 1 and warning is bit 0 of word 0; error is bit 2 of word 16. Later
                // checks overwrite earlier ones, so error outranks warning, which outranks alarm.
                // Word 0 = 3 with word 16 = 0 gives state 2.
                var isAlarm = systemStatusArr[0] & 2;
                var isWarning = systemStatusArr[0] & 1;
                var isErr = systemStatusArr[16] & 4;

                if (isAlarm == 0 && isWarning == 0 && isErr == 0)
                {
                    melissaBaseData.SignalizationState = 0;
                }
                else
                {
                    if (isAlarm > 0)
                        melissaBaseData.SignalizationState = 1;
                    if (isWarning > 0)
                        melissaBaseData.SignalizationState = 2;
                    if (isErr > 0)
                        melissaBaseData.SignalizationState = 3;
                }


                // FoundDevices is bound to the UI, so it is changed on the dispatcher thread.
                // HideDevSearchText runs even when the unit was already listed. When
                // Application.Current is null, nothing is added.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (!FoundDevices.Any(x => x.Equals(melissaBaseData)))
                    {
                        FoundDevices.Add(melissaBaseData);
                    }
                    Global.deviceSearchView.HideDevSearchText();/* Если был найден хотябы один УМ - заменить текст поиска устройства*/
                });
            }
        }
        /// <summary>
        /// TCP counterpart of the serial parser: same buffer layout and parsing, but it fills a
        /// MelissaBaseDataEth keyed by IP address instead of port and Modbus address.
        /// </summary>
        public void CheckMelissaBaseData(ModbusClient modbus, string ip, uint id)
        {
            int offsetData = 0;
            MelissaBaseDataEth melissaBaseData;
            ushort[] systemStatusArr = new ushort[17];
            var melissaModbus = new ModbusMelissa(modbus);/* модбас адаптер для Мелиссы1.0*/

            var buff = melissaModbus.GetMelissaData(out systemStatusArr, out offsetData);

            if (buff != null)
            {
                isDevicesFound = true;
                melissaBaseData = new MelissaBaseDataEth();

                melissaBaseData.ID = id;
                melissaBaseData.SerialNumber = ByteConvert.ReadUInt16FromBuff(buff, 2);
                melissaBaseData.IpAddress = ip;
                melissaBaseData.stopBit = connSettings.StopBit;
                melissaBaseData.parity = connSettings.Parity;
                melissaBaseData.baudRate = connSettings.BaudRate;

                var dateTimeVal = ByteConvert.ReadUInt16FromBuff(buff, 4);
                int month = ByteConvert.GetValFromBits(dateTimeVal, 0, 12);
                int year = ByteConvert.GetValFromBits(dateTimeVal, 12, 4);

                melissaBaseData.DateTimeStartExplStr = string.Format("{0:d2}.{1}", year, month);
                // The month is carried into the year: year 3, month 11 and WARANTY_DATE 24 give
                // warantyMonths 34, so the result is "05.11".
                var warantyMonths = month + Global.WARANTY_DATE - 1;
                melissaBaseData.DateTimeWarantyStr = string.Format("{0:d2}.{1}", year + warantyMonths / 12, warantyMonths % 12 + 1);
                var /*name*/  StartOffsetName = 2;
                melissaBaseData.SensorsCount = buff[offsetData];
                melissaBaseData.GroupCount = buff[offsetData + 1];

                melissaBaseData.NameStr = ByteConvert.GetStringWithoutZeroes(buff, offsetData + StartOffsetName, 60);
                melissaBaseData.NameStr_withCom = ByteConvert.GetStringWithoutZeroes(buff, offsetData + StartOffsetName, 60) + " ( " + ip + " )";

                if (buff[offsetData + 62] == 5)
                {
                    
                    int startOffsetFirmwhare = offsetData + 63;
                    ByteConvert.ReadUInt64FromBuff_Reverse(buff, startOffsetFirmwhare); startOffsetFirmwhare += 8 + 1;


                    var versionMajor = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var versionMinor = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var year2 = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;

                    var reserved = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    melissaBaseData.FirmwareVersionStr = $"{versionMajor}.{versionMinor}.{year2}";
                }
                else
                {
                    var startOffsetFirmwhare = offsetData + 63;
                    var versionMajor = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var versionMinor = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var year2 = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    var year3 = ByteConvert.ReadUInt32FromBuff(buff, startOffsetFirmwhare); startOffsetFirmwhare += 4;
                    melissaBaseData.FirmwareVersionStr = $"{versionMajor}.{versionMinor}.{year2}.{year3}";
                    startOffsetFirmwhare += 1;
                }

                var isAlarm = systemStatusArr[0] & 2;
                var isWarning = systemStatusArr[0] & 1;
                var isErr = systemStatusArr[16] & 4;

                if (isAlarm == 0 && isWarning == 0 && isErr == 0)
                {
                    melissaBaseData.SignalizationState = 0;
                }
                else
                {
                    if (isAlarm > 0)
                        melissaBaseData.SignalizationState = 1;
                    if (isWarning > 0)
                        melissaBaseData.SignalizationState = 2;
                    if (isErr > 0)
                        melissaBaseData.SignalizationState = 3;
                }


                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (!FoundDevices.Any(x => x.Equals(melissaBaseData)))
                    {
                        FoundDevices.Add(melissaBaseData);
                    }
                    Global.deviceSearchView.HideDevSearchText();/* Если был найден хотябы один УМ - заменить текст поиска устройства*/
                });
            }
        }
        /// <summary>
        /// For second-generation units, ModbusMelissa2_0 returns an already populated object. Only
        /// the connection fields, the display name and the signal state are set here.
        /// </summary>
        public void CheckMelissaBaseData_2(ModbusClient modbus, string portName, int modbusAddr, uint id)
        {
            ushort[] systemStatusArr = new ushort[17];
            var melissaModbus_2 = new ModbusMelissa2_0(modbus);/* модбас адаптер для Мелиссы2.0*/

            var melissaData = melissaModbus_2.GetMelissaData(out systemStatusArr);

            if (melissaData != null)
            {
                isDevicesFound = true;

                melissaData.ID = id;
                melissaData.ModbusAddr = modbusAddr;
                melissaData.portName = portName;
                melissaData.stopBit = connSettings.StopBit;
                melissaData.parity = connSettings.Parity;
                melissaData.baudRate = connSettings.BaudRate;

                melissaData.NameStr_withCom = melissaData.NameStr + " ( " + portName + " )";

                var isAlarm = systemStatusArr[0] & 2;
                var isWarning = systemStatusArr[0] & 1;
                var isErr = systemStatusArr[16] & 4;

                if (isAlarm == 0 && isWarning == 0 && isErr == 0)
                {
                    melissaData.SignalizationState = 0;
                }
                else
                {
                    if (isAlarm > 0)
                        melissaData.SignalizationState = 1;
                    if (isWarning > 0)
                        melissaData.SignalizationState = 2;
                    if (isErr > 0)
                        melissaData.SignalizationState = 3;
                }
          
                

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (!FoundDevices.Any(x => x.Equals(melissaData)))
                    {
                        FoundDevices.Add(melissaData);
                    }
                    Global.deviceSearchView.HideDevSearchText();/* Если был найден хотябы один УМ - заменить текст поиска устройства*/
                });
            }
        }
        /// <summary>
        /// Makes a shallow copy into a derived type through reflection over MelissaBaseData's
        /// public properties that have both accessors. Fields, and properties declared only on T,
        /// keep their defaults. Reference values are shared, not cloned.
        /// </summary>
        public static T CopyTo<T>(MelissaBaseData source) where T : MelissaBaseData, new()
        {
            var copy = new T();

            foreach (PropertyInfo property in typeof(MelissaBaseData).GetProperties())
            {
                if (property.CanRead && property.CanWrite)
                {
                    property.SetValue(copy, property.GetValue(source));
                }
            }
            return copy;
        }
        /// <summary>
        /// TCP variant: the adapter's object is copied into a MelissaBaseDataEth so that IpAddress
        /// can be set on it.
        /// </summary>
        public void CheckMelissaBaseData_2(ModbusClient modbus, string ip, uint id)
        {
            ushort[] systemStatusArr = new ushort[17];
            var melissaModbus_2 = new ModbusMelissa2_0(modbus);/* модбас адаптер для Мелиссы2.0*/

            var  melissaData1 = melissaModbus_2.GetMelissaData(out systemStatusArr);
            var melissaData = CopyTo<MelissaBaseDataEth>(melissaData1);
            if (melissaData != null)
            {
                isDevicesFound = true;

                melissaData.ID = id;
                melissaData.IpAddress = ip;
                melissaData.stopBit = connSettings.StopBit;
                melissaData.parity = connSettings.Parity;
                melissaData.baudRate = connSettings.BaudRate;

                melissaData.NameStr_withCom = melissaData.NameStr + " ( " + ip + " )";

                var isAlarm = systemStatusArr[0] & 2;
                var isWarning = systemStatusArr[0] & 1;
                var isErr = systemStatusArr[16] & 4;

                if (isAlarm == 0 && isWarning == 0 && isErr == 0)
                {
                    melissaData.SignalizationState = 0;
                }
                else
                {
                    if (isAlarm > 0)
                        melissaData.SignalizationState = 1;
                    if (isWarning > 0)
                        melissaData.SignalizationState = 2;
                    if (isErr > 0)
                        melissaData.SignalizationState = 3;
                }

                

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (!FoundDevices.Any(x => x.Equals(melissaData)))
                    {
                        FoundDevices.Add(melissaData);
                    }
                    Global.deviceSearchView.HideDevSearchText();/* Если был найден хотябы один УМ - заменить текст поиска устройства*/
                });
                System.Threading.Thread.Sleep(20);/* пауза чтобы список не ломало*/
            }
        }

        //*******************************************************************************
        // код для подключения по IP Адресу
        //*******************************************************************************
        async Task DeviceSearchEth()
        {
            // At most 10 TCP probes run at once. WaitAsync before each Task.Run makes the loop
            // wait for a free slot, and the finally in each task releases the slot even when the
            // probe throws.
            SemaphoreSlim semaphore = new SemaphoreSlim(10);
            SearchInProgress = true;
            var timeStopWatch = new System.Diagnostics.Stopwatch();
            timeStopWatch.Start();




            var tasks = new List<Task>();
            if (isAutoSearch)
            {
                for (int i = 0; i < connSettings.CountAddress; i++)
                {
                    if (stopDeviceSearch)
                        break;

                    var ipStrVal = string.Format("{0}.{1}.{2}.{3}",
                          connSettings.IpAddress_0, connSettings.IpAddress_1, connSettings.IpAddress_2, connSettings.IpAddress_3 + i);

                    await semaphore.WaitAsync();
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            // Checked again inside the task, because a stop may arrive after the
                            // task was queued.
                            if (!stopDeviceSearch)
                                ShowDeviceInfoEth(ipStrVal);
                        }
                        finally
                        {
                            semaphore.Release();

                        }
                    });
                    tasks.Add(task);
                }
            }
            else
            {
                if (!stopDeviceSearch)
                {

                    var ipStrVal = string.Format("{0}.{1}.{2}.{3}",
                          connSettings.IpAddress_0, connSettings.IpAddress_1, connSettings.IpAddress_2, connSettings.IpAddress_3);

                    // Manual mode probes one address synchronously on the calling thread, outside
                    // the semaphore.
                    ShowDeviceInfoEth(ipStrVal);
                }
            }
          
            // The returned task completes only when every queued probe has finished, and
            // CreateTasksForAutoSearch waits on it.
            await Task.WhenAll(tasks);

          
            timeStopWatch.Stop();
           
        }

         void DeviceSearch(uint IpAddress)
        {
            SearchInProgress = true;

            var timeStopWatch = new System.Diagnostics.Stopwatch();
            timeStopWatch.Start();
        }
      /// <summary>
      /// The Action that StartDeviceSearch passes to Task.Run; it is the whole search run.
      /// </summary>
      private Action SearchDeviceAction
        {
            get
            {
               
                return CreateTasksForAutoSearch;
            }
        }


       /// <summary>
       /// A new search starts only when none is running, because stopDeviceSearch stays false until
       /// the running search finishes or is stopped. Task.Run runs the search on a thread pool
       /// thread, so the caller does not block.
       /// </summary>
       public  void StartDeviceSearch(bool isAutoSearch)
        {
            {
                if (stopDeviceSearch == true)
                {
                    // The fields are reset before the task starts, so workers see a clean state
                    // and the new mode.
                    isDevicesFound = false;
                    stopDeviceSearch = false;
                    this.isAutoSearch = isAutoSearch;
                    Task.Run(SearchDeviceAction);
                }
            }
        }

        /// <summary>
        /// Body of a search run on a pool thread. It starts one DeviceSearch task per serial port
        /// name when RS or BT search is on, a BLE task and the IP sweep. It then blocks until all
        /// of them finish and tells the view the search ended. Last, it clears SearchInProgress and
        /// sets stopDeviceSearch, so StartDeviceSearch accepts the next request.
        /// </summary>
        public void CreateTasksForAutoSearch()
        {
            var tasks = new List<Task>();

            string[] portNames = SerialPort.GetPortNames();
            Console.WriteLine(portNames);
            if (connSettings.IsNeedSearchRS || connSettings.IsNeedSearchBt)
            {
                foreach (var port in portNames)
                {
                    string currentPort = port;
                    if (stopDeviceSearch)
                        break;
                    // currentPort is a per-iteration copy, so each lambda captures its own port
                    // name.
                    var task = Task.Factory.StartNew(() => DeviceSearch(currentPort));/* запуск поиска в новом потоке*/
                    Global.Logger.Info("Поиск " + currentPort);
                    tasks.Add(task);
                }
            }
            // BLE-поиск идёт в отдельном потоке; найденные УМ добавляются в FoundDevices.
            if (connSettings.IsNeedSearchBt && !stopDeviceSearch)
            {
                // FindBleDevices runs in its own task, and the WaitAll below joins it with the
                // serial tasks.
                tasks.Add(Task.Factory.StartNew(FindBleDevices));
                Global.Logger.Info("BLE: старт native LE-поиска");
            }

            if (connSettings.IsNeedSearchEth)
            {
                if (stopDeviceSearch)
                    return;
                // DeviceSearchEth runs synchronously up to its first await that does not complete
                // at once, so part of the IP sweep starts on this thread before the task is added.
                var task = DeviceSearchEth();
                tasks.Add(task);
            }




            // Blocks this pool thread until every port, BLE and IP task has ended.
            Task.WaitAll(tasks.ToArray());
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // если таких устройств нет - установить отображаемый текст на какую-то инфу
                Global.deviceSearchView.StopDeviceSearch();
            });


            // stopDeviceSearch is reset here, after all tasks have ended; this is what lets
            // StartDeviceSearch accept a new run.
            SearchInProgress = false;
            stopDeviceSearch = true;
        }

        /// <summary>
        /// Only raises the flag. Workers stop at their next check, and probes already on the wire
        /// run to completion.
        /// </summary>
        public void StopDeviceSearchThread()
        {
            stopDeviceSearch = true;
        }

        /// <summary>
        /// Adds directly, without the Equals check and the dispatcher marshaling that the search
        /// paths use.
        /// </summary>
        public void AddFoundedDevice(MelissaBaseData baseData)
        {
            FoundDevices.Add(baseData);
        }
        public void CheckConnection(MelissaBaseData melissaBaseData)
        {
        }

        /// <summary>
        /// BLE-кандидат по старшему байту MAC.
        /// </summary>
        static bool IsMelissaBleCandidate(ulong mac)
        {
            // A zero MAC, which MacFromDevice returns on any parse failure, is never a candidate.
            if (mac == 0UL)
                return false;
            // Masks the top byte of the 48-bit address: 0xE21234567890 masks to 0xE20000000000 and
            // passes.
            return (mac & 0xFF0000000000UL) == 0xE20000000000UL;
        }

        /// <summary>
        /// MAC устройства из AEP.DeviceAddress (BluetoothAddress, 48 бит).
        /// </summary>
        static ulong MacFromDevice(DeviceInformation deviceInfo)
        {
            object raw = null;
            if (deviceInfo != null && deviceInfo.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out raw))
            {
                ulong mac;
                // Colons are stripped and the rest is parsed as hex, so "E2:12:34:56:78:90"
                // becomes 0xE21234567890. A non-string or unparsable value falls through to 0.
                if (ulong.TryParse((raw as string ?? "").Replace(":", ""), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out mac))
                    return mac;
            }
            return 0UL;
        }

        /// <summary>
        /// Modbus-подключение к найденному BLE-устройству: чтение идентификатора (0x100)
        /// и добавление УМ в список найденных.
        /// </summary>
        void TryConnectNativeBle(NativeBleFound found)
        {
            ModbusClient modbus = null;
            try
            {
                Global.Logger.Info(string.Format("BLE: подключение {0:X12} «{1}», MB-адрес {2}", found.Mac, found.Name, BleModbusAddress));
                // The client is opened by MAC with the fixed BLE Modbus address, not on a serial
                // port.
                modbus = new ModbusClient((byte)BleModbusAddress, found.Mac);
                if (!modbus.Connect())
                {
                    Global.Logger.Info(string.Format("BLE: Connect failed {0:X12}", found.Mac));
                    return;
                }
                byte[] obuff;
                // Besides the error code, the buffer must hold at least the two bytes that
                // ToUInt16 reads.
                if (modbus.ReadHoldingRegisters(0x100, 1, out obuff) != MB_ErrorCodes.NO_ERROR || obuff == null || obuff.Length < 2)
                {
                    Global.Logger.Info(string.Format("BLE: {0:X12} не ответил по Modbus", found.Mac));
                    return;
                }
                var id = ModbusConvert.ToUInt16(obuff, 0);
                if (id != DeviceIdMelissa && id != DeviceIdMelissa2_0)
                {
                    Global.Logger.Info(string.Format("BLE: {0:X12} id=0x{1:X} — не Melissa", found.Mac, id));
                    return;
                }
                // Stop is checked after the ID read, so a stop request skips the longer full data
                // read.
                if (stopDeviceSearch)
                    return;
                if (id == DeviceIdMelissa)
                    CheckMelissaBaseDataBle(modbus, found, id);
                else
                    CheckMelissaBaseDataBle_2(modbus, found, id);
            }
            catch (Exception ex)
            {
                Global.Logger.Error(string.Format("BLE: ошибка опроса {0:X12}: {1}", found.Mac, ex.Message));
            }
            finally
            {
                // Disconnect errors are swallowed, so cleanup never throws out of this method.
                try { modbus?.Disconnect(); } catch { }
            }
        }

        /// <summary>
        /// BLE version of the first-generation parser, with the same buffer layout. portName is
        /// fixed to "BLE", ModbusAddr to BleModbusAddress, and the MAC appears in the display name
        /// as 12 hex digits.
        /// </summary>
        void CheckMelissaBaseDataBle(ModbusClient modbus, NativeBleFound found, uint id)
        {
            int offsetData = 0;
            ushort[] systemStatusArr = new ushort[17];
            var melissaModbus = new ModbusMelissa(modbus);
            var buff = melissaModbus.GetMelissaData(out systemStatusArr, out offsetData);
            if (buff == null)
                return;

            isDevicesFound = true;
            var btData = new MelissaBaseDataBt();
            btData.ID = id;
            btData.Mac = found.Mac;
            btData.SerialNumber = ByteConvert.ReadUInt16FromBuff(buff, 2);
            btData.ModbusAddr = BleModbusAddress;
            btData.portName = "BLE";
            btData.stopBit = connSettings.StopBit;
            btData.parity = connSettings.Parity;
            btData.baudRate = connSettings.BaudRate;

            var dateTimeVal = ByteConvert.ReadUInt16FromBuff(buff, 4);
            int month = ByteConvert.GetValFromBits(dateTimeVal, 0, 12);
            int year = ByteConvert.GetValFromBits(dateTimeVal, 12, 4);
            btData.DateTimeStartExplStr = string.Format("{0:d2}.{1}", year, month);
            btData.DateTimeWarantyStr = string.Format("{0:d2}.{1}", year, month + Global.WARANTY_DATE);
            btData.SensorsCount = buff[offsetData];
            btData.GroupCount = buff[offsetData + 1];
            btData.NameStr = ByteConvert.GetStringWithoutZeroes(buff, offsetData + 2, 60);
            btData.NameStr_withCom = btData.NameStr + string.Format(" ( BLE:{0:X12} )", found.Mac);

            if (buff[offsetData + 62] == 5)
            {
                // With format byte 5, this steps straight over the 8-byte value and its extra
                // byte; with offsetData 10, major is read at 82.
                int p = offsetData + 63 + 8 + 1;
                var versionMajor = ByteConvert.ReadUInt32FromBuff(buff, p); p += 4;
                var versionMinor = ByteConvert.ReadUInt32FromBuff(buff, p); p += 4;
                var year2 = ByteConvert.ReadUInt32FromBuff(buff, p);
                btData.FirmwareVersionStr = string.Format("{0}.{1}.{2}", versionMajor, versionMinor, year2);
            }
            else
            {
                int p = offsetData + 63;
                var versionMajor = ByteConvert.ReadUInt32FromBuff(buff, p); p += 4;
                var versionMinor = ByteConvert.ReadUInt32FromBuff(buff, p); p += 4;
                var year2 = ByteConvert.ReadUInt32FromBuff(buff, p); p += 4;
                var year3 = ByteConvert.ReadUInt32FromBuff(buff, p);
                btData.FirmwareVersionStr = string.Format("{0}.{1}.{2}.{3}", versionMajor, versionMinor, year2, year3);
            }

            var isAlarm = systemStatusArr[0] & 2;
            var isWarning = systemStatusArr[0] & 1;
            var isErr = systemStatusArr[16] & 4;
            if (isAlarm == 0 && isWarning == 0 && isErr == 0)
                btData.SignalizationState = 0;
            else
            {
                if (isAlarm > 0) btData.SignalizationState = 1;
                if (isWarning > 0) btData.SignalizationState = 2;
                if (isErr > 0) btData.SignalizationState = 3;
            }

            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!FoundDevices.Any(x => x.Equals(btData)))
                    FoundDevices.Add(btData);
                Global.deviceSearchView.HideDevSearchText();
            });
        }

        /// <summary>
        /// BLE version of the second-generation path. The adapter's object is copied into a
        /// MelissaBaseDataBt so the MAC can be stored on it.
        /// </summary>
        void CheckMelissaBaseDataBle_2(ModbusClient modbus, NativeBleFound found, uint id)
        {
            ushort[] systemStatusArr = new ushort[17];
            var melissaModbus_2 = new ModbusMelissa2_0(modbus);
            var melissaData = melissaModbus_2.GetMelissaData(out systemStatusArr);
            if (melissaData == null)
                return;

            var btData = CopyTo<MelissaBaseDataBt>(melissaData);
            isDevicesFound = true;
            btData.ID = id;
            btData.ModbusAddr = BleModbusAddress;
            btData.portName = "BLE";
            btData.Mac = found.Mac;
            btData.stopBit = connSettings.StopBit;
            btData.parity = connSettings.Parity;
            btData.baudRate = connSettings.BaudRate;
            btData.NameStr_withCom = btData.NameStr + string.Format(" ( BLE:{0:X12} )", found.Mac);

            var isAlarm = systemStatusArr[0] & 2;
            var isWarning = systemStatusArr[0] & 1;
            var isErr = systemStatusArr[16] & 4;
            if (isAlarm == 0 && isWarning == 0 && isErr == 0)
                btData.SignalizationState = 0;
            else
            {
                if (isAlarm > 0) btData.SignalizationState = 1;
                if (isWarning > 0) btData.SignalizationState = 2;
                if (isErr > 0) btData.SignalizationState = 3;
            }

            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!FoundDevices.Any(x => x.Equals(btData)))
                    FoundDevices.Add(btData);
                Global.deviceSearchView.HideDevSearchText();
            });
        }

        /// <summary>
        /// BLE-кандидат: MAC и имя устройства.
        /// </summary>
        class NativeBleFound
        {
            /// <summary>
            /// TryConnectNativeBle uses Mac to open the Modbus link, and uses Mac and Name in its
            /// log lines.
            /// </summary>
            public ulong Mac;
            public string Name;
        }
    }
}
