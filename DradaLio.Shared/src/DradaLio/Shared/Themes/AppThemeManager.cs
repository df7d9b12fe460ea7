/*
 * Keeps the application's Telerik theme, reading it from configuration at construction and
 * persisting each change. Setting CurrentTheme to a different value stores it, replaces the
 * application's merged resource dictionaries with that theme's dictionaries, then saves the theme
 * under the "ApplicationTheme" key, the same key the constructor reads.
 */
namespace DradaLio.Shared.Themes
{
	using System;
	using System.Windows;

	public class AppThemeManager : IAppThemeManager
	{
		DradaLio.Shared.Prism.IAppConfiguration _appConfiguration;
		ApplicationTheme _current = ApplicationTheme.VisualStudio2019;
		public AppThemeManager(DradaLio.Shared.Prism.IAppConfiguration cfg)
		{
			_appConfiguration = cfg;
			// Fluent stays the theme when the saved setting is missing or does not parse as an
			// ApplicationTheme name or number.
			_current = ApplicationTheme.Fluent;
			
			if (Enum.TryParse<ApplicationTheme>(cfg.GetSetting<string>("ApplicationTheme"), out ApplicationTheme theme))
			{
				CurrentTheme = theme;
			}
		}

		public ApplicationTheme CurrentTheme
		{
			get => _current;
			// the configuration service is a required dependency
			// to perist state between sessions
			set
			{
				if (_current == value)
					return;

				_current = value;
				
				SetCurrentTheme(value);

				_appConfiguration.SaveSetting<ApplicationTheme>("ApplicationTheme", value);
			}
		}

		void SetCurrentTheme(ApplicationTheme theme)
		{
			// Clearing first drops the previous theme along with any other merged dictionary, so
			// no other resources can be kept in this collection across a theme change.
			Application.Current.Resources.MergedDictionaries.Clear();
			foreach (var component in Components)
			{
				Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
				{
					Source = new Uri($"/Telerik.Windows.Themes.{theme};component/Themes/{component}.xaml", UriKind.RelativeOrAbsolute)
				});
			}
		}

		/// <summary>
		/// Merged in this order; in WPF a later merged dictionary wins when keys repeat, so
		/// reordering can change which style applies.
		/// </summary>
		static string[] Components = new string[]
		{
			"System.Windows",
			"Telerik.Windows.Controls.Chart",
			"Telerik.Windows.Controls",
			"Telerik.Windows.Controls.Data",
			"Telerik.Windows.Controls.Input",
			"Telerik.Windows.Controls.Navigation",
			"Telerik.Windows.Controls.GridView",
			"Telerik.Windows.Controls.Docking"
		};
	}
}
