namespace Melissa.Model.ConfigMelissa2_0
{
    /// <summary>
    /// Описывает поиск датчиков в группах датчиков Melissa 2.0.
    /// </summary>
    public class GroupDescription
    {
        /// <summary>
        /// Количество датчиков в группе
        /// </summary>
        public byte SensorCount { get; set; }

        /// <summary>
        /// Индексы датчиков в группе
        /// </summary>
        public byte[] SensorList { get; set; } = new byte[0];
    }
}
