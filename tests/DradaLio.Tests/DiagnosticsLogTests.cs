/*
 * Checks that DiagnosticsLog counts logged exceptions and trips on the twenty-first since a reset:
 * it writes an error log under the test folder, throws with that log's path, and clears its count.
 */
using System;
using System.IO;
using Calrira.PowerSensor;
using Xunit;

namespace DradaLio.Tests
{
    public class DiagnosticsLogTests
    {
        [Fact]
        public void ExceptionRateTripWritesErrorLogAndThrows()
        {
            Assert.StartsWith(TestSetup.Folder, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            var log = DiagnosticsLog.Instance;
            // The log is one shared instance that other tests also write to, so it is reset before
            // the count starts.
            log.ResetDiagnostics();
            for (int i = 0; i < 20; i++)
                Assert.False(log.LogException(new TimeoutException($"timeout {i}")));

            var tripped = Assert.Throws<DiagnosticsLog.ExceptionRateExcessiveException>(() => log.LogException(new TimeoutException("timeout 20")));

            Assert.StartsWith(TestSetup.Folder, log.ErrorLogFilePath);
            Assert.Contains(log.ErrorLogFilePath, tripped.Message);
            Assert.Contains("timeout 20", File.ReadAllText(log.ErrorLogFilePath));
            Assert.Equal(0, log.DiagnosticLogExceptionCount());
        }
    }
}
