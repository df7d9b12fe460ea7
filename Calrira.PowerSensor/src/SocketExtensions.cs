using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Calrira.PowerSensor
{
    public static class SocketExtensions
    {
        /// <summary>
        /// Field order and types match the three 32-bit values Windows expects for the
        /// SIO_KEEPALIVE_VALS control code.
        /// </summary>
        struct TcpKeepAlive
        {
            public uint OnOff;                  // zero if off, nonzero if on
            public uint KeepAliveTime_ms;       // Idle time before sending keep alive (ms)
            public uint KeepAliveInterval_ms;   // Time between retries (ms)
        }

        /// <summary>
        /// Enables keep-alive: IdleLimit_ms = 10000 sends the first probe after 10 s idle, and
        /// later probes follow every KeepAliveInterval_ms until one is answered.
        /// </summary>
        public static void SetKeepAlive(this Socket socket, uint IdleLimit_ms, uint KeepAliveInterval_ms)
        {
            if (!OperatingSystem.IsWindows())
            {
                // IOControl(KeepAliveValues) is Windows only; the portable options take whole seconds.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, (int)Math.Max(1, IdleLimit_ms / 1000));
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, (int)Math.Max(1, KeepAliveInterval_ms / 1000));
                return;
            }
            TcpKeepAlive tcpKeepAlive = new TcpKeepAlive()
            {
                OnOff = 1,                                      // On
                KeepAliveTime_ms = IdleLimit_ms,                // Send keep-alive when connection is idle
                KeepAliveInterval_ms = KeepAliveInterval_ms     // If it fails, retry at this interval.
            };

            // Configure the socket with our keep alive settings.
            if (socket.IOControl(IOControlCode.KeepAliveValues, tcpKeepAlive.ToByteArray(), null) != 0)
            {
                // A nonzero IOControl result is treated as failure.
                var errorCode = Marshal.GetLastWin32Error();
                throw new ScpiTransport.DeviceConfigurationException($"Failed configuring KeepAlive on socket. IOControl failed with eror code {errorCode}");
            }
        }
    }
}
