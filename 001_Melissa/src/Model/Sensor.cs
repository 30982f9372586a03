/*
 * Holds the state of one sensor for WPF binding: identifiers, MAC, temperature, signal level,
 * firmware version and several UI flags. Setters raise NotifyPropertyChanged for their own
 * property and also for the computed properties derived from it, so views re-read those too.
 * TempVisible, MacAddressVisible, MacEnabled and IsVisibleDisconnect are rebuilt from isEdited,
 * isConnected and isBindedToGroup on every read. The temperature scale and the sensor limit are
 * read from Global state at the moment of the call.
 */
using System;

namespace Melissa.Model
{
	public class Sensor : Notifier
	{///<summary>Id датчика</summary>
		/// <summary>
		/// The default constructor sets this to -1, and IsValidSensor rejects any negative id.
		/// </summary>
		public int id;
		/// <summary>Индекс устройства в группе</summary>
		int index;
		/// <summary>Серийный номер устройства</summary>
		uint serialNumber;
		/// <summary>MAC-адрес устройства</summary>
		ulong macAddress;
		///<summary>Оригинальный маковый адрес датчика</summary>
		public ulong originalMac;
		/// <summary>Установленная температура</summary>
		float temperature;
		/// <summary>Предыдущее значение флага подключённости</summary>
		bool prevIsConnected;
		/// <summary>Флаг подключённости к базовой станции</summary>
		bool isConnected;
		/// <summary>Флаг использования адреса как в В2.0(12 символов)</summary>
		public bool isLogicB40M;
		
		/// <summary>Флаг режима редактирования устройства</summary>
		bool isEdited;
		/// <summary>Флаг привязанности устройства к группе</summary>
		bool isBindedToGroup;
		/// <summary>Пришёл датчик по считыванию конфигурации</summary>
		public bool isFromConfig;
		/// <summary>Уровень сигнала</summary>
		short dBm;
		/// <summary>Старшая версия ПО 2.0</summary>
		byte versionMajor;
		/// <summary>Младшая версия ПО 2.0</summary>
		byte versionMinor;
		/// <summary>Находится ли датчик в списке ассоциации</summary>
		public bool isInAssocList;
		///<summary> Флаг наличия активной тревоги связи у датчика</summary>
		public bool isActiveLostConn;
		/// <summary>Тип сигнализации датчика</summary>
		public SignalizationType signType;
        /// <summary>Short Mac-address, last 6 decimal digits</summary>
        uint shortMac;
        /// <summary>Уровень сигнала в dBm</summary>
        public short DBm 
		{ 
			get 
			{ 
				return dBm; 
			}
			set
			{
				dBm = value;
				NotifyPropertyChanged("DBm");
				NotifyPropertyChanged("DBmStr");
			}
		}
		/// <summary>Уровень сигнала в виде строки</summary>
		public string DBmStr 
		{
			get
			{
				if ((dBm != 0) && isConnected)
				{
					return dBm.ToString();
				}
				else
				{
					return "";
				}
			}
		}
		/// <summary>Старшая версия ПО 2.0</summary>
		public byte VersionMajor 
		{
			get 
			{ return versionMajor; }
			set 
			{ 
				versionMajor = value; 
				NotifyPropertyChanged("VersionMajor");
				NotifyPropertyChanged("VersionString");
            }
		}
		/// <summary>Младшая версия ПО 2.0</summary>
		public byte VersionMinor 
		{
			get 
			{ return versionMinor; }
			set 
			{ 
				versionMinor = value; 
				NotifyPropertyChanged("VersionMinor");
				NotifyPropertyChanged("VersionString");
            }
		}
		/// <summary>Строковое представление версии ПО</summary>
		public string VersionString 
		{
			get 
			{
				// Both parts 0 give an empty string. Otherwise, e.g., 2 and 5 give "2.5".
				if ((versionMajor == 0) && (versionMinor == 0))
				{
					return "";
				}
				else 
				{
					return String.Format("{0}.{1}", VersionMajor, VersionMinor);
				}
			}
		}
		///<summary> Номер активной записи в журнале </summary>
		public UInt64 isActiveRecordNumber = UInt64.MaxValue;
		/// <summary>Видимость значения температуры</summary>
		bool tempVisible = true;
		/// <summary>Единицы измерения температуры</summary>
		public string deegreesMeas = "C"; 
		/// <summary>
		/// id starts at -1, so a sensor built this way fails IsValidSensor. DBm is set through its
		/// setter and raises notifications.
		/// </summary>
		public Sensor() 
		{
			signType = SignalizationType.NONE;
			index = 0;
			id = -1;
			temperature = 0;
			serialNumber = 0;
			macAddress = 0;
			originalMac = 0;
			DBm = 0;
			isConnected = false;
			isLogicB40M = false;
			isEdited = false;
			isBindedToGroup = false;
		}
		/// <summary>
		/// id and index both come from the given index, and originalMac from the given MAC, so the
		/// MAC check in IsValidSensor passes until MacAddress is changed.
		/// </summary>
		public Sensor(int index, int temperature, uint serialNumber, ulong macAddress) 
		{
			signType = SignalizationType.NONE;
			this.index = index;
			this.id = index;
			this.temperature = temperature;
			this.serialNumber = serialNumber;
			this.macAddress = macAddress;
			this.originalMac = macAddress;
			this.DBm = 0;
			this.isConnected = false;
			this.isLogicB40M = false;
			this.isEdited = false;
			this.isBindedToGroup = false;
		}
		/// <summary>
		/// Copies identity and state flags. originalMac is taken from source.macAddress, not from
		/// source.originalMac. DBm restarts at 0 and isLogicB40M is false.
		/// </summary>
		public Sensor(Sensor source) 
		{
			this.id = source.id;
			this.index = source.index;
			this.temperature = source.temperature;
			this.serialNumber = source.serialNumber;
			this.macAddress = source.macAddress;
			this.isConnected = source.isConnected;
			this.DBm = 0;
			this.originalMac = source.macAddress;
			this.isLogicB40M = false;
			this.isEdited = source.isEdited;
			this.isBindedToGroup = source.IsBindedToGroup;
			this.isFromConfig = source.isFromConfig;
			this.signType = source.signType;
		}
		/// <summary>
		/// One-based form of Index for display, e.g. Index 0 is shown as 1.
		/// </summary>
		public int IndexInc 
		{
			get 
			{
				return index+1;
			}
		}
		public int Index 
		{
			get 
			{
				return this.index;
			}
			set 
			{
				this.index = value;
				NotifyPropertyChanged("Index");
				NotifyPropertyChanged("IndexInc");
			}
		}
		/// <summary>
		/// A sensor is valid only if it came from configuration, its id is in 0..maxSens inclusive,
		/// and its MAC still equals originalMac. maxSens is 32 unless the connection type is
		/// Melissa2_0; with 32, ids 0 to 32 pass and 33 fails.
		/// </summary>
		public bool IsValidSensor() 
		{
			uint maxSens = 32;
			if (Global.MelissaConnection == MelissaType.Melissa2_0)
			{
				maxSens = Global.MAX_SENSORS_COUNT_2_0;
			}
			if (!isFromConfig)
			{
				return false;
			}
			if ((id < 0) || (id > maxSens ))
			{
				return false;
			}
			if (macAddress != originalMac)
			{
				return false;
			}
			return true;
		}
		public uint SerialNumber 
		{
			get 
			{
				return this.serialNumber;
			}
			// Unlike most setters here, this one raises no change notification.
			set 
			{
				this.serialNumber = value;
			}
		}
		public ulong MacAddress 
		{
			get 
			{ 
				return this.macAddress; 
			}
			// ShortMacAddr and FontSize are notified because they derive from the MAC. MacAddress
			// itself is not notified.
			set 
			{ 
				this.macAddress = value;
				NotifyPropertyChanged("ShortMacAddr");
				NotifyPropertyChanged("FontSize");
			}
		}
        /// <summary>
        /// The MAC is written as a zero-padded 20-digit decimal string, which fits any ulong, and
        /// its last six digits form the short address. For macAddress 123456789 the string is
        /// 00000000000123456789, so the getter returns 456789.
        /// </summary>
        public uint ShortMacAddr
        {
            get
            {
                string tMsg = String.Format("{0:d20}", macAddress);
                tMsg = tMsg.Substring(14);
                shortMac = Convert.ToUInt32(tMsg);
                return shortMac;
            }
            // Keeps the first 14 digits and replaces the last six with the value padded to six
            // digits. Setting 42 on 123456789 gives 123000042. The value is expected to fit in six
            // digits, and no notification is raised.
            set
            {
                shortMac = value;
                string tMsg = String.Format("{0:d6}", shortMac);
                string msg = String.Format("{0:d20}", macAddress);
                msg = msg.Substring(0, 14);
                msg += tMsg;

                macAddress = Convert.ToUInt64(msg);
            }
        }
        public float Temperature 
		{
			get 
			{ 
				return temperature; 
			}
			set 
			{
                temperature = value;
				NotifyPropertyChanged("TemperatureScaled");
            }
		}
		/// <summary>Температура в выбранной шкале (Цельсия или Фаренгейта)</summary>
		public float TemperatureScaled 
		{
			// An input of -128 is returned as 0. Otherwise the Celsius value is passed through or
			// converted, e.g. 25 becomes 25*9/5+32 = 77 Fahrenheit.
			get 
			{
				if (temperature == -128)
				{
					return 0;
				}
				else 
				{
					if (Global.deviceVM.SensorsCommonSettings.IsCelsiumScale)
					{
						return temperature;
					}
					else 
					{
						return ((temperature * 9f) / 5f) + 32;
					}
				}
			}
		}
		/// <summary>Флаг режима редактирования датчика</summary>
		public bool IsEdited 
		{ 
			get 
			{ 
				return isEdited; 
			}
			// Entering edit mode forces IsVisibleDisconnect to false and notifies each visibility
			// flag that depends on isEdited.
			set 
			{ 
				isEdited = value;
				NotifyPropertyChanged("MacAddressVisible");
				NotifyPropertyChanged("MacEnabled");
				NotifyPropertyChanged("TempVisible");
				NotifyPropertyChanged("IsEdited");
				if (isEdited)
				{
					IsVisibleDisconnect = false;
				}
				NotifyPropertyChanged("IsVisibleDisconnect");
            }
		}
		/// <summary>Флаг подключённости к базовой станции</summary>
		public bool IsConnected 
		{ 
			get 
			{ 
				return isConnected; 
			}
			// Events fire only when the value differs from the last one set through this setter.
			// ClearConn writes isConnected directly and leaves prevIsConnected as it was, so a
			// later set to false still notifies if the previous set was true.
			set 
			{ 
				isConnected = value;
				if (prevIsConnected != value) 
				{
					NotifyPropertyChanged("IsConnected");
					NotifyPropertyChanged("ConnBackground");
					NotifyPropertyChanged("IsVisibleDisconnect");
                }
				prevIsConnected = value;
			}
		}
		bool isVisibleDisconnect;
		/// <summary>Видимость значка потери связи в настройках модуля</summary>
		public bool IsVisibleDisconnect 
		{ 
			// Recomputed on every read: hidden in edit mode, shown only for a sensor bound to a
			// group and disconnected. The backing field is overwritten here, so a value given to
			// the setter does not survive the next read.
			get 
			{
				isVisibleDisconnect = false;
				if (isEdited) 
				{
					isVisibleDisconnect = false;
				}
				else 
				{
					if (!isConnected && isBindedToGroup) 
					{
						isVisibleDisconnect = true;
					}
				}
				return isVisibleDisconnect;
			}
			set 
			{
				if (isVisibleDisconnect != value) 
				{
					isVisibleDisconnect = value;
					NotifyPropertyChanged("IsVisibleDisconnect");
                }
			}
		}
		/// <summary>Цвет фона списка датчиков в настройках модуля</summary>
		public string ConnBackground 
		{
			get 
			{
				// Same condition as IsVisibleDisconnect, but without the edit-mode check.
				if (isBindedToGroup && !isConnected)
				{
					return "#D2D2D2";
				}
				else
				{
					return "White";
				}
			}
		}
		/// <summary>Тип сигнализации</summary>
		public SignalizationType SignType 
		{ 
			get 
			{ 
				return this.signType; 
			}
			set 
			{
				if (signType != value) 
				{
					this.signType = value;
					NotifyPropertyChanged("SignTypeColor");
				}
			}
		}
		/// <summary>Цвет фона в зависимости от типов сигнализации датчика</summary>
		public string SignTypeColor 
		{
			get 
			{
				// Any SignalizationType other than WARNING and EMERGENCY gets the same colour as
				// NONE.
				if (signType == SignalizationType.NONE)
				{
					return "#74E313";
				}
				else if (signType == SignalizationType.WARNING)
				{
					return Global.mainYellow2;
				}
				else if (signType == SignalizationType.EMERGENCY)
				{
					return "#EC3F3F";
				}
				else
				{
					return "#74E313";
				}
			}
		}
		/// <summary>Флаг привязанности устройства к группе</summary>
		public bool IsBindedToGroup 
		{ 
			get 
			{ 
				return isBindedToGroup; 
			}
			set 
			{
				isBindedToGroup = value; 
			}
		}
		/// <summary>Метод для очистки флагов подключённости в группе датчиков</summary>
		public void ClearConn() 
		{
			this.isConnected = false;
		}
		/// <summary>
		/// SerialNumber, Index, MacAddress and IsConnected go through their setters, so their
		/// notifications fire. isFromConfig, originalMac and id are copied straight into the
		/// fields.
		/// </summary>
		public void CopySensParams(Sensor sensor) 
		{
			SerialNumber = sensor.SerialNumber;
			Index = sensor.Index;
			MacAddress = sensor.MacAddress;
			IsConnected = sensor.IsConnected;
			this.isFromConfig = sensor.isFromConfig;
			this.originalMac = sensor.originalMac;
			this.id = sensor.id;
		}
		public void ClearSensParams() 
		{
			SerialNumber = 0;
			MacAddress = 0;
			Index = 0;
			IsConnected = false;
		}
		/// <summary>
		/// Same as ClearSensParams but keeps Index, so the sensor keeps its slot.
		/// </summary>
		public void ClearSensParamsWithoutIndex()
		{
			SerialNumber = 0;
			MacAddress = 0;
			IsConnected = false;
		}
		/// <summary>Видимость значения температуры</summary>
		public System.Windows.Visibility TempVisible 
		{ 
			get 
			{
				tempVisible = !isEdited && isConnected;
				if (!tempVisible)
				{
					return System.Windows.Visibility.Hidden;
				}
				else
				{
					return System.Windows.Visibility.Visible;
				}
			}
			// The assigned value is ignored: the flag is recomputed and the call only raises the
			// TempVisible notification. The MacAddressVisible and MacEnabled setters behave the
			// same way.
			set 
			{ 
				tempVisible = (!isEdited)&&(isConnected);
				NotifyPropertyChanged("TempVisible"); 
			}
		}
		public string DeegreesMeas 
		{
			get
			{
                return deegreesMeas;
			}
			set
			{
				deegreesMeas = value;
                NotifyPropertyChanged("DeegreesMeas");
                NotifyPropertyChanged("TemperatureScaled");
			}
		}
		/// <summary>Флаг видимости информации о Mac-адрее</summary>
		bool macAddressVisible;
        /// <summary>Видимость информации о Mac-адрее</summary>
        public System.Windows.Visibility MacAddressVisible 
		{ 
			get 
			{
				// This is exactly the complement of TempVisible, so only one of the MAC and
				// temperature fields is visible at a time.
				macAddressVisible = isEdited || !isConnected;
				if (!macAddressVisible)
				{
					return System.Windows.Visibility.Hidden;
				}
				else 
				{
					return System.Windows.Visibility.Visible;
				}
			}
			set 
			{
				macAddressVisible = isEdited || !isConnected;
				NotifyPropertyChanged("MacAddressVisible");
				NotifyPropertyChanged("FontSize");
			}
		}
		/// <summary>Включённость ввода Mac-адреса</summary>
		bool macEnabled;
		public bool MacEnabled 
		{ 
			get 
			{
				macEnabled = isEdited;
				return macEnabled;
			}
			set 
			{
				macEnabled = isEdited;
				NotifyPropertyChanged("MacEnabled");
			}
		}
		/// <summary>Счётчик запросов ассоциации</summary>
		ushort reqCount;
		/// <summary>Счётчик запросов ассоциации</summary>
		public ushort AssocReqCount 
		{
			get 
			{ return reqCount; }
			// Notifies only for sensors in the association list, the same condition that makes
			// DiagStatVisible visible.
			set 
			{
				reqCount = value;
				if (isInAssocList)
				{
                    NotifyPropertyChanged("AssocReqCount");
                }
			}
		}
		/// <summary>Статус отображения поля диагностики под иконкой</summary>
		public System.Windows.Visibility DiagStatVisible 
		{
			get 
			{
				if (isInAssocList)
				{
					return System.Windows.Visibility.Visible;
				}
				else 
				{
					return System.Windows.Visibility.Hidden;
				}
			}
		}
		public int FontSize 
		{
			get 
			{
				// The getter resets the field to 20 on every read, so the initial 10 and any value
				// from the setter are never returned.
				fontSize_ = 20;
				return this.fontSize_;
			}
			set {
                this.fontSize_ = value;
			}
		}
		int fontSize_ = 10;
	}
}
