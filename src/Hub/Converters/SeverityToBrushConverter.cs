/*
 * Maps a severity string to a brush from the application resources, for one-way bindings. Critical
 * and Warning match in any letter case; anything else, null included, gets NormalBrush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelneLia.Hub.Converters
{
    internal sealed class SeverityToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string severity = value as string ?? string.Empty;
            if (severity.Equals("Critical", StringComparison.OrdinalIgnoreCase))
            {
                // FindResource throws when the key is found in no reachable resource dictionary,
                // so all three brush keys must be defined. Application.Current must also be set.
                return Application.Current.FindResource("CriticalBrush");
            }

            if (severity.Equals("Warning", StringComparison.OrdinalIgnoreCase))
            {
                return Application.Current.FindResource("WarningBrush");
            }

            return Application.Current.FindResource("NormalBrush");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
