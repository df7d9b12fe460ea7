using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Prism.Regions;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;

namespace DradaLio.Shared.TelerikSupport
{
    /// <summary>
    /// Region behavior that keeps the docking control's active pane and the region's active views
    /// in step: the view of the pane that becomes active is activated in the region, and a view the
    /// region activates makes its pane the active one.
    /// </summary>
    public class DockActivationRegionBehavior : IRegionBehavior
    {
        /// <summary>
        /// Every RadDocking that shows a view of this region; each gets the handler once.
        /// </summary>
        readonly IList<RadDocking> _dockingControls = new List<RadDocking>();

        public IRegion Region { get; set; }

        public void Attach()
        {
            Region.Views.CollectionChanged += OnViewsChanged;
            Region.ActiveViews.CollectionChanged += OnActiveViewsChanged;
        }

        private void OnViewsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A view's docking can only be found once the view is in the docking's tree.
            foreach (FrameworkElement view in e.NewItems?.OfType<FrameworkElement>() ?? Enumerable.Empty<FrameworkElement>())
                view.Loaded += OnViewLoaded;
        }

        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            WatchDocking(((FrameworkElement)sender).ParentOfType<RadDocking>());
        }

        private void WatchDocking(RadDocking docking)
        {
            if (docking != null && !_dockingControls.Contains(docking))
            {
                _dockingControls.Add(docking);
                docking.ActivePaneChanged += OnActivePaneChanged;
            }
        }

        private void OnActivePaneChanged(object sender, ActivePangeChangedEventArgs e)
        {
            // Only views of this region are touched; in an all-active region nothing is deactivated.
            if (e.OldPane != null && !(Region is AllActiveRegion) && Region.ActiveViews.Contains(e.OldPane.Content))
                Region.Deactivate(e.OldPane.Content);

            if (e.NewPane != null && Region.Views.Contains(e.NewPane.Content))
                Region.Activate(e.NewPane.Content);
        }

        private void OnActiveViewsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (FrameworkElement view in e.NewItems?.OfType<FrameworkElement>() ?? Enumerable.Empty<FrameworkElement>())
            {
                var pane = view.ParentOfType<RadPane>();
                var docking = pane?.ParentOfType<RadDocking>();
                if (docking != null)
                {
                    WatchDocking(docking);
                    docking.ActivePane = pane;
                }
            }
        }
    }
}
