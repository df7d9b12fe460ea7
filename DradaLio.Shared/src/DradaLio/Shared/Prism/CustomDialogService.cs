/*
 * Extends Prism's dialog service so that named dialogs reopen where the user last left them. Saved
 * bounds are loaded once from the "DialogLocations" setting as a JSON dictionary keyed by dialog
 * name. ShowDialog(DialogContext) records the context, and the base show path then calls
 * CreateDialogWindow, which attaches the context's cache name to the window and restores saved
 * bounds. The Closed handler records the window's final bounds, and the dictionary is saved on
 * AppClosingEvent only if something changed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DradaLio.Shared.Events;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Ioc;
using Prism.Services.Dialogs;

namespace DradaLio.Shared.Prism
{
    public class CustomDialogService : DialogService
    {
        public static readonly DependencyProperty DialogNameProperty =
            DependencyProperty.RegisterAttached("DialogName", typeof(string), typeof(CustomDialogService), new PropertyMetadata(null));

        /// <summary>
        /// Maps cache names to the last known window bounds. It is replaced wholesale by the
        /// deserialized setting when one exists.
        /// </summary>
        private Dictionary<string, DialogState> _dialogLocations = new Dictionary<string, DialogState>();
        private DialogContext _currentContext;

        /// <summary>
        /// The closing subscription keeps a strong reference, so the handler stays alive with this
        /// service. A missing, empty or unreadable setting leaves the empty dictionary in place.
        /// </summary>
        public CustomDialogService(IContainerExtension containerExtension, IAppConfiguration cfg, IEventAggregator eventAggregator) 
            : base(containerExtension)
        {
            eventAggregator.GetEvent<AppClosingEvent>().Subscribe(() =>
            {
                if (_settingsChanged)
                    cfg.SaveSetting("DialogLocations", JsonConvert.SerializeObject(_dialogLocations));
            }, ThreadOption.PublisherThread, true);

            try
            {
                var dialogLocations = cfg.GetSetting<string>("DialogLocations");
                if (!string.IsNullOrEmpty(dialogLocations))
                {
                    _dialogLocations = JsonConvert.DeserializeObject<Dictionary<string, DialogState>>(dialogLocations) ;
                }
            }
            catch
            {}
        }

        private static string GetDialogName(DependencyObject obj)
        {
            return (string)obj.GetValue(DialogNameProperty);
        }

        private static void SetDialogName(DependencyObject obj, string value)
        {
            obj.SetValue(DialogNameProperty, value);
        }
        /// <summary>
        /// The context must be stored before the base call, because CreateDialogWindow reads it
        /// while the window is being created.
        /// </summary>
        internal void ShowDialog(DialogContext context)
        {
            _currentContext = context;
            base.ShowDialog(context.Name, context.DialogParameters, context.Callback);
        }

        private bool _settingsChanged;

        protected override void ConfigureDialogWindowEvents(IDialogWindow dialogWindow, Action<IDialogResult> callback)
        {
            base.ConfigureDialogWindowEvents(dialogWindow, callback);

            EventHandler closedEvent = null;
            // The handler removes itself first, so it runs once per window and releases the
            // window. Windows with no attached name are not recorded.
            closedEvent = (s, e) =>
            {
                dialogWindow.Closed -= closedEvent;
                if (dialogWindow is Window w)
                {
                    var currLocation = new DialogState
                    {
                        Left = w.Left,
                        Top = w.Top,
                        Width = w.Width,
                        Height = w.Height
                    };

                    var name = GetDialogName((FrameworkElement)dialogWindow);
                    if (string.IsNullOrEmpty(name))
                        return;

                    if (_dialogLocations.TryGetValue(name, out var state))
                    {
                        // Bounds are compared exactly, so any move or resize marks the settings as
                        // changed.
                        if (!state.Equals(currLocation))
                        {
                            _dialogLocations[name] = currLocation;
                            _settingsChanged = true;
                        }
                    }
                    else
                    {
                        _settingsChanged = true;
                        _dialogLocations.Add(name, currLocation);
                    }
                }
            };

            dialogWindow.Closed += closedEvent;
        }

        protected override IDialogWindow CreateDialogWindow(string name)
        {
            var dialogWindow = base.CreateDialogWindow(name);

            // The cache name becomes the dialog's key; it is attached to the window so the close
            // handler can find it later. The context serves this one window only, so a dialog
            // opened later through the plain base methods gets no stale name.
            var cacheName = _currentContext?.CacheName;
            _currentContext = null;
            if (!string.IsNullOrEmpty(cacheName))
            {
                SetDialogName((FrameworkElement)dialogWindow, cacheName);

                if (dialogWindow is Window c && _dialogLocations.TryGetValue(cacheName, out var state))
                {
                    // Manual startup location and manual sizing let the assigned Top, Left, Width
                    // and Height take effect instead of centering or content-driven size.
                    c.WindowStartupLocation = WindowStartupLocation.Manual;
                    c.SizeToContent = SizeToContent.Manual;

                    c.Top = state.Top;
                    c.Left = state.Left;
                    c.Width = state.Width;
                    c.Height = state.Height;
                }
            }

            return dialogWindow;
        }
    }

    public static class CustomDialogServiceExtensions
    {
        /// <summary>
        /// Requires the registered IDialogService to be a CustomDialogService; any other
        /// implementation makes the cast throw.
        /// </summary>
        public static void ShowDialog(this IDialogService service, DialogContext context)
        {
            ((CustomDialogService)service).ShowDialog(context);
        }
    }

    public class DialogState : IEquatable<DialogState>
    {
        public double Top { get; set; }
        public double Left { get; set; }

        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// Equality is exact comparison of all four doubles; other must not be null.
        /// </summary>
        public bool Equals(DialogState other)
        {
            return Top == other.Top && Left == other.Left && Width == other.Width && Height == other.Height;
        }
    }
}
