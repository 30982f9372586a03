namespace Melissa.Model
{
    /// <summary>
    /// Данные перетаскивания новой группы на поле групп
    /// </summary>
    public class DraggedContext
    {
        /// <summary>Код группы: 0-3 - стандартная из (код + 1) * 2 датчиков, 4 - пользовательская</summary>
        public int tag;
    }
}
