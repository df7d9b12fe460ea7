/*
 * Formats a bound double as text, with fewer decimals the larger the value is and trailing zeros
 * dropped. ConvertBack always throws, so it only suits one-way bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Calrira.PulsePowerMeter.ViewModels
{
    public class DoublePowerConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            var doubleValue = (double)value;

            // Negative values also take this branch, e.g. -250 gives "-250". Examples for the
            // other tiers: 0.123456 gives "0.1235" and 12.3456 gives "12.35".
            if (doubleValue < 1.0)
            { return doubleValue.ToString("0.####"); }
            else if (doubleValue < 10.0)
            { 
                return doubleValue.ToString("0.###"); }
            else if (doubleValue < 100.0)
            { 
                return doubleValue.ToString("0.##"); }
            else if (doubleValue < 1000.0)
            { 
                return doubleValue.ToString("0.#"); }
            // Values of 1000 and above are rounded to whole numbers, e.g. 1234.7 gives "1235".
            return doubleValue.ToString("0");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
