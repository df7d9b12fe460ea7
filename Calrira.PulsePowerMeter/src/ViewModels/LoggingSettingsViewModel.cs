/*
 * View model for the logging configuration page; it supplies only the page title and fixed flags
 * that allow closing but not user closing, floating, user pinning or docking, and it keeps no
 * state of its own.
 */
using DradaLio.Shared;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.TelerikSupport;
using Prism.Commands;
using Prism.Events;
using System.Windows.Controls;
using Telerik.Charting;
using Prism.Mvvm;
using System.Windows.Markup;
using System.Windows;

namespace Calrira.PulsePowerMeter.ViewModels
{
    public class LoggingSettingsViewModel : BaseViewModel, IPageTitle, IViewBehavior
    {
        public LoggingSettingsViewModel(IEventAggregator eventAggregator)
        {
            
        }

        public bool CanClose => true;
        public bool CanUserClose => false;
        public bool CanFloat => false;
        public bool CanUserPin => false;
        public bool CanDock => false;

        public string PageTitle => "Logging Configuration";
    }

}
