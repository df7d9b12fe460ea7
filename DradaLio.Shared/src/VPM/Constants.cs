/*
 * Shared constants: time and power unit ratios, a log timestamp format, regular expressions for
 * device paths and CSV fields, a fixed number culture and a color.
 */
using System.Drawing;
using System.Globalization;

namespace VPM
{
	static public class Constants
	{
		/// <summary>
		/// The number of seconds per minute
		/// </summary>
		public const int SECONDS_PER_MINUTE = 60;

		/// <summary>
		/// The number of minutes per hour
		/// </summary>
		public const int MINUTES_PER_HOUR = 60;

		public const int MILLISECONDS_PER_SECOND = 1000;
		/// <summary>
		/// Derived: 1000 × 60 = 60,000 ms per minute, then 60,000 × 60 = 3,600,000 ms per hour.
		/// </summary>
		public const int MILLISECONDS_PER_MINUTE = MILLISECONDS_PER_SECOND * SECONDS_PER_MINUTE;
		public const int MILLISECONDS_PER_HOUR = MILLISECONDS_PER_MINUTE * MINUTES_PER_HOUR;

		public const string LOG_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

		public const int MILLIWATTS_PER_WATT = 1000;
		public const int WATTS_PER_KILOWATT = 1000;

		/// <summary>
		/// The first alternative captures the vid and pid digits from a hid#vid_...&amp;pid_...
		/// path; the second captures everything before "USB" as pid.
		/// </summary>
		public const string USB_DEVICE_PATH_REGEX = @"(.*hid#vid_(?<vid>[0-9]+)&pid_(?<pid>[0-9]+)#.*)|((?<pid>.*)USB.*)";
		public const string DUMMY_DEVICE_PATH_REGEX = @"DUMMY_(?<pid>[0-9]+)";

		/// <summary>
		/// The pattern holds embedded comments and layout whitespace, so it only works with
		/// RegexOptions.IgnorePatternWhitespace; in a quoted value, doubled quotes stay as two
		/// quotes in the val capture.
		/// </summary>
		public const string CSV_LINE_REGEX = @"
            # Parse CVS line. Capture next value in named group: 'val'
            \s*                      # Ignore leading whitespace.
            (?:                      # Group of value alternatives.
              ""                     # Either a double quoted string,
              (?<val>                # Capture contents between quotes.
                [^""]*(""""[^""]*)*  # Zero or more non-quotes, allowing 
              )                      # doubled "" quotes within string.
              ""\s*                  # Ignore whitespace following quote.
            |  (?<val>[^,]*)         # Or... zero or more non-commas.
            )                        # End value alternatives group.
            (?:,|$)                  # Match end is comma or EOS";

		/// <summary>
		/// Fixed en-US culture that NumberUtils.ParseDouble uses as its fallback when
		/// current-culture parsing fails.
		/// </summary>
		static public readonly CultureInfo MATH_CULTURE = new CultureInfo("en-US");

		static public readonly Color CALRIRA_BLUE = ColorTranslator.FromHtml("#005696");
	}
}
