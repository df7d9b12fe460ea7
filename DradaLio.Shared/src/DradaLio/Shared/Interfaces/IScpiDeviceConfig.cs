/*
 * Adds an IScpiTransport to the identity properties inherited from IDevice.
 */
using Calrira.PowerSensor;

namespace DradaLio.Shared.Interfaces
{
    public interface IScpiDeviceConfig : IDevice
    {
        IScpiTransport Transport { get; }
    }
}
