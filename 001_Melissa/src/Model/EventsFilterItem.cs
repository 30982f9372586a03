namespace Melissa.Model
{
    /// <summary>
    /// Пункт фильтра журнала событий
    /// </summary>
    public class EventsFilterItem : Notifier
    {
        public string name;
        /// <summary>Номер фильтра: 0 активные, 1 месяц, 2 полгода, 3 год, 4 период</summary>
        public int index;
        bool isChecked;

        public string Name
        {
            get { return name; }
            set { name = value; NotifyPropertyChanged(); }
        }

        /// <summary>Галочка на выбранном пункте</summary>
        public bool IsChecked
        {
            get { return isChecked; }
            private set { isChecked = value; NotifyPropertyChanged(); }
        }

        /// <summary>Отмечает пункт, если выбран он (selIndex = -1 снимает отметку со всех)</summary>
        public void SetSelected(int selIndex)
        {
            IsChecked = index == selIndex;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
