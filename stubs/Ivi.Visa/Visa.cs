// Stand-in for the Ivi.Visa assembly (VISA.NET, the instrument I/O driver layer), which is not
// served here. Only the members the program calls. Which USB resources exist comes from the
// setting IVI_VISA_RESOURCES: "resource=host:port" pairs split by ';', each resource served by a
// sensor stand-in listening on this machine, for example
//   IVI_VISA_RESOURCES="USB0::0x1422::0x7100::1001::INSTR=127.0.0.1:5025"
// Each opened session carries the USBTMC messages over a TCP connection to that stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Ivi.Visa
{
    [Flags]
    public enum StatusByteFlags : short
    {
        User0 = 0x01,
        User1 = 0x02,
        User2 = 0x04,
        User3 = 0x08,
        MessageAvailable = 0x10,
        EventStatusRegister = 0x20,
        RequestingService = 0x40,
        User7 = 0x80
    }

    public enum VisaStatusCode
    {
        ErrorSystemError = unchecked((int)0xBFFF0000),
        ErrorResourceLocked = unchecked((int)0xBFFF000F),
        ErrorTimeout = unchecked((int)0xBFFF0015),
        ErrorInvalidParameter = unchecked((int)0xBFFF0078)
    }

    public class NativeVisaException : Exception
    {
        public int ErrorCode { get; }

        public NativeVisaException(VisaStatusCode code) : base($"VISA error {code}") { ErrorCode = (int)code; }
    }

    public class IOTimeoutException : Exception
    {
        public IOTimeoutException() : base("VISA I/O operation timed out.") { }
    }

    public interface IMessageBasedRawIO
    {
        byte[] Read();
        void Write(string data);
        void Write(byte[] data);
    }

    public interface IMessageBasedSession : IDisposable
    {
        string ResourceName { get; }
        int TimeoutMilliseconds { get; set; }
        IMessageBasedRawIO RawIO { get; }
        StatusByteFlags ReadStatusByte();
    }

    public interface IUsbSession : IMessageBasedSession
    {
    }

    public static class GlobalResourceManager
    {
        internal static Dictionary<string, string> Resources()
        {
            var resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (Environment.GetEnvironmentVariable("IVI_VISA_RESOURCES") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int split = pair.LastIndexOf('=');
                if (split > 0)
                    resources[pair.Substring(0, split).Trim()] = pair.Substring(split + 1).Trim();
            }
            return resources;
        }

        /// <summary>
        /// VISA search expression: '?' is any one character, '*' repeats the one before it.
        /// </summary>
        public static IEnumerable<string> Find(string pattern)
        {
            // Only '?' and '*' act as operators here. Any other character, such as '[' or '+', is
            // escaped and matched literally, unlike VISA, which treats those as pattern operators.
            var regex = new Regex("^" + string.Concat(pattern.Select(c => c == '?' ? "." : c == '*' ? "*" : Regex.Escape(c.ToString()))) + "$",
                RegexOptions.IgnoreCase);
            return Resources().Keys.Where(name => regex.IsMatch(name)).ToList();
        }

        public static IMessageBasedSession Open(string resourceName)
        {
            // A name that is not listed gives ErrorInvalidParameter in this stub, whereas VISA
            // reports a missing resource with its own not-found error.
            if (!Resources().TryGetValue(resourceName, out string address))
                throw new NativeVisaException(VisaStatusCode.ErrorInvalidParameter);
            int split = address.LastIndexOf(':');
            try
            {
                return new UsbSession(resourceName, address.Substring(0, split), int.Parse(address.Substring(split + 1)));
            }
            catch (SocketException)
            {
                throw new NativeVisaException(VisaStatusCode.ErrorSystemError);
            }
        }
    }

    internal class UsbSession : IUsbSession, IMessageBasedRawIO
    {
        private readonly string _resourceName;
        private readonly TcpClient _client;
        private readonly List<byte> _received = new List<byte>();
        private bool _gone;

        public UsbSession(string resourceName, string host, int port)
        {
            _resourceName = resourceName;
            _client = new TcpClient(host, port) { NoDelay = true };
            TimeoutMilliseconds = 2000;
        }

        public string ResourceName => _gone ? throw new NativeVisaException(VisaStatusCode.ErrorInvalidParameter) : _resourceName;

        public int TimeoutMilliseconds { get; set; }

        public IMessageBasedRawIO RawIO => this;

        public StatusByteFlags ReadStatusByte()
        {
            if (_gone)
                throw new NativeVisaException(VisaStatusCode.ErrorSystemError);
            // Only MessageAvailable is ever set, from bytes already buffered or waiting on the
            // socket, unlike VISA, which reads the device's whole status byte.
            return _received.Count > 0 || _client.Available > 0 ? StatusByteFlags.MessageAvailable : 0;
        }

        public void Write(string data) => Write(Encoding.ASCII.GetBytes(data));

        public void Write(byte[] data)
        {
            try
            {
                _client.Client.Send(data);
            }
            catch (SocketException)
            {
                _gone = true;
                throw new NativeVisaException(VisaStatusCode.ErrorSystemError);
            }
        }

        /// <summary>
        /// One whole message: a definite-length block with its terminator, or text up to '\n'.
        /// </summary>
        public byte[] Read()
        {
            var buffer = new byte[4096];
            int length;
            while ((length = MessageLength()) == 0)
            {
                _client.Client.ReceiveTimeout = Math.Max(1, TimeoutMilliseconds);
                int count;
                try
                {
                    count = _client.Client.Receive(buffer);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    throw new IOTimeoutException();
                }
                catch (SocketException)
                {
                    count = 0;
                }
                if (count == 0)
                {
                    _gone = true;
                    throw new NativeVisaException(VisaStatusCode.ErrorSystemError);
                }
                _received.AddRange(buffer.Take(count));
            }
            var message = _received.Take(length).ToArray();
            _received.RemoveRange(0, length);
            return message;
        }

        private int MessageLength()
        {
            if (_received.Count > 1 && _received[0] == '#' && char.IsDigit((char)_received[1]))
            {
                int digits = _received[1] - '0';
                if (_received.Count < 2 + digits)
                    return 0;
                int total = 2 + digits + int.Parse(Encoding.ASCII.GetString(_received.Skip(2).Take(digits).ToArray())) + 1;
                return _received.Count >= total ? total : 0;
            }
            return _received.IndexOf((byte)'\n') + 1;
        }

        public void Dispose() => _client.Dispose();
    }
}
