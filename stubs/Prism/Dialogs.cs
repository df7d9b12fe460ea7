// Stand-in for Prism 8 (Prism.Core/Prism.Wpf/Prism.Unity), not served here: the dialog service.
// Only the members the program calls. ShowDialog makes the dialog window, puts into it the view
// the container holds under the dialog's name, hooks the window's events and shows it modally;
// the callback gets the window's result when it closes.
using System;
using System.Windows;
using Prism.Ioc;

namespace Prism.Services.Dialogs
{
    public interface IDialogParameters
    {
    }

    public interface IDialogResult
    {
    }

    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    public interface IDialogWindow
    {
        object Content { get; set; }
        object DataContext { get; set; }
        IDialogResult Result { get; set; }
        event EventHandler Closed;
        bool? ShowDialog();
    }

    public class DialogWindow : Window, IDialogWindow
    {
        public IDialogResult Result { get; set; }
    }

    public class DialogService : IDialogService
    {
        readonly IContainerExtension _containerExtension;

        public DialogService(IContainerExtension containerExtension)
        {
            _containerExtension = containerExtension;
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var dialogWindow = CreateDialogWindow(name);
            var content = _containerExtension.Resolve(typeof(object), name);
            dialogWindow.Content = content;
            dialogWindow.DataContext = (content as FrameworkElement)?.DataContext;
            ConfigureDialogWindowEvents(dialogWindow, callback);
            dialogWindow.ShowDialog();
        }

        protected virtual IDialogWindow CreateDialogWindow(string name)
        {
            return _containerExtension.Resolve<IDialogWindow>();
        }

        protected virtual void ConfigureDialogWindowEvents(IDialogWindow dialogWindow, Action<IDialogResult> callback)
        {
            dialogWindow.Closed += (s, e) => callback?.Invoke(dialogWindow.Result);
        }
    }
}
