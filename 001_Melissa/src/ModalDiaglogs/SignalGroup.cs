/*
 * Groups SignalItem objects under a title and keeps HasActive true while at least one item's Value
 * is true. It subscribes to each added item's PropertyChanged and unsubscribes from removed ones,
 * so a change to any item's Value recomputes the flag. Collection changes recompute it as well.
 */
using Melissa.Model;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Melissa.ModalDiaglogs
{
    public class SignalGroup : Notifier
    {
        public string Title { get; }

        private bool _hasActive;

        public bool HasActive
        {
            get => _hasActive;
            private set { if (_hasActive != value) { _hasActive = value; NotifyPropertyChanged(nameof(HasActive)); } }
        }

        public ObservableCollection<SignalItem> Items { get; } = new ObservableCollection<SignalItem>();

        public SignalGroup(string title)
        {
            Title = title;
            // Subscribing in the constructor means items added later are all tracked; Items is
            // never replaced, being get-only.
            Items.CollectionChanged += Items_CollectionChanged;
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset actions supply no OldItems, so handlers on items removed by Clear stay
            // attached.
            if (e.NewItems != null)
                foreach (SignalItem it in e.NewItems)
                    it.PropertyChanged += Item_PropertyChanged;
            if (e.OldItems != null)
                foreach (SignalItem it in e.OldItems)
                    it.PropertyChanged -= Item_PropertyChanged;

            RecalcHasActive();
        }

        private void Item_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SignalItem.Value))
                RecalcHasActive();
        }

        public void RecalcHasActive()
        {
            // An empty group gives false. The private setter raises notification only when the
            // result actually changes.
            HasActive = Items.Any(i => i.Value);
        }
    }
}
