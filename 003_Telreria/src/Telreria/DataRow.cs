/*
 * Holds three view flags for a list row and raises PropertyChanged with the property's name only
 * when one of them actually changes. Derived row types can use SetProperty for their own
 * properties in the same way.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telreria
{
    /// <summary>
    /// Base of the rows the lists show; tells a bound list when a shown state changes.
    /// </summary>
    public class DataRow : INotifyPropertyChanged
    {
        private bool isHidden;
        private bool isOld;
        private bool isPasswordShown;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsHidden { get => isHidden; set => SetProperty(ref isHidden, value); }
        public bool IsOld { get => isOld; set => SetProperty(ref isOld, value); }
        public bool IsPasswordShown { get => isPasswordShown; set => SetProperty(ref isPasswordShown, value); }

        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            // Assigning an equal value raises nothing; CallerMemberName fills in the name, so
            // setting IsOld from false to true reports "IsOld".
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
