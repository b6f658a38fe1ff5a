/*
 * Formats a sensor reading for one-way display. Null, or any value that is not a boxed double (a
 * boxed int included), shows a dash.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelneLia.Hub.Converters
{
    internal sealed class SensorValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return "—";
            }

            if (value is double d)
            {
                // Uses up to two decimals, drops trailing zeros and follows the binding culture:
                // 24.456 gives "24.46" and 3.0 gives "3".
                return d.ToString("0.##", culture);
            }

            return "—";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
