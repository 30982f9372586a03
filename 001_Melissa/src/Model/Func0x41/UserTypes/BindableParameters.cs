using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Bindable parameter block, as SNTPParameters: a real change of a property notifies bindings,
    /// then AnyOptionChanged; an unchanged value stays silent.
    /// </summary>
    public abstract class BindableParameters : Notifier
    {
        public Action AnyOptionChanged; // Общее событие для всех подклассов

        protected void SetOption<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            NotifyPropertyChanged(name);
            AnyOptionChanged?.Invoke();
        }

        public void UpdateData()
        {
            // A null name tells bindings that every property changed.
            NotifyPropertyChanged(null);
        }
    }
}
