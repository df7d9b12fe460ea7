/*
 * Describes one selectable measurement: its display name, whether the device supports it, whether
 * it is currently shown, and a function that pulls its number out of a PulseSensorMeasurements
 * sample.
 */
using static DradaLio.Shared.Devices.PulseSensor;
using DradaLio.Shared.ViewModels;

using System;
using System.ComponentModel;

namespace Calrira.PulsePowerMeter.ViewModels {
    public class MeasurementModel {
        public MeasurementModel(string name,
                                Func<PulseSensorMeasurements, double> extractor,
                                bool isMeasSupported = true,
                                bool isActive = false) {
            this.DisplayName = name;
            this.GetValue = extractor;
            this.IsMeasSupported = isMeasSupported;
            this.IsActive = isActive;
        }

        public string DisplayName { get; }
        public bool IsMeasSupported { get; set; }

        public bool IsActive { get; set; }

        public Func<PulseSensorMeasurements, double> GetValue { get; }
    }
}
