/*
 * Base for objects that notify bindings of property changes: SetProperty writes a field and raises
 * PropertyChanged only when the value differs, and Changed raises it directly.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZALVIRIO.Core
{
    public abstract class BasePropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void Changed([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>Stores the value and raises PropertyChanged when it differs from the field.</summary>
        protected bool SetProperty<T>(T value, ref T field, [CallerMemberName] string propertyName = "")
        {
            // Uses T's default equality, so setting an equal value returns false and raises
            // nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            Changed(propertyName);
            return true;
        }
    }
}
