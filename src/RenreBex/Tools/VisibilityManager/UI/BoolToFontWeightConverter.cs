/*
 * Turns a bool into a WPF font weight for bindings: true shows text as SemiBold, and false or any
 * non-bool value shows it as Normal.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenreBex.Tools.VisibilityManager.UI
{
    public class BoolToFontWeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isBold)
            {
                return isBold ? FontWeights.SemiBold : FontWeights.Normal;
            }
            // Null or non-bool input, such as an unset binding, falls back to Normal instead of
            // failing.
            return FontWeights.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
