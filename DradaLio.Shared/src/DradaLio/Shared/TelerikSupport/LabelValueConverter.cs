/*
 * Formats a bound number as text with two decimals, e.g. 3.14159 becomes "3.14"; only the one-way
 * direction is supported.
 */
using System;

namespace DradaLio.Shared.TelerikSupport
{
	public class LabelValueConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return System.Convert.ToDouble(value).ToString("F2");
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
