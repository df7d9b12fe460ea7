using System.Globalization;
using System.Linq;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Services;
using Xunit;
using static DradaLio.Shared.Devices.PulseSensor;

namespace DradaLio.Tests
{
    /// <summary>
    /// Each test sets every setting it relies on, as the sensor is shared. Times in the
    /// configurations are in ms.
    /// </summary>
    [Collection(NetworkSensorCollection.Name)]
    public class PulseSensorTests
    {
        /// <summary>
        /// xUnit builds the class anew for each test, so every test connects first; 0 is the
        /// success result.
        /// </summary>
        public PulseSensorTests()
        {
            Assert.Equal(0, PulseSensor.ConnectToNetworkSensor("127.0.0.1"));
        }

        [Fact]
        public void ConnectToNetworkSensorOpensSessionWithTriggeredGates()
        {
            // NetworkSensorManager connects to the same address, and the sensor reports triggered
            // gates as supported.
            Assert.Equal(0, NetworkSensorManager.ConnectToNetworkSensor("127.0.0.1"));
            Assert.True(NetworkSensorManager.GetTriggeredGatesSupported());
        }

        [Fact]
        public void ReadConfigFromSensorGivesTimesInMsAndTriggerWordsAsEnums()
        {
            // Settings no test here writes: the stand-in's own values.
            var config = PulseSensor.ReadConfigFromSensor();

            Assert.Equal((1.8f, 1000f), (config.FrequencyParams.FrequencyLower, config.FrequencyParams.FrequencyUpper));
            Assert.Equal(1f, config.PeriodParams.Period);
            // The pulse gate delays keep their sign: the begin delay is positive and the end delay
            // negative.
            Assert.Equal((0.002f, -0.002f), (config.PulseGateParams.BeginDelay, config.PulseGateParams.EndDelay));
            Assert.Equal(0.1f, config.TriggeredGateParams.trgGate4.End);
            // The sensor's trigger words become the enum values INT and POS.
            Assert.Equal((TriggerSources.INT, TriggerSlopes.POS), (config.TriggerParams.Source, config.TriggerParams.Slope));
        }

        [Fact]
        public void WriteConfigToSensorChangesReachTheSensor()
        {
            var config = PulseSensor.ReadConfigFromSensor();
            config.AverageParams.Count = 7;
            config.WaveformParams.SweepTime = 0.75f;
            config.WaveformParams.MaxSamples = 4096;
            config.TriggeredGateParams.trgGate2 = new CalculationTrgGate { Enabled = true, Begin = 0.01f, End = 0.05f };

            // An empty list of messages means no setting was refused.
            Assert.Empty(PulseSensor.WriteConfigToSensor(config).SelectMany(error => error.messages));

            var back = PulseSensor.ReadConfigFromSensor();
            Assert.Equal(7, back.AverageParams.Count);
            Assert.Equal((0.75f, 4096), (back.WaveformParams.SweepTime, back.WaveformParams.MaxSamples));
            Assert.Equal((true, 0.01f, 0.05f), (back.TriggeredGateParams.trgGate2.Enabled,
                back.TriggeredGateParams.trgGate2.Begin, back.TriggeredGateParams.trgGate2.End));
        }

        [Fact]
        public void ConfigKeepsDecimalPointsUnderACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 0.5 would format as "0,5". The round trip shows that values sent to and
            // parsed from the sensor use a decimal point whatever the culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var config = PulseSensor.ReadConfigFromSensor();
                config.WaveformParams.SweepTime = 0.5f;
                Assert.Empty(PulseSensor.WriteConfigToSensor(config).SelectMany(error => error.messages));
                Assert.Equal(0.5f, PulseSensor.ReadConfigFromSensor().WaveformParams.SweepTime);
            }
            finally
            {
                // CurrentCulture belongs to the thread, so it is restored in finally; otherwise it
                // would carry into later tests that run on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void WriteConfigToSensorReportsOutOfRangeSettingAndWritesTheRest()
        {
            var config = PulseSensor.ReadConfigFromSensor();
            float frequency = config.FrequencyParams.Frequency;
            config.FrequencyParams.FrequencyAuto = false;
            // Twice the upper limit is out of range. FrequencyAuto is turned off so that the
            // manual value is sent.
            config.FrequencyParams.Frequency = config.FrequencyParams.FrequencyUpper * 2;
            config.WaveformParams.SweepDelay = -0.02f;

            // Exactly one error entry comes back: an e_trErrParameter holding the sensor's -222
            // message. The other changed setting, SweepDelay, still reaches the sensor.
            var error = Assert.Single(PulseSensor.WriteConfigToSensor(config));

            Assert.Equal(transportErrors.e_trErrParameter, error.error);
            Assert.Equal("Error writing Frequency: Code = -222, Message = Data out of range", Assert.Single(error.messages));
            var back = PulseSensor.ReadConfigFromSensor();
            // The refused frequency leaves the sensor at its earlier value.
            Assert.Equal(frequency, back.FrequencyParams.Frequency);
            Assert.Equal(-0.02f, back.WaveformParams.SweepDelay);
        }

        [Fact]
        public void ReadMeasFromSensorGivesReadingsAndWaveformOfTheSettings()
        {
            var config = PulseSensor.ReadConfigFromSensor();
            config.AverageParams.Enabled = false;
            config.FrequencyParams.FrequencyAuto = true;
            config.ReflPowerParams.Enabled = true;
            config.TriggerParams.LevelAuto = true;
            config.TriggerParams.Delay = 0;
            config.TriggeredGateParams.trgGate1.Enabled = false;
            config.TriggeredGateParams.trgGate2.Enabled = false;
            // Gate 3 runs from 0.09 to 0.11 ms, so it spans the pulse's end at 0.1 ms. Gates 1, 2
            // and 4 are off, so their means add up to zero.
            config.TriggeredGateParams.trgGate3 = new CalculationTrgGate { Enabled = true, Begin = 0.09f, End = 0.11f };
            config.TriggeredGateParams.trgGate4.Enabled = false;
            config.WaveformParams.SweepDelay = 0;
            config.WaveformParams.SweepTimeAuto = false;
            config.WaveformParams.SweepTime = 0.5f;
            // A 0.5 ms sweep at 500 samples gives 0.0005 s from the first to the last sample.
            config.WaveformParams.MaxSamples = 500;
            Assert.Empty(PulseSensor.WriteConfigToSensor(config).SelectMany(error => error.messages));

            var meas = PulseSensor.ReadMeasFromSensor();

            Assert.Equal(0, meas.questionableReadings);
            Assert.Equal(1.0, meas.Period, 3);
            Assert.Equal(0.1, meas.PulseWidth, 3);
            // A 1 ms period gives 1000 pulses per second; the pulse width is 0.1 ms.
            Assert.Equal(1000.0, meas.PulseRepetitionFrequency, 3);
            // Reflected 1 % of forward: (1 + 0.1) / (1 - 0.1).
            Assert.Equal(1.2222, meas.Match, 3);
            // All of it reflected: the worst match.
            Assert.Equal(100, PulseSensor.calculateMatch(100, 100));
            // Gate 3 spans the end of the pulse (0.1 ms wide) from its top to zero.
            Assert.Equal(0, meas.trgGate3Min);
            Assert.InRange(meas.trgGate3Max, 230, 250);
            Assert.InRange(meas.trgGate3Mean, 50, 200);
            Assert.Equal(0, meas.trgGate1Mean + meas.trgGate2Mean + meas.trgGate4Mean);
            // The count is written 500u because NumberOfSamples is unsigned.
            Assert.Equal((500u, 500), (meas.WaveForm.NumberOfSamples, meas.WaveForm.Samples.Length));
            Assert.Equal(0.0005f, meas.WaveForm.LastSampleTime - meas.WaveForm.FirstSampleTime, 6);

            // With a 2 ms sweep and 250 samples, the span grows to 0.002 s while the sample count
            // follows MaxSamples.
            config.WaveformParams.SweepTime = 2;
            config.WaveformParams.MaxSamples = 250;
            Assert.Empty(PulseSensor.WriteConfigToSensor(config).SelectMany(error => error.messages));
            var waveform = PulseSensor.ReadMeasFromSensor().WaveForm;

            Assert.Equal(250u, waveform.NumberOfSamples);
            Assert.Equal(0.002f, waveform.LastSampleTime - waveform.FirstSampleTime, 6);
        }

        [Fact]
        public void ReadMeasFromSensorReadsQuestionableConditionsWhenStatusFlagsThem()
        {
            var config = PulseSensor.ReadConfigFromSensor();
            // Off the carrier: power unverified (8); above the peak: no trigger (512); more
            // acquisitions to average than made: average underrun (1024).
            config.FrequencyParams.FrequencyAuto = false;
            config.FrequencyParams.Frequency = 100;
            config.TriggerParams.LevelAuto = false;
            config.TriggerParams.Level = 1000;
            config.AverageParams.Enabled = true;
            config.AverageParams.Count = 1000;
            Assert.Empty(PulseSensor.WriteConfigToSensor(config).SelectMany(error => error.messages));

            // All three bits arrive together in one value: 8 | 512 | 1024 = 1544.
            Assert.Equal(8 | 512 | 1024, PulseSensor.ReadMeasFromSensor().questionableReadings);
        }
    }
}
