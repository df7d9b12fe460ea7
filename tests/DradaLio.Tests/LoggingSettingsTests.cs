using System;
using System.IO;
using DradaLio.Shared.Files;
using DradaLio.Shared.Views;
using Xunit;

namespace DradaLio.Tests
{
    /// <summary>
    /// The settings file lies in FileSave.AppDataBPVDir, in the temporary folder TestSetup sets up.
    /// </summary>
    public class LoggingSettingsTests
    {
        private static void Save(int value, int units, int rateType, string path)
        {
            LoggingSettings.logIntervalValue = value;
            LoggingSettings.logIntervalUnits = units;
            LoggingSettings.logRateType = rateType;
            LoggingSettings.logfilePath = path;
            LoggingSettings.SaveLogConfig();
            LoggingSettings.logIntervalValue = LoggingSettings.logIntervalUnits = LoggingSettings.logRateType = -1;
            LoggingSettings.logfilePath = null;
        }

        [Fact]
        public void LogConfigIsSavedAndReadBackWithIntervalInMs()
        {
            Save(5, 2, 0, TestSetup.Folder);

            LoggingSettings.ReadLogConfigFile();

            Assert.Equal((5, 2, 0, TestSetup.Folder), (LoggingSettings.logIntervalValue, LoggingSettings.logIntervalUnits,
                LoggingSettings.logRateType, LoggingSettings.logfilePath));
            Assert.Equal(5 * 60000, LoggingSettings.logIntervalValueMs);
        }

        /// <summary>
        /// Units: 0 = ms, 1 = s, 2 = min, 3 = h; any other unit is taken as s. A bad rate type
        /// falls back to 1, a missing folder to Documents.
        /// </summary>
        [Theory]
        [InlineData(0, 5, 10, 10)]
        [InlineData(1, 0, 1, 1000)]
        [InlineData(2, 2000, 1440, 1440 * 60000)]
        [InlineData(3, 30, 24, 24 * 3600000)]
        [InlineData(7, 20000, 9999, 9999 * 1000)]
        public void ReadLogConfigFileClampsIntervalToItsUnit(int units, int value, int clamped, int ms)
        {
            Save(value, units, 5, Path.Combine(TestSetup.Folder, "missing"));

            LoggingSettings.ReadLogConfigFile();

            Assert.Equal((clamped, ms), (LoggingSettings.logIntervalValue, LoggingSettings.logIntervalValueMs));
            Assert.Equal(1, LoggingSettings.logRateType);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), LoggingSettings.logfilePath);
        }

        /// <summary>
        /// A save cut short, or a file holding JSON null, leaves the default interval of 10 s.
        /// </summary>
        [Theory]
        [InlineData("{\"revision\": \"1.0.0\", \"LogConfiguration\": { \"logIntervalValue\": 5")]
        [InlineData("null")]
        public void ReadLogConfigFileKeepsDefaultsForABadFile(string text)
        {
            Save(5, 2, 1, TestSetup.Folder);
            File.WriteAllText(Path.Combine(FileSave.AppDataBPVDir, "BPVSettings.json"), text);

            LoggingSettings.ReadLogConfigFile();

            Assert.Equal((10, 10000), (LoggingSettings.logIntervalValue, LoggingSettings.logIntervalValueMs));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), LoggingSettings.logfilePath);
        }
    }
}
