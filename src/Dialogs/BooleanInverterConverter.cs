/*
 * One-way WPF converter that negates a boolean binding; null converts to false, and ConvertBack
 * returns UnsetValue, so a two-way binding leaves its source unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ActOutlookAddIn.Dialogs
{
    public class BooleanInverterConverter : IValueConverter

    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return false;
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }

}
