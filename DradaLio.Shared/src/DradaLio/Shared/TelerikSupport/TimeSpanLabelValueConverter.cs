/*
 * Turns a bound number of seconds into an mm:ss label with hours dropped, so 125.7 gives "02:05"
 * and 3725 also gives "02:05"; value must be non-null and parse as a double.
 */
using System;
using System.Windows.Markup;

namespace DradaLio.Shared.TelerikSupport
{
	public class TimeSpanLabelValueConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			TimeSpan ts = TimeSpan.FromSeconds(double.Parse(value.ToString()));

			return $"{ts.Minutes:00}:{ts.Seconds:00}";
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
