// Stand-in for Telerik UI for WPF (RadDocking, Telerik.Windows.Controls.Docking), not served here.
// Only the members the program calls, built on plain WPF: the docking lays its split containers
// side by side, a split container its pane groups, and a pane group is a tab control whose tabs are
// the panes. A pane that can be closed shows a close button in its header; the docking follows
// keyboard focus to tell the active pane; a split container made floating is shown in a window of
// its own. There is no dragging of panes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Telerik.Windows.Controls.Docking;

namespace Telerik.Windows
{
    /// <summary>
    /// RadRoutedEventArgs here derives from plain EventArgs, and the docking raises it through
    /// ordinary CLR events. In Telerik it is a RoutedEventArgs carried by routed events that travel
    /// the element tree.
    /// </summary>
    public class RadRoutedEventArgs : EventArgs
    {
        public object Source { get; set; }
        public bool Handled { get; set; }
    }
}

namespace Telerik.Windows.Controls.Docking
{
    public enum DockState
    {
        DockedLeft,
        DockedRight,
        DockedTop,
        DockedBottom,
        FloatingDockable,
        FloatingOnly
    }

    public interface ISplitItem
    {
        Control Control { get; }
    }

    public class StateChangeEventArgs : RadRoutedEventArgs
    {
        public StateChangeEventArgs(IEnumerable<RadPane> panes)
        {
            Panes = panes;
        }

        public IEnumerable<RadPane> Panes { get; }
    }

    public class ActivePangeChangedEventArgs : RadRoutedEventArgs
    {
        public RadPane OldPane { get; set; }
        public RadPane NewPane { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadDocking : ItemsControl
    {
        public static readonly DependencyProperty FloatingLocationProperty =
            DependencyProperty.RegisterAttached("FloatingLocation", typeof(Point), typeof(RadDocking), new PropertyMetadata(new Point(100, 100)));

        public static readonly DependencyProperty FloatingSizeProperty =
            DependencyProperty.RegisterAttached("FloatingSize", typeof(Size), typeof(RadDocking), new PropertyMetadata(new Size(300, 300)));

        public static readonly DependencyProperty SerializationTagProperty =
            DependencyProperty.RegisterAttached("SerializationTag", typeof(string), typeof(RadDocking), new PropertyMetadata(null));

        readonly List<RadSplitContainer> _floating = new List<RadSplitContainer>();
        readonly Dictionary<object, RadPane> _generatedPanes = new Dictionary<object, RadPane>();
        IEnumerable _panesSource;
        RadPane _activePane;

        static RadDocking()
        {
            ItemsPanelProperty.OverrideMetadata(typeof(RadDocking), new FrameworkPropertyMetadata(SideBySide()));
        }

        public RadDocking()
        {
            AddHandler(GotFocusEvent, new RoutedEventHandler(OnGotFocus), true);
        }

        public event EventHandler LayoutChangeEnded;
        public event EventHandler<RadRoutedEventArgs> PaneStateChange;
        public event EventHandler<ActivePangeChangedEventArgs> ActivePaneChanged;
        public event EventHandler<StateChangeEventArgs> PreviewClose;
        public event EventHandler<StateChangeEventArgs> Close;

        public static void SetFloatingLocation(DependencyObject element, Point value) => element.SetValue(FloatingLocationProperty, value);

        public static void SetFloatingSize(DependencyObject element, Size value) => element.SetValue(FloatingSizeProperty, value);

        public DockingPanesFactory DockingPanesFactory { get; set; } = new DockingPanesFactory();

        public DefaultGeneratedItemsFactory GeneratedItemsFactory { get; } = new DefaultGeneratedItemsFactory();

        /// <summary>
        /// The docked split containers and pane groups, nested ones included.
        /// </summary>
        public IEnumerable<ISplitItem> SplitItems => Descend(Items);

        /// <summary>
        /// Every pane of every group, docked or floating.
        /// </summary>
        public IEnumerable<RadPane> Panes => PanesOf(Items).Concat(PanesOf(_floating)).ToList();

        public RadPane ActivePane
        {
            get { return _activePane; }
            set
            {
                if (_activePane == value)
                    return;

                var oldPane = _activePane;
                _activePane = value;
                if (oldPane != null)
                    oldPane.IsActive = false;
                if (value != null)
                {
                    value.IsActive = true;
                    value.IsSelected = true;
                }
                ActivePaneChanged?.Invoke(this, new ActivePangeChangedEventArgs { Source = this, OldPane = oldPane, NewPane = value });
            }
        }

        /// <summary>
        /// One pane per item, made and placed by DockingPanesFactory; later adds and removes of an
        /// observable source add and remove panes.
        /// </summary>
        public IEnumerable PanesSource
        {
            get { return _panesSource; }
            set
            {
                if (_panesSource is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= OnPanesSourceChanged;
                RemoveGeneratedPanes(_generatedPanes.Keys.ToList());

                _panesSource = value;
                if (_panesSource is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += OnPanesSourceChanged;
                AddGeneratedPanes(_panesSource);
            }
        }

        void OnPanesSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                RemoveGeneratedPanes(_generatedPanes.Keys.ToList());
                AddGeneratedPanes(_panesSource);
                return;
            }
            RemoveGeneratedPanes(e.OldItems);
            AddGeneratedPanes(e.NewItems);
        }

        void AddGeneratedPanes(IEnumerable items)
        {
            foreach (var item in items ?? new object[0])
            {
                var pane = item as RadPane ?? new RadPane { Content = item };
                _generatedPanes[item] = pane;
                DockingPanesFactory.AddPane(this, pane);
            }
        }

        void RemoveGeneratedPanes(IEnumerable items)
        {
            foreach (var item in items ?? new object[0])
            {
                if (_generatedPanes.TryGetValue(item, out var pane))
                {
                    _generatedPanes.Remove(item);
                    pane.RemoveFromParent();
                    if (pane != item)
                        pane.Content = null;
                }
            }
        }

        /// <summary>
        /// A panel that lays the items side by side, each filling its share.
        /// </summary>
        internal static ItemsPanelTemplate SideBySide()
        {
            var template = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(UniformGrid)));
            template.Seal();
            return template;
        }

        internal static IEnumerable<RadPane> PanesOf(IEnumerable splitItems)
        {
            return Descend(splitItems).OfType<RadPaneGroup>().SelectMany(g => g.Items.OfType<RadPane>());
        }

        static IEnumerable<ISplitItem> Descend(IEnumerable items)
        {
            foreach (var item in items.OfType<ISplitItem>())
            {
                yield return item;
                if (item is RadSplitContainer container)
                {
                    foreach (var inner in Descend(container.Items))
                        yield return inner;
                }
            }
        }

        void OnGotFocus(object sender, RoutedEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            var pane = source as RadPane ?? source?.ParentOfType<RadPane>();
            if (pane != null)
                ActivePane = pane;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            foreach (var container in (e.NewItems ?? new object[0]).OfType<RadSplitContainer>())
                FloatWhenReady(container);
        }

        /// <summary>
        /// Deferred, so that whoever adds the container can first finish filling it and marking its
        /// panes floating.
        /// </summary>
        internal void FloatWhenReady(RadSplitContainer container)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (container != null && Items.Contains(container) && container.IsFloating)
                    Float(container);
            }));
        }

        void Float(RadSplitContainer container)
        {
            Items.Remove(container);
            container.FloatingHost = this;
            _floating.Add(container);

            var location = (Point)container.GetValue(FloatingLocationProperty);
            var size = (Size)container.GetValue(FloatingSizeProperty);
            var window = new Window
            {
                Content = container,
                Owner = Window.GetWindow(this),
                WindowStyle = WindowStyle.ToolWindow,
                ShowInTaskbar = false,
                Left = location.X,
                Top = location.Y,
                Width = size.Width,
                Height = size.Height
            };
            window.AddHandler(GotFocusEvent, new RoutedEventHandler(OnGotFocus), true);
            window.Closing += (s, e) => e.Cancel = !ClosePanes(PanesOf(new[] { container }).ToList());
            window.Closed += (s, e) => _floating.Remove(container);
            window.Show();

            foreach (var pane in PanesOf(new[] { container }).ToList())
                PaneStateChange?.Invoke(this, new RadRoutedEventArgs { Source = pane });
            LayoutChangeEnded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the panes unless a PreviewClose handler sets Handled; Close is raised before the
        /// panes are taken out of their groups.
        /// </summary>
        internal bool ClosePanes(IList<RadPane> panes)
        {
            var preview = new StateChangeEventArgs(panes) { Source = this };
            PreviewClose?.Invoke(this, preview);
            if (preview.Handled)
                return false;

            Close?.Invoke(this, new StateChangeEventArgs(panes) { Source = this });
            foreach (var pane in panes)
                pane.RemoveFromParent();
            LayoutChangeEnded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        internal static RadDocking Of(DependencyObject element)
        {
            return element.ParentOfType<RadDocking>() ?? element.ParentOfType<RadSplitContainer>()?.FloatingHost;
        }
    }

    public class RadSplitContainer : ItemsControl, ISplitItem
    {
        static RadSplitContainer()
        {
            ItemsPanelProperty.OverrideMetadata(typeof(RadSplitContainer), new FrameworkPropertyMetadata(RadDocking.SideBySide()));
        }

        public DockState InitialPosition { get; set; }

        public Control Control => this;

        internal RadDocking FloatingHost { get; set; }

        internal bool IsFloating =>
            InitialPosition == DockState.FloatingOnly || InitialPosition == DockState.FloatingDockable ||
            RadDocking.PanesOf(new[] { this }).Any(p => p.IsFloating);
    }

    public class RadPaneGroup : TabControl, ISplitItem
    {
        /// <summary>
        /// The stand-in draws no background of its own apart from Background, so this only holds
        /// the value.
        /// </summary>
        public static readonly DependencyProperty BackgroundVisibilityProperty =
            DependencyProperty.Register("BackgroundVisibility", typeof(Visibility), typeof(RadPaneGroup), new PropertyMetadata(Visibility.Visible));

        public Visibility BackgroundVisibility
        {
            get { return (Visibility)GetValue(BackgroundVisibilityProperty); }
            set { SetValue(BackgroundVisibilityProperty, value); }
        }

        public Control Control => this;
    }

    public class RadPane : TabItem
    {
        public static readonly DependencyProperty CanUserCloseProperty =
            DependencyProperty.Register("CanUserClose", typeof(bool), typeof(RadPane), new PropertyMetadata(true));

        static RadPane()
        {
            // The header shows the Header and, while CanUserClose, a button that closes the pane.
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetBinding(ContentPresenter.ContentProperty, new Binding());
            var closeButton = new FrameworkElementFactory(typeof(Button));
            closeButton.SetValue(ContentProperty, "x");
            closeButton.SetValue(MarginProperty, new Thickness(4, 0, 0, 0));
            closeButton.SetBinding(VisibilityProperty, new Binding(nameof(CanUserClose))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(RadPane), 1),
                Converter = new BooleanToVisibilityConverter()
            });
            closeButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnCloseButtonClick));
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.AppendChild(header);
            panel.AppendChild(closeButton);
            var headerTemplate = new DataTemplate { VisualTree = panel };
            headerTemplate.Seal();
            HeaderTemplateProperty.OverrideMetadata(typeof(RadPane), new FrameworkPropertyMetadata(headerTemplate));
        }

        public bool CanUserClose
        {
            get { return (bool)GetValue(CanUserCloseProperty); }
            set { SetValue(CanUserCloseProperty, value); }
        }

        /// <summary>
        /// These three flags only hold their values in this stub, and nothing here reads them. In
        /// Telerik they decide whether a pane may dock into the document host, float, or be pinned.
        /// </summary>
        public bool CanDockInDocumentHost { get; set; } = true;
        public bool CanFloat { get; set; } = true;
        public bool CanUserPin { get; set; } = true;

        public bool IsActive { get; internal set; }

        internal bool IsFloating { get; private set; }

        public RadPaneGroup PaneGroup => Parent as RadPaneGroup;

        /// <summary>
        /// In this stub MakeFloatingOnly does the same as MakeFloatingDockable. In Telerik a pane
        /// made floating-only cannot be docked back, unlike a floating-dockable one.
        /// </summary>
        public void MakeFloatingOnly()
        {
            MakeFloating();
        }

        public void MakeFloatingDockable()
        {
            MakeFloating();
        }

        void MakeFloating()
        {
            IsFloating = true;
            RadDocking.Of(this)?.FloatWhenReady(this.ParentOfType<RadSplitContainer>());
        }

        public void RemoveFromParent()
        {
            var docking = RadDocking.Of(this);
            (Parent as ItemsControl)?.Items.Remove(this);
            if (docking != null && docking.ActivePane == this)
                docking.ActivePane = null;
        }

        static void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            var pane = ((DependencyObject)sender).ParentOfType<RadPane>();
            if (pane != null)
                RadDocking.Of(pane)?.ClosePanes(new[] { pane });
        }
    }

    public class RadDocumentPane : RadPane
    {
    }

    /// <summary>
    /// Places the panes that RadDocking makes for the items of its PanesSource.
    /// </summary>
    public class DockingPanesFactory
    {
        /// <summary>
        /// Puts the pane into the docking's first docked pane group, making a split container and
        /// group when there is none.
        /// </summary>
        protected internal virtual void AddPane(RadDocking radDocking, RadPane pane)
        {
            var group = radDocking.SplitItems.OfType<RadPaneGroup>().FirstOrDefault();
            if (group == null)
            {
                var container = radDocking.GeneratedItemsFactory.CreateSplitContainer();
                group = radDocking.GeneratedItemsFactory.CreatePaneGroup();
                container.Items.Add(group);
                radDocking.Items.Add(container);
            }
            group.Items.Add(pane);
        }
    }

    public class DefaultGeneratedItemsFactory
    {
        public virtual RadSplitContainer CreateSplitContainer() => new RadSplitContainer();

        public virtual RadPaneGroup CreatePaneGroup() => new RadPaneGroup();
    }
}
