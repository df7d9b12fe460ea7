/*
 * Formats elapsed milliseconds as HH:MM:SS.mmm and dates as log timestamps with a time zone
 * marker.
 */
using System;

namespace VPM
{
	public static class DateUtils
	{
		public static string ElapsedTimeString(long milliseconds)
		{
			var t = TimeSpan.FromMilliseconds(milliseconds);
			// Whole days are dropped, so 90,061,001 ms (1 day, 1 h, 1 min, 1 s, 1 ms) prints
			// 01:01:01.001.
			return String.Format("{0:00}:{1:00}:{2:00}.{3:000}", t.Hours, t.Minutes, t.Seconds, t.Milliseconds);
		}

		public static string LogFormatDateTime(DateTime d)
		{
			return d.ToString("yyyy-MM-dd HH:mm:ss K");
		}
	}
}
