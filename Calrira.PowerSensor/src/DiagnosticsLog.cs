/*
 * Keeps one process-wide diagnostic record of SCPI traffic. Each logged read, write, status byte,
 * excess block data or exception becomes a DiagnosticEvent in a list capped at 512 entries, and
 * reads and writes also update operation and byte counters. Each exception is checked against a
 * rate limit; when it trips, the record is serialized to JSON in a timestamped file, the counters
 * and list are cleared, and ExceptionRateExcessiveException is thrown naming that file.
 */
using Calrira.PowerSensor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calrira.PowerSensor
{
    /// <summary>
    /// Drops its oldest item to make room: with a maximum of 3 holding a, b, c, adding d removes a
    /// first. The bound holds only for calls made through a BoundedList reference, because Add
    /// hides List.Add rather than overriding it, and Insert or AddRange are not limited.
    /// </summary>
    public class BoundedList<T> : List<T>
    {
        protected int MaximumCount { get; }

        public BoundedList(int MaximumCount)
        {
            this.MaximumCount = MaximumCount;
        }

        public new void Add(T item)
        {
            if (Count >= MaximumCount)
            {
                RemoveAt(0);
            }
            base.Add(item);
        }
    }

    public sealed class DiagnosticsLog
    {
        public class RecordedException : Exception
        {
            public RecordedException() { }
            public RecordedException(string message) : base(message) { }
            public RecordedException(string message, Exception innerException) : base(message, innerException) { }
            public RecordedException(Exception innerException)
                : base($"Unexpected exception was recorded in {Instance.ErrorLogFilePath}", innerException)
            {
            }
        }

        public class ExceptionRateExcessiveException : Exception
        {
            public ExceptionRateExcessiveException() { }
            public ExceptionRateExcessiveException(string message) : base(message) { }
            public ExceptionRateExcessiveException(string message, Exception innerException) : base(message, innerException) { }
            public ExceptionRateExcessiveException(Exception innerException)
                : base($"Too many exceptions to continue.  See error log here: {Instance.ErrorLogFilePath}.", innerException)
            {
            }
        }

        public class WriteString
        {
            public string Data { get; set; }

            public WriteString(string data)
            {
                Data = data;
            }
        }

        public class WriteByteArray
        {
            /// <summary>
            /// Json.NET writes this byte array as a base64 string under the name Base64, next to
            /// the computed Hex view.
            /// </summary>
            [JsonProperty("Base64")]
            public byte[] Data { get; set; }

            public string Hex => "[" + Data.ToHexString() + "]";

            public WriteByteArray(byte[] data)
            {
                Data = data;
            }
        }

        public class ReadString
        {
            public string Data { get; set; }

            public ReadString(string data)
            {
                Data = data;
            }
        }

        public class ReadByteArray
        {
            [JsonProperty("Base64")]
            public byte[] Data { get; set; }

            public string Hex => "[" + Data.ToHexString() + "]";

            public ReadByteArray(byte[] data)
            {
                Data = data;
            }
        }

        public class ReadStatusByteEvent
        {
            public short Data { get; set; }

            public ReadStatusByteEvent(short data)
            {
                Data = data;
            }
        }

        public class BlockDataExcessData
        {
            public byte[] Data { get; set; }

            public BlockDataExcessData(byte[] data)
            {
                Data = data;
            }
        }

        /// <summary>
        /// Lazy in its default mode creates the instance once even under concurrent first access;
        /// with the private constructor, Instance is the only way to obtain it.
        /// </summary>
        private static readonly Lazy<DiagnosticsLog> lazy = new Lazy<DiagnosticsLog>(() => new DiagnosticsLog());

        /// <summary>
        /// ToString serializes these public fields along with ErrorLogFilePath, so together they
        /// make up the content of the error log file.
        /// </summary>
        public BoundedList<DiagnosticEvent> DiagnosticLog;
        public int ReadOperationCount;
        public int WriteOperationCount;
        public int ReadByteCount;
        public int WriteByteCount;
        public DateTime SessionStartDateTime;

        public static DiagnosticsLog Instance => lazy.Value;

        private DiagnosticsLog()
        {
            Console.WriteLine("Construct the DiagnosticLog");
            InitializeDiagnostics();
        }

        public void WriteSomething()
        {
            Console.WriteLine("Write something.");
        }

        public string ErrorLogFilePath { get; private set; }

        public int DiagnosticLogExceptionCount()
        {
            return DiagnosticLog.Where(e => e.Content is Exception).Count();
        }

        public TimeSpan DiagnosticLogExceptionTimeSpan()
        {
            var exceptions = DiagnosticLog.Where(e => e.Content is Exception);
            // Measures from the oldest to the newest retained exception, not over a sliding
            // window: one exception from an hour ago plus 20 recent ones spans an hour.
            // IsExceptionRateExcessive calls this only after finding more than 20 exceptions,
            // because && skips it otherwise, so First and Last always have items.
            return exceptions.Last().DateTime - exceptions.First().DateTime;
        }

        // Initializes Diagnostics Logger
        private void InitializeDiagnostics()
        {
            // initialize the diagnostics log, read/write counts, byte counts, and session start time
            DiagnosticLog = new BoundedList<DiagnosticEvent>(512);
            SessionStartDateTime = DateTime.Now;
            ReadOperationCount = 0;
            WriteOperationCount = 0;
            ReadByteCount = 0;
            WriteByteCount = 0;
        }

        // Logs a write operation using a string argument
        public void LogWrite(string data)
        {
            // Add the event to the write log
            DiagnosticLog.Add(new DiagnosticEvent(new WriteString(data)));
            WriteOperationCount++;
            // Adds the string's character count, which equals the bytes sent because the transport
            // encodes strings as ASCII.
            WriteByteCount += data.Length;
        }

        // Logs a write operation using a byte array argument
        public void LogWrite(byte[] data)
        {
            // Add the event to the write log
            DiagnosticLog.Add(new DiagnosticEvent(new WriteByteArray(data)));
            WriteOperationCount++;
            WriteByteCount += data.Length;
        }

        // logs a read operation using a string argument
        public void LogRead(string data)
        {
            // Add the event to the read log
            DiagnosticLog.Add(new DiagnosticEvent(new ReadString(data)));
            ReadOperationCount++;
            ReadByteCount += data.Length;
        }

        // logs a read operation using a byte array argument
        public void LogRead(byte[] data)
        {
            // Add the event to the read log
            DiagnosticLog.Add(new DiagnosticEvent(new ReadByteArray(data)));
            ReadOperationCount++;
            ReadByteCount += data.Length;
        }

        public void LogReadStatusByte(short data)
        {
            DiagnosticLog.Add(new DiagnosticEvent(new ReadStatusByteEvent(data)));
        }

        public void LogBlockDataExcessData(byte[] data)
        {
            DiagnosticLog.Add(new DiagnosticEvent(new BlockDataExcessData(data)));
        }

        // used to log an exception
        public bool LogException(Exception exception)
        {
            // The exception is added before the rate check so that it counts toward the limit: a
            // 21st exception within one minute of the oldest retained one trips the limit, while
            // 21 spread over 90 seconds do not.
            DiagnosticLog.Add(new DiagnosticEvent(exception));

            // Assess exception rate
            if (IsExceptionRateExcessive())
            {
                // The file is written first so that ErrorLogFilePath is set when the exception's
                // constructor reads it into its message; the reset inside also clears the
                // exceptions, so counting starts over after the throw.
                WriteDiagnosticsToErrorLog();
                throw new ExceptionRateExcessiveException(exception);
            }

            // Every path that does not throw returns false; ReadBlock uses this call as an
            // exception filter, so the filter only logs and matching continues to the next catch
            // clause.
            return false;
        }

        // Assess excessive exceptions
        private bool IsExceptionRateExcessive()
        {
            // more than 20 exceptions within a minute means the connection is considered dead
            return (DiagnosticLogExceptionCount() > 20)
                && DiagnosticLogExceptionTimeSpan().TotalMinutes <= 1;
        }

        // gets the path to the error log file
        private string GetErrorLogPath()
        {
            // Creates the folder under the user's application data folder if it is missing; the
            // file name is a local timestamp with one-second resolution followed by
            // _Diagnostics.txt.
            string savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"VelnoRia\DradaLio\Diagnostics");
            Directory.CreateDirectory(savePath);
            string fileName = DateTime.Now.ToString("yyyyMMddTHHmmss") + "_Diagnostics.txt";
            return Path.Combine(savePath, fileName);
        }

        public void WriteDiagnosticsToErrorLog()
        {
            ErrorLogFilePath = GetErrorLogPath();
            using (var outputFile = new StreamWriter(ErrorLogFilePath))
            {
                WriteDiagnostics(outputFile);
            }
            // Resetting after the write leaves the file as the only copy of these events;
            // SessionStartDateTime is kept.
            ResetDiagnostics();
        }

        public void WriteDiagnostics(StreamWriter outputFile)
        {
            outputFile.WriteLine(ToString());
        }

        // resets the diagnostic event log
        public void ResetDiagnostics()
        {
            DiagnosticLog.Clear();
            ReadOperationCount = 0;
            WriteOperationCount = 0;
            ReadByteCount = 0;
            WriteByteCount = 0;
        }

        // cleans up diagnostics tools
        private void DisposeDiagnostics()
        {
            DiagnosticLog.Clear();
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return ToString();
        }

        public override string ToString()
        {
            // Serializes the public fields and properties as indented JSON, including every
            // retained event and its content.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
