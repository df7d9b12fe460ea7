using System.IO;
using DradaLio.Shared.Files;
using DradaLio.Shared.Views;
using Xunit;

namespace DradaLio.Tests
{
    public class LoggingSettingsTests
    {
        [Fact]
        public void SavedIntervalInMinutesIsReadBackInMilliseconds()
        {
            // The settings file is the user's own; it is put back as it was.
            string file = Path.Combine(FileSave.AppDataBPVDir, "BPVSettings.json");
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                LoggingSettings.logIntervalValue = 5;
                LoggingSettings.logIntervalUnits = 2; // Minutes, the view's second entry
                LoggingSettings.logRateType = 0;
                LoggingSettings.logfilePath = Path.GetTempPath();
                LoggingSettings.SaveLogConfig();

                LoggingSettings.ReadLogConfigFile();

                Assert.Equal(5 * 60000, LoggingSettings.logIntervalValueMs);
            }
            finally
            {
                if (before == null)
                {
                    File.Delete(file);
                }
                else
                {
                    File.WriteAllText(file, before);
                }
            }
        }
    }
}
