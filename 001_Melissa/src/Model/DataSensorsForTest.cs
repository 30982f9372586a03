using System.Collections.Generic;
using System.Linq;

namespace Melissa.Model
{
    /// <summary>
    /// Результат теста радиосвязи по одному датчику. Свойства - столбцы таблицы результатов
    /// (InfoTestModalDialog), поля - исходные данные опросов.
    /// </summary>
    public class DataSensorsForTest
    {
        /// <summary>Первый ответ датчика (ожидание связи перед тестом)</summary>
        public OptionsSensorsForTest FirstRequest = new OptionsSensorsForTest();
        /// <summary>Опросы с ненулевым уровнем сигнала</summary>
        public List<OptionsSensorsForTest> Requests = new List<OptionsSensorsForTest>();

        /// <summary>Номер датчика, с 1</summary>
        public int NumberInc { get; set; }
        /// <summary>Короткий адрес: последние 6 цифр MAC</summary>
        public uint ShortAddress { get; set; }

        /// <summary>Средний уровень сигнала, дБм</summary>
        public double MediumSignalDBm
        {
            get { return Requests.Count == 0 ? 0 : Requests.Average(r => (double)r.LevelSignalDbm); }
        }

        /// <summary>Дисперсия уровня: среднее квадратов отклонений (после SetSquareDeviation)</summary>
        public double Dispersion
        {
            get { return Requests.Count == 0 ? 0 : Requests.Average(r => r.SquareDeviation); }
        }

        /// <summary>Датчик ответил хотя бы раз</summary>
        public bool IsConnect
        {
            get { return Requests.Count > 0; }
        }

        /// <summary>Нестабильный (дисперсия больше 5) или слабый (ниже -70 дБм) сигнал</summary>
        public bool HasProblems
        {
            get { return Dispersion > 5 || MediumSignalDBm < -70; }
        }
    }
}
