using System;

namespace Melissa.Model
{
    /// <summary>
    /// Один опрос диагностики датчика при тестировании радиосвязи
    /// </summary>
    public class OptionsSensorsForTest
    {
        /// <summary>Попыток передачи сообщений</summary>
        public ushort CountTryToSendMessage { get; set; }
        /// <summary>Переданных сообщений</summary>
        public ushort CountSendMessage { get; set; }
        /// <summary>Уровень сигнала, дБм (0 - ответа не было)</summary>
        public short LevelSignalDbm { get; set; }
        /// <summary>Квадрат отклонения уровня от среднего по датчику</summary>
        public double SquareDeviation { get; private set; }

        /// <summary>Счётчик пакетов: доставленные сообщения датчика</summary>
        public ushort CounterPackage
        {
            get { return CountSendMessage; }
        }

        /// <summary>Ошибок передачи: неудачные попытки</summary>
        public int ErrorTransfer
        {
            get { return CountTryToSendMessage - CountSendMessage; }
        }

        public void SetSquareDeviation(double mediumSignalDBm)
        {
            SquareDeviation = Math.Pow(LevelSignalDbm - mediumSignalDBm, 2);
        }
    }
}
