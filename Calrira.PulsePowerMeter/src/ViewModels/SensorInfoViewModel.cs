/*
 * Backs the sensor information page for a pulse power meter device. The constructor decides once
 * whether the network-sensor group is shown, and it subscribes to the device's PropertyChanged
 * events. The IsActive setter raises Activated or Deactivated for the host that sets it.
 */
using DradaLio.Shared.TelerikSupport;
using DradaLio.Shared.ViewModels;
using Prism.Events;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using MeasurementModelCollection = System.Collections.ObjectModel.ObservableCollection<Calrira.PulsePowerMeter.ViewModels.MeasurementModel>;
using DradaLio.Shared.Measurement;

namespace Calrira.PulsePowerMeter.ViewModels {
    class SensorInfoViewModel : BaseViewModel, IPageTitle, IViewBehavior, Telerik.Windows.Controls.IActiveAware {
        private bool isActive;

        public ObservableCollection<MeasurementModel> Measurements { get; }
        public IPulsePowerMeterDeviceConfig Device { get; set; }

        public event EventHandler<EventArgs>? Activated;
        public event EventHandler<EventArgs>? Deactivated;

        public bool CanClose { get { return true; } }
        public bool CanUserClose { get { return false; } }
        public bool CanFloat { get { return false; } }
        public bool CanUserPin { get { return false; } }
        public bool CanDock { get { return false; } }
        /// <summary>
        /// Holds "Hidden" or "Visible". It is set only in the constructor and its plain setter
        /// raises no change notification.
        /// </summary>
        public string GrpNSVisibility { get; set; } = "Hidden";


        public SensorInfoViewModel(IEventAggregator eventAggregator, IPulsePowerMeterDeviceConfig pulsePowerMeterDeviceConfig, bool isNetworkSensor) {

            this.Device = pulsePowerMeterDeviceConfig;

            this.GrpNSVisibility = "Hidden";

            if (isNetworkSensor) {
                this.GrpNSVisibility = "Visible";
            }
            // Raised while still inside the constructor, so no binding made after construction
            // receives it.
            RaisePropertyChanged("GrpNSVisibility");

            this.Device.PropertyChanged += OnDevicePropertyChanged;
        }

        /// <summary>
        /// Runs the optional update and then the notification, synchronously, on the WPF
        /// application dispatcher, and when there is no current Application neither one runs.
        /// </summary>
        private void RaisePropertyChangedOnMainThread(string propertyName, Action<SensorInfoViewModel>? update = null) {
            if (Application.Current?.Dispatcher is System.Windows.Threading.Dispatcher dispatcher) {
                dispatcher.Invoke(() => {
                    update?.Invoke(this);
                    RaisePropertyChanged(propertyName);
                });
            }
        }


        private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e) {

        }

        public string PageTitle => "Sensor Information";

        /// <summary>
        /// The setter raises Activated or Deactivated on every assignment, even when the value does
        /// not change.
        /// </summary>
        public bool IsActive {
            get {
                return isActive;
            }

            set {
                this.isActive = value;
                if (this.isActive) {
                    this.Activated?.Invoke(this, EventArgs.Empty);
                } else {
                    this.Deactivated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
