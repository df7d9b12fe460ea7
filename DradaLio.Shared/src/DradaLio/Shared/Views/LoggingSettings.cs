/*
 * Keeps the measurement-logging settings in static properties, saves them to and loads them from a
 * JSON file in the application data folder, and writes measurement log files. ReadLogConfigFile
 * sets defaults, then parses and validates the file when it exists, and derives the interval in
 * milliseconds. OpenMeasLogFile creates a new log file under logfilePath and records its path.
 * AppendMeasLogFile appends to that path, so OpenMeasLogFile must run first.
 */
using System;
using System.Composition;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using Prism.Events;
using Telerik.Windows.Controls;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.Files;
using Prism.Commands;

namespace DradaLio.Shared.Views
{
	/// <summary>
	/// Property names match the JSON keys exactly; System.Text.Json matches names case-sensitively
	/// by default, so a key differing only in case is ignored.
	/// </summary>
	public class MeasurementLoggingConfig
	{
		public int logIntervalValue { get; set; }
		public int logIntervalUnits { get; set; }
		public int logRateType { get; set; }
		public string logfilePath { get; set; }
	}


	public class BPVSettingsFile
	{
		/// <summary>
		/// Written as "1.0.0" by SaveLogConfig; reading does not check it.
		/// </summary>
		public string revision { get; set; }
		public MeasurementLoggingConfig LogConfiguration { get; set; }

	}


	public class LoggingSettings : BaseViewModel
	{

		private const string LogConfigFilename = "BPVSettings.json";
		public static string ExternalLogsFile { get; set; }
		public static int logIntervalUnits { get; set; }
		public static int logIntervalValue { get; set; }
		public static int logRateType { get; set; }
		public static int logIntervalValueMs { get; set; }
		public static string logfilePath { get; set; }

		#region "Open/Append Measurements to CSV"
		public static void OpenMeasLogFile(string model, string serialNumber, string measHeader, string ext)
		{
			string deviceHeader = "model = " + model + " Serial Number = " + serialNumber + "\n";
			DateTime dateNow = DateTime.Now;
			// The sortable "s" format contains colons, which Windows file names reject, so they
			// become underscores.
			string newFilename = dateNow.ToString("s").Replace(':', '_');

			// A failure throws BPVFileSaveException, as FileSave's log file writes do.
			try
			{
				// Because the path is built inside the try, a bad logfilePath also ends as
				// BPVFileSaveException.
				ExternalLogsFile = Path.Combine(logfilePath, ("Log-") + model + "-" + serialNumber + "-" + newFilename + "." + ext);

				// WriteAllText replaces any existing file; the device header ends with a newline,
				// while measHeader is written exactly as given.
				File.WriteAllText(ExternalLogsFile, deviceHeader);
				File.AppendAllText(ExternalLogsFile, measHeader);
			}
			catch (Exception e)
			{
				throw new FileSave.BPVFileSaveException("Failed to open or write file \"" + ExternalLogsFile + ".\"", e);
			}
		}
		public static void AppendMeasLogFile(string measLine)
		{
			try
			{
				// Without a file created by OpenMeasLogFile the line is skipped silently.
				if (File.Exists(ExternalLogsFile))
				{
					File.AppendAllText(ExternalLogsFile, measLine);
				}
			}
			catch (Exception e)
			{
				throw new FileSave.BPVFileSaveException("Unable to append to file \"" + ExternalLogsFile + ".\"", e);
			}
		}
		#endregion

		static string LoggingCfgFile
		{
			get
			{
				return Path.Combine(FileSave.AppDataBPVDir, LogConfigFilename);
			}
		}

		#region "Log File Configuration"

		static void EnsureDirExists(string ExternalDir)
		{
			if (!(Directory.Exists(ExternalDir)))
				Directory.CreateDirectory(ExternalDir);
		}

		/// <summary>
		/// Writes the current static values and replaces any existing file; the directory is made
		/// first because WriteAllText does not create it.
		/// </summary>
		public static void SaveLogConfig()
		{
			EnsureDirExists(FileSave.AppDataBPVDir);

			var bpvSettings = new BPVSettingsFile
			{
				revision = "1.0.0",
				LogConfiguration = new MeasurementLoggingConfig { logIntervalValue = logIntervalValue,
					logIntervalUnits = logIntervalUnits,
					logRateType = logRateType,
					logfilePath = logfilePath
				}
			};


			string bpvSettingsList = JsonSerializer.Serialize(bpvSettings, new JsonSerializerOptions
			{
				WriteIndented = true
			});

			File.WriteAllText(LoggingCfgFile, bpvSettingsList);

		}


		public static void ReadLogConfigFile()
		{
			// Defaults used when there is no file: 10 seconds, instantaneous, the user's documents
			// folder.
			logIntervalValue = 10;
			logIntervalUnits = 1; // 0 = Milliseconds, 1=Seconds, 2=Minutes, 3=Hours
			logRateType = 1; // 0 = Rolling Average, 1 = Instantaneous
			logfilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);


			if ((File.Exists(LoggingCfgFile)))
			{
				string logSettingsText = File.ReadAllText(LoggingCfgFile);
				// parseConfigLine resets to its own defaults first, where rate type is 0, so an
				// empty or malformed file leaves rolling average rather than this method's 1.
				parseConfigLine(logSettingsText);
				ValidateLogParams();
			}

			// Validation caps the largest result at 24 hours or 1440 minutes, both 86,400,000 ms,
			// which fits in an int; 10 seconds becomes 10,000.
			logIntervalValueMs = logIntervalValue;

			switch (logIntervalUnits)
			{
				case 0: //NEW_VSENSOR_MILLISECONDS:
					break;

				case 1: //NEW_VSENSOR_SECONDS:
					logIntervalValueMs *= 1000;
					break;

				case 2: //NEW_VSENSOR_MINUTES:
					logIntervalValueMs *= 60000;
					break;

				case 3: //NEW_VSENSOR_HOURS:
					logIntervalValueMs *= 3600000;
					break;

				// Any other unit is treated as seconds.
				default:
					logIntervalValueMs *= 1000;
					break;
			}
		}

		/// <summary>
		/// Returns false for empty text or invalid JSON, and true otherwise, even when the JSON
		/// holds no LogConfiguration; in that case the defaults stay.
		/// </summary>
		public static bool parseConfigLine(string logConfigText)
		{
			logIntervalValue = 10;
			logIntervalUnits = 1; // 0 = Milliseconds, 1=Seconds, 2=Minutes, 3=Hours
			logRateType = 0; // 0 = Rolling Average, 1 = Instantaneous
			logfilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);


			if (logConfigText != "")
			{
				// Fields missing from the JSON deserialize as 0 or null; ValidateLogParams
				// corrects them afterwards. Malformed JSON keeps the defaults above.
				BPVSettingsFile bpvSettingsFile;
				try
				{
					bpvSettingsFile = JsonSerializer.Deserialize<BPVSettingsFile>(logConfigText);
				}
				catch (JsonException)
				{
					return false;
				}

				if (bpvSettingsFile?.LogConfiguration != null)
				{
					logIntervalValue = bpvSettingsFile.LogConfiguration.logIntervalValue;
					// A missing units field reads as 0, which is valid and means milliseconds; if
					// the value is missing too, validation raises its 0 to 10 ms.
					logIntervalUnits = bpvSettingsFile.LogConfiguration.logIntervalUnits;
					logRateType = bpvSettingsFile.LogConfiguration.logRateType;
					logfilePath = bpvSettingsFile.LogConfiguration.logfilePath;
				}

				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Clamps to the unit's range: milliseconds 10 to 9999, seconds 1 to 9999, minutes 1 to
		/// 1440, and anything else 1 to 24 as hours. For example, 0 seconds becomes 1 and 20000 ms
		/// becomes 9999.
		/// </summary>
		private static int ValidateLogIntervalRange(int interval, int unit)
		{

			int newVal = interval;

			int minVal = 1;
			int maxVal = 24;
			if (unit == 0)  // Milliseconds
			{
				minVal = 10;
				maxVal = 9999;
			}


			if (unit == 1)  // Seconds
			{
				minVal = 1;
				maxVal = 9999;
			}

			if (unit == 2)  // Minutes
			{
				minVal = 1;
				maxVal = 1440;
			}

			if (interval < minVal)
			{
				newVal = minVal;
			}

			if (interval > maxVal)
			{
				newVal = maxVal;
			}

			return newVal;
		}

		public static void ValidateLogParams()
		{
			// Units are corrected first, so the interval is clamped against the corrected unit's
			// range.
			if ((logIntervalUnits < 0) || (logIntervalUnits > 3))
				logIntervalUnits = 1; // 0 = Milliseconds, 1=Seconds, 2=Minutes, 3=Hours

			int newLogInterval = ValidateLogIntervalRange(logIntervalValue, logIntervalUnits);

			if (logIntervalValue != newLogInterval)
			{
				logIntervalValue = newLogInterval;
			}

			if ((logRateType < 0) || logRateType > 1)
				logRateType = 1; //0 =Rolling Average, 1= Instantaneous

			// Directory.Exists is false for null or empty, so a missing path also falls back to
			// the documents folder.
			if (!(Directory.Exists(logfilePath)))
				logfilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

		}

		#endregion "Log File Configuration"
	}
}
