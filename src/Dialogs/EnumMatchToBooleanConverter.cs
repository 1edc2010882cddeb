/*
 * Converts between an enum value and a boolean: true when the bound value's text matches the
 * converter parameter, ignoring case, and back to that enum member when the boolean is true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ActOutlookAddIn.Dialogs
{
    public class EnumMatchToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null) return false;
            string checkValue = value.ToString();
            string targetValue = parameter.ToString();
            return checkValue.Equals(targetValue, StringComparison.InvariantCultureIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null) return null;
            // The value must be a bool; any other type makes this cast throw.
            bool useValue = (bool)value;
            string targetValue = parameter.ToString();
            if (useValue)
                return Enum.Parse(targetType, targetValue);

            // A false value yields null rather than an enum member.
            return null;
        }
    }
}
