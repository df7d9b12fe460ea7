// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls), not served here: the XAML namespace,
// RadMenu and RadMenuItem, ViewModelBase, IActiveAware and ParentOfType. Only the members the
// program calls, built on plain WPF.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Docking")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Navigation")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Data")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Charting")]

namespace Telerik.Windows.Controls
{
    public class RadMenu : Menu
    {
    }

    public class RadMenuItem : MenuItem
    {
    }

    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A view or view model told by the docking whether its pane is the active one.
    /// </summary>
    public interface IActiveAware
    {
        bool IsActive { get; set; }
    }

    public static class ParentOfTypeExtensions
    {
        /// <summary>
        /// The nearest ancestor of type T, following the logical parent where there is one (a
        /// pane's content has its pane there) and the visual parent elsewhere; null if none.
        /// </summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = GetParent(element);
            while (parent != null && !(parent is T))
                parent = GetParent(parent);
            return (T)parent;
        }

        static DependencyObject GetParent(DependencyObject element)
        {
            return LogicalTreeHelper.GetParent(element) ?? (element is Visual ? VisualTreeHelper.GetParent(element) : null);
        }
    }
}

namespace Telerik.Windows.Controls.Navigation
{
    // Holds no member the program calls: it only makes the namespace that the program imports.
    internal static class NamespaceMarker
    {
    }
}
