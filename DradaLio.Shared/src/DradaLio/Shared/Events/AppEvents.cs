/*
 * Declares Prism event types that components publish and subscribe to through an event aggregator.
 * Some carry no payload; others carry sensor parameters, capture status or pulse measurements.
 */
using DradaLio.Shared.Devices;
using static DradaLio.Shared.Devices.PulseSensor;
using DradaLio.Shared.Interfaces;
using Prism.Events;

namespace DradaLio.Shared.Events
{
    public class AppStartedEvent : PubSubEvent { }

    public class AppClosingEvent : PubSubEvent { }

    public class AppClosedEvent : PubSubEvent { }

    public class DeviceList : PubSubEvent { }

    public class DeviceConnected : PubSubEvent<SensorParametersInfo> { }

    public class DeviceDisconnected : PubSubEvent { }

    public class CloseApp : PubSubEvent { }


    public class DeviceCapturing : PubSubEvent<ICaptureInfo> { }

    /// <summary>
    /// Plain settable implementation of ICaptureInfo, usable as the payload of DeviceCapturing.
    /// </summary>
    public class CaptureInfo : ICaptureInfo
    {
        public bool Status { get; set; }
        public int NumDatasets { get; set; }
    }

    public class PulseMeasurementsReceived : PubSubEvent<PulseSensorMeasurements> { }

}
