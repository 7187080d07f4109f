/*
 * Base for view models: raises PropertyChanged and lets setters notify only when a value actually
 * changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telreria.TechClient
{
  public class ViewModelBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler? PropertyChanged;

    public void ModelChanged()
    {
      // An empty property name tells WPF bindings that every property may have changed.
      OnPropertyChanged("");
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
      // Equal values, compared with object.Equals, leave storage untouched and raise nothing.
      if (Equals(storage, value))
        return false;
      storage = value;
      if (propertyName != null)
        OnPropertyChanged(propertyName);
      return true;
    }
  }

}
