/*
 * Saves and loads a pulse power meter's measurement configuration as text files. Saving wraps the
 * eight parameter groups of a PulsePowerMeterMeasConfig in a SensorConfigurationFile, stamps it
 * with model and serial number, and writes it as JSON. Loading accepts either that JSON or an
 * older line-based format that starts with "Model:". Either way the result is written into the
 * caller's PulsePowerMeterMeasConfig. A model mismatch asks the user through a Yes/No message box,
 * and failures are logged and reported as false.
 */
using System;
using System.Linq;
using System.Text.Json;
using static DradaLio.Shared.Devices.PulseSensor;
using DradaLio.Shared.Files;
using DradaLio.Shared.ViewModels;
using Calrira.PowerSensor;
using System.Windows;

namespace DradaLio.Shared.Measurement
{
    /// <summary>
    /// Shape of the JSON file. Default System.Text.Json options write and match property names
    /// exactly as spelled, so the keys revision, model and sn stay lowercase.
    /// </summary>
    public class SensorConfigurationFile
    {
        public string revision { get; set; }
        public string model { get; set; }
        public string sn { get; set; }
        public CalcAverage Average { get; set; }
        public SenseFrequency Frequency { get; set; }
        public SensePeriod Period { get; set; }
        public SenseReflected Reflected { get; set; }
        public Trigger Trigger { get; set; }
        public CalcPulseGate PulseGate { get; set; }
        public CalcTriggeredGate TriggeredGate { get; set; }
        public SenseWaveformSweep PowerWaveform { get; set; }
    }

    public class PulsePowerMeterFileSaveConfig
    {
        /// <summary>
        /// Assigns the config's group references into a file object with revision "1.0.0", then
        /// serializes it, indented when pretty is set. Under default options, enums such as the
        /// trigger source are written as numbers. Any exception is logged and "{}" is returned, so
        /// callers always receive JSON text.
        /// </summary>
        public static string SerializeConfiguration(PulsePowerMeterMeasConfig pconfig, 
            string model, string sn, bool pretty = true)
        {
            try
            {
                var cfgfile = new SensorConfigurationFile
                {
                    revision = "1.0.0",
                    model = model,
                    sn = sn,
                    Average = pconfig.AverageParams,
                    Frequency = pconfig.FrequencyParams,
                    Period = pconfig.PeriodParams,
                    Reflected = pconfig.ReflPowerParams,
                    Trigger = pconfig.TriggerParams,
                    PulseGate = pconfig.PulseGateParams,
                    TriggeredGate = pconfig.TriggeredGateParams,
                    PowerWaveform = pconfig.WaveformParams,
                };
                
                var options = new JsonSerializerOptions { WriteIndented = pretty };
                return JsonSerializer.Serialize(cfgfile, options);
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Instance.LogException(ex);
                return "{}";
            }
        }

        public static bool DeserializeLegacyConfiguration(string[] configLines, PulsePowerMeterMeasConfig pconfig, int startIndex)
        {
            startIndex++;
            pconfig.AverageParams = JsonSerializer.Deserialize<CalcAverage>(configLines[startIndex]);
            startIndex += 2;
            pconfig.FrequencyParams = JsonSerializer.Deserialize<SenseFrequency>(configLines[startIndex]);
            startIndex += 2;
            pconfig.PeriodParams = JsonSerializer.Deserialize<SensePeriod>(configLines[startIndex]);
            startIndex += 2;
            pconfig.ReflPowerParams = JsonSerializer.Deserialize<SenseReflected>(configLines[startIndex]);
            startIndex += 2;

            // Only the first three characters of the stored text choose the enum: "POSITIVE"
            // becomes POS and any other prefix NEG, and "INT..." becomes INT with anything else
            // EXT.
            var t = JsonSerializer.Deserialize<LegacyTrigger>(configLines[startIndex]);
            pconfig.TriggerParams = new Trigger
            {
                Delay = t.Delay,
                Level = t.Level,
                LevelAuto = t.LevelAuto,
                Slope = t.Slope.Substring(0, 3) == "POS"
                    ? TriggerSlopes.POS : TriggerSlopes.NEG,
                Source = t.Source.Substring(0, 3) == "INT"
                    ? TriggerSources.INT : TriggerSources.EXT,
            };
            startIndex += 2;
            
            pconfig.PulseGateParams = JsonSerializer.Deserialize<CalcPulseGate>(configLines[startIndex]);
            startIndex += 2;

            pconfig.TriggeredGateParams = JsonSerializer.Deserialize<CalcTriggeredGate>(configLines[startIndex]);
            startIndex += 2;

            pconfig.WaveformParams = JsonSerializer.Deserialize<SenseWaveformSweep>(configLines[startIndex]);
            return true;
        }
        
        public static bool DeserializeConfiguration(string jsonText, PulsePowerMeterMeasConfig pconfig, 
            string model = "")
        {
            // Check for legacy file type
            if (jsonText.StartsWith("Model:"))
            {
                // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines; the model check
                // trims it.
                var configLines = jsonText.Split('\n');

                // A "Model:" text of six lines or fewer falls through to the JSON parser below,
                // which fails on it and returns false.
                if (configLines.Count() > 6)
                {
                    if (!ValidateConfigFileModel(model, configLines[0]))
                    {
                        return false;
                    }

                    try
                    {
                        return DeserializeLegacyConfiguration(configLines, pconfig, 2);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLog.Instance.LogException(ex);
                        return false;
                    }
                }
            }
            
            try
            {
                var cfg = JsonSerializer.Deserialize<SensorConfigurationFile>(jsonText);
                // The comparison is exact, with no trimming or case folding; a mismatch loads only
                // if the user answers Yes.
                if (cfg.model != model)
                {
                    bool shouldLoad = ApplicationShellViewModel.BPVMessageBox("The configuration file(" + cfg.model
                        + ") may not be compatible with Sensor Model: " + model
                        + "\nDo you still want to load the configuration?", "Configuration Model",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                    if (!shouldLoad)
                    {
                        return false;
                    }
                }

                // The null checks keep pconfig's current group whenever the file lacks that
                // section.
                if (cfg.Average != null) pconfig.AverageParams = cfg.Average;
                if (cfg.Frequency != null) pconfig.FrequencyParams = cfg.Frequency;
                if (cfg.Period != null) pconfig.PeriodParams = cfg.Period;
                if (cfg.Reflected != null) pconfig.ReflPowerParams = cfg.Reflected;
                if (cfg.Trigger != null) pconfig.TriggerParams = cfg.Trigger;
                if (cfg.PulseGate != null) pconfig.PulseGateParams = cfg.PulseGate;
                if (cfg.TriggeredGate != null) pconfig.TriggeredGateParams = cfg.TriggeredGate;
                if (cfg.PowerWaveform != null) pconfig.WaveformParams = cfg.PowerWaveform;
                
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Instance.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// If serialization failed, the file written here contains "{}".
        /// </summary>
        public static void SaveConfiguration(string FullCfgFilename, PulsePowerMeterMeasConfig pconfig, 
            string InstrumentModel , string SerialNumber)
        {
            string linetext = SerializeConfiguration(pconfig, InstrumentModel, SerialNumber);
            
            // Write configuration file output
            FileSave.OpenFileWrite(FullCfgFilename, linetext);
        }

        /// <summary>
        /// Returns false without prompting when the file is absent.
        /// </summary>
        public static bool LoadConfiguration(string FullCfgFilename, PulsePowerMeterMeasConfig pconfig, string InstrumentModel)
        {
            if (!FileSave.IsFileExist(FullCfgFilename)) return false;
            return DeserializeConfiguration(FileSave.LoadFile(FullCfgFilename), pconfig, InstrumentModel);
        }

        /// <summary>
        /// Compares the trimmed second ':'-separated field, so "Model: X1\r" yields "X1". A line
        /// without ':' returns false with no prompt.
        /// </summary>
        private static bool ValidateConfigFileModel(string InstrumentModel, string InstrumentModelLineStr)
        {
            var InstrumentModelLineStrList = InstrumentModelLineStr.Split(':');
            if (InstrumentModelLineStrList.Length > 1)
            {
                var tmpInstrumentModel = InstrumentModelLineStrList[1].Trim();

                if (InstrumentModel != tmpInstrumentModel)
                {
                    bool shouldLoad = ApplicationShellViewModel.BPVMessageBox("The configuration file is for a different model sensor (" + tmpInstrumentModel
                        + ") and may not be compatible with Sensor Model: " + InstrumentModel
                        + "\nDo you still want to load the configuration?", "Configuration Model",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                    if (!shouldLoad)
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;   // Format message
            }

            return true;
        }
    }
}
