/*
 * Hosts each view of a Prism region as a Telerik RadPane inside a RadPaneGroup and keeps the two
 * in step in both directions. Changes to the region's views add, remove or rebuild panes through
 * HandleViewCollectionChanged. Docking events flow back the other way: closing a pane removes its
 * view from the region stored in the pane's Tag, and activation and focus reach view models
 * through IActiveAware and the shared FocusedView of AllActiveRegionFocus. Docking handlers can
 * only be attached once the group's Loaded event finds a parent RadDocking. Every docking this
 * adapter instance has seen is kept in _dockingControls, which view removal and floating placement
 * search.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Prism.Regions;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;

namespace DradaLio.Shared.TelerikSupport
{
    public class RadPaneGroupRegionAdapter : RegionAdapterBase<RadPaneGroup>
    {
        /// <summary>
        /// Dockings already wired by this adapter instance. The list guards the once-per-docking
        /// handlers and is the search set when a removed view's pane must be found, even in another
        /// group or a floating window.
        /// </summary>
        readonly IList<RadDocking> _dockingControls;

        public RadPaneGroupRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
            _dockingControls = new List<RadDocking>();
        }

        protected override void Adapt(IRegion region, RadPaneGroup regionTarget)
        {
            // From here on, every add, remove or reset of the region's views is mirrored into this
            // group.
            region.Views.CollectionChanged += (s, e) => HandleViewCollectionChanged(region, regionTarget, e);

            foreach (FrameworkElement childView in region.Views)
                regionTarget.Items.Add(CreatePane(childView, region));

            // The parent RadDocking can only be found once the group is in the visual tree, so all
            // docking wiring waits for Loaded. It is done on the first load inside a docking only,
            // so a group that loads again does not get these handlers twice.
            RoutedEventHandler loaded = null;
            loaded = (t, tt) =>
            {
                // When no RadDocking is above the group yet, the handler stays attached and tries
                // again on the next Loaded.
                var d = regionTarget.ParentOfType<RadDocking>();

                if (d != null)
                {
                    regionTarget.Loaded -= loaded;
                    regionTarget.GotFocus += (s, e) =>
                    {
                        // Looks at all panes of the docking, not only this group, and takes the
                        // first one that is both selected and focused; its content becomes the
                        // region's focused view.
                        var rpv = d.Panes.Where(x => x.IsSelected && x.IsFocused).ToList().FirstOrDefault();
                        if (rpv != null)
                            ((AllActiveRegionFocus)region).FocusedView = rpv.Content as FrameworkElement;
                        else
                            ((AllActiveRegionFocus)region).FocusedView = null;
                    };

                    regionTarget.SelectionChanged += (s, e) =>
                    {

                        var rpv = d.Panes.Where(x => x.IsSelected && x.IsFocused).ToList().FirstOrDefault();
                        if (rpv != null)
                            ((AllActiveRegionFocus)region).FocusedView = rpv.Content as FrameworkElement;
                        else
                            ((AllActiveRegionFocus)region).FocusedView = null;
                    };

                    // Called once for every group. The layout and pane-state handlers are added for
                    // each group, while the once-per-docking handlers are guarded inside.
                    RegisterDockingControl(region, d, regionTarget);
                    
                    ((AllActiveRegionFocus)region).FocusedViewChanged += (s, e) =>
                    {
                        // Works in the other direction: when focus is set from code or by a click
                        // inside a view, the pane that holds the view becomes the selected tab of
                        // its own group.
                        var element = ((AllActiveRegionFocus)region).FocusedView;
                        if (element == null) return;

                        // The whole docking is searched, so a view whose pane was moved to another
                        // group or a floating window is still found.
                        var p = d.Panes.Where(x => x.Content == element).FirstOrDefault();
                        if (p != null)
                            p.PaneGroup.SelectedItem = p;
                    };
                }
            };
            regionTarget.Loaded += loaded;
        }

        private void RegisterDockingControl(IRegion region, RadDocking d, RadPaneGroup regionTarget)
        {
            d.LayoutChangeEnded += (p, pp) =>
            {
                var rpv = d.Panes.Where(x => x.IsSelected && x.IsFocused).ToList().FirstOrDefault();
                if (rpv != null)
                    ((AllActiveRegionFocus)region).FocusedView = rpv.Content as FrameworkElement;
                else
                    ((AllActiveRegionFocus)region).FocusedView = null;
            };

            // After a pane changes state, its group is made transparent with its background
            // hidden, and the focused pane is read again the same way the group handlers do it.
            d.PaneStateChange += (p, pp) =>
            {
                if (pp.Source is RadPane pane)
                {
                    if (pane.PaneGroup != null)
                    {
                        pane.PaneGroup.Background = new SolidColorBrush(Colors.Transparent);
                        pane.PaneGroup.BackgroundVisibility = Visibility.Collapsed;
                    }
                }

                var rpv = d.Panes.Where(x => x.IsSelected && x.IsFocused).ToList().FirstOrDefault();

                if (rpv != null)
                    ((AllActiveRegionFocus)region).FocusedView = rpv.Content as FrameworkElement;
                else
                    ((AllActiveRegionFocus)region).FocusedView = null;

                UpdateMinimalSize(regionTarget);


            };

            // Each docking control is shared by several regions, so these handlers must not be
            // stacked.
            if (!_dockingControls.Contains(d))
            {
                _dockingControls.Add(d);

                // Both the newly active and the previously active pane pass their own IsActive to
                // their view or view model, so the pane losing activation is told as well as the
                // one gaining it.
                d.ActivePaneChanged += (sender, args) =>
                {
                    if (args.NewPane != null) NotifyPaneActivation(args.NewPane.Content as FrameworkElement, args.NewPane);
                    if (args.OldPane != null) NotifyPaneActivation(args.OldPane.Content as FrameworkElement, args.OldPane);
                };

                d.PreviewClose += (p, pp) =>
                {
                    foreach (RadPane radPane in pp.Panes)
                    {
                        var frameworkElement = radPane.Content as FrameworkElement;
                        if (frameworkElement != null)
                        {
                            IViewBehavior canClosePane = frameworkElement as IViewBehavior ?? frameworkElement.DataContext as IViewBehavior;
                            if (canClosePane != null)
                            {
                                // OR-ed with the earlier value, so once any pane in the batch
                                // refuses through CanClose, a later pane that may close cannot
                                // clear Handled.
                                pp.Handled = !canClosePane.CanClose || pp.Handled;
                            }
                        }
                    }
                };
                d.Close += (p, pp) =>
                {
                    foreach (RadPane pane in pp.Panes)
                    {
                        // Each pane is removed from the region stored in its Tag by CreatePane.
                        var owningRegion = pane.Tag as IRegion;
                        if (owningRegion != null)
                        {
                            // Removing the view raises the region's Remove notification, and
                            // HandleViewCollectionChanged then detaches the pane. A view already
                            // gone from the region is left alone.
                            if (owningRegion.Views.Contains(pane.Content))
                                owningRegion.Remove(pane.Content);
                        }
                    }
                };
            }
        }

        private void HandleViewCollectionChanged(IRegion region, RadPaneGroup regionTarget,
            NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (FrameworkElement fw in e.NewItems)
                    {
                        var pane = CreatePane(fw, region);
                        // A pane that may float but cannot dock in the document host never goes
                        // into this group. It is added as a floating window on this group's
                        // docking, or on the first registered docking if the group has none.
                        if (pane.CanFloat && !pane.CanDockInDocumentHost)
                        {
                            pane.MakeFloatingOnly();

                            // Size and location come from the view's DataContext only. When it
                            // does not implement IFloatingViewBehavior, the pane floats with no
                            // location or size set.
                            var floatBehavior = (pane.Content as FrameworkElement).DataContext as IFloatingViewBehavior;
                            AddFloatingPane(regionTarget.ParentOfType<RadDocking>() ?? _dockingControls.First(), floatBehavior, pane);
                        }
                        else
                        {
                            regionTarget.Items.Add(pane);
                            UpdateMinimalSize(regionTarget);
                            pane.Focus();
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (FrameworkElement p in e.OldItems)
                    {
                        // Every registered docking is searched because the pane may have been
                        // dragged out of this group. The break ends the search in that docking at
                        // the first pane holding the view.
                        foreach (RadDocking d in _dockingControls)
                        {
                            foreach (RadPane item in d.Panes)
                            {
                                if (item.Content == p)
                                {
                                    // Content is cleared before the pane is taken out, so the view
                                    // is no longer the pane's child and can be put in a new pane
                                    // later.
                                    item.Content = null;
                                    item.RemoveFromParent();
                                    break;
                                }
                            }
                        }

                        UpdateMinimalSize(regionTarget);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Copied with ToList because panes are removed from Items inside the loop.
                    // Only panes tagged with this region are checked, so panes of other regions
                    // that share the group are kept.
                    foreach (RadPane pane in regionTarget.Items.OfType<RadPane>().ToList())
                    {
                        if (pane.Tag == region)
                        {
                            if (!region.Views.Contains(pane.Content))
                            {
                                pane.Content = null;
                                pane.RemoveFromParent();
                            }
                        }
                    }
                    foreach (FrameworkElement view in region.Views)
                    {
                        if (!regionTarget.Items.OfType<RadPane>().Select(x => x.Content).Contains(view))
                        {
                            // Only views without a parent get a pane, since a WPF element can have
                            // just one logical parent.
                            if (view.Parent == null)
                            {
                                RadPane dp = CreatePane(view, region);
                                regionTarget.Items.Add(dp);
                                dp.Focus();
                            }
                        }
                    }
                    UpdateMinimalSize(regionTarget);
                    break;
            }
        }

        private void AddFloatingPane(RadDocking dock, IFloatingViewBehavior floatBehavior, RadPane pane)
        {
            // Each floating pane gets its own split container and group, created in the
            // floating-only position and added straight to the docking's items.
            var floating = new RadSplitContainer
            {
                InitialPosition = DockState.FloatingOnly,
                Items =
                {
                    new RadPaneGroup
                    {
                        Items =
                        {
                            pane,
                        }
                    }
                }
            };
            if (floatBehavior != null)
            {
                RadDocking.SetFloatingLocation(floating, floatBehavior.Location);
                RadDocking.SetFloatingSize(floating, floatBehavior.Size);
            }
            dock.Items.Add(floating);
        }

        protected override IRegion CreateRegion()
        {
            // Every region adapted here is of this focus-tracking type, which the casts to
            // AllActiveRegionFocus throughout this adapter depend on.
            return new AllActiveRegionFocus();
        }


        /// <summary>
        /// The Tag region is read back by Reset and the docking's Close handler. The pane copies
        /// the view's minimum size, and focus or a left click that reaches the view makes it the
        /// region's focused view.
        /// </summary>
        static RadPane CreatePane(FrameworkElement view, IRegion region)
        {
            var pane = new RadPane
            {
                Background = new SolidColorBrush(Colors.Transparent),
                Content = view,
                Tag = region,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                MinWidth = view.MinWidth,
                MinHeight = view.MinHeight,
            };
            view.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            view.VerticalAlignment = VerticalAlignment.Stretch;

            SetHeaderBinding(view, pane);
            SetViewBehavior(view, pane);

            pane.Focus();

            view.GotFocus += (s, e) => ((AllActiveRegionFocus)region).FocusedView = view;
            view.MouseLeftButtonDown += (s, e) => ((AllActiveRegionFocus)region).FocusedView = view;

            return pane;
        }

        private static void UpdateMinimalSize(RadPaneGroup regionTarget)
        {
        }

        static void SetHeaderBinding(FrameworkElement item, RadPane pane)
        {
            // The binding reads PageTitle from the DataContext present at creation; a later
            // DataContext change does not move it, and a null title shows Unknown.
            IPageTitle titleHeader = item.DataContext as IPageTitle;
            if (titleHeader != null)
            {
                var binding = new Binding("PageTitle")
                {
                    TargetNullValue = "Unknown",
                    Source = item.DataContext
                };
                pane.SetBinding(HeaderedContentControl.HeaderProperty, binding);
            }
            else
            {
                pane.Header = "IPageTitle not implemented!";
            }
        }

        static void SetViewBehavior(FrameworkElement frameworkElement, RadPane pane)
        {
            // The flags may come from the view itself or from its DataContext. With neither, the
            // pane keeps the Telerik defaults.
            IViewBehavior view = frameworkElement as IViewBehavior ??
                    frameworkElement.DataContext as IViewBehavior;

            if (view != null)
            {
                // The binding is set first. CanUserClose is then given its first value without
                // replacing the binding, so later changes of the view model still reach the pane.
                var binding = new Binding("CanUserClose")
                {
                    TargetNullValue = true,
                    Source = frameworkElement.DataContext
                };
                pane.SetBinding(RadPane.CanUserCloseProperty, binding);

                pane.CanDockInDocumentHost = view.CanDock;
                pane.CanFloat = view.CanFloat;
                pane.SetCurrentValue(RadPane.CanUserCloseProperty, view.CanUserClose);
                pane.CanUserPin = view.CanUserPin;

                var serializeView = (view as IViewSerializes);
                if (serializeView != null)
                {
                    // The serialization tag lets RadDocking match this pane when a saved layout is
                    // loaded.
                    pane.SetValue(RadDocking.SerializationTagProperty, serializeView.SerializationIdentifier);
                }
            }
        }

        static void NotifyPaneActivation(FrameworkElement frameworkElement, RadPane pane)
        {
            // frameworkElement is null when a pane's content is not a FrameworkElement, hence the
            // null-conditional access.
            IActiveAware view = (frameworkElement as IActiveAware) ??
                                    (frameworkElement?.DataContext as IActiveAware);

            if (view != null)
            {
                view.IsActive = pane.IsActive;
            }
        }


    }

    /// <summary>
    /// A region that also tracks one focused view and pushes HasFocus to views or view models that
    /// implement IFocusAware.
    /// </summary>
    public class AllActiveRegionFocus : AllActiveRegion
    {
        public event EventHandler FocusedViewChanged;
        /// <summary>
        /// Static, so all instances share a single focused view. Setting it through one region
        /// replaces the view focused in any other, but FocusedViewChanged is raised only on the
        /// instance that was set.
        /// </summary>
        static FrameworkElement _FocusedView;

        public FrameworkElement FocusedView
        {
            get { return _FocusedView; }
            set
            {
                // Null and the current view are ignored, so focus can move between views but is
                // never cleared through this setter. Moving from A to B sets A's HasFocus to
                // false, then B's to true, and then listeners run.
                if (_FocusedView != value && value != null)
                {
                    //Must remove focus from old view
                    SetFocusState(_FocusedView, false);
                    //Set new view in focus
                    _FocusedView = value;
                    SetFocusState(_FocusedView, true);
                    OnFocusedViewChanged();
                }
            }
        }

        public override void Activate(object view)
        {
            base.Activate(view);
            // A view that is not a FrameworkElement becomes null here and leaves the focused view
            // unchanged.
            FocusedView = view as FrameworkElement;
        }

        protected virtual void OnFocusedViewChanged()
        {
            FocusedViewChanged?.Invoke(this, EventArgs.Empty);
        }
        static void SetFocusState(FrameworkElement view, bool hasFocus)
        {
            // Accepts null, which yields no IFocusAware and so does nothing; this happens for the
            // old view on the first assignment.
            IFocusAware focusAware = view as IFocusAware ?? view?.DataContext as IFocusAware;

            if (focusAware != null)
            {
                focusAware.HasFocus = hasFocus;
            }
        }

    }
}
