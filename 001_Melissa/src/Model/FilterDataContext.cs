namespace Melissa.Model
{
    /// <summary>
    /// Состояние выпадающего фильтра журнала событий (DataContext его ComboBox)
    /// </summary>
    public class FilterDataContext
    {
        /// <summary>Обработчики щелчка на пункты уже подключены</summary>
        public bool wasEventsAdded;
        /// <summary>Выбранный фильтр, -1 - фильтр снят</summary>
        public int prevSelectedIndex = -1;
    }
}
