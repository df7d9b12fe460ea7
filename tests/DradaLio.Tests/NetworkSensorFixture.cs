using System;
using System.Net.Sockets;
using SensorStandIn;
using Xunit;

namespace DradaLio.Tests
{
    /// <summary>
    /// The TCP transport connects to port 5025 only, so the test classes of this collection share
    /// one sensor stand-in listening there. Its settings carry over from test to test.
    /// </summary>
    [CollectionDefinition(Name)]
    public class NetworkSensorCollection : ICollectionFixture<NetworkSensorFixture>
    {
        public const string Name = "Sensor stand-in on 127.0.0.1:5025";
    }

    public class NetworkSensorFixture : IDisposable
    {
        public readonly Sensor Sensor = new Sensor();

        public NetworkSensorFixture()
        {
            try
            {
                Sensor.Start(5025);
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                throw new InvalidOperationException("Port 5025 on 127.0.0.1 is taken; the network sensor tests "
                    + "need it, as the TCP transport connects to 5025 only. Stop what listens there and run again.", exception);
            }
        }

        public void Dispose() => Sensor.Dispose();
    }
}
