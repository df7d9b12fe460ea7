/*
 * Read-only description of a device, including network details and a label; calling its OpenDevice
 * delegate produces the IDevice.
 */
using System;

namespace DradaLio.Shared.Interfaces
{
   public interface IDeviceInfo
    {
        string SerialNumber { get;}
        string ProductID { get;}
        string IPAddress { get;}
        string Label { get; }
        bool isNetworkSensor { get; }

        Func<IDevice> OpenDevice { get; }
    }
}
