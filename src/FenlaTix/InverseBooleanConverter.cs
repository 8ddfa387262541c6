/*
 * Negates a bool in both directions for WPF bindings. A non-bool source converts to true, and a
 * non-bool value coming back is ignored through Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FenlaTix
{
    public sealed class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : true;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : Binding.DoNothing;
    }
}
