/*
 * Gives view models change notification: SetProperty stores a value and raises PropertyChanged
 * only when it changed, with the caller's property name filled in by the compiler.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenreBex.Tools.Core.UI
{
    /// <summary>
    /// Basic MVVM ViewModel base implementing INotifyPropertyChanged.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals treats two nulls as equal, so writing null over null returns false and
            // raises no event.
            if (object.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
