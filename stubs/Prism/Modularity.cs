// Stand-in for Prism 8 (Prism.Core/Prism.Wpf/Prism.Unity), not served here: modules and the
// module catalog. Only the members the program calls; PrismBootstrapper.Run builds each module of
// the catalog and runs its RegisterTypes, then its OnInitialized.
using System;
using System.Collections.Generic;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }

    public enum InitializationMode
    {
        WhenAvailable
    }

    public class ModuleInfo
    {
        public Type ModuleType { get; set; }
        public InitializationMode InitializationMode { get; set; }
    }

    public interface IModuleCatalog
    {
        IEnumerable<ModuleInfo> Modules { get; }
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<ModuleInfo> _modules = new List<ModuleInfo>();

        public IEnumerable<ModuleInfo> Modules => _modules;

        public ModuleCatalog AddModule<T>(InitializationMode mode) where T : IModule
        {
            _modules.Add(new ModuleInfo { ModuleType = typeof(T), InitializationMode = mode });
            return this;
        }
    }
}
