using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// DiagnosticsLog is one process-wide instance whose exception count every test shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaLio.Tests
{
    internal static class TestSetup
    {
        public static readonly string Folder = Directory.CreateTempSubdirectory("DradaLio.Tests.").FullName;

        /// <summary>
        /// DiagnosticsLog writes under ApplicationData, which on Linux follows XDG_CONFIG_HOME: point
        /// it at a temporary folder before anything touches the log.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryApplicationData()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Folder, true);
        }
    }
}
