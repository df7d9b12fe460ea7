/*
 * Carries SCPI traffic over TCP to port 5025 of a resolved host, or over an injected socket
 * wrapper. Writes send ASCII text or raw bytes; a read returns whatever one receive call delivers,
 * up to 4096 bytes. Each completed send or receive is recorded in the shared DiagnosticsLog.
 * Socket timeouts and resets are translated into the device exceptions of ScpiTransport, and a
 * malformed block transfer is recovered by sending *OPC? and draining replies.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Calrira.PowerSensor
{
    public class ScpiTcpIpRawSocketTransport
        : ScpiTransport
    {
        private bool disposedValue;

        private readonly DiagnosticsLog _diagnosticsLog;
        private readonly ISocketWrapper _socket;

        public ScpiTcpIpRawSocketTransport(string targetAddress)
        {
            _diagnosticsLog = DiagnosticsLog.Instance;
            try
            {
                // Allow DNS resolution of host names
                IPAddress[] ip = Dns.GetHostAddresses(targetAddress);
                // Dns.GetHostAddresses also accepts a literal address; resolution failures surface
                // as SocketException and are caught below.
                _socket = new SocketWrapper(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
                _socket.Connect(ip, 5025);
            }
            catch (SocketException exception)
            {
                // _socket is still null if resolution or socket creation failed, so the
                // null-conditional call is needed.
                _socket?.Dispose();
                throw new DeviceNotFoundException("Failed to connect " + targetAddress + ":5025", exception);
            }
        }

        public ScpiTcpIpRawSocketTransport(ISocketWrapper socket)
        {
            _diagnosticsLog = DiagnosticsLog.Instance;
            _socket = socket;
        }

        public override void Initialize(float timeoutSeconds = 8)
        {
            _socket.Socket.SetKeepAlive(500, 100);
        }

        public override T Query<T>(string command, float timeoutSeconds = 2)
        {
            Write(command);
            return Read<T>(timeoutSeconds);
        }

        public override T Read<T>(float timeoutSeconds = 2)
        {
            try
            {
                // Converts seconds to milliseconds with truncation, so 2 becomes 2000 and 1.5
                // becomes 1500.
                _socket.ReceiveTimeout = (int)(timeoutSeconds * 1000);
                return ReadRaw<T>();
            }
            catch (SocketException socketException) when (socketException.SocketErrorCode == SocketError.TimedOut)
            {
                // Make one more attempt to read the socket.
                // (underlying winsock2 socket may have scheduled the data to arrive after the timeout)
                try
                {
                    // The retry waits 1 ms; Read sets ReceiveTimeout on every call, so this value
                    // does not carry into later reads.
                    _socket.ReceiveTimeout = 1; // give winsock2 some small additional time to finish. (it has nothing to do)
                    return ReadRaw<T>();
                }
                catch (SocketException socketException2) when (socketException2.SocketErrorCode == SocketError.TimedOut)
                {
                    // Both timeout paths wrap the first exception as the inner one; socket errors
                    // other than timeout, reset or abort leave Read unchanged.
                    throw new DeviceTimeoutException("Device timeout", socketException);
                }
                catch (SocketException socketException2) when (socketException2.SocketErrorCode == SocketError.ConnectionReset
                    || socketException2.SocketErrorCode == SocketError.ConnectionAborted)
                {
                    throw new DeviceDisconnectException("Device disconnected", socketException);
                }
            }
            catch (SocketException socketException) when (socketException.SocketErrorCode == SocketError.ConnectionReset
                || socketException.SocketErrorCode == SocketError.ConnectionAborted)
            {
                throw new DeviceDisconnectException("Device disconnected", socketException);
            }
        }

        // reads data from socket
        protected T ReadRaw<T>()
        {
            if ((typeof(T) != typeof(string)) && (typeof(T) != typeof(byte[])))
            {
                throw new InvalidOperationException("T must be of type byte[] or string");
            }
            byte[] buffer = new byte[4096];
            // One receive can return part of a reply or several replies; callers such as ReadBlock
            // assemble messages themselves.
            int bytesReadThisRead = _socket.Receive(buffer);

            // Graceful disconnect
            if (bytesReadThisRead == 0)
            {
                // A zero-byte receive means the peer closed the connection.
                throw new DeviceDisconnectException();
            }

            if (typeof(T) == typeof(string)) // Read bytes as string
            {
                string result = Encoding.ASCII.GetString(buffer, 0, bytesReadThisRead);

                _diagnosticsLog.LogRead(result);
                // The check at the top limits T to string or byte[], so the value already has type
                // T and ChangeType only passes it through object.
                return (T)Convert.ChangeType(result, typeof(T));
            }
            else // Read bytes
            {
                var result = buffer.Take(bytesReadThisRead).ToArray();

                _diagnosticsLog.LogRead(result);
                return (T)Convert.ChangeType(result, typeof(T));
            }
        }

        public override void Write(string data)
        {
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            try
            {
                _socket.Send(buffer);
                // Logging follows the send, so only writes that were sent successfully are
                // recorded.
                _diagnosticsLog.LogWrite(data);
            }
            catch (SocketException socketException)
            {
                if (socketException.SocketErrorCode == SocketError.ConnectionReset)
                {
                    throw new DeviceDisconnectException("Device disconnected", socketException);
                }
                throw;
            }
        }

        public override void Write(byte[] data)
        {
            // Unlike the string overload, this one does not translate socket errors into device
            // exceptions.
            _socket.Send(data);
            _diagnosticsLog.LogWrite(data);
        }

        protected override void RecoverMalformedBlockTransfer(float timeoutSeconds = 2)
        {
            ClearOutputQueueAndSynchronizeUsingOpc(timeoutSeconds);
        }

        private void ClearOutputQueueAndSynchronizeUsingOpc(float timeoutSeconds = 2)
        {
            byte[] oneNewline = new byte[] { 0x31, 0x0A }; // "1\n"
            bool firstNewlineReceived = false;
            int numberOfTimeouts = 0;
            // Reads until one receive returns exactly the bytes 1 and newline, and discards
            // everything before that. After the reply the loop keeps draining until a read times
            // out. Before the reply, one timeout is tolerated and a second one is rethrown. A
            // reply merged with other bytes in a single receive does not match.
            Write("*OPC?\n");
            while (true) // loop until OPC? is received
            {
                try
                {
                    byte[] buffer = Read<byte[]>(timeoutSeconds);

                    if (!oneNewline.SequenceEqual(buffer))
                    {
                        continue; // read some more
                    }
                    firstNewlineReceived = true;
                }
                catch (DeviceTimeoutException exception) // Timeout waiting for response
                {
                    // Each timeout is logged, so a long run of timeouts can trip the
                    // exception-rate limit and throw from here.
                    _diagnosticsLog.LogException(exception);

                    if (firstNewlineReceived)
                    {
                        break; // Return to normal operation
                    }

                    numberOfTimeouts++;
                    if (numberOfTimeouts > 1)
                    {
                        throw;
                    }
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only explicit disposal closes the socket; the finalizer path just marks the
                    // object as disposed.
                    _socket?.Close();
                    _socket?.Dispose();

                }

                // The flag is set on both paths, so repeated Dispose calls do nothing.
                disposedValue = true;
            }
        }

        ~ScpiTcpIpRawSocketTransport()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public override void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
