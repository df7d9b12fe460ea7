/*
 * Defines the operations an instrument link must offer: sending commands as text or bytes and
 * reading typed replies or binary blocks, with per-call timeouts in seconds.
 */
using System;
using System.Net.Sockets;
using static Calrira.PowerSensor.DiagnosticsLog;

namespace Calrira.PowerSensor
{
    public interface IScpiTransport : IDisposable
    {
        void Initialize(float timeoutSeconds = 8f);
        void Write(string data);
        void Write(byte[] data);
        T Read<T>(float timeoutSeconds = 2f);
        T Query<T>(string command, float timeoutSeconds = 2f);
        byte[] ReadBlock(float timeoutSeconds = 2f);
    }
}
