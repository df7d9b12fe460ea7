using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VPM
{
	public static class AssemblyUtils
	{
		private static DateTime GetBuildDate(Assembly asm)
		{
			Version v = asm.GetName().Version;
			DateTime buildDate = default(DateTime);

			// A build number under 730 or a zero revision is not read as a date, so the file's
			// last-write time is used instead.
			if ((v.Build < 730) || (v.Revision == 0))
			{
				buildDate = File.GetLastWriteTime(asm.Location);
			}
			else
			{
				// Build counts days and revision counts two-second steps from the start of the
				// year 2000; e.g. build 731 adds 731 days, and revision 1800 adds 3600 seconds,
				// one hour.
				buildDate = new DateTime(2000, 1, 1, 0, 0, 0);
				buildDate = buildDate.AddDays((double)(v.Build));
				buildDate = buildDate.AddSeconds((double)(v.Revision * 2));

				// An hour is added when the computed moment falls inside daylight saving time for
				// the local zone, using the legacy TimeZone API.
				if (System.TimeZone.IsDaylightSavingTime(buildDate, System.TimeZone.CurrentTimeZone.GetDaylightChanges(buildDate.Year)))
				{
					buildDate = buildDate.AddHours(1);
				}

				// A result in the future or before the year-2000 start is discarded in favor of
				// the file timestamp.
				if ((buildDate > DateTime.Now) || (buildDate < new DateTime(2000, 1, 1, 0, 0, 0)))
				{
					buildDate = File.GetLastWriteTime(asm.Location);
				}
			}

			return (buildDate);
		}

		public class AssemblyInfo
		{
			public string Title
			{
				get;
				set;
			}

			public string Description
			{
				get;
				set;
			}

			public string Product
			{
				get;
				set;
			}

			public string Company
			{
				get;
				set;
			}

			public string Copyright
			{
				get;
				set;
			}

			public string ProductVersion
			{
				get;
				set;
			}

			public string Version
			{
				get;
				set;
			}

			public DateTime BuildDate
			{
				get;
				set;
			}

			/// <summary>
			/// Shows product, file version and build day, in the form "Product vX.Y.Z
			/// (yyyy/MM/dd)".
			/// </summary>
			public string ToShortString()
			{
				return String.Format("{0} v{1} ({2})", Product, ProductVersion, BuildDate.ToString("yyyy/MM/dd"));
			}
		}

		public static AssemblyInfo GetAssemblyInfo()
		{
			return GetAssemblyInfo(Assembly.GetEntryAssembly());
		}

		public static AssemblyInfo GetAssemblyInfo(Assembly asm)
		{
			AssemblyInfo a = new AssemblyInfo();

			// The version is read from the file at asm.Location, not from the loaded assembly's
			// name, so this needs asm.Location to point at a readable assembly file.
			a.Version = AssemblyName.GetAssemblyName(asm.Location).Version.ToString();
			a.BuildDate = GetBuildDate(asm);

			object[] attributes = asm.GetCustomAttributes(true);

			object attr;

			// Each lookup matches the exact attribute type, so subclasses are not found; a missing
			// attribute leaves that property null.
			attr = attributes.FirstOrDefault(attribute => { return (attribute.GetType() == typeof(AssemblyTitleAttribute)); });
			if (attr != null)
			{
				a.Title = ((AssemblyTitleAttribute)(attr)).Title;
			}

			attr = attributes.FirstOrDefault(attribute => { return (attribute.GetType() == typeof(AssemblyDescriptionAttribute)); });
			if (attr != null)
			{
				a.Description = ((AssemblyDescriptionAttribute)(attr)).Description;
			}

			attr = attributes.FirstOrDefault(attribute => { return (attribute.GetType() == typeof(AssemblyProductAttribute)); });
			if (attr != null)
			{
				a.Product = ((AssemblyProductAttribute)(attr)).Product;
			}

			attr = attributes.FirstOrDefault(attribute => { return (attribute.GetType() == typeof(AssemblyCompanyAttribute)); });
			if (attr != null)
			{
				a.Company = ((AssemblyCompanyAttribute)(attr)).Company;
			}

			attr = attributes.FirstOrDefault(attribute => { return (attribute.GetType() == typeof(AssemblyCopyrightAttribute)); });
			if (attr != null)
			{
				a.Copyright = ((AssemblyCopyrightAttribute)(attr)).Copyright;
			}

			attr = attributes.FirstOrDefault(attribute => { return (attribute.GetType() == typeof(AssemblyFileVersionAttribute)); });
			if (attr != null)
			{
				// ProductVersion comes from the file version attribute, while Version holds the
				// assembly version read above.
				a.ProductVersion = ((AssemblyFileVersionAttribute)(attr)).Version;
			}

			return a;
		}
	}
}
