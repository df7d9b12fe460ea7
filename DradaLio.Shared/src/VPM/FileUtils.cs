/*
 * File-system helpers: choosing or creating a default folder under the user's documents and
 * product name, finding the per-user configuration folder, and checking whether text can serve as
 * a file name.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VPM
{
	public static class FileUtils
	{
		public static string CreateDefaultDirectory(string currentDirectory, string defaultDirectory)
		{
			var directory = currentDirectory;

			// An empty or missing current directory is replaced by
			// Personal\<product>\<defaultDirectory>, created if needed; an existing directory is
			// returned as given.
			if (string.IsNullOrEmpty(currentDirectory) || (!Directory.Exists(currentDirectory)))
			{
				directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AssemblyUtils.GetAssemblyInfo().Product);
				directory = Path.Combine(directory, defaultDirectory);
				Directory.CreateDirectory(directory);
			}

			return directory;
		}

		public static string GetAppSettingsPath()
		{
			var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
			return Path.GetDirectoryName(configFile.FilePath);
		}

		public static bool IsValidFilename(string testName)
		{
			if (String.IsNullOrEmpty(testName.Trim()))
			{
				return (false);
			}
				
			// Invalid path characters and invalid file-name characters are escaped into one
			// character class, so any single occurrence makes the name fail.
			string strTheseAreInvalidFileNameChars = new string(Path.GetInvalidPathChars());
			strTheseAreInvalidFileNameChars += new string(Path.GetInvalidFileNameChars());
			Regex regContainsInvalidCharacters = new Regex("[" + Regex.Escape(strTheseAreInvalidFileNameChars) + "]");

			if (regContainsInvalidCharacters.IsMatch(testName))
			{ 
				return (false);
			}

			// A name rooted at an existing logical drive also returns false.
			string drive = Path.GetPathRoot(testName);

			if (Directory.GetLogicalDrives().Contains(drive))
			{
				return (false);
			}

			return (true);
		}
	}
}
