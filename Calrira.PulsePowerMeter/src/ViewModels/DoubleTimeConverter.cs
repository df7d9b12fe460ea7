/*
 * Converts a double to text, with up to four decimals below 1 and one decimal from 100 up,
 * dropping trailing zeros. ConvertBack parses edited text back into a double.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Calrira.PulsePowerMeter.ViewModels
{
    [ValueConversion(typeof(double), typeof(string))]
    public class DoubleTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            var doubleValue = (double)value;

            if (doubleValue < 1.0)
                return doubleValue.ToString("0.####");
            else if (doubleValue < 10.0)
                return doubleValue.ToString("0.###");
            else if (doubleValue < 100.0)
                return doubleValue.ToString("0.##");
            // Unlike the power converter there is no whole-number tier, so 1234.56 gives "1234.6".
            return doubleValue.ToString("0.#");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double dest;
            // Any input that is not a string, or that fails to parse, yields UnsetValue, which
            // tells the binding engine that no value was produced.
            if (double.TryParse(value as string, out dest))
                return dest;

            return DependencyProperty.UnsetValue;
        }

    }
}
