using System;
using System.Globalization;

namespace VPM
{
	static public class NumberUtils
	{
		public static double ParseDouble(string s)
		{
			double val = 0;

			// First try CurrentCulture, if fails fallback to English
			if (!Double.TryParse(s.Trim(), out val) && !Double.TryParse(s.Trim(), NumberStyles.Any, Constants.MATH_CULTURE, out val))
			{
				throw new ArgumentException("Invalid input format");
			}

			return val;
		}
	}
}
