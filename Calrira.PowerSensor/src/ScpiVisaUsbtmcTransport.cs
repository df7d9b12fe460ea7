/*
 * Carries SCPI traffic to a USB instrument over a VISA message-based session, either opened here
 * from a resource name (and then owned and disposed here) or supplied by the caller. Writes and
 * reads go through the session's raw I/O, every transfer is recorded in the diagnostics log, and
 * VISA errors are mapped to device timeout, disconnect or recorded exceptions. Read retries
 * timed-out reads while the status byte says a message is waiting. The status byte poll shortens
 * the session timeout to 20 ms per attempt and restores it afterwards. Initialization and
 * block-transfer recovery both resynchronize by sending *OPC? and draining the output queue until
 * the '1\n' reply arrives and no message remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Ivi.Visa;
using System.Threading;
using System.Linq;
using static Calrira.PowerSensor.ScpiTransport;

namespace Calrira.PowerSensor
{
    public class ScpiVisaUsbtmcTransport : ScpiTransport
    {
        private readonly DiagnosticsLog _diagnosticsLog;
        private readonly IMessageBasedSession _session;
        /// <summary>
        /// True only when the string constructor opened the session; Dispose closes the session
        /// only in that case and leaves a caller-supplied session to its owner.
        /// </summary>
        private readonly bool _isSessionOwned;
        /// <summary>
        /// Cached copy of the session timeout, seeded from the session in both constructors, so
        /// SetTimeout can skip reassigning a value that has not changed.
        /// </summary>
        private int _timeoutMilliseconds;
        private bool disposedValue = false;

        public static IEnumerable<string> Devices()
        {
            try
            {
                // VISA search pattern for USB instrument resources with the vendor field fixed and
                // any product and serial.
                return GlobalResourceManager.Find("USB0::0x1422::0x?*::?*::INSTR");
            }
            catch (Exception e)
            {
                // Any failure in the search is logged and turned into an empty list, so callers
                // see no devices rather than an exception.
                DiagnosticsLog.Instance.LogException(e);
                return new List<string>();
            }
        }

        public ScpiVisaUsbtmcTransport(string visaResourceName)
        {
            try
            {
                _diagnosticsLog = DiagnosticsLog.Instance;
                _session = GlobalResourceManager.Open(visaResourceName) as IMessageBasedSession;
                _isSessionOwned = true;
                _timeoutMilliseconds = _session.TimeoutMilliseconds;
            }
            catch (NativeVisaException e) when (e.ErrorCode == (int)VisaStatusCode.ErrorResourceLocked)
            {
                // A resource held locked elsewhere surfaces as ErrorResourceLocked and is rethrown
                // as DeviceLockedException.
                throw new DeviceLockedException($"Device {visaResourceName} is locked.", e);
            }
        }

        public ScpiVisaUsbtmcTransport(IMessageBasedSession session)
        {
            _diagnosticsLog = DiagnosticsLog.Instance;
            _session = session;
            _isSessionOwned = false;
            _timeoutMilliseconds = _session.TimeoutMilliseconds;
        }

        public override void Initialize(float timeoutSeconds = 8f)
        {
            ClearOutputQueueAndSynchronizeUsingOpc(timeoutSeconds);
        }

        private void SetTimeout(float timeoutSeconds)
        {
            // Seconds are truncated to whole milliseconds: 2f gives 2000 ms and 0 gives a zero
            // timeout, which ClearOutputQueueUsingTimeout relies on.
            int timeoutMilliseconds = (int)(timeoutSeconds * 1000);
            if (_timeoutMilliseconds != timeoutMilliseconds)
            {
                _session.TimeoutMilliseconds = timeoutMilliseconds;
                _timeoutMilliseconds = timeoutMilliseconds;
            }
        }

        public override T Query<T>(string command, float timeoutSeconds = 2f)
        {
            // The write runs under whatever session timeout was last set; only the read uses
            // timeoutSeconds.
            Write(command);
            return Read<T>(timeoutSeconds);
        }

        protected T ReadRaw<T>(float timeoutSeconds = 2f)
        {
            // The reply is returned either as raw bytes or decoded as ASCII, so no other type can
            // be produced.
            if (typeof(T) != typeof(string) && typeof(T) != typeof(byte[]))
                throw new InvalidOperationException("T must be of type byte[] or string");

            SetTimeout(timeoutSeconds);
            try
            {
                byte[] buffer = _session.RawIO.Read();

                if (typeof(T) == typeof(string))
                {
                    String ASCIIoutput = System.Text.Encoding.ASCII.GetString(buffer);
                    _diagnosticsLog.LogRead(ASCIIoutput);
                    return (T)Convert.ChangeType(ASCIIoutput, typeof(T));
                }
                else
                {
                    _diagnosticsLog.LogRead(buffer);
                    return (T)Convert.ChangeType(buffer, typeof(T));
                }
            }
            catch (IOTimeoutException e)
            {
                throw new DeviceTimeoutException("Device timeout", e);
            }
        }
        public override T Read<T>(float timeoutSeconds = 2f)
        {
            // Counts attempts that timed out; a timeout propagates only when count exceeds 1 and
            // no message is waiting, so at the earliest on the third attempt (count 0, 1, then 2).
            int count = 0;
            while (true)
            {
                try
                {
                    // The first filter logs every exception; when LogException returns true the
                    // empty handler swallows it and the loop retries, and only when it returns
                    // false do the handlers below run.
                    return ReadRaw<T>(timeoutSeconds);
                }
                catch (Exception e) when (_diagnosticsLog.LogException(e))
                {
                }
                catch (DeviceTimeoutException)
                {
                    // A timeout on a USB session that no longer reports connected becomes a
                    // disconnect instead of a retry.
                    if (_session is IUsbSession usbSession)
                    {
                        if (!usbSession.IsConnected())
                            throw new DeviceDisconnectException();
                    }

                    // While the status byte shows MessageAvailable the read is retried with no
                    // limit, because a reply is still queued.
                    if ((ReadStatusByte() & (short)StatusByteFlags.MessageAvailable) == 0 && count > 1)
                        throw;
                }
                catch (NativeVisaException e) when (e.ErrorCode == (int)VisaStatusCode.ErrorSystemError)
                {
                    throw new DeviceDisconnectException();
                }
                catch (Exception e)
                {
                    // Any other failure writes the diagnostics to the error log and is wrapped in
                    // RecordedException.
                    _diagnosticsLog.WriteDiagnosticsToErrorLog();
                    throw new DiagnosticsLog.RecordedException(e);
                }
                count += 1;
            }
        }

        public override void Write(string data)
        {
            try
            {
                _session.RawIO.Write(data);
                // Logged only after the write succeeds, so a failed write is never recorded as
                // sent.
                LogWrite(data);
            }
            catch (Exception e) when (_diagnosticsLog.LogException(e))
            {
            }
            catch (NativeVisaException e) when (e.ErrorCode == (int)VisaStatusCode.ErrorSystemError)
            {
                throw new DeviceDisconnectException();
            }
            catch (IOTimeoutException e)
            {
                // On a write timeout the connection is checked first, so an unplugged device
                // yields DeviceDisconnectException rather than a recorded timeout.
                if (_session is IUsbSession usbSession)
                {
                    if (!usbSession.IsConnected())
                        throw new DeviceDisconnectException();
                }

                _diagnosticsLog.WriteDiagnosticsToErrorLog();
                throw new DiagnosticsLog.RecordedException(e);
            }
            catch (Exception e)
            {
                _diagnosticsLog.WriteDiagnosticsToErrorLog();
                throw new DiagnosticsLog.RecordedException(e);
            }

        }
        private void LogWrite(string data)
        {
            _diagnosticsLog.LogWrite(data);
        }

        public override void Write(byte[] data)
        {
            try
            {
                // Same error mapping as Write(string), applied to a binary payload.
                _session.RawIO.Write(data);
                LogWrite(data);
            }
            catch (Exception e) when (_diagnosticsLog.LogException(e))
            {
            }
            catch (NativeVisaException e) when (e.ErrorCode == (int)VisaStatusCode.ErrorSystemError)
            {
                throw new DeviceDisconnectException();
            }
            catch (IOTimeoutException e)
            {
                if (_session is IUsbSession usbSession)
                {
                    if (!usbSession.IsConnected())
                        throw new DeviceDisconnectException();
                }

                _diagnosticsLog.WriteDiagnosticsToErrorLog();
                throw new DiagnosticsLog.RecordedException(e);
            }
            catch (Exception e)
            {
                _diagnosticsLog.WriteDiagnosticsToErrorLog();
                throw new DiagnosticsLog.RecordedException(e);
            }
        }
        public void LogWrite(byte[] data)
        {
            _diagnosticsLog.LogWrite(data);
        }

        public short ReadStatusByte(float timeoutSeconds = 0.5f)
        {
            // The original timeout is taken from the session itself and restored in finally, so
            // the _timeoutMilliseconds cache stays accurate.
            int originalTimeoutMsec = _session.TimeoutMilliseconds;
            // Each poll waits at most 20 ms, and polls repeat until one succeeds or the total time
            // exceeds timeoutSeconds (0.5 s by default).
            _session.TimeoutMilliseconds = 20;
            var timeoutStopwatch = new Stopwatch();
            timeoutStopwatch.Start();
            try
            {
                while (true)
                {
                    try
                    {
                        var statusByte = (short)_session.ReadStatusByte();
                        LogReadStatusByte(statusByte);
                        return statusByte;
                    }
                    catch (Exception e) when (_diagnosticsLog.LogException(e))
                    {
                    }
                    catch (NativeVisaException e) when (e.ErrorCode == (int)VisaStatusCode.ErrorInvalidParameter)
                    {
                        throw new DeviceDisconnectException("InvalidParameter on ReadStatusByte", e);
                    }
                    catch (NativeVisaException e) when (e.ErrorCode == (int)VisaStatusCode.ErrorSystemError)
                    {
                        throw new DeviceDisconnectException("SystemError on ReadStatusByte", e);
                    }
                    catch (Exception e) when (e is IOTimeoutException || e is NativeVisaException { ErrorCode: (int)VisaStatusCode.ErrorTimeout })
                    {
                        // Both IOTimeoutException and a NativeVisaException carrying ErrorTimeout
                        // count as a poll timeout and are retried until the deadline passes.
                        if (timeoutStopwatch.Elapsed.TotalSeconds > timeoutSeconds)
                            throw new DeviceTimeoutException($"Timeout on ReadStatusByte after {timeoutStopwatch.Elapsed.TotalSeconds} seconds", e);
                    }
                    catch (Exception e)
                    {
                        _diagnosticsLog.WriteDiagnosticsToErrorLog();
                        throw new DiagnosticsLog.RecordedException(e);
                    }
                }
            }
            finally
            {
                _session.TimeoutMilliseconds = originalTimeoutMsec;
            }
        }

        public void LogReadStatusByte(short statusByte)
        {
            _diagnosticsLog.LogReadStatusByte(statusByte);
        }

        private void ClearOutputQueueUsingStatusByte()
        {
            // Drains the output queue by reading while the status byte reports MessageAvailable; a
            // read timeout is logged and the loop polls again.
            while (true)
            {
                try
                {
                    if ((ReadStatusByte() & (short)StatusByteFlags.MessageAvailable) == 0)
                        break;

                    var buffer = Read<byte[]>();
                    _diagnosticsLog.LogRead(buffer);
                }
                catch (IOTimeoutException e)
                {
                    _diagnosticsLog.LogException(e);
                }
            }

        }

        protected override void RecoverMalformedBlockTransfer(float timeoutSeconds = 2f)
        {
            // Recovery uses the same *OPC? resynchronization as Initialize, discarding whatever
            // remains in the output queue.
            ClearOutputQueueAndSynchronizeUsingOpc(timeoutSeconds);
        }

        private void ClearOutputQueueUsingTimeout()
        {
            try
            {
                while (true)
                {
                    // Reads with a zero timeout until one times out; that DeviceTimeoutException
                    // is the normal exit and is only logged.
                    var buffer = ReadRaw<byte[]>(0);
                    _diagnosticsLog.LogRead(buffer);
                }
            }
            catch (DeviceTimeoutException e)
            {
                _diagnosticsLog.LogException(e);
            }
        }

        private void ClearOutputQueueAndSynchronizeUsingOpc(float timeoutSeconds = 2f)
        {
            // The expected response to *OPC? is '1\n'.
            var opcResponse = new byte[] { 0x31, 0x0A };
            var statusByteMask = (short)StatusByteFlags.MessageAvailable;
            bool foundResponse = false;
            int count = 0;

            // The query is written before the timeout is applied, so only the draining reads use
            // timeoutSeconds.
            Write("*OPC?\n");
            SetTimeout(timeoutSeconds);

            while (true)
            {
                try
                {
                    // Drain data until we see '1\n'
                    var buffer = _session.RawIO.Read();
                    _diagnosticsLog.LogRead(buffer);
                    // Any other reply comes from an earlier command and is discarded; the status
                    // byte check is skipped until '1\n' has been seen.
                    if (!opcResponse.SequenceEqual(buffer))
                        continue;

                    foundResponse = true;
                }
                catch (IOTimeoutException e)
                {
                    _diagnosticsLog.LogException(e);
                    // A timeout after the reply has arrived means nothing more is coming, so
                    // synchronization is complete.
                    if (foundResponse)
                        break;

                    // Without the reply, the first timeout falls through to the status check and
                    // the loop reads again; the second timeout rethrows.
                    count++;
                    if (count > 1)
                        throw;
                }

                Thread.Sleep(10);
                // Wait until no more output is available in the status byte
                try
                {
                    // The loop exits only once the reply has been seen and MessageAvailable is
                    // clear; if more data is queued, it keeps reading and discarding.
                    if ((ReadStatusByte() & statusByteMask) == 0)
                    {
                        if (foundResponse)
                            break;
                    }
                }
                catch (NativeVisaException e)
                {
                    _diagnosticsLog.LogException(e);
                    // InvalidParameter and SystemError become disconnects; any other VISA error is
                    // recorded and wrapped.
                    if (e.ErrorCode == (int)VisaStatusCode.ErrorInvalidParameter)
                        throw new DeviceDisconnectException("InvalidParameter on ReadStatusByte", e);
                    else if (e.ErrorCode == (int)VisaStatusCode.ErrorSystemError)
                        throw new DeviceDisconnectException("SystemError on ReadStatusByte", e);
                    else
                    {
                        _diagnosticsLog.WriteDiagnosticsToErrorLog();
                        throw new DiagnosticsLog.RecordedException($"Unexpected exception was recorded in {_diagnosticsLog.ErrorLogFilePath}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike ClearOutputQueueAndSynchronizeUsingOpc, a timeout before the reply is rethrown at
        /// once, and any timeout after it counts as success.
        /// </summary>
        private void ClearOutputQueueAndSynchronizeUsingOpc_0(float timeoutSeconds = 2f)
        {
            // The expected response to *OPC? is '1\n'.
            var opcResponse = new byte[] { 0x31, 0x0A };
            var statusByteMask = (short)StatusByteFlags.MessageAvailable;
            bool foundResponse = false;

            Write("*OPC?\n");
            SetTimeout(timeoutSeconds);

            try
            {
                while (true)
                {
                    // Drain data until we see '1\n'
                    var buffer = _session.RawIO.Read();
                    _diagnosticsLog.LogRead(buffer);
                    if (!opcResponse.SequenceEqual(buffer))
                        continue;

                    foundResponse = true;
                    Thread.Sleep(10);
                    // Wait until no more output is available in the status byte
                    if ((ReadStatusByte() & statusByteMask) == 0)
                        break;
                }
            }
            catch (IOTimeoutException e)
            {
                _diagnosticsLog.LogException(e);
                if (foundResponse)
                    return;

                throw;
            }
        }
        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only Dispose() passes true; the finalizer path just marks the instance disposed
                // without touching the session.
                if (disposing)
                {
                    if (_isSessionOwned)
                        _session.Dispose();
                }

                // Set on both paths so that a second call does nothing.
                disposedValue = true;
            }
        }
        ~ScpiVisaUsbtmcTransport()
        {
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
