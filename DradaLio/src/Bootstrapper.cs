using DradaLio.Shared.Prism;

using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Prism.Unity;

using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;

using DradaLio.Shared;
using DradaLio.Shared.Views;
using DradaLio.Shared.Themes;

using Telerik.Windows.Controls;

using Microsoft.Extensions.Logging;

using Calrira.PulsePowerMeter;
using DradaLio.Shared.Services;
using DradaLio.Shared.TelerikSupport;
using Prism.Services.Dialogs;

namespace DradaLio
{
    public class Bootstrapper : PrismBootstrapper
    {
        #region Assembly Info
        /// <summary>
        /// Gives the version number from the executing assembly's name, which the shell displays.
        /// </summary>
        private Version getRunningVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
            catch (Exception)
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        private string getAppName()
        {
            try
            {
                // Reads the product name from the version resource of the assembly file on disk;
                // any failure falls back to the fixed name below.
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return versionInfo.ProductName;
            }
            catch (Exception)
            {
                return "Power Viewer";
            }
        }

        private string getAppCopyright()
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return versionInfo.LegalCopyright;
            }
            catch (Exception)
            {
                return "Copyright ©  2023, Northwind Instruments, Inc.All rights reserved.";
            }
        }
        #endregion
        protected override IModuleCatalog CreateModuleCatalog()
        {
            var moduleCatalog = new ModuleCatalog();

            // WhenAvailable starts the module during startup instead of waiting for an explicit
            // load request.
            moduleCatalog.AddModule<PulsePowerMeterModule>(InitializationMode.WhenAvailable);

            return moduleCatalog;
        }

        protected override void ConfigureRegionAdapterMappings(RegionAdapterMappings regionAdapterMappings)
        {
            // Regions hosted on RadDocking or RadPaneGroup need these adapters; the base call then
            // adds Prism's standard mappings.
            regionAdapterMappings.RegisterMapping(typeof(RadDocking), Container.Resolve<DockingRegionAdapter>());
            regionAdapterMappings.RegisterMapping(typeof(RadPaneGroup), Container.Resolve<RadPaneGroupRegionAdapter>());

            base.ConfigureRegionAdapterMappings(regionAdapterMappings);
        }

        protected override DependencyObject CreateShell()
        {
            var shell = new ApplicationShell(getRunningVersion(), getAppName(), getAppCopyright());
            // Resolved only now: its constructor reads the version the shell's constructor sets.
            shell.DataContext = Container.Resolve<DradaLio.Shared.ViewModels.ApplicationShellViewModel>();
            return shell;
        }

        protected override void ConfigureDefaultRegionBehaviors(IRegionBehaviorFactory regionBehaviors)
        {
            // The key prevents a second registration, and the behavior is attached to each region
            // created afterwards.
            regionBehaviors.AddIfMissing<DockActivationRegionBehavior>("DockActivationRegionBehavior");

            base.ConfigureDefaultRegionBehaviors(regionBehaviors);
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registered without Singleton, so each resolve creates a new logger factory.
            containerRegistry.Register<Microsoft.Extensions.Logging.ILoggerFactory, Microsoft.Extensions.Logging.LoggerFactory>();
            containerRegistry.RegisterSingleton<IAppConfiguration, AppConfiguration>();
            containerRegistry.RegisterSingleton<IAppThemeManager, AppThemeManager>();
            containerRegistry.RegisterSingleton<IDialogService, CustomDialogService>();
            // Concrete singletons: every consumer of a sensor manager shares the same instance.
            containerRegistry.RegisterSingleton<USBTMCSensorManager>();
            containerRegistry.RegisterSingleton<NetworkSensorManager>();
        }
    }
}
