/*
 * Abstracts the socket operations a network transport needs (connecting, a receive timeout, I/O
 * control, sending and receiving) so the transport can work through this interface instead of
 * Socket directly.
 */
using System.Net;
using System.Net.Sockets;

namespace Calrira.PowerSensor
{
    public interface ISocketWrapper
    {
        int ReceiveTimeout { get; set; }
        Socket Socket { get; }
        void Connect(IPAddress[] addresses, int port);
        void Close();
        void Dispose();
        int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue);
        int Receive(byte[] buffer);
        int Send(byte[] buffer);
    }
}
