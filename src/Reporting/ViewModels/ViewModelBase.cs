/*
 * Base for view models that raises PropertyChanged, with Set letting property setters assign a
 * value and notify in one call.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Reporting.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propName = null)
        {
            // An unchanged value raises no event, and the returned bool lets setters run extra
            // work only on a real change.
            if (Equals(field, value)) return false;
            field = value; OnPropertyChanged(propName); return true;
        }
    }
}
