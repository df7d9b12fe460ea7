/*
 * Checks SensorListViewModel against lists of deviceStruct entries: USB entries are expected to
 * yield status text and a frequency range string, and selecting a network sensor by index is
 * expected to copy its address and label into edit fields. Each test builds its own view model on
 * a fresh EventAggregator, so no state carries between tests.
 */
using System.Collections.Generic;
using Calrira.PulsePowerMeter.ViewModels;
using DradaLio.Shared.Interfaces;
using Prism.Events;
using Xunit;

namespace DradaLio.Tests
{
    public class SensorListViewModelTests
    {
        /// <summary>
        /// Leaves exactly one network sensor in the list, so index 0 is the only valid selection
        /// and index 1 is one past the end.
        /// </summary>
        private static SensorListViewModel WithNetworkSensor(string ipAddress, string label)
        {
            var vm = new SensorListViewModel(new EventAggregator());
            vm.SetNetworkSensorList(new List<deviceStruct> { new deviceStruct { IPAddress = ipAddress, Label = label } });
            return vm;
        }

        [Fact]
        public void UsbListShowsEachSensorsStatus()
        {
            var vm = new SensorListViewModel(new EventAggregator());

            vm.SetUSBTMCSensorsList(new List<deviceStruct>
            {
                new deviceStruct { ModelId = "P1", serialNumber = "1001", MinFrequency = 10, MaxFrequency = 1000, status = SensorStatus.e_snsReady },
                new deviceStruct { ModelId = "P1", serialNumber = "1002", status = SensorStatus.e_snsNotFound },
            });

            Assert.Equal("Sensor Ready", vm.ViewModelUSBTMCSensorList[0].sStatus);
            // MinFrequency 10 and MaxFrequency 1000 are expected as "10 / 1000 MHz"; the second
            // entry sets neither bound, so only its status is checked.
            Assert.Equal("10 / 1000 MHz", vm.ViewModelUSBTMCSensorList[0].sFrequencyRange);
            Assert.Equal("Sensor Not Found", vm.ViewModelUSBTMCSensorList[1].sStatus);
        }

        [Fact]
        public void SelectingANetworkSensorFillsTheEditFields()
        {
            var vm = WithNetworkSensor("127.0.0.1", "bench");

            vm.NetworkSensorIndex = 0;
            vm.NetworkSensorListSelectionChanged();

            Assert.Equal("127.0.0.1", vm.NSIPAddress);
            Assert.Equal("bench", vm.NSLabel);
            Assert.Equal("Visible", vm.SensorOpenVisibility);
        }

        [Fact]
        public void SelectionPastTheLastSensorIsIgnored()
        {
            var vm = WithNetworkSensor("127.0.0.1", "bench");

            // With one entry, index 1 is expected to leave the saved index at -1 and the open
            // control hidden.
            vm.NetworkSensorIndex = 1;
            vm.NetworkSensorListSelectionChanged();

            Assert.Equal(-1, vm.NetworkSensorIndexSaved);
            Assert.Equal("Hidden", vm.SensorOpenVisibility);
        }
    }
}
