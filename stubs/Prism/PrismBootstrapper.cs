// Stand-in for Prism 8 (Prism.Core/Prism.Wpf/Prism.Unity), not served here: the Unity
// bootstrapper. Only the members the program calls. Run builds the Unity container with Prism's
// own services, lets the program register its types, configure the module catalog, region adapters
// and default region behaviors and create the shell, adapts the shell's regions, initializes the
// modules and shows the shell. Prism's standard region adapters and behaviors are not part of the
// stand-in: the program maps its own.
using System.Linq;
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;

namespace Prism.Unity
{
    public abstract class PrismBootstrapper
    {
        UnityContainerExtension _containerExtension;

        public IContainerProvider Container => _containerExtension;

        public void Run()
        {
            var unityContainer = new UnityContainer();
            _containerExtension = new UnityContainerExtension(unityContainer);
            unityContainer.RegisterInstance<IContainerExtension>(_containerExtension);
            unityContainer.RegisterInstance<IContainerProvider>(_containerExtension);
            unityContainer.RegisterInstance<IContainerRegistry>(_containerExtension);
            // Built here, on the thread that runs the bootstrapper (the UI thread), whose
            // synchronization context carries the UIThread subscriptions.
            unityContainer.RegisterInstance<IEventAggregator>(new EventAggregator());
            _containerExtension.RegisterSingleton<IRegionManager, RegionManager>();
            _containerExtension.RegisterSingleton<RegionAdapterMappings>();
            _containerExtension.RegisterSingleton<IRegionBehaviorFactory, RegionBehaviorFactory>();
            _containerExtension.RegisterSingleton<IDialogService, DialogService>();
            _containerExtension.Register<IDialogWindow, DialogWindow>();

            RegisterTypes(_containerExtension);

            var moduleCatalog = CreateModuleCatalog();
            unityContainer.RegisterInstance(moduleCatalog);

            ConfigureRegionAdapterMappings(Container.Resolve<RegionAdapterMappings>());
            ConfigureDefaultRegionBehaviors(Container.Resolve<IRegionBehaviorFactory>());

            var shell = CreateShell();
            if (shell != null)
                AdaptRegions(shell, Container.Resolve<RegionAdapterMappings>(), Container.Resolve<IRegionManager>());

            foreach (var moduleInfo in moduleCatalog.Modules.ToList())
            {
                var module = (IModule)Container.Resolve(moduleInfo.ModuleType);
                module.RegisterTypes(_containerExtension);
                module.OnInitialized(_containerExtension);
            }

            (shell as Window)?.Show();
        }

        protected abstract DependencyObject CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual IModuleCatalog CreateModuleCatalog()
        {
            return new ModuleCatalog();
        }

        protected virtual void ConfigureRegionAdapterMappings(RegionAdapterMappings regionAdapterMappings)
        {
        }

        protected virtual void ConfigureDefaultRegionBehaviors(IRegionBehaviorFactory regionBehaviors)
        {
        }

        /// <summary>
        /// Every element of the shell's logical tree that carries RegionManager.RegionName becomes a
        /// region, made by the adapter mapped to the element's type.
        /// </summary>
        static void AdaptRegions(DependencyObject element, RegionAdapterMappings mappings, IRegionManager regionManager)
        {
            var regionName = RegionManager.GetRegionName(element);
            if (regionName != null)
                regionManager.Regions.Add(mappings.GetMapping(element.GetType()).Initialize(element, regionName));

            foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().ToList())
                AdaptRegions(child, mappings, regionManager);
        }
    }
}
