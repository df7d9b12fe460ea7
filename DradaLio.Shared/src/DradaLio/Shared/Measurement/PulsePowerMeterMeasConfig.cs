/*
 * Defines the measurement configuration of a pulse power sensor as eight independent parameter
 * groups. Each group has its own type, and most give a readable text form through ToString.
 * PulsePowerMeterMeasConfig holds one reference per group and also exposes enum lists for the
 * trigger choices. LegacyTrigger is the string-typed form used only when reading older files.
 */
using System.Text.Json.Serialization;
using static DradaLio.Shared.Devices.PulseSensor;
using Telerik.Windows.Data;

namespace DradaLio.Shared.Measurement
{
    public class PulsePowerMeterMeasConfig
    {
        public CalcAverage      AverageParams { get; set; }
        public SenseFrequency   FrequencyParams { get; set; }
        public SensePeriod      PeriodParams { get; set; }
        public SenseReflected   ReflPowerParams { get; set; }
        public Trigger          TriggerParams { get; set; }
        public CalcPulseGate    PulseGateParams { get; set; }
        public CalcTriggeredGate TriggeredGateParams { get; set; }
        public SenseWaveformSweep WaveformParams { get; set; }

        /// <summary>
        /// Each read builds a new EnumDataSource listing every TriggerSources or TriggerSlopes
        /// value, for selection controls to bind to.
        /// </summary>
        public EnumDataSource SourceEnumData => new EnumDataSource() { EnumType = typeof(TriggerSources) };
        public EnumDataSource SlopeEnumData => new EnumDataSource() { EnumType = typeof(TriggerSlopes) };
    }
    
    public class CalcAverage
    {
        public bool Enabled { get; set; } // Average measurements on/off
        public int Count { get; set; }  // Number off measurements
        /// <summary>
        /// Each group's ToString joins label,value pairs with commas; Enabled true and Count 16
        /// give "Average,Enabled,True,Count,16".
        /// </summary>
        public override string ToString()
        {
            return $"Average,Enabled,{Enabled},"
                   + $"Count,{Count}";
        }
    }

    public class SenseFrequency
    {
        public bool FrequencyAuto { get; set; }
        public float Frequency { get; set; }
        public float FrequencyLower { get; set; }
        public float FrequencyUpper { get; set; }
        /// <summary>
        /// Only the auto flag and the frequency appear in the text; the lower and upper limits are
        /// left out.
        /// </summary>
        public override string ToString()
        {
            return $"Frequency,Auto,{FrequencyAuto},"
                   + $"Frequency (MHz),{Frequency}";
        }
    }
    
    public class SensePeriod
    {
        public bool PeriodAuto { get; set; }
        public float Period { get; set; }
        public override string ToString()
        {
            return $"Period,Auto,{PeriodAuto}," 
                + $"Period (ms),{Period}";
        }
    }

    public class SenseReflected
    {
        public bool Enabled { get; set; }
        public override string ToString()
        {
            return "Refl Power,Enabled," + $" {Enabled}";
        }
    }

    public class SenseWaveformSweep
    {
        public float SweepDelay { get; set; }
        public float SweepTime { get; set; }
        public bool SweepTimeAuto { get; set; }
        public int SweepTimeAutoPeriod { get; set; }
        public int MaxSamples { get; set; }
        /// <summary>
        /// Units in the text form are labels only: the values are printed unchanged, with no
        /// conversion to milliseconds.
        /// </summary>
        public override string ToString()
        {
            return $"Power Waveform,Delay (ms),{SweepDelay},"
                 + $"Time (ms),{SweepTime},Auto Time,{SweepTimeAuto},"
                    + $"Auto Period,{SweepTimeAutoPeriod},"
                    + $"Max Samples,{MaxSamples}";
        }
    }

    public class CalcPulseGate
    {
        public float BeginLevelLow { get; set; }
        public float BeginLevelHigh { get; set; }
        public float BeginDelay { get; set; }
        public float EndLevelLow { get; set; }
        public float EndLevelHigh { get; set; }
        public float EndDelay { get; set; }

        public override string ToString()
        {
            // Level entries are labelled as percentages and delays as milliseconds; the values are
            // printed as stored.
            return $"Pulse Gates,Begin Level Low (%),{BeginLevelLow},"
                + $"Begin Level High (%),{BeginLevelHigh},"
                + $"Begin Delay (ms),{BeginDelay},"
                + $"End Level Low (%),{EndLevelLow},"
                + $"End Level High (%),{EndLevelHigh},"
                + $"End Delay (ms),{EndDelay}";
        }
    }

    public class CalcTriggeredGate
    {
        public CalculationTrgGate trgGate1 { get; set; }
        public CalculationTrgGate trgGate2 { get; set; }
        public CalculationTrgGate trgGate3 { get; set; }
        public CalculationTrgGate trgGate4 { get; set; }

        /// <summary>
        /// Each gate's own pairs follow a "Gate n" prefix, so all four gates must be non-null for
        /// this to format.
        /// </summary>
        public override string ToString()
        {
            return "Gate 1," + trgGate1.ToString() + ","
                + "Gate 2," + trgGate2.ToString() + ","
                + "Gate 3," + trgGate3.ToString() + ","
                + "Gate 4," + trgGate4.ToString();
        }
    }

    public class CalculationTrgGate
    {
        public bool Enabled { get; set; }
        public float Begin { get; set; }
        public float End { get; set; }
        public override string ToString()
        {
            return $"Enabled,{Enabled},"
                + $"Begin (ms),{Begin},"
                + $"End (ms),{End}";
        }
    }
    
    /// <summary>
    /// Source and Slope are typed enums here; the legacy loader builds this type from
    /// LegacyTrigger's strings.
    /// </summary>
    public class Trigger
    {
        public TriggerSources Source { get; set; }
        public TriggerSlopes Slope { get; set; }
        public float Level { get; set; }
        public bool LevelAuto { get; set; }
        public float Delay { get; set; }

        public override string ToString()
        {
            return $"Trigger,Source,{Source},"
                + $"Slope,{Slope}," 
                + $"Level,{Level},"
                + $"Level Auto,{LevelAuto},"
                + $"Delay (ms),{Delay}";
        }
    }

    // Used for reading legacy config file types
    public class LegacyTrigger
    {
        /// <summary>
        /// Kept as free text because legacy files store the names; only the first three characters
        /// are examined when converting.
        /// </summary>
        public string Source { get; set; }
        public string Slope { get; set; }
        public float Level { get; set; }
        public bool LevelAuto { get; set; }
        public float Delay { get; set; }
    }
}
