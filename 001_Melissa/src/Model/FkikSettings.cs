using System.Windows;
using static Melissa.Global;

namespace Melissa.Model
{
    /// <summary>
    /// Settings of the capacitance monitoring unit, bound to the UI; every setter raises change
    /// notification even when the value is the same.
    /// </summary>
    public class FkikSettings : Notifier
    {
        /// <summary>
        /// Signed, so the delta can be negative, from -128 to 127.
        /// </summary>
        private sbyte capArrayDelta;
        /// <summary>
        /// Дельта массива ёмкости контрольного вывода ФКИК
        /// </summary>
        public sbyte CapArrayDelta
        {
            get
            {
                return capArrayDelta;
            }
            set
            {
                capArrayDelta = value;
                NotifyPropertyChanged("CapArrayDelta");
            }
        }

        private byte countCycles = 30;
        /// <summary>
        /// Число шагов блока ФКИК перед обобщающим сообщением
        /// </summary>
        public byte CountCycles
        {
            get
            {
                return countCycles;
            }

            set
            {
                countCycles = value;
                NotifyPropertyChanged("CountCycles");
            }
        }

        private byte reportingInterval = 20;
        /// <summary>
        /// Интервал формирования обобщающих сигналов ФКИК (с)
        /// </summary>
        public byte ReportingInterval
        {
            get
            {
                return reportingInterval;
            }

            set
            {
                reportingInterval = value;
                NotifyPropertyChanged("ReportingInterval");
            }
        }

        /// <summary>
        /// ReportingInterval2 and ReportingInterval3 share the first interval's description and
        /// default of 20.
        /// </summary>
        private byte reportingInterval2 = 20;
        /// <summary>
        /// Интервал формирования обобщающих сигналов ФКИК (с)
        /// </summary>
        public byte ReportingInterval2
        {
            get
            {
                return reportingInterval2;
            }

            set
            {
                reportingInterval2 = value;
                NotifyPropertyChanged("ReportingInterval2");
            }
        }
        private byte reportingInterval3 = 20;
        /// <summary>
        /// Интервал формирования обобщающих сигналов ФКИК (с)
        /// </summary>
        public byte ReportingInterval3
        {
            get
            {
                return reportingInterval3;
            }

            set
            {
                reportingInterval3 = value;
                NotifyPropertyChanged("ReportingInterval3");
            }
        }

        /// <summary>
        /// T1 and T2 are kept independently; nothing here keeps T1 below T2.
        /// </summary>
        private byte _T1 = 40;
        /// <summary>
        /// Пороговое значение первой ступени сигнализации в контрольном выводе ФКИК (°C)
        /// </summary>
        public byte T1
        {
            get
            {
                return _T1;
            }

            set
            {
                _T1 = value;
                NotifyPropertyChanged("T1");
            }
        }

        private byte _T2 = 60;
        /// <summary>
        /// Пороговое значение второй ступени сигнализации в контрольном выводе ФКИК (°C)
        /// </summary>
        public byte T2
        {
            get
            {
                return _T2;
            }

            set
            {
                _T2 = value;
                NotifyPropertyChanged("T2");
            }
        }

        private byte tLinkTimeout = 2;
        /// <summary>
        /// Пороговое значение времени срабатывания сигнализации отказа блока (мин)
        /// </summary>
        public byte TLinkTimeout
        {
            get
            {
                return tLinkTimeout;
            }

            set
            {
                tLinkTimeout = value;
                NotifyPropertyChanged("TLinkTimeout");
            }
        }

        private byte tLinkTimeoutSign = 10;
        /// <summary>
        /// Пороговое значение времени срабатывания сигнализации отказа соединения с информативным выводом ФКИК (мин)
        /// </summary>
        public byte TLinkTimeoutSign
        {
            get
            {
                return tLinkTimeoutSign;
            }

            set
            {
                tLinkTimeoutSign = value;
                NotifyPropertyChanged("TLinkTimeoutSign");
            }
        }

        /// <summary>
        /// Copies all settings from the given instance
        /// </summary>
        public void CopySettingsFkik(FkikSettings fkikSettings)
        {
            CapArrayDelta = fkikSettings.CapArrayDelta;
            CountCycles = fkikSettings.CountCycles;
            ReportingInterval = fkikSettings.reportingInterval;
            ReportingInterval2 = fkikSettings.reportingInterval2;
            ReportingInterval3 = fkikSettings.reportingInterval3;
            T1 = fkikSettings.T1;
            T2 = fkikSettings.T2;
            TLinkTimeout = fkikSettings.TLinkTimeout;
            TLinkTimeoutSign = fkikSettings.TLinkTimeoutSign;

        }

        /// <summary>
        /// Checks for 'not saved changes'
        /// </summary>
        /// <returns></returns>
        public bool CheckIsChanged(FkikSettings fkikSettings)
        {
            bool res = false;
            if (this.CapArrayDelta != fkikSettings.CapArrayDelta) res = true;
            if (this.CountCycles != fkikSettings.CountCycles) res = true;
            if (this.ReportingInterval != fkikSettings.ReportingInterval) res = true;
            if (this.ReportingInterval2 != fkikSettings.ReportingInterval2) res = true;
            if (this.ReportingInterval3 != fkikSettings.ReportingInterval3) res = true;
            if (this.T1 != fkikSettings.T1) res = true;
            if (this.T2 != fkikSettings.T2) res = true;
            if (this.TLinkTimeout != fkikSettings.TLinkTimeout) res = true;
            if (this.TLinkTimeoutSign != fkikSettings.TLinkTimeoutSign) res = true;

            return res;
        }
    }

}
