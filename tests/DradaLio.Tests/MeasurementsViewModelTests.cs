using System.Linq;
using Calrira.PulsePowerMeter.ViewModels;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Measurement;
using Prism.Events;
using Xunit;

namespace DradaLio.Tests
{
    /// <summary>
    /// Joins the collection whose fixture keeps the sensor listening on port 5025.
    /// </summary>
    [Collection(NetworkSensorCollection.Name)]
    public class MeasurementsViewModelTests
    {
        [Fact]
        public void EachRowShowsItsOwnValueOfASensorReading()
        {
            Assert.Equal(0, PulseSensor.ConnectToNetworkSensor("127.0.0.1"));
            var config = PulseSensor.ReadConfigFromSensor();
            config.ReflPowerParams.Enabled = true;
            config.TriggerParams.LevelAuto = true;
            config.TriggeredGateParams.trgGate1.Enabled = false;
            config.TriggeredGateParams.trgGate3 = new PulseSensor.CalculationTrgGate { Enabled = true, Begin = 0.09f, End = 0.11f };
            Assert.Empty(PulseSensor.WriteConfigToSensor(config).SelectMany(error => error.messages));
            var reading = PulseSensor.ReadMeasFromSensor();

            var device = new Device();
            // The saved configuration tells the rows which triggered gates are on.
            device.Configuration.TriggeredGateParams = new CalcTriggeredGate
            {
                trgGate1 = new CalculationTrgGate(),
                trgGate2 = new CalculationTrgGate(),
                trgGate3 = new CalculationTrgGate { Enabled = true },
                trgGate4 = new CalculationTrgGate()
            };
            var vm = new MeasurementsViewModel(new EventAggregator(), device);
            // Turns every inactive row on, so each measurement gets a display and the count check
            // below covers all of them. ToList takes the rows before any of them is toggled.
            foreach (var row in vm.Measurements.Where(row => !row.IsActive).ToList())
            {
                vm.ToggleMeasurementCommand.Execute(row);
            }
            // The reset is announced by name through the device's PropertyChanged, before the
            // reading itself.
            device.Announce("ResetMeasurementsDisplay");
            device.Announce(reading);

            var shown = vm.MeasurementsDisplay.ToDictionary(display => display.MeasName);
            Assert.Equal(vm.Measurements.Count, shown.Count);
            Assert.Equal(reading.ForwardPowerAverage, shown["Average Forward Power"].CurrentValue, 4);
            Assert.Equal(reading.ReflectedPowerAverage, shown["Average Reflected Power"].CurrentValue, 4);
            Assert.Equal(reading.PulseWidth, shown["Pulse Width"].CurrentValue, 4);
            // GateCount is compared exactly, with no precision argument, since it is a count.
            Assert.Equal(reading.GateCount, shown["Number of Pulses Sampled"].CurrentValue);
            Assert.Equal(reading.trgGate3Max, shown["Triggered Gate 3 Maximum"].CurrentValue, 4);
            // Triggered gate 1 is off: its value is kept but not shown.
            Assert.Equal("-------", shown["Triggered Gate 1 Mean"].DisplayValue);
            Assert.Equal(reading.trgGate3Mean.ToString("F1") + " Watts", shown["Triggered Gate 3 Mean"].DisplayValue);

            // The first row is Average Forward Power; toggling it off removes its display.
            vm.ToggleMeasurementCommand.Execute(vm.Measurements[0]);
            Assert.DoesNotContain(vm.MeasurementsDisplay, display => display.MeasName == "Average Forward Power");
        }
    }
}
