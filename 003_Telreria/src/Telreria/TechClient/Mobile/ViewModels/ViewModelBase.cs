/*
 * Base for view models. SetProperty stores a value and raises PropertyChanged only when the value
 * differs. The appearing and disappearing hooks do nothing until a subclass overrides them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telreria.TechClient.Mobile.ViewModels;

public class ViewModelBase : INotifyPropertyChanged
{
    protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = "", Action? onChanged = null)
    {
        // object.Equals treats two nulls as equal and otherwise uses the type's Equals. Setting an
        // equal value returns false and raises no event or callback.
        if (object.Equals(storage, value))
            return false;

        storage = value;

        OnPropertyChanged(propertyName);

        onChanged?.Invoke();
        return true;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        // The handler is copied to a local first, so a handler removed between the check and the
        // call cannot cause a null dereference.
        var changed = PropertyChanged;
        if (changed == null)
            return;

        changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    internal virtual async Task OnAppearing()
    {
    }

    internal virtual async Task OnDisappearing()
    {
    }
}
