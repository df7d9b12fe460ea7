/*
 * Exposes a pulse power meter's measurements, device information and current configuration with
 * property change notification, plus getters for measurement start, logging, saved configuration
 * and triggered-gate support.
 */
using DradaLio.Shared.Configuration;
using static DradaLio.Shared.Devices.PulseSensor;
using System.ComponentModel;

namespace DradaLio.Shared.Measurement
{
    public interface IPulsePowerMeterDeviceConfig : INotifyPropertyChanged
    {
        PulseSensorMeasurements Measurements { get; }
        DeviceInformation DeviceInformation { get; }
        PulsePowerMeterMeasConfig Configuration { get; }

        bool GetStartMeas();
        bool GetLoggingEnabled();
        PulsePowerMeterMeasConfig GetSavedSensorConfiguration();
        bool GetTriggeredGateSupported();
    }
}
