/*
 * Base class for SCPI transports. Subclasses supply raw reads, writes and recovery, and this class
 * builds block reads and a synchronization check on top of them. ReadBlock parses a
 * definite-length block with ScpiBlockData, keeps reading until the payload is complete, and
 * recovers the stream when the block is malformed or followed by extra bytes.
 * UnexpectedEndOfDataException carries the partial block.
 */
using Newtonsoft.Json;
using System;
using System.Threading;

namespace Calrira.PowerSensor
{
    public abstract class ScpiTransport
        : IScpiTransport, IDisposable, IFormattable
    {
        public class DeviceLockedException : Exception
        {
            public DeviceLockedException() : base("Device is locked.") { }
            public DeviceLockedException(string message) : base(message) { }
            public DeviceLockedException(string message, Exception innerException) : base(message, innerException) { }
        }

        public class DeviceNotFoundException : Exception
        {
            public DeviceNotFoundException() : base("Device not found.") { }
            public DeviceNotFoundException(string message) : base(message) { }
            public DeviceNotFoundException(string message, Exception innerException) : base(message, innerException) { }
        }

        public class DeviceConfigurationException : Exception
        {
            public DeviceConfigurationException() : base("Error configuring device connection.") { }
            public DeviceConfigurationException(string message) : base(message) { }
            public DeviceConfigurationException(string message, Exception innerException) : base(message, innerException) { }
        }

        public class DeviceDisconnectException : Exception
        {
            public DeviceDisconnectException() : base("Device disconnected.") { }
            public DeviceDisconnectException(string message) : base(message) { }
            public DeviceDisconnectException(string message, Exception innerException) : base(message, innerException) { }
        }

        public class DeviceTimeoutException : Exception
        {
            public DeviceTimeoutException() : base("Device timeout.") { }
            public DeviceTimeoutException(string message) : base(message) { }
            public DeviceTimeoutException(string message, Exception innerException) : base(message, innerException) { }
        }

        public class UnexpectedEndOfDataException : Exception
        {
            public ScpiBlockData BlockData { get; set; }

            public UnexpectedEndOfDataException(string message, ScpiBlockData data) : base(message)
            { BlockData = data; }

            public UnexpectedEndOfDataException(string message, ScpiBlockData data, Exception innerException) : base(message, innerException)
            { BlockData = data; }
        }

        public enum StatusByteFlags : short
        {
            MeasurementAvailableCondition = 0x01,
            MeasurementAvailableEvent = 0x02,
            Error = 0x04,
            Questionable = 0x08,
            MessageAvailable = 0x10,
            EventStatusRegister = 0x20,
            RequestingService = 0x40,
            /// <summary>
            /// RequestingService and MasterStatusSummary share the value 0x40, so they are two
            /// names for one bit.
            /// </summary>
            MasterStatusSummary = 0x40,
            OperationalStatus = 0x80
        }

        public abstract void Initialize(float timeoutSeconds = 8);
        public abstract void Dispose();
        public abstract T Query<T>(string command, float timeoutSeconds = 2);
        public abstract T Read<T>(float timeoutSeconds = 2);
        public abstract void Write(string data);
        public abstract void Write(byte[] data);
        protected abstract void RecoverMalformedBlockTransfer(float timeoutSeconds = 2);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return ToString();
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        // waits for a complete block of data and returns only block data payload
        public byte[] ReadBlock(float timeoutSeconds = 2)
        {
            // This first read is outside the try, so a timeout here reaches the caller as
            // DeviceTimeoutException without being logged or wrapped.
            byte[] buffer = Read<byte[]>(timeoutSeconds);

            try
            {
                ScpiBlockData blockDataReceived = ScpiBlockData.FromBuffer(buffer);

                try
                {
                    // For example, a first chunk of "#210" plus four payload bytes leaves 6 to
                    // read; further chunks are appended until that count reaches zero and the
                    // terminator lands in Tail.
                    while (blockDataReceived.BytesToRead > 0)
                    {
                        buffer = Read<byte[]>(timeoutSeconds);
                        blockDataReceived.AppendPayload(buffer);
                    }

                    // Tail holds the terminator and anything after it. More than one byte means
                    // extra data arrived, so it is logged and recovery runs with its default
                    // timeout rather than timeoutSeconds, while the payload is still returned.
                    if (blockDataReceived.Tail.Length > 1)
                    {
                        DiagnosticsLog.Instance.LogBlockDataExcessData(blockDataReceived.Tail);
                        RecoverMalformedBlockTransfer();
                    }
                    return blockDataReceived.Payload;
                }
                catch (DeviceTimeoutException exception)
                {
                    DiagnosticsLog.Instance.LogException(exception);
                    // The partial block travels with the exception; the outer filter logs this
                    // exception again before it propagates.
                    throw new UnexpectedEndOfDataException("Timeout", blockDataReceived, exception);
                }
            }
            catch (Exception exception) when (DiagnosticsLog.Instance.LogException(exception))
            {
            }
            catch (ScpiBlockData.InvalidFormatException)
            {
                // The filter above only logs, because LogException returns false when it does not
                // throw. Format errors then reach this clause, which resynchronizes the stream and
                // returns null instead of throwing.
                RecoverMalformedBlockTransfer();
                return null;
            }
            return null;
        }

        public bool IsSynchronized()
        {
            byte[] byte1 = new byte[1];
            new Random().NextBytes(byte1);
            // Builds a small definite-length block: random byte 7 gives "#13007", a one-digit
            // length field that declares three payload characters.
            string testByteString = $"#13{byte1[0]:d3}";

            Write($"DIAG:ECHO {testByteString}\n");
            string result = Query<string>($"DIAG:ECHO?\n");

            // Trailing newlines are trimmed before comparing, and the connection counts as
            // synchronized only on an exact echo, so any other queued data read first makes this
            // return false.
            return testByteString.Equals(result.TrimEnd('\n'));
        }
    }
}
