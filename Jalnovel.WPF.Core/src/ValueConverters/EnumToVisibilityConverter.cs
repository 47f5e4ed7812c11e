/*
 * Maps an enum binding value to a Visibility by checking whether the value's name appears in a
 * comma-separated converter parameter. The CultureInfo overload required by IValueConverter
 * forwards to the string-language overload, which does the work. Both ConvertBack methods throw,
 * so only one-way bindings work.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Jalnovel.WPF.Core.ValueConverters
{
    public class EnumToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // A null value, a missing parameter or a non-enum value all hide the element.
            if (value == null || parameter == null || !(value is Enum))
            {
                return Visibility.Collapsed;
            }

            var current = value.ToString();
            var values = parameter.ToString();

            var isVisible = false;
            foreach (var desired in values.Split(','))
            {
                // Names are compared case-sensitively after trimming, so parameter "Beacon,
                // Gateway" with value Gateway yields Visible.
                isVisible = current == desired.Trim();
                if (isVisible)
                {
                    break;
                }
            }

            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(value, targetType, parameter, string.Empty);
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotImplementedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
