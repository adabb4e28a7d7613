/*
 * Base class for bindable objects that raises PropertyChanged. SetProperty stores a new value and
 * raises the event only when the value differs.
 */
using System;
using System.ComponentModel;

namespace DaltaNia.Models.Core
{
    class NotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters need not pass it.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        protected bool SetProperty<T>(ref T current, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Object.Equals treats two nulls as equal, so assigning null over null raises nothing;
            // the return value tells callers whether anything changed.
            if (Object.Equals(current, value))
                return false;

            current = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
