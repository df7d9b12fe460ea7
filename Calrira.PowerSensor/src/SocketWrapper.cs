/*
 * Forwards each ISocketWrapper member to the Socket given to the constructor, which the Socket
 * property exposes directly.
 */
using System.Net.Sockets;
using System.Net;

namespace Calrira.PowerSensor
{
    public class SocketWrapper : ISocketWrapper
    {
        private Socket _socket;

        public Socket Socket => _socket;

        public SocketWrapper(Socket socket)
        {
            _socket = socket;
        }

        public int ReceiveTimeout { get => _socket.ReceiveTimeout; set => _socket.ReceiveTimeout = value; }

        public void Close() => _socket?.Close();
        public void Connect(IPAddress[] addresses, int port) => _socket?.Connect(addresses, port);
        public void Dispose() => _socket?.Dispose();
        /// <summary>
        /// With a null socket the void members do nothing, while these int members throw
        /// InvalidOperationException when casting the null result.
        /// </summary>
        public int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue) => (int)_socket?.IOControl(ioControlCode, optionInValue, optionOutValue);
        public int Receive(byte[] buffer) => (int)_socket?.Receive(buffer);
        public int Send(byte[] buffer) => (int)_socket?.Send(buffer);
    }
}
