/*
 * Holds one event-log entry (record number, timestamps, signal id, fail code, an 11-slot parameter
 * array, temperatures and active time) and turns it into two display lines, each kept in Russian
 * and English, raising property notifications through Notifier for bound views. UpdateMessage and
 * ChangeMessage classify the record by signalID, set evType, build the group and sensor text from
 * paramList[0] and paramList[1], and fill MainMsgStrList1 and MainMsgStrList2 with Russian at
 * index 0 and English at index 1. They then publish one language through App.Language, and
 * ChangeMessage_Lang can later switch between the stored pair. Signal 450 is routed to
 * ChangeMelissaFailureMsg, which looks up failCode in a table from Global.eventsVM. UpdateMessage
 * rewrites paramList and maxSensorTemp in place, so each call starts from the values the previous
 * call left.
 */
using Melissa.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Timers;
namespace Melissa.Model
{
    /// <summary>
    /// Public fields are written directly and raise no notification; only the properties below call
    /// NotifyPropertyChanged.
    /// </summary>
    public class EventLogRecord : Notifier
    {
        public ulong recordNumber;
        public ulong timeStamp;
        public ushort timeOffset;
        public byte signType;


        /// <summary>
        /// Separate from the signType byte field; both constructors reset the enum to NONE and the
        /// byte to 0.
        /// </summary>
        public SignType SignType;
        public ushort signalID;
        public ushort signalID_AfterTrigger;
        public ushort failCode;
        public ushort ParamMask;
        /// <summary>
        /// Eleven slots. Index 0 is the zero-based group and index 1 the zero-based sensor, both
        /// shown plus one. Indexes 8 and 9 are shown as the stage 1 and stage 2 limits, 3 as dT and
        /// 10 as dTmax. UpdateMessage converts indexes 2, 3, 8, 9 and 10 between scales.
        /// </summary>
        public uint[] paramList;
        public string message;
        public bool isActive;
        public bool isFinalValuesWrited;
        public bool isCompleteEvent;
        public bool shouldReadTempAndTime;
        private bool shouldBlink;
        public List<string> sensorsNumStrList;
        public List<string> groupsStrList;
        /// <summary>
        /// First display line per language: [0] Russian, [1] English; MainMsgStrList2 holds the
        /// second line in the same order.
        /// </summary>
        public List<string> MainMsgStrList1;
        public List<string> MainMsgStrList2;
        public bool isQuitEvent;
        public bool puskOrganState;
        public byte deltaTemparatureInGroup;
        //byte: maxSensorTemp - максимальная температура на соответствующем датчике;
        public byte maxSensorTemp;
        ////byte: activeTime - время с последнего превышения;
        public ushort activeTime;
        private string sensorNumStr;
        /// <summary>
        /// Set by UpdateMessage and ChangeMessage from the signalID range; SignColor reads it to
        /// choose the colour.
        /// </summary>
        public EventType evType;
        private string mainMsgStr1;
        private string mainMsgStr2;
        private string groupName;
        public ushort crc16;
        public List<string> langList;
        private string timeStampStr;

        /// <summary>
        /// Each setter stores the value and notifies under the property's own name, so bound text
        /// refreshes on assignment.
        /// </summary>
        public string SensorNumStr
        {
            get
            {
                return sensorNumStr;
            }
            set
            {
                sensorNumStr = value;
                NotifyPropertyChanged("SensorNumStr");
            }
        }
        public string MainMsgString1
        {
            get
            {
                return mainMsgStr1;
            }
            set
            {
                mainMsgStr1 = value;
                NotifyPropertyChanged("MainMsgString1");
            }
        }

        public string MainMsgString2
        {
            get
            {
                return mainMsgStr2;
            }
            set
            {
                mainMsgStr2 = value;
                NotifyPropertyChanged("MainMsgString2");
            }
        }

        public string GroupName
        {
            get
            {
                return groupName;
            }
            set
            {
                groupName = value;
                NotifyPropertyChanged("GroupName");
            }
        }

        /// <summary>
        /// Same slot that UpdateMessage and ChangeMessage pass to Global.deviceVM.GetGroup.
        /// </summary>
        public uint GetGroupIndex()
        {
            return this.paramList[0];
        }
        /// <summary>
        /// Static and writable; field initializers run before either constructor body, so every new
        /// record starts with puskOrganSignal equal to the current static value, 4000 unless
        /// changed.
        /// </summary>
        public static ushort MAX_PUSK_ORGAN_SIGNAL = 4000;
        public ushort puskOrganSignal = MAX_PUSK_ORGAN_SIGNAL;
        //ушорт Пуск  органе - 0 выкл, 1-3 - 3-х проводной пуск, 4 - 4х-проводной
        public EventLogRecord()
        {
            // Leaves paramList with 11 zeros and all message lists empty, so ChangeMessage_Lang
            // cannot index them until a message has been built.
            this.recordNumber = 0;
            this.timeStamp = 0;
            this.timeOffset = 0;
            this.SignType = SignType.NONE;
            this.signalID = 0;
            this.ParamMask = 0;
            this.paramList = new uint[11];
            this.langList = new List<string>();
            this.sensorsNumStrList = new List<string>(2);
            this.groupsStrList = new List<string>(2);
            this.MainMsgStrList1 = new List<string>(2);
            this.MainMsgStrList2 = new List<string>(2);
            this.crc16 = 0;
            this.signType = 0;
            // Assigned through the properties, so PropertyChanged is raised during construction.
            this.SensorNumStr = "DefaultSensor";
            this.MainMsgString1 = "DefaultMsg";
            this.MainMsgString2 = "DefaultMsg2";
            this.isActive = false;
            this.shouldBlink = false;
        }
        /// <summary>
        /// Copies identity, time, signal and state, but gives paramList a fresh zeroed array of 11
        /// elements and empty message lists, so message texts and parameters are not carried over.
        /// UpdateMessage and ChangeMessage read paramList[10], which this 11-element array holds.
        /// </summary>
        public EventLogRecord(EventLogRecord eventLog)
        {
            this.recordNumber = eventLog.recordNumber;
            this.timeStamp = eventLog.timeStamp;
            this.timeOffset = eventLog.timeOffset;
            // failCode, maxSensorTemp, activeTime, signalID_AfterTrigger, the other flags and
            // puskOrganState are not copied and keep their defaults on the new record.
            this.timeStampStr = eventLog.timeStampStr;
            this.SignType = eventLog.SignType;
            this.signalID = eventLog.signalID;
            this.ParamMask = eventLog.ParamMask;
            this.paramList = new uint[11];
            this.evType = eventLog.evType;
            this.langList = new List<string>();
            this.sensorsNumStrList = new List<string>(2);
            this.groupsStrList = new List<string>(2);
            this.MainMsgStrList1 = new List<string>(2);
            this.MainMsgStrList2 = new List<string>(2);
            this.crc16 = 0;
            this.signType = 0;
            this.SensorNumStr = "DefaultSensor";
            this.MainMsgString1 = "DefaultMsg";
            this.MainMsgString2 = "DefaultMsg2";
            this.isActive = eventLog.isActive;
            this.shouldBlink = eventLog.shouldBlink;
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                NotifyPropertyChanged("Message");
            }
        }

        /// <summary>
        /// Notifies only on an actual change, and under "SignColor" rather than "ShouldBlink",
        /// because the colour is what depends on this flag.
        /// </summary>
        public bool ShouldBlink
        {
            get
            {
                return shouldBlink;
            }
            set
            {
                if (shouldBlink != value)
                {
                    shouldBlink = value;
                    NotifyPropertyChanged("SignColor");
                }
            }
        }

        
        /// <summary>
        /// Transparent while not blinking. While blinking, the colour comes from evType: WARNING
        /// uses Global.mainYellow2, EMERGENCY red and FAILURE grey. Any other type falls through to
        /// an empty string.
        /// </summary>
        public string SignColor
        {
            get
            {
                if(shouldBlink == false)
                {
                    return "Transparent";
                }
                else
                {
                    if (this.evType == EventType.WARNING)
                    {
                        return Global.mainYellow2;
                    }
                    else if (this.evType == EventType.EMERGENCY)
                    {
                        return "#EC3F3F";
                    }

                    else if (this.evType == EventType.FAILURE)
                    {
                        return "#6A6A6A";
                    }
                }
                return "";
            }
            set
            {
                // The assigned value is ignored; assigning anything only re-raises the
                // notification so the binding re-reads the getter.
                NotifyPropertyChanged("SignColor");
            }
        }

        public ulong Timestamp
        {
            get
            {
                return timeStamp;
            }
            set
            {
                timeStamp = value;
                NotifyPropertyChanged("Timestamp");
            }
        }
        /// <summary>
        /// Unlike Timestamp, this setter raises no notification, so bound views do not refresh when
        /// only the text changes.
        /// </summary>
        public string TimestampStr
        {
            get
            {
                return timeStampStr;
            }
            set
            {
                timeStampStr = value;
            }
        }




        /// <summary>
        /// "RU" selects index 0 and any other value selects index 1. Both lists must already hold
        /// two entries, which UpdateMessage, ChangeMessage or ChangeMelissaFailureMsg provide; on
        /// the empty lists left by the constructors the indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public void ChangeMessage_Lang(string lang)
        {
            if(lang == "RU")
            {
                this.MainMsgString1 = this.MainMsgStrList1[0];
                this.MainMsgString2 = this.MainMsgStrList2[0];
            }
            else
            {
                this.MainMsgString1 = this.MainMsgStrList1[1];
                this.MainMsgString2 = this.MainMsgStrList2[1];
            }
        }
        /// <summary>
        /// Builds both languages for the record. Unlike ChangeMessage, it converts every stored
        /// temperature to the scale chosen in Global.deviceVM, from Fahrenheit when the scale is
        /// Celsius and from Celsius otherwise, and writes the result back into the record.
        /// </summary>
        public void UpdateMessage()
        {
            string str1 = "";
            string str2 = "";
            string str3 = "";
            string str4 = "";

            string temperSymbol = Global.deviceVM.IsCelsiumScale ? "C" : "F";
            // The arithmetic is signed, so a value below 32 gives a negative Celsius number, kept
            // in the uint as its two's complement and shown through an int cast: 20 gives -6. For
            // Fahrenheit, 25 becomes 25*9/5+32 = 77.
            paramList[2] = Global.deviceVM.IsCelsiumScale ? (uint)(int)(((int)paramList[2] - 32) / 1.8f) : (uint)((int)paramList[2] * 9 / 5 + 32);
            paramList[3] = Global.deviceVM.IsCelsiumScale ? (uint)(int)(((int)paramList[3] - 32) / 1.8f) : (uint)((int)paramList[3] * 9 / 5 + 32);

            paramList[8] = Global.deviceVM.IsCelsiumScale ? (uint)(int)(((int)paramList[8] - 32) / 1.8f) : (uint)((int)paramList[8] * 9 / 5 + 32);
            paramList[9] = Global.deviceVM.IsCelsiumScale ? (uint)(int)(((int)paramList[9] - 32) / 1.8f) : (uint)((int)paramList[9] * 9 / 5 + 32);

            paramList[10] = Global.deviceVM.IsCelsiumScale ? (uint)(int)(((int)paramList[10] - 32) / 1.8f) : (uint)((int)paramList[10] * 9 / 5 + 32);
            // shownMaxTemp is an int, so the text shows the full converted value even where the
            // byte stored on the next line cannot hold it. In Fahrenheit, 200 gives 200*9/5+32 =
            // 392 shown.
            int shownMaxTemp = Global.deviceVM.IsCelsiumScale ? (int)((maxSensorTemp - 32) / 1.8f) : maxSensorTemp * 9 / 5 + 32;
            maxSensorTemp = Global.deviceVM.IsCelsiumScale ? (byte)((maxSensorTemp - 32) / 1.8f) : (byte)(maxSensorTemp * 9 / 5 + 32);

            //если тепл сигнализация g = 1, d = 42, t = 65, T = 65°C, t = 20 мин.
            SensorsGroup currentGroup = Global.deviceVM.GetGroup((int)paramList[0]);
            string groupNameRU = "";
            string groupNameEN = "";

            if(currentGroup != null) 
            {
                groupNameRU = currentGroup.GroupName;
                groupNameEN = currentGroup.GroupName;
            }
            else
            {
                groupNameRU = "Группа " + (paramList[0] + 1).ToString() ;
                groupNameEN = "Group " + (paramList[0] + 1).ToString();
            }

            //ВНИМАНИЕ/АВАРИЯ ГРУППА: ДАТЧИК - Тмакс 1 ст=..°F,t=.... мин. ВНИМАНИЕ/АВАРИЯ ГРУППА: ДАТЧИК - Тмакс 2 ст=..°F,t=.... мин
            if (this.signalID >= 0 && this.signalID <= 127)
            {
                string sensorStr;
                string sensorStrEng;
                if(this.signalID % 2 == 0)
                {
                    // The int cast prints a converted negative Celsius value with its sign instead
                    // of as a large unsigned number.
                    sensorStr = " - Тмакс 1 ст=" + ((int)paramList[8]).ToString() + "°"+ temperSymbol;
                    sensorStrEng = " - TMax 1 st=" + ((int)paramList[8]).ToString() + "°" + temperSymbol;
                    this.evType = EventType.WARNING;
                }
                else
                {
                    sensorStr = " - Тмакс 2 ст=" + ((int)paramList[9]).ToString() + "°" + temperSymbol;
                    sensorStrEng = " - TMax 2 st=" + ((int)paramList[9]).ToString() + "°" + temperSymbol;
                    this.evType = EventType.EMERGENCY;
                }
                
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + sensorStr;
                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + sensorStrEng;


                str3 = "T=" + shownMaxTemp.ToString() + "°"+ temperSymbol + ",t=" + activeTime.ToString() + " мин";
                str4 = "T=" + shownMaxTemp.ToString() + "°" + temperSymbol + ",t=" + activeTime.ToString() + " min";
            }

            //ВНИМАНИЕ/АВАРИЯ ГРУППА: ДАТЧИК - Диф. тепловая защита - dTmax=..°F. dT=.....°F,t=.... мин
            else if (this.signalID >= 128 && this.signalID <= 191)
            {
                this.evType = EventType.WARNING;
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + " - Диф. тепловая защита - dTmax=" + ((int)paramList[10]).ToString() + " °" + temperSymbol;
                str3 = " dT=" + ((int)paramList[3]).ToString() + " °" + temperSymbol + ", T=" + shownMaxTemp.ToString() + "°" + temperSymbol + ", t = " + activeTime.ToString() + " мин";

                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + " - Relative overheat - dTmax=" + ((int)paramList[10]).ToString() + " °" + temperSymbol;
                str4 = " dT=" + ((int)paramList[3]).ToString() + " °" + temperSymbol + ", T=" + shownMaxTemp.ToString() + "°" + temperSymbol + ", t = " + activeTime.ToString() + " min";
            }

            //ВНИМАНИЕ ГРУППА: ДАТЧИК - потеря связи t=... мин
            else if (this.signalID >= 386 && this.signalID <= 449)
            {
                this.evType = EventType.WARNING;
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + " - потеря связи";
                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + " - lost connection";
                str3 = "t=" + activeTime.ToString() + " мин";
                str4 = "t=" + activeTime.ToString() + " min";
            }

            //АВАРИЯ ГРУППА: ДАТЧИК - Сигнализация перегрева t=... мин
            else if (this.signalID == 192)
            {
                this.evType = EventType.EMERGENCY;
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + " - Сигнализация перегрева";
                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + " - Overheat signalization";
                str3 = "t=" + activeTime.ToString() + " мин";
                str4 = "t=" + activeTime.ToString() + " min";
            }

            //ВНИМАНИЕ ГРУППА: ДАТЧИК - Предупредительная сигнализация t=... мин
            else if (this.signalID == 193)
            {
                this.evType = EventType.WARNING;
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + " - Предупредительная сигнализация";
                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + " - Warning signalization";
                str3 = "t=" + activeTime.ToString() + " мин";
                str4 = "t=" + activeTime.ToString() + " min";
            }

            //ВНИМАНИЕ: МЕЛИССА - неисправность "код_неисправности" t=....мин
            else if (this.signalID == 450)
            {
                this.MainMsgStrList1.Clear();
                this.MainMsgStrList2.Clear();
                ChangeMelissaFailureMsg(Global.eventsVM.melissaFailuresStrings);
                return;
            }

            // Clearing first keeps each list at exactly two entries. An id matching no branch
            // (194–385 or above 450) still reaches this point, stores four empty strings and
            // leaves evType unchanged.
            this.MainMsgStrList1.Clear();
            this.MainMsgStrList2.Clear();

            this.MainMsgStrList1.Add(str1);
            this.MainMsgStrList1.Add(str2);

            this.MainMsgStrList2.Add(str3);
            this.MainMsgStrList2.Add(str4);

            // Same selection rule as ChangeMessage_Lang, but taken from the application-wide
            // App.Language.
            if (App.Language == "RU")
            {
                this.MainMsgString1 = this.MainMsgStrList1[0];
                this.MainMsgString2 = this.MainMsgStrList2[0];
            }
            else
            {
                this.MainMsgString1 = this.MainMsgStrList1[1];
                this.MainMsgString2 = this.MainMsgStrList2[1];
            }

        }

        /// <summary>
        /// Same classification and layout as UpdateMessage, but paramList is printed as received,
        /// as unsigned numbers. Only maxSensorTemp is converted, to Fahrenheit when that scale is
        /// shown, and the converted byte is written back: 65 becomes 65*9/5+32 = 149.
        /// </summary>
        public  void ChangeMessage()
        {
            string str1 = "";
            string str2 = "";
            string str3 = "";
            string str4 = "";
            ////Если на устройстве отображается Фаренгейт, и его прислали Цельсий, то конвертируем в фаренгейт, отображаем фаренгейт
            ////Если на устройстве отображается Цельсий, то отображаем то что получили - так как устройтсво само конвертит перед отпавкой в Цельсий
            string temperSymbol = Global.deviceVM.IsCelsiumScale ? "C" : "F";
            int shownMaxTemp = Global.deviceVM.IsCelsiumScale ? maxSensorTemp : maxSensorTemp * 9 / 5 + 32;
            maxSensorTemp = Global.deviceVM.IsCelsiumScale ? maxSensorTemp : (byte)(maxSensorTemp * 9 / 5 + 32);

            //если тепл сигнализация g = 1, d = 42, t = 65, T = 65°C, t = 20 мин.
            SensorsGroup currentGroup = Global.deviceVM.GetGroup((int)paramList[0]);
            string groupNameRU = "";
            string groupNameEN = "";

            if (currentGroup != null)
            {
                groupNameRU = currentGroup.GroupName;
                groupNameEN = currentGroup.GroupName;
            }
            else
            {
                groupNameRU = "Группа " + (paramList[0] + 1).ToString();
                groupNameEN = "Group " + (paramList[0] + 1).ToString();
            }

            //ВНИМАНИЕ/АВАРИЯ ГРУППА: ДАТЧИК - Тмакс 1 ст=..°F,t=.... мин. ВНИМАНИЕ/АВАРИЯ ГРУППА: ДАТЧИК - Тмакс 2 ст=..°F,t=.... мин
            if (this.signalID >= 0 && this.signalID <= 127)
            {
                string sensorStr;
                string sensorStrEng;
                if (this.signalID % 2 == 0)
                {
                    // paramList is not converted here, so slots 8 and 9 print exactly as received.
                    sensorStr = " - Тмакс 1 ст=" + paramList[8].ToString() + "°" + temperSymbol;
                    sensorStrEng = " - TMax 1 st=" + paramList[8].ToString() + "°" + temperSymbol;
                    this.evType = EventType.WARNING;
                }
                else
                {
                    sensorStr = " - Тмакс 2 ст=" + paramList[9].ToString() + "°" + temperSymbol;
                    sensorStrEng = " - TMax 2 st=" + paramList[9].ToString() + "°" + temperSymbol;
                    this.evType = EventType.EMERGENCY;
                }


                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + sensorStr;
                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + sensorStrEng;


                str3 = "T=" + shownMaxTemp.ToString() + "°" + temperSymbol + ",t=" + activeTime.ToString() + " мин";
                str4 = "T=" + shownMaxTemp.ToString() + "°" + temperSymbol + ",t=" + activeTime.ToString() + " min";
            }

            //ВНИМАНИЕ/АВАРИЯ ГРУППА: ДАТЧИК - Диф. тепловая защита - dTmax=..°F. dT=.....°F,t=.... мин
            else if (this.signalID >= 128 && this.signalID <= 191)
            {
                this.evType = EventType.WARNING;
                // dTmax (paramList[10]) and dT (paramList[3]) are likewise printed unconverted,
                // unlike in UpdateMessage.
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + " - Диф. тепловая защита - dTmax=" + paramList[10].ToString() + " °" + temperSymbol;
                str3 = " dT=" + paramList[3].ToString() + " °" + temperSymbol + ", T=" + shownMaxTemp.ToString() + "°" + temperSymbol + ", t = " + activeTime.ToString() + " мин";

                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + " - Relative overheat - dTmax=" + paramList[10].ToString() + " °" + temperSymbol;
                str4 = " dT=" + paramList[3].ToString() + " °" + temperSymbol + ", T=" + shownMaxTemp.ToString() + "°" + temperSymbol + ", t = " + activeTime.ToString() + " min";
            }

            //ВНИМАНИЕ ГРУППА: ДАТЧИК - потеря связи t=... мин
            else if (this.signalID >= 386 && this.signalID <= 449)
            {
                this.evType = EventType.WARNING;
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + " - потеря связи";
                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + " - lost connection";
                str3 = "t=" + activeTime.ToString() + " мин";
                str4 = "t=" + activeTime.ToString() + " min";
            }

            //АВАРИЯ ГРУППА: ДАТЧИК - Сигнализация перегрева t=... мин
            else if (this.signalID == 192)
            {
                this.evType = EventType.EMERGENCY;
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + " - Сигнализация перегрева";
                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + " - Overheat signalization";
                str3 = "t=" + activeTime.ToString() + " мин";
                str4 = "t=" + activeTime.ToString() + " min";
            }

            //ВНИМАНИЕ ГРУППА: ДАТЧИК - Предупредительная сигнализация t=... мин
            else if (this.signalID == 193)
            {
                this.evType = EventType.WARNING;
                str1 = groupNameRU + ": Датчик " + (paramList[1] + 1).ToString() + " - Предупредительная сигнализация";
                str2 = groupNameEN + ": Sensor " + (paramList[1] + 1).ToString() + " - Warning signalization";
                str3 = "t=" + activeTime.ToString() + " мин";
                str4 = "t=" + activeTime.ToString() + " min";
            }

            //ВНИМАНИЕ: МЕЛИССА - неисправность "код_неисправности" t=....мин
            else if (this.signalID == 450)
            {
                this.MainMsgStrList1.Clear();
                this.MainMsgStrList2.Clear();
                ChangeMelissaFailureMsg(Global.eventsVM.melissaFailuresStrings);
                return;
            }

            this.MainMsgStrList1.Clear();
            this.MainMsgStrList2.Clear();

            this.MainMsgStrList1.Add(str1);
            this.MainMsgStrList1.Add(str2);

            this.MainMsgStrList2.Add(str3);
            this.MainMsgStrList2.Add(str4);

            if (App.Language == "RU")
            {
                this.MainMsgString1 = this.MainMsgStrList1[0];
                this.MainMsgString2 = this.MainMsgStrList2[0];
            }
            else
            {
                this.MainMsgString1 = this.MainMsgStrList1[1];
                this.MainMsgString2 = this.MainMsgStrList2[1];
            }

        }

        /// <summary>
        /// Uses failCode as an index into the outer list, whose inner lists must hold Russian at
        /// [0] and English at [1]. A failCode of Count or more prints the number with " unknown":
        /// with three entries, failCode 3 gives "Melissa failure: 3 unknown". Entries are appended
        /// without clearing, so callers must clear both lists first to keep indexes 0 and 1
        /// correct.
        /// </summary>
        private void ChangeMelissaFailureMsg(List<List<string>> melissaFailuresStrings)
        {
            string str1 = "";
            string str2 = "";
            string str3 = "";
            string str4 = "";
            if (failCode < melissaFailuresStrings.Count)
            {
                str1 = "Мелисса неисправность: " + melissaFailuresStrings[failCode][0];
                str2 = "Melissa failure: " + melissaFailuresStrings[failCode][1];
            }
            else
            {
                str1 = "Мелисса неисправность: " + failCode.ToString() + " unknown";
                str2 = "Melissa failure: " + failCode.ToString() + " unknown";
            }
            str3 = "t=" + activeTime.ToString() + " мин";
            str4 = "t=" + activeTime.ToString() + " min";
            this.MainMsgStrList1.Add(str1);
            this.MainMsgStrList1.Add(str2);

            this.MainMsgStrList2.Add(str3);
            this.MainMsgStrList2.Add(str4);

            if (App.Language == "RU")
            {
                this.MainMsgString1 = this.MainMsgStrList1[0];
                this.MainMsgString2 = this.MainMsgStrList2[0];
            }
            else
            {
                this.MainMsgString1 = this.MainMsgStrList1[1];
                this.MainMsgString2 = this.MainMsgStrList2[1];
            }
        }

    }
}
