/*
 * Checks that PowerWaveformViewModel turns an announced reading into a plot: times in
 * microseconds, a Y axis with headroom over the largest sample, one series point per sample, and
 * the questionable icon. The Device class here implements IPulsePowerMeterDeviceConfig with fixed
 * answers and a settable configuration, and raises PropertyChanged when asked.
 * MeasurementsViewModelTests uses it too.
 */
using System.ComponentModel;
using Calrira.PowerSensor;
using Calrira.PulsePowerMeter.ViewModels;
using DradaLio.Shared.Measurement;
using Prism.Events;
using Xunit;
using PulseSensorMeasurements = DradaLio.Shared.Devices.PulseSensor.PulseSensorMeasurements;

namespace DradaLio.Tests
{
    /// <summary>
    /// The device side as the view model sees it: a reading announced through PropertyChanged.
    /// (The program's PulsePowerMeterDeviceConfig announces it through the WPF dispatcher.)
    /// </summary>
    internal class Device : IPulsePowerMeterDeviceConfig
    {
        /// <summary>
        /// Within this class, it is raised only by Announce.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public PulseSensorMeasurements Measurements { get; set; }
        public DeviceInformation DeviceInformation { get; } = new DeviceInformation();
        /// <summary>
        /// Only the trigger and waveform sections are built here; the other sections stay as the
        /// constructor leaves them.
        /// </summary>
        public PulsePowerMeterMeasConfig Configuration { get; set; } = new PulsePowerMeterMeasConfig { TriggerParams = new Trigger(), WaveformParams = new SenseWaveformSweep() };
        public bool GetStartMeas() => true;
        public bool GetLoggingEnabled() => false;
        public PulsePowerMeterMeasConfig GetSavedSensorConfiguration() => Configuration;
        public bool GetTriggeredGateSupported() => true;

        /// <summary>
        /// Measurements is set before "Measurements" is raised, so a handler that reads the
        /// property sees the new reading.
        /// </summary>
        public void Announce(PulseSensorMeasurements measurements)
        {
            Measurements = measurements;
            Announce(nameof(Measurements));
        }

        public void Announce(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class PowerWaveformViewModelTests
    {
        [Fact]
        public void ReadingIsPlottedInMicrosecondsAndFlagsQuestionablePower()
        {
            var device = new Device();
            var vm = new PowerWaveformViewModel(new EventAggregator(), device);

            device.Announce(new PulseSensorMeasurements
            {
                WaveForm = new PowerWaveform { FirstSampleTime = 0, LastSampleTime = 0.0005f, NumberOfSamples = 4, Samples = new float[] { 1, 4, 2, 3 } },
                questionableReadings = 8,
            });

            Assert.Equal("Time (us)", vm.XAxisText);
            // The last sample time of 0.0005 s is 500 µs.
            Assert.Equal(500, vm.MaxXValue);
            // The largest sample, 4, plus 10 % headroom gives 4.4.
            Assert.Equal(4.4, vm.MaxYValue, 6);
            Assert.Equal(4, vm.TDSeries.Count);
            Assert.Equal(4, vm.TDSeries[1].YVal);
            // questionableReadings 8 is enough to show the icon.
            Assert.Equal("Visible", vm.MeasIconVisible);

            // The sensor's largest waveform, 4096 points, is plotted too.
            device.Announce(new PulseSensorMeasurements { WaveForm = new PowerWaveform { LastSampleTime = 1, NumberOfSamples = 4096, Samples = new float[4096] } });
            Assert.Equal(4096, vm.TDSeries.Count);
        }

        [Fact]
        public void MarkerEnabledAfterPlottingShowsPowerOfItsSample()
        {
            var device = new Device();
            var vm = new PowerWaveformViewModel(new EventAggregator(), device);
            device.Announce(new PulseSensorMeasurements { WaveForm = new PowerWaveform { LastSampleTime = 0.0005f, NumberOfSamples = 4, Samples = new float[] { 3, 4, 2, 1 } } });

            // Marker 1 is enabled after the waveform is plotted. It lands at X 0, the first
            // sample's time, and reads that sample's power, 3.
            vm.MarkerEnabled1 = true;

            Assert.Equal(0, vm.Marker1X);
            Assert.Equal(3, vm.Marker1Y);
        }
    }
}
