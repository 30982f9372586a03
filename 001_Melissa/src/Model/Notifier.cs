using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Melissa.Model
{
    /// <summary>
    /// Базовый класс для привязок: сообщает WPF об изменении свойства
    /// </summary>
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// name = null - изменились все свойства
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
