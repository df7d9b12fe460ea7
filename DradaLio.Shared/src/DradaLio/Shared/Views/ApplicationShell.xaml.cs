using DradaLio.Shared.Views;
using System;
using System.Windows;
using System.Composition;

namespace DradaLio.Shared.Views
{
	using DradaLio.Shared.Devices;
	using DradaLio.Shared.ViewModels;

	[Export]
	public partial class ApplicationShell : Window 
    {
		public static string APP_NAME { get; private set; }
		public static string APP_COPYRIGHT { get; private set; }
		public static Version APP_VERSION { get; private set; }

		public ApplicationShell(Version version, string name, string copyright)
		{
			InitializeComponent();

			// These are static, so each shell built overwrites the values for all readers.
			APP_VERSION = version;
			APP_NAME = name;
			APP_COPYRIGHT = copyright;

			// The window's closing goes to the view model, which may cancel it.
			Closing += (s, e) => (DataContext as ApplicationShellViewModel)?.ClosingCommand.Execute(e);
		}
    }
}
