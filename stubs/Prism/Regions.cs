// Stand-in for Prism 8 (Prism.Core/Prism.Wpf/Prism.Unity), not served here: regions. Only the
// members the program calls. A region holds views and the active ones among them; a region adapter
// makes the region for a control and ties the control to the views; region behaviors are attached
// to every region; the attached RegionManager.RegionName marks a control of the shell as a region
// host, which PrismBootstrapper.Run adapts with the adapter mapped to the control's type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using Prism.Ioc;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]

namespace Prism.Regions
{
    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
        bool Contains(object value);
    }

    class ViewsCollection : ReadOnlyObservableCollection<object>, IViewsCollection
    {
        public ViewsCollection(ObservableCollection<object> views)
            : base(views)
        {
        }
    }

    public interface IRegionBehavior
    {
        IRegion Region { get; set; }
        void Attach();
    }

    public interface IRegionBehaviorCollection
    {
        void Add(string key, IRegionBehavior regionBehavior);
        bool ContainsKey(string key);
    }

    class RegionBehaviorCollection : IRegionBehaviorCollection
    {
        readonly IRegion _region;
        readonly Dictionary<string, IRegionBehavior> _behaviors = new Dictionary<string, IRegionBehavior>();

        public RegionBehaviorCollection(IRegion region)
        {
            _region = region;
        }

        /// <summary>
        /// The behavior is attached to the region at once.
        /// </summary>
        public void Add(string key, IRegionBehavior regionBehavior)
        {
            if (_behaviors.ContainsKey(key))
                throw new ArgumentException($"The region already has a behavior under the key '{key}'.", nameof(key));
            _behaviors.Add(key, regionBehavior);
            regionBehavior.Region = _region;
            regionBehavior.Attach();
        }

        public bool ContainsKey(string key) => _behaviors.ContainsKey(key);
    }

    public interface IRegion
    {
        string Name { get; set; }
        IViewsCollection Views { get; }
        IViewsCollection ActiveViews { get; }
        IRegionBehaviorCollection Behaviors { get; }
        void Add(object view);
        void Remove(object view);
        void Activate(object view);
        void Deactivate(object view);
    }

    public class Region : IRegion
    {
        readonly ObservableCollection<object> _views = new ObservableCollection<object>();
        readonly ObservableCollection<object> _activeViews = new ObservableCollection<object>();
        readonly IViewsCollection _activeViewsCollection;

        public Region()
        {
            Views = new ViewsCollection(_views);
            _activeViewsCollection = new ViewsCollection(_activeViews);
            Behaviors = new RegionBehaviorCollection(this);
        }

        public string Name { get; set; }

        public IViewsCollection Views { get; }

        public virtual IViewsCollection ActiveViews => _activeViewsCollection;

        public IRegionBehaviorCollection Behaviors { get; }

        public void Add(object view)
        {
            if (_views.Contains(view))
                throw new InvalidOperationException($"The view is already in the region '{Name}'.");
            _views.Add(view);
        }

        public void Remove(object view)
        {
            ThrowIfNotInRegion(view);
            _activeViews.Remove(view);
            _views.Remove(view);
        }

        public virtual void Activate(object view)
        {
            ThrowIfNotInRegion(view);
            if (!_activeViews.Contains(view))
                _activeViews.Add(view);
        }

        public void Deactivate(object view)
        {
            ThrowIfNotInRegion(view);
            _activeViews.Remove(view);
        }

        void ThrowIfNotInRegion(object view)
        {
            if (!_views.Contains(view))
                throw new ArgumentException($"The view is not in the region '{Name}'.", nameof(view));
        }
    }

    /// <summary>
    /// A region whose views are all active.
    /// </summary>
    public class AllActiveRegion : Region
    {
        /// <summary>
        /// In Prism, AllActiveRegion overrides Deactivate to throw InvalidOperationException. This
        /// stub inherits Region.Deactivate, which throws nothing and changes nothing visible, since
        /// ActiveViews always returns Views.
        /// </summary>
        public override IViewsCollection ActiveViews => Views;
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }
        void Add(IRegion region);
    }

    class RegionCollection : IRegionCollection
    {
        readonly List<IRegion> _regions = new List<IRegion>();

        public IRegion this[string regionName] =>
            _regions.FirstOrDefault(r => r.Name == regionName) ?? throw new KeyNotFoundException($"There is no region named '{regionName}'.");

        public void Add(IRegion region)
        {
            if (region.Name == null)
                throw new InvalidOperationException("A region needs a name to be added.");
            if (_regions.Any(r => r.Name == region.Name))
                throw new ArgumentException($"A region named '{region.Name}' is already registered.", nameof(region));
            _regions.Add(region);
        }

        public IEnumerator<IRegion> GetEnumerator() => _regions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
        IRegionManager AddToRegion(string regionName, object view);
    }

    public class RegionManager : IRegionManager
    {
        /// <summary>
        /// Setting this property does nothing by itself here, unlike Prism, whose change callback
        /// creates the region once the control loads. In this stub, only elements in the shell's
        /// logical tree when PrismBootstrapper.Run walks it become regions.
        /// </summary>
        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null));

        public static void SetRegionName(DependencyObject regionTarget, string regionName) => regionTarget.SetValue(RegionNameProperty, regionName);

        public static string GetRegionName(DependencyObject regionTarget) => (string)regionTarget.GetValue(RegionNameProperty);

        public IRegionCollection Regions { get; } = new RegionCollection();

        public IRegionManager AddToRegion(string regionName, object view)
        {
            Regions[regionName].Add(view);
            return this;
        }
    }

    public interface IRegionBehaviorFactory : IEnumerable<string>
    {
        void AddIfMissing<TBehavior>(string behaviorKey) where TBehavior : IRegionBehavior;
        IRegionBehavior CreateFromKey(string key);
    }

    /// <summary>
    /// The default region behaviors by key; each is built by the container.
    /// </summary>
    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
        readonly IContainerExtension _container;
        readonly Dictionary<string, Type> _behaviorTypes = new Dictionary<string, Type>();

        public RegionBehaviorFactory(IContainerExtension container)
        {
            _container = container;
        }

        public void AddIfMissing<TBehavior>(string behaviorKey) where TBehavior : IRegionBehavior
        {
            if (!_behaviorTypes.ContainsKey(behaviorKey))
                _behaviorTypes.Add(behaviorKey, typeof(TBehavior));
        }

        public IRegionBehavior CreateFromKey(string key)
        {
            if (!_behaviorTypes.TryGetValue(key, out var type))
                throw new ArgumentException($"No region behavior is registered under the key '{key}'.", nameof(key));
            return (IRegionBehavior)_container.Resolve(type);
        }

        public IEnumerator<string> GetEnumerator() => _behaviorTypes.Keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IRegionAdapter
    {
        IRegion Initialize(object regionTarget, string regionName);
    }

    public abstract class RegionAdapterBase<T> : IRegionAdapter where T : class
    {
        protected RegionAdapterBase(IRegionBehaviorFactory regionBehaviorFactory)
        {
            RegionBehaviorFactory = regionBehaviorFactory;
        }

        protected IRegionBehaviorFactory RegionBehaviorFactory { get; }

        /// <summary>
        /// Makes the region, ties the control to it, then attaches each default behavior the region
        /// does not have yet.
        /// </summary>
        public IRegion Initialize(object regionTarget, string regionName)
        {
            var region = CreateRegion();
            region.Name = regionName;
            Adapt(region, (T)regionTarget);
            // Prism also calls a virtual AttachBehaviors after Adapt, for behaviors specific to
            // the adapter. This stub has no such hook, so only the factory's default behaviors get
            // attached.
            foreach (var key in RegionBehaviorFactory)
            {
                if (!region.Behaviors.ContainsKey(key))
                    region.Behaviors.Add(key, RegionBehaviorFactory.CreateFromKey(key));
            }
            return region;
        }

        protected abstract void Adapt(IRegion region, T regionTarget);

        protected abstract IRegion CreateRegion();
    }

    public class RegionAdapterMappings
    {
        readonly Dictionary<Type, IRegionAdapter> _mappings = new Dictionary<Type, IRegionAdapter>();

        public void RegisterMapping(Type controlType, IRegionAdapter adapter)
        {
            if (_mappings.ContainsKey(controlType))
                throw new InvalidOperationException($"An adapter is already mapped to {controlType}.");
            _mappings.Add(controlType, adapter);
        }

        /// <summary>
        /// The adapter mapped to the control type or to its nearest base type.
        /// </summary>
        public IRegionAdapter GetMapping(Type controlType)
        {
            for (var type = controlType; type != null; type = type.BaseType)
            {
                if (_mappings.TryGetValue(type, out var adapter))
                    return adapter;
            }
            throw new KeyNotFoundException($"No region adapter is mapped to {controlType}.");
        }
    }
}
