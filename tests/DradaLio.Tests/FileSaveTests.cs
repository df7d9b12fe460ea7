/*
 * Exercises the program's saved files inside TestSetup's temporary folder. NetworkSensorManager
 * keeps a sensor list that it writes to NetworkSensors.json and reads back from there.
 * PulsePowerMeterFileSaveConfig writes a measurement configuration as a .bpv JSON file and reads
 * legacy text files. The sensor-list tests share that one JSON file, so each first fixes its
 * content by deleting or overwriting it. Configurations are compared field by field through
 * tuples.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Files;
using DradaLio.Shared.Interfaces;
using DradaLio.Shared.Measurement;
using DradaLio.Shared.Services;
using Xunit;

namespace DradaLio.Tests
{
    /// <summary>
    /// FileSave's folders lie in the temporary folder TestSetup sets up.
    /// </summary>
    public class FileSaveTests
    {
        /// <summary>
        /// The path where the tests expect the sensor list to be stored; tests write or delete it
        /// directly to set the starting state.
        /// </summary>
        private static readonly string NetworkSensorsFile = Path.Combine(FileSave.AppDataBPVDir, "NetworkSensors.json");

        public FileSaveTests()
        {
            // xUnit builds a new instance for every test, so this runs before each one and the
            // folder exists before a test writes the list file itself.
            Directory.CreateDirectory(FileSave.AppDataBPVDir);
        }

        /// <summary>
        /// Flattens the manager's list into "Label=IPAddress" strings, so a whole list can be
        /// compared in one assertion.
        /// </summary>
        private static string[] Listed() => NetworkSensorManager.GetNetworkSensorsList().Select(sensor => $"{sensor.Label}={sensor.IPAddress}").ToArray();

        [Fact]
        public void NetworkSensorListIsSavedAndReadBack()
        {
            // With no file present, loading still reports success and gives an empty list.
            File.Delete(NetworkSensorsFile);
            Assert.True(NetworkSensorManager.LoadNetworkSensorList());
            Assert.Empty(Listed());

            Assert.True(NetworkSensorManager.AddNetworkSensorList(new deviceStruct { Label = "Bench", IPAddress = "127.0.0.1", status = SensorStatus.e_snsReady }));
            Assert.True(NetworkSensorManager.AddNetworkSensorList(new deviceStruct { Label = "Rack", IPAddress = "localhost" }));
            // Replaces the entry at index 1 ("Rack"), so the relabelled entry keeps its place in
            // the list.
            Assert.True(NetworkSensorManager.UpdateNetworkSensorList(new deviceStruct { Label = "Rack 2", IPAddress = "localhost" }, 1));
            Assert.True(NetworkSensorManager.AddNetworkSensorList(new deviceStruct { Label = "Spare", IPAddress = "127.0.0.1" }));
            // Removes index 2 ("Spare") and then reloads from the file, which shows that each add,
            // update and remove was written out.
            Assert.True(NetworkSensorManager.RemoveNetworkSensorFromList(2));
            Assert.True(NetworkSensorManager.LoadNetworkSensorList());

            Assert.Equal(new[] { "Bench=127.0.0.1", "Rack 2=localhost" }, Listed());
            // The saved status e_snsReady does not come back: every reloaded entry is
            // e_snsNotFound.
            Assert.All(NetworkSensorManager.GetNetworkSensorsList(), sensor => Assert.Equal(SensorStatus.e_snsNotFound, sensor.status));
        }

        [Fact]
        public void NetworkSensorListDropsEntriesWithoutAddressAndRefusesBadFile()
        {
            // Entry B has no IPAddress. It is dropped both by ResetNetworkSensorListStatus and by
            // a plain load, and A and C keep their order.
            File.WriteAllText(NetworkSensorsFile, "[{\"Label\":\"A\",\"IPAddress\":\"127.0.0.1\"},{\"Label\":\"B\"},{\"Label\":\"C\",\"IPAddress\":\"localhost\"}]");
            Assert.True(NetworkSensorManager.ResetNetworkSensorListStatus());
            Assert.Equal(new[] { "A=127.0.0.1", "C=localhost" }, Listed());
            Assert.True(NetworkSensorManager.LoadNetworkSensorList());
            Assert.Equal(new[] { "A=127.0.0.1", "C=localhost" }, Listed());

            // A file that is not JSON makes the load fail and leaves the list empty. An update at
            // index 0 then fails, as there is no entry to replace.
            File.WriteAllText(NetworkSensorsFile, "not json");
            Assert.False(NetworkSensorManager.LoadNetworkSensorList());
            Assert.Empty(Listed());
            Assert.False(NetworkSensorManager.UpdateNetworkSensorList(new deviceStruct { Label = "X", IPAddress = "127.0.0.1" }, 0));
        }

        /// <summary>
        /// LoadConfiguration cannot run here: its DeserializeConfiguration names WPF's MessageBox
        /// types (for the model prompt). The file is read back into the program's own file shape.
        /// </summary>
        [Fact]
        public void ConfigurationIsSavedToBpvFile()
        {
            // Only four sections are set here; the others stay as the constructor leaves them.
            var config = new PulsePowerMeterMeasConfig
            {
                AverageParams = new CalcAverage { Enabled = true, Count = 8 },
                TriggerParams = new Trigger { Source = PulseSensor.TriggerSources.EXT, Slope = PulseSensor.TriggerSlopes.NEG, Level = 12.5f },
                TriggeredGateParams = new CalcTriggeredGate { trgGate3 = new CalculationTrgGate { Enabled = true, End = 0.05f } },
                WaveformParams = new SenseWaveformSweep { SweepTime = 0.5f, MaxSamples = 4096 },
            };
            string file = Path.Combine(FileSave.MeasConfigsDir, "bench.bpv");

            // The last two arguments come back as model and sn. The revision "1.0.0" is supplied
            // by SaveConfiguration itself.
            PulsePowerMeterFileSaveConfig.SaveConfiguration(file, config, "7100", "1001");

            // In the file, the sections carry other names than in the configuration: AverageParams
            // is saved as Average, TriggerParams as Trigger, TriggeredGateParams as TriggeredGate
            // and WaveformParams as PowerWaveform.
            var saved = JsonSerializer.Deserialize<SensorConfigurationFile>(FileSave.LoadFile(file));
            Assert.Equal(("1.0.0", "7100", "1001"), (saved.revision, saved.model, saved.sn));
            Assert.Equal((true, 8), (saved.Average.Enabled, saved.Average.Count));
            Assert.Equal((PulseSensor.TriggerSources.EXT, PulseSensor.TriggerSlopes.NEG, 12.5f), (saved.Trigger.Source, saved.Trigger.Slope, saved.Trigger.Level));
            Assert.Equal((true, 0.05f), (saved.TriggeredGate.trgGate3.Enabled, saved.TriggeredGate.trgGate3.End));
            Assert.Equal((0.5f, 4096), (saved.PowerWaveform.SweepTime, saved.PowerWaveform.MaxSamples));
        }

        /// <summary>
        /// A legacy file: "Model: ..." on its first line, a second line, then a label line before
        /// each section's JSON, the trigger's source and slope as words. It is handed on as
        /// DeserializeConfiguration hands it (split on '\n' only, from line 2).
        /// </summary>
        [Fact]
        public void LegacyConfigurationFileIsRead()
        {
            // The lines are joined with CRLF, so splitting on '\n' leaves a trailing '\r' on each
            // line, as a file with Windows line ends would. Starting at index 2 skips the "Model"
            // and "Serial Number" lines.
            string legacy = string.Join("\r\n",
                "Model: 7100", "Serial Number: 1001",
                "Average", "{\"Enabled\":true,\"Count\":8}",
                "Frequency", "{\"FrequencyAuto\":false,\"Frequency\":13.56,\"FrequencyLower\":1.8,\"FrequencyUpper\":1000}",
                "Period", "{\"PeriodAuto\":false,\"Period\":2}",
                "Reflected Power", "{\"Enabled\":true}",
                "Trigger", "{\"Source\":\"EXTERNAL\",\"Slope\":\"NEGATIVE\",\"Level\":12.5,\"LevelAuto\":false,\"Delay\":0.25}",
                "Pulse Gate", "{\"BeginLevelLow\":10,\"BeginLevelHigh\":90,\"BeginDelay\":0.002,\"EndLevelLow\":10,\"EndLevelHigh\":80,\"EndDelay\":-0.002}",
                "Triggered Gates", "{\"trgGate1\":{\"Enabled\":false,\"Begin\":0,\"End\":0},\"trgGate2\":{\"Enabled\":true,\"Begin\":0.01,\"End\":0.05},"
                    + "\"trgGate3\":{\"Enabled\":false,\"Begin\":0,\"End\":0},\"trgGate4\":{\"Enabled\":false,\"Begin\":0,\"End\":0}}",
                "Power Waveform", "{\"SweepDelay\":-0.05,\"SweepTime\":0.5,\"SweepTimeAuto\":false,\"SweepTimeAutoPeriod\":4,\"MaxSamples\":500}");
            var config = new PulsePowerMeterMeasConfig();

            // From index 2, the lines come as eight pairs, each a label line followed by that
            // section's JSON line.
            Assert.True(PulsePowerMeterFileSaveConfig.DeserializeLegacyConfiguration(legacy.Split('\n'), config, 2));

            Assert.Equal((true, 8), (config.AverageParams.Enabled, config.AverageParams.Count));
            Assert.Equal(13.56f, config.FrequencyParams.Frequency);
            Assert.Equal(2f, config.PeriodParams.Period);
            Assert.True(config.ReflPowerParams.Enabled);
            // The words EXTERNAL and NEGATIVE come back as the enum values EXT and NEG.
            Assert.Equal((PulseSensor.TriggerSources.EXT, PulseSensor.TriggerSlopes.NEG, 12.5f, 0.25f),
                (config.TriggerParams.Source, config.TriggerParams.Slope, config.TriggerParams.Level, config.TriggerParams.Delay));
            // EndLevelHigh is 80 while BeginLevelHigh is 90, so this shows the end level is read
            // from its own field.
            Assert.Equal(80f, config.PulseGateParams.EndLevelHigh);
            Assert.Equal((true, 0.05f), (config.TriggeredGateParams.trgGate2.Enabled, config.TriggeredGateParams.trgGate2.End));
            Assert.Equal((0.5f, 500), (config.WaveformParams.SweepTime, config.WaveformParams.MaxSamples));
        }
    }
}
