using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melissa.Helpers
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Добавляет элементы в конец коллекции по одному
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }
    }
}
