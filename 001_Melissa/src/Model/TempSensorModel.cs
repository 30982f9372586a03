using System.Collections.ObjectModel;
using System.Linq;

namespace Melissa.Model
{
    /// <summary>
    /// Тип температурного датчика Мелиссы 2.0 и его таблица сопротивлений
    /// (от -40 °C с шагом 5 °C, по умолчанию - таблица из конфигурации прибора)
    /// </summary>
    public class TempSensorModel
    {
        /// <summary>0 - стандартный датчик, иначе нестандартный со своей таблицей</summary>
        public byte TypeSensorTemp { get; set; }

        public ObservableCollection<TempResist> TempResistsList { get; } = new ObservableCollection<TempResist>(
            new ConfigMelissa2_0.DeviceSettings().NonStandardSensorResistances.Select((r, i) => new TempResist(-40 + 5 * i, r)));
    }
}
