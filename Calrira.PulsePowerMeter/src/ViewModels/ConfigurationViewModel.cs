/*
 * Backs the sensor configuration page. It keeps the device configuration passed to the constructor
 * and subscribes to that device's property changes. It reports activation changes through the
 * Activated and Deactivated events. The fixed flags allow closing but not user closing, floating,
 * user pinning or docking.
 */
using DradaLio.Shared;
using DradaLio.Shared.Measurement;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.TelerikSupport;
using Prism.Events;
using System.Collections.ObjectModel;
using Telerik.Windows.Controls;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

namespace Calrira.PulsePowerMeter.ViewModels
{
    internal class ConfigurationViewModel : BaseViewModel, IPageTitle, IViewBehavior, IActiveAware
    {
        private bool isActive;

        public ObservableCollection<MeasurementModel> Measurements { get; }

        public IPulsePowerMeterDeviceConfig Device { get; set; }

        public event EventHandler<EventArgs> Activated;
        public event EventHandler<EventArgs> Deactivated;

        public bool CanClose => true;
        public bool CanUserClose => false;
        public bool CanFloat => false;
        public bool CanUserPin => false;
        public bool CanDock => false;

        public ConfigurationViewModel(IEventAggregator eventAggregator, IPulsePowerMeterDeviceConfig pulsePowerMeterDeviceConfig)
        {
            Device = pulsePowerMeterDeviceConfig;
            Device.PropertyChanged += OnDevicePropertyChanged;
        }

        /// <summary>
        /// Runs the optional update and then the change notification synchronously on the UI
        /// dispatcher, so bound views are notified on the UI thread; with no current application or
        /// dispatcher, neither one runs.
        /// </summary>
        void RaisePropertyChangedOnMainThread(string propertyName, Action<ConfigurationViewModel> update = null)
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                update?.Invoke(this);
                RaisePropertyChanged(propertyName);
            });
        }
        void OnDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

        }


        public string PageTitle => "Sensor Configuration";

        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                isActive = value;
                // Each set raises exactly one event, even when the value is unchanged, so setting
                // true twice raises Activated twice.
                if (isActive) Activated?.Invoke(this, EventArgs.Empty);
                else Deactivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
