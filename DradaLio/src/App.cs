using System;
using System.Windows;

namespace DradaLio
{
    /// <summary>
    /// The application: runs the Bootstrapper once WPF has started, so the UI thread and its
    /// synchronization context exist for the shell and the event aggregator.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new Bootstrapper().Run();
        }
    }
}
