namespace Melissa.Model
{
    /// <summary>
    /// Строка таблицы термодатчика: температура и сопротивление датчика при ней
    /// </summary>
    public class TempResist : Notifier
    {
        uint resist;

        public TempResist(int temperature, uint resist)
        {
            Temperature = temperature;
            this.resist = resist;
        }

        /// <summary>Температура, °C</summary>
        public int Temperature { get; }

        /// <summary>Сопротивление, сотые доли Ом (1000000 = 10 кОм)</summary>
        public uint Resist
        {
            get { return resist; }
            set { resist = value; NotifyPropertyChanged(); }
        }
    }
}
