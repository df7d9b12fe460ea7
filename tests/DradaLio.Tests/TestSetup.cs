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
        /// DiagnosticsLog and FileSave write under ApplicationData, which on Linux follows
        /// XDG_CONFIG_HOME, and FileSave and LoggingSettings under Personal ($HOME/Documents, read
        /// only if it exists): point both at a temporary folder before anything touches them, as
        /// FileSave fixes its Documents paths at type initialization.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryApplicationData()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Environment.SetEnvironmentVariable("HOME", Folder);
            Directory.CreateDirectory(Path.Combine(Folder, "Documents"));
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Folder, true);
        }
    }
}
