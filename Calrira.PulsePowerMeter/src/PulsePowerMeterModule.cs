/*
 * Wires a Prism module into the shell. On initialization it resolves the region manager and the
 * event aggregator, then subscribes to the device list, connect, disconnect and capture events.
 * Next it starts the USBTMC and network sensor managers and publishes that the app has started.
 * Device events clear the views in the region named MainRegion and add new views to the document
 * region. While searching, that is a sensor list. While connected, it is a set of views that share
 * one device configuration. The cached list view model is the only state the handlers share, and
 * it decides whether the list view must be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Views;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.Services;
using DradaLio.Shared;
using DradaLio.Shared.Events;
using DradaLio.Shared.Interfaces;
using System.Windows;

namespace Calrira.PulsePowerMeter
{
    public class PulsePowerMeterModule : IModule
    {
        IRegionManager _regionManager;
        IEventAggregator _eventAggregator;
        /// <summary>
        /// Holds the list view model while the sensor list is shown; null means the next list event
        /// must build a new list view.
        /// </summary>
        ViewModels.SensorListViewModel _sensorListViewModel = null;

        public void OnInitialized(IContainerProvider containerProvider)
        {
            _regionManager = containerProvider.Resolve<IRegionManager>();
            _eventAggregator = containerProvider.Resolve<IEventAggregator>();

            // Handlers run on the UI thread because they change region views. The final true keeps
            // strong references, so garbage collection does not drop the subscriptions.
            _eventAggregator.GetEvent<DradaLio.Shared.Events.DeviceList>().Subscribe(OnSensorListView, ThreadOption.UIThread, true);
            _eventAggregator.GetEvent<DradaLio.Shared.Events.DeviceConnected>().Subscribe(OnDeviceConnected, ThreadOption.UIThread, true);
            _eventAggregator.GetEvent<DradaLio.Shared.Events.DeviceDisconnected>().Subscribe(OnDeviceDisconnected, ThreadOption.UIThread, true);
            _eventAggregator.GetEvent<DradaLio.Shared.Events.DeviceCapturing>().Subscribe(OnDeviceCapture, ThreadOption.UIThread, true);

            // The managers start only after the subscriptions exist, since Prism events are not
            // replayed to later subscribers.
            containerProvider.Resolve<DradaLio.Shared.Services.USBTMCSensorManager>().StartUp();
            containerProvider.Resolve<DradaLio.Shared.Services.NetworkSensorManager>().StartUp();

            _eventAggregator.GetEvent<AppStartedEvent>().Publish();
        }

        private void OnDeviceCapture(ICaptureInfo obj)
        {
        }

        private void OnDeviceDisconnected()
        {
            // Clearing the cached view model makes the next list event rebuild the list view
            // rather than only refresh it.
            _sensorListViewModel = null;
            RemoveAllRegionViews();
        }

        private void OnSensorListView()
        {
            // The list view is created once; repeated list events skip this block and only refresh
            // the two sensor lists below.
            if (_sensorListViewModel == null)
            {
                RemoveAllRegionViews();

                _sensorListViewModel = new ViewModels.SensorListViewModel(_eventAggregator);
                _regionManager.AddToRegion(RegionNames.Document, new Views.SensorListView(_sensorListViewModel)
                {
                    DataContext = _sensorListViewModel
                });
            }
            _sensorListViewModel.SetUSBTMCSensorsList(USBTMCSensorManager.GetUSBTMCSensorsList());
            _sensorListViewModel.SetNetworkSensorList(NetworkSensorManager.GetNetworkSensorsList());
        }

        private void OnDeviceConnected(SensorParametersInfo deviceInfo)
        {
            try
            {
                RemoveAllRegionViews();

                // The configuration, sensor info, waveform and measurement view models all share
                // this one config object, so they act on the same connected device.
                DradaLio.Shared.Measurement.PulsePowerMeterDeviceConfig pulsePowerMeterInfo;
                pulsePowerMeterInfo = new DradaLio.Shared.Measurement.PulsePowerMeterDeviceConfig(deviceInfo, _eventAggregator);

                _regionManager.AddToRegion(RegionNames.Document, new Views.ConfigurationView()
                {
                    DataContext = new ViewModels.ConfigurationViewModel(_eventAggregator, pulsePowerMeterInfo)
                });

                _regionManager.AddToRegion(RegionNames.Document, new Views.SensorInfoView()
                {
                    DataContext = new ViewModels.SensorInfoViewModel(_eventAggregator, pulsePowerMeterInfo, deviceInfo.isNetworkSensor)
                });

                _regionManager.AddToRegion(RegionNames.Document, new Views.LoggingSettingsView()
                {
                    DataContext = new ViewModels.LoggingSettingsViewModel(_eventAggregator)
                });

                _regionManager.AddToRegion(RegionNames.Document, new Views.PowerWaveformView()
                {
                    DataContext = new ViewModels.PowerWaveformViewModel(_eventAggregator, pulsePowerMeterInfo)
                });

                _regionManager.AddToRegion(RegionNames.Document, new Views.MeasurementsView()
                {
                    DataContext = new ViewModels.MeasurementsViewModel(_eventAggregator, pulsePowerMeterInfo)
                });
            }
            catch
            {
                ApplicationShellViewModel.BPVMessageBox("OnDeviceConnected: cannot connect to the sensor.", "Calrira Power Viewer", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);

                // Any failure while building the views lands here; the manager that matches the
                // sensor type is told that the sensor is disconnected.
                if (deviceInfo.isNetworkSensor)
                {
                    NetworkSensorManager.SetSensorDisconnected();
                }
                else
                {
                    USBTMCSensorManager.SetSensorDisconnected();
                }
            }
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Prism's Register is a transient registration, so each resolve gives a new
            // calculator.
            containerRegistry.Register<PulsePowerMeter.PulseMath.PowerWaveformCalculatorMultiPulse>();
        }
        public void RemoveAllRegionViews()
        {
            // ToList takes a snapshot, so views can be removed from the region while looping.
            foreach (var i in _regionManager.Regions["MainRegion"].Views.ToList())
            {
                _regionManager.Regions["MainRegion"].Remove(i);
            }
        }
    }
}
