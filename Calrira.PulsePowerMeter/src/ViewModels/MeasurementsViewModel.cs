/*
 * Builds a fixed list of measurements a pulse power meter can report, plus a second collection
 * with one display entry for each measurement that is shown. The toggle command adds or removes a
 * display entry, matched by display name, and flips the model's IsActive flag. Each Measurements
 * notification from the device is timestamped against the shared StartTime and feeds every shown
 * display through the matching model's extractor. A ResetMeasurementsDisplay notification reloads
 * the saved sensor configuration and resets every display, and window size changes are pushed to
 * all displays.
 */
using Prism.Events;
using Prism.Commands;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DradaLio.Shared;
using DradaLio.Shared.TelerikSupport;
using DradaLio.Shared.ViewModels;
using static DradaLio.Shared.Devices.PulseSensor;
using MeasurementModelCollection = System.Collections.ObjectModel.ObservableCollection<Calrira.PulsePowerMeter.ViewModels.MeasurementModel>;
using DradaLio.Shared.Measurement;

namespace Calrira.PulsePowerMeter.ViewModels {
    public class MeasurementsViewModel : BaseViewModel, IPageTitle, IViewBehavior {
        //This part is needed so that when the charts are restarted it
        //doesn't overlap with the last instance
        public static DateTime StartTime { get; } = DateTime.Now;

        /// <summary>
        /// Passed to every AppendDisplay call, but only loaded on a ResetMeasurementsDisplay
        /// notification, so Measurements updates that arrive before one pass the field's default
        /// value.
        /// </summary>
        private PulsePowerMeterMeasConfig SensorConfig;

        public ObservableCollection<MeasurementModel> Measurements { get; }
        public DelegateCommand<MeasurementModel> ToggleMeasurementCommand { get; private set; }
        public IPulsePowerMeterDeviceConfig Device { get; set; }

        /// <summary>
        /// Starts at 1 and is copied into each display entry when the entry is created.
        /// </summary>
        private int _windowSize = 1;

        public MeasurementsViewModel(IEventAggregator eventAggregator, IPulsePowerMeterDeviceConfig pulsePowerMeterDeviceConfig) {
            Device = pulsePowerMeterDeviceConfig;
            ToggleMeasurementCommand = new DelegateCommand<MeasurementModel>(ToggleMeasurement);
            // Queried only once: the twelve triggered-gate entries take it as their supported
            // flag, and later device changes do not update them.
            bool triggeredGateSupported = Device.GetTriggeredGateSupported();

            // Order matters because the constructor activates entries 0 and 1 by index, and
            // display names must stay unique because displays are matched to models by name.
            Measurements = new ObservableCollection<MeasurementModel>() {
                new MeasurementModel("Average Forward Power", meas => meas.ForwardPowerAverage),
                new MeasurementModel("Average Reflected Power", meas => meas.ReflectedPowerAverage),
                new MeasurementModel("Match", meas => meas.Match),
                new MeasurementModel("Frequency", meas => meas.Frequency),
                new MeasurementModel("Pulse Width", meas => meas.PulseWidth),
                new MeasurementModel("Pulse Repetition Frequency", meas => meas.PulseRepetitionFrequency),
                new MeasurementModel("Pulse Period", meas => meas.Period),
                new MeasurementModel("Pulse Duty Cycle", meas => meas.DutyCycle),
                new MeasurementModel("Pulse Forward Power", meas => meas.GateMean),
                new MeasurementModel("Pulse Forward Power Minimum", meas => meas.GateMin),
                new MeasurementModel("Pulse Forward Power Maximum", meas => meas.GateMax),
                new MeasurementModel("Number of Pulses Sampled", meas => meas.GateCount),
                new MeasurementModel("Triggered Gate 1 Mean", meas => meas.trgGate1Mean, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 1 Minimum", meas => meas.trgGate1Min, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 1 Maximum", meas => meas.trgGate1Max, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 2 Mean", meas => meas.trgGate2Mean, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 2 Minimum", meas => meas.trgGate2Min, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 2 Maximum", meas => meas.trgGate2Max, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 3 Mean", meas => meas.trgGate3Mean, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 3 Minimum", meas => meas.trgGate3Min, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 3 Maximum", meas => meas.trgGate3Max, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 4 Mean", meas => meas.trgGate4Mean, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 4 Minimum", meas => meas.trgGate4Min, triggeredGateSupported),
                new MeasurementModel("Triggered Gate 4 Maximum", meas => meas.trgGate4Max, triggeredGateSupported),
                new MeasurementModel("Measurement Elapsed Time", meas => meas.MeasElapsedTime),
            };

            // Created before the device handler is attached, because that handler enumerates this
            // collection.
            MeasurementsDisplay = new ObservableCollection<DradaLio.Shared.ViewModels.MeasurementsDisplay>();

            this.Device.PropertyChanged += OnDevicePropertyChanged;

            // Average forward and average reflected power are shown from the start, and their
            // IsActive flags are set so a later toggle removes them rather than adding a second
            // entry.
            AddActiveMeasurement(Measurements[0]);
            AddActiveMeasurement(Measurements[1]);
        }
        private void AddActiveMeasurement(MeasurementModel measurement) {
            MeasurementsDisplay.Add(
                new DradaLio.Shared.ViewModels.MeasurementsDisplay {
                    MeasName = measurement.DisplayName,
                    WindowSize = this.WindowSize,
                }
            );
            measurement.IsActive = true;
        }
        /// <summary>
        /// Branches on IsActive before flipping it: an active model loses its display entry and an
        /// inactive one gains an entry with the current window size. IsMeasSupported is not checked
        /// here. SingleOrDefault throws if two entries share the name, and if none matches, Remove
        /// gets null and the collection stays unchanged.
        /// </summary>
        private void ToggleMeasurement(MeasurementModel measurement) {
            if (measurement.IsActive) {
                var measurementDisplay = MeasurementsDisplay.SingleOrDefault(a => a.MeasName == measurement.DisplayName);
                MeasurementsDisplay.Remove(measurementDisplay);
            } else {
                MeasurementsDisplay.Add(
                    new DradaLio.Shared.ViewModels.MeasurementsDisplay {
                        MeasName = measurement.DisplayName,
                        WindowSize = this.WindowSize,
                    }
                );
            }


            measurement.IsActive = !measurement.IsActive;
        }

        /// <summary>
        /// Recomputed on every device notification, before the property name is checked, so it
        /// reflects the latest notification of any kind.
        /// </summary>
        public TimeSpan TimeStamp { get; private set; }

        private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e) {
            TimeStamp = DateTime.Now.Subtract(StartTime);
            if (e.PropertyName == "ResetMeasurementsDisplay") {
                // The cast relies on the device raising the event with itself as sender, and the
                // configuration is reloaded before the reset so later appends use it.
                SensorConfig = ((IPulsePowerMeterDeviceConfig)sender).GetSavedSensorConfiguration();
                ResetMeasurementsDisplay();
                return;
            }

            if (e.PropertyName == "Measurements") {
                var measurements = ((IPulsePowerMeterDeviceConfig)sender).Measurements;

                // Join keeps the order of MeasurementsDisplay, pairs each display with the model
                // of the same name and evaluates that model's extractor on the current sample,
                // while displays without a matching model are skipped. With Match and Frequency
                // shown, for example, two entries are appended, both with the same TimeStamp and a
                // display count of 2.
                foreach (var item in MeasurementsDisplay.Join(Measurements, x => x.MeasName, x => x.DisplayName, (acc, meas) => new { MeasurementDisplay = acc, Value = meas.GetValue(measurements) })) {
                    item.MeasurementDisplay.AppendDisplay(
                        TimeStamp,
                        item.Value,
                        measurements.questionableReadings,
                        SensorConfig,
                        MeasurementsDisplay.Count
                    );
                }
            }
        }

        public ObservableCollection<DradaLio.Shared.ViewModels.MeasurementsDisplay> MeasurementsDisplay { get; private set; }

        /// <summary>
        /// Calls ResetMeasurement on each display entry but leaves the set of shown displays and
        /// the models' IsActive flags as they are.
        /// </summary>
        public void ResetMeasurementsDisplay() {
            MeasurementsDisplay.ForEach(a => a.ResetMeasurement());
        }
        public int WindowSize {
            get => _windowSize;
            set {
                // Displays are updated only when SetProperty reports a change, and the value is
                // not range-checked here.
                if (SetProperty(ref _windowSize, value, nameof(WindowSize))) {
                    MeasurementsDisplay.ForEach(a => a.WindowSize = value);
                }
            }
        }

        /// <summary>
        /// The page can be closed by code but not by the user, and it cannot float, be pinned or be
        /// docked.
        /// </summary>
        public bool CanClose { get { return true; } }
        public bool CanUserClose { get { return false; } }
        public bool CanFloat { get { return false; } }
        public bool CanUserPin { get { return false; } }
        public bool CanDock { get { return false; } }

        public string PageTitle { get { return "Measurements"; } }
    }
}
