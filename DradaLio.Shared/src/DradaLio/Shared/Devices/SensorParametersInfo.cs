/*
 * Mutable implementation of IDeviceInfo with public setters for the sensor's identifiers, address
 * and flags; OpenDevice holds a delegate that produces the IDevice when invoked.
 */
using System;

using DradaLio.Shared.Interfaces;

namespace DradaLio.Shared.Devices
{
    public class SensorParametersInfo:IDeviceInfo
    {
        #region properties
            public string SerialNumber { get; set; }
            public string DeviceIdentifier { get; set; }
            public string ProductID { get; set; }

            public Func<IDevice> OpenDevice { get; set; }
            public string IPAddress { get; set; }
            public string Label { get; set; }
            public bool isNetworkSensor { get; set; }
            /// <summary>
            /// DeviceIdentifier and this flag are not part of IDeviceInfo, so they are reachable
            /// only through this concrete type.
            /// </summary>
            public bool isTriggeredGateSupported { get; set; }
        #endregion


        #region methods
            public SensorParametersInfo()
            {
            }
        #endregion
    }
}
