/*
 * Supplies change notification for the view models. SetProperty writes a backing field and raises
 * PropertyChanged only when object.Equals reports a difference, then runs the optional callback
 * and returns whether anything changed. CallerMemberName fills in the property name when it is
 * called from a setter. OnAppearing and OnDisappearing are empty hooks for subclasses.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TechClient.Mobile.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        protected virtual bool SetProperty<T>(ref T storage, T value,
            [CallerMemberName] string propertyName = null,
            Action onChanged = null)
        {
            if (object.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            onChanged?.Invoke();
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal virtual void OnAppearing()
        {
        }

        internal virtual void OnDisappearing()
        {
        }
    }
}
