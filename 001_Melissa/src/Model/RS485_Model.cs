using System;
using System.Runtime.CompilerServices;

namespace Melissa.Model
{
    /// <summary>
    /// Настройки порта RS-485 прибора. Коды - индексы в списках интерфейса
    /// (скорость - индекс в Global.baudRates, чётность: 0 нет, 1 нечёт, 2 чёт).
    /// Поля пишутся при чтении с прибора, затем UpdateData обновляет привязки;
    /// изменение через свойства вызывает AnyOptionChanged.
    /// </summary>
    public class RS485_Model : Notifier
    {
        public byte modbusAddress;
        public byte baudRateCode;
        public byte stopBitCode;
        public byte parityCode;
        public byte dataBitCode;

        /// <summary>Пользователь изменил какую-либо настройку</summary>
        public event Action AnyOptionChanged;

        /// <summary>Номер интерфейса RS-485 прибора</summary>
        public byte InterfaceNumber { get; set; }

        public byte ModbusAddress { get { return modbusAddress; } set { SetOption(ref modbusAddress, value); } }
        public byte BaudRateCode { get { return baudRateCode; } set { SetOption(ref baudRateCode, value); } }
        public byte StopBitCode { get { return stopBitCode; } set { SetOption(ref stopBitCode, value); } }
        public byte ParityCode { get { return parityCode; } set { SetOption(ref parityCode, value); } }
        public byte DataBitCode { get { return dataBitCode; } set { SetOption(ref dataBitCode, value); } }

        void SetOption(ref byte field, byte value, [CallerMemberName] string name = null)
        {
            if (field == value)
            {
                return;
            }
            field = value;
            NotifyPropertyChanged(name);
            AnyOptionChanged?.Invoke();
        }

        /// <summary>Обновляет привязки после записи полей напрямую</summary>
        public void UpdateData()
        {
            NotifyPropertyChanged(null);
        }
    }
}
