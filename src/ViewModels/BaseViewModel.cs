/*
 * Base for the view models. It implements INotifyPropertyChanged and supplies Title and IsBusy,
 * both set through SetProperty. SetProperty skips equal values, stores the new one, runs an
 * optional callback and then raises PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Eureka.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private bool isBusy;
        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value, onChanged: OnIsBusyChanged);
        }

        string title = string.Empty;
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName] string propertyName = "",
            System.Action onChanged = null)
        {
            // An equal value leaves the field untouched, raises no event and returns false, so
            // callers can tell nothing changed.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;

            // The callback runs before PropertyChanged, so an OnIsBusyChanged override sees the
            // new value before bindings are notified.
            if (onChanged != null)
                onChanged();

            OnPropertyChanged(propertyName);

            return true;
        }

        protected virtual void OnIsBusyChanged()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the delegate to a local prevents a null reference if a handler unsubscribes
            // between the check and the call.
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed == null)
                return;
            changed(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
