/*
 * Drives one power sensor over SCPI, through either a raw TCP socket or a VISA USBTMC link, using
 * a single static transport that every static method shares. A caller first connects with
 * ConnectToNetworkSensor or ConnectToUsbTmcSensor, which replace and initialise that transport.
 * The read, write and measurement methods then assume the transport is set and let most parse or
 * transport failures throw. ReadConfigFromSensor turns query replies into a
 * PulseSensorConfigurations snapshot with times in milliseconds. WriteConfigToSensor reads a fresh
 * snapshot, sends only the settings that differ and drains the device error queue after each
 * write, while ReadMeasFromSensor starts one acquisition, waits on the status byte, then fetches
 * scalar results and a waveform block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text.RegularExpressions;
using Calrira.PowerSensor;
using DradaLio.Shared.ViewModels;

namespace DradaLio.Shared.Devices
{
    /// <summary>
    /// Holds no instance state of its own: the transport is static, so every instance and every
    /// static method talks to whichever sensor was connected last.
    /// </summary>
    public class PulseSensor
    {
        #region Class Types
        /// <summary>
        /// Result of one checked write: an error kind plus the formatted messages read from the
        /// device error queue. The constructor keeps the caller's list reference as it is.
        /// </summary>
        public readonly struct ConfigSCPIError
        {

            public ConfigSCPIError(transportErrors err , List<string> msg)
            {
                error = err;
                messages = msg;
            }

            public transportErrors error { get; }


            public List<string> messages { get; }
        }

        /// <summary>
        /// Snapshot of the configurable settings. ReadConfigFromSensor fills every group except
        /// TriggeredGateParams, which stays null when triggered gates are not supported, and
        /// WriteConfigToSensor compares two snapshots field by field.
        /// </summary>
        public class PulseSensorConfigurations
        {
            public CalcAverage AverageParams;
            public SenseFrequency FrequencyParams;
            public SensePeriod PeriodParams;
            public SenseReflected ReflPowerParams;
            public Trigger TriggerParams;
            public CalcPulseGate PulseGateParams;
            public CalcTriggeredGate TriggeredGateParams;
            public SenseWaveformSweep WaveformParams;
        }
        public class CalcAverage
        {
            public bool Enabled;
            public int Count;
        }
        /// <summary>
        /// Frequency values are stored and sent unscaled; Frequency is only written by
        /// WriteConfigToSensor while the new FrequencyAuto is false.
        /// </summary>
        public class SenseFrequency
        {
            public bool FrequencyAuto;
            public float Frequency;
            public float FrequencyLower;
            public float FrequencyUpper;
        }
        /// <summary>
        /// Period is held in milliseconds: ReadConfigFromSensor reads it through ReadParmsInms and
        /// WriteConfigToSensor divides it by 1000 before sending.
        /// </summary>
        public class SensePeriod
        {
            public bool PeriodAuto;
            public float Period;

            /// <summary>
            /// Builds a comma-separated label and value row by interpolation under the current
            /// culture; for example PeriodAuto false and Period 1.5 give "Period,Auto,False,Period
            /// (ms),1.5" where the culture uses a decimal point.
            /// </summary>
            public override String ToString()
            {
                return String.Format($"Period,Auto,{PeriodAuto},Period (ms),{Period}");
            }
        }
        public class SenseReflected
        {
            public bool Enabled;

            public override String ToString()
            {
                // Gives for example "Refl Power,Enabled, True"; the space after the last comma is
                // part of the output.
                return String.Format($"Refl Power,Enabled, {Enabled}");
            }
        }
        /// <summary>
        /// SweepDelay and SweepTime are milliseconds as returned by ReadParmsInms;
        /// SweepTimeAutoPeriod and MaxSamples are read and sent as plain integers.
        /// </summary>
        public class SenseWaveformSweep
        {
            public float SweepDelay;
            public float SweepTime;
            public bool SweepTimeAuto;
            public int SweepTimeAutoPeriod;
            public int MaxSamples;
        }
        /// <summary>
        /// The two delays are milliseconds; the four levels are passed to and from the device
        /// unscaled.
        /// </summary>
        public class CalcPulseGate
        {
            public float BeginLevelLow;
            public float BeginLevelHigh;
            public float BeginDelay;
            public float EndLevelLow;
            public float EndLevelHigh;
            public float EndDelay;
        }
        /// <summary>
        /// One entry per device gate numbered 1 to 4; WriteConfigToSensor addresses gate n with
        /// CALCULATE:STATEn commands and reads it back with CALC:STATn queries.
        /// </summary>
        public class CalcTriggeredGate
        {
            public CalculationTrgGate trgGate1;
            public CalculationTrgGate trgGate2;
            public CalculationTrgGate trgGate3;
            public CalculationTrgGate trgGate4;
        }
        /// <summary>
        /// Begin and End are delays in milliseconds; WriteConfigToSensor only compares and sends
        /// them while Enabled is true in the new configuration.
        /// </summary>
        public class CalculationTrgGate
        {
            public bool Enabled;
            public float Begin;
            public float End;
        }
        /// <summary>
        /// Identity and frequency range of the connected device, filled by
        /// ReadDeviceInfoFromSensor. Each of the two dates is DateTime.MinValue when the device
        /// reply is not a valid eight-digit year, month and day string.
        /// </summary>
        public class PulseSensorInformation
        {
            // Sensors Physical Device Information.
            public string InstrumentManufacturer;
            public string InstrumentModel;
            public string InstrumentSerialNumber;
            public string InstrumentFirmwareRevision;
            public string InstrumentHardwareRevision;
            public DateTime InstrumentCalibrationDate;
            public DateTime InstrumentManufactureDate;

            public float MinFrequency;
            public float MaxFrequency;
        }
        /// <summary>
        /// Result of one ReadMeasFromSensor call. Values fetched with float.Parse are stored
        /// widened to double, so they carry only float precision.
        /// </summary>
        public class PulseSensorMeasurements
        {
            /// <summary>
            /// ReadMeasFromSensor sets neither ElapsedTime nor NumberOfLogDatasets; they keep 0
            /// unless another caller assigns them.
            /// </summary>
            public int ElapsedTime = 0;
            public int NumberOfLogDatasets = 0;


            public PowerWaveform WaveForm { get; set; }
            /// <summary>
            /// Milliseconds from sending INIT until the status-byte reply arrived; the fetch
            /// queries after that are not included.
            /// </summary>
            public int MeasElapsedTime { get; set; }
            /// <summary>
            /// Static, so it is shared by all instances and captured once when the type is first
            /// initialised, not once per measurement.
            /// </summary>
            public static DateTime StartTime { get; } = DateTime.Now;


            // Measurements
            public double ForwardPowerAverage { get; set; }
            public double ReflectedPowerAverage { get; set; }
            /// <summary>
            /// Set from calculateMatch, so it always lies between 1 and 100.
            /// </summary>
            public double Match { get; set; }

            public double Frequency { get; set; }
            /// <summary>
            /// Period and PulseWidth hold the device replies divided by 1000.
            /// </summary>
            public double Period { get; set; }
            public double PulseWidth { get; set; }
            public double DutyCycle { get; set; }
            public double PulseRepetitionFrequency { get; set; }
            public double GateMean { get; set; }
            public double GateMin { get; set; }
            public double GateMax { get; set; }
            public int GateCount { get; set; }

            // triggered Measurements
            public double trgGate1Mean { get; set; }
            public double trgGate1Min { get; set; }
            public double trgGate1Max { get; set; }

            public double trgGate2Mean { get; set; }
            public double trgGate2Min { get; set; }
            public double trgGate2Max { get; set; }

            public double trgGate3Mean { get; set; }
            public double trgGate3Min { get; set; }
            public double trgGate3Max { get; set; }

            public double trgGate4Mean { get; set; }
            public double trgGate4Min { get; set; }
            public double trgGate4Max { get; set; }

            // Additional Data
            public double Temperature { get; set; }
            /// <summary>
            /// ReadMeasFromSensor sets this to true as its last step before returning.
            /// </summary>
            public bool newMeas = false;
            /// <summary>
            /// Raw STAT:QUES:COND? value, read only when bit 3 (value 8) of the status byte was
            /// set; otherwise 0.
            /// </summary>
            public int questionableReadings = 0;

        }

        /// <summary>
        /// Result kinds for checked writes. Within this file only e_trErrSucess and
        /// e_trErrParameter are ever produced, both by checkForErrors.
        /// </summary>
        public enum transportErrors : int
        {
            e_trErrUnkown               = -1,
            e_trErrSucess               = 0,
            e_trErrDisconnected         = 1,
            e_trErrRecordedEx           = 2,
            e_trErrGeneralEx            = 3,
            e_trErrParameter            = 4,
            e_trErrReadConfig           = 5,
            e_trErrNoValidWaveformData  = 6,

        }

        /// <summary>
        /// Delay is in milliseconds; Level is read and sent unscaled. Source and Slope map one to
        /// one onto the SCPI tokens of the same names.
        /// </summary>
        public class Trigger
        {
            public TriggerSources Source { get; set; }
            public TriggerSlopes Slope { get; set; }
            public float Level;
            public bool LevelAuto;
            public float Delay;

        }

        public enum TriggerSlopes
        {
            POS,
            NEG,
        }

        public enum TriggerSources
        {
            INT,
            EXT,
        }

        /// <summary>
        /// One parsed entry of the device error queue, as built by the Errors property.
        /// </summary>
        public class ErrorInfo
        {
            public int Code { get; set; }                   // Error Code
            public string Message { get; set; }             // Error Message
            /// <summary>
            /// Computed on the host as the time the entry was parsed plus the millisecond offset in
            /// the reply, not read from a device clock.
            /// </summary>
            public DateTime? TimeStamp { get; set; }        // Time Stamp
        }

        #endregion

        /// <summary>
        /// The one connection shared by every static and instance member. It is null until a
        /// Connect method runs, and members that dereference it directly then throw a
        /// NullReferenceException.
        /// </summary>
        private static IScpiTransport _scpiTransport;

        public PulseSensor()
        {
        }

        /// <summary>
        /// Sends *CLS, the IEEE 488.2 clear-status command, and pauses 100 ms before the device is
        /// used. Any exception, including the one raised while no transport exists yet, turns into
        /// a false result.
        /// </summary>
        public static bool PerformDeviceInitialization()
        {
            try
            {

                // Clear the device
                _scpiTransport.Write("*CLS\n");
                Thread.Sleep(100);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the IPStatus code as an int. Here 0 (IPStatus.Success) means reachable, and
        /// other codes such as 11010 (TimedOut) mean not. The method returns -2 for a null reply
        /// and -1 when Ping throws, for example on an unparsable address. The timeout is converted
        /// to milliseconds, so 8 s gives 8000.
        /// </summary>
        private static int PingNetworkSensor(string IPAddress, float timeoutSeconds = 8)
        {
            try
            {
                using Ping pi = new Ping();
                PingReply pingReply = pi.Send(IPAddress, (int)(timeoutSeconds * 1000));

                if (pingReply != null)
                    return (int)pingReply.Status;
                else
                    return -2;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns 0 after a successful ping and transport set-up. Any non-zero ping result is
        /// passed back unchanged, and -1 means an exception during ping, dispose, creation or
        /// initialisation.
        /// </summary>
        public static int ConnectToNetworkSensor(string IPAddress, float timeoutSeconds = 8)
        {
            int result = 0;
            // Cleared before the ping, so even a failed network attempt marks the connection as
            // non-USB.
            isUSBSensor = false;
            

            try
            {
                result = PingNetworkSensor(IPAddress, timeoutSeconds);

                if (result != 0)
                    return result;
                else
                {
                    // Close the existing session
                    _scpiTransport?.Dispose();

                    // Create a transport object for the raw TCP/IP socket connection
                    _scpiTransport = new ScpiTcpIpRawSocketTransport(IPAddress);

                    // Initialize the transport, which will configure the timeout period for the operation, StartTimeout and ReadTimeout
                    _scpiTransport.Initialize(timeoutSeconds);

                    if (_scpiTransport == null)
                        result = -1;
                }
            }
            catch
            {
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Same 0 or -1 contract as ConnectToNetworkSensor, but without a ping. The old session is
        /// disposed before the new one is built, so a failure here leaves the old session already
        /// disposed.
        /// </summary>
        public static int ConnectToUsbTmcSensor(string DeviceIdentifier, float timeoutSeconds = 8)
        {
            int result = 0;

            try
            {
                // Close the existing session
                _scpiTransport?.Dispose();

                _scpiTransport = new ScpiVisaUsbtmcTransport(DeviceIdentifier);


                // Initialize the transport, which will configure the timeout period for the operation, StartTimeout and ReadTimeout
                _scpiTransport.Initialize(timeoutSeconds);

                // Set only after Initialize returns, so an exception leaves the flag as it was.
                isUSBSensor = true;
                if (_scpiTransport == null)
                    result = -1;

            }
            catch
            {
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Enables bridge bypass, waits 100 ms, then reads the setting back and returns true only
        /// if the device reports 1. The write sits outside the try, so a transport failure there
        /// reaches the caller. A read-back that does not parse as an integer sends *CLS and returns
        /// false.
        /// </summary>
        public static bool SetNSBridgeBypass()
        {

            //set Bypass
            _scpiTransport.Write("SYST:COMM:BRID:BYP 1\n");
            Thread.Sleep(100);
            try
            {
                var byp = int.Parse(_scpiTransport.Query<string>("SYST:COMM:BRID:BYP?\n",2));
                if (byp == 1)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _scpiTransport.Write("*CLS\n");
            }

            return false;
        }

        /// <summary>
        /// Returns null when no transport exists or when any query or parse inside
        /// ReadDeviceInfoFromSensor throws, so callers never receive a partly filled object.
        /// </summary>
        public static PulseSensorInformation GetSensorInfo()
        {
            try
            {
                if (_scpiTransport != null)
                {
                    return ReadDeviceInfoFromSensor();
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Only disposes: the static field keeps the reference, so null checks such as the one in
        /// GetSensorInfo still see a transport until a Connect call replaces it.
        /// </summary>
        public static void DisconnectFromDevice()
        {
            _scpiTransport?.Dispose();
        }
        /// <summary>
        /// Instance view of the shared static transport; every instance returns the same object.
        /// </summary>
        public IScpiTransport Transport
        {
            get { return _scpiTransport; }
        }

        /// <summary>
        /// Captured once when the type's static members are initialised, separately from
        /// PulseSensorMeasurements.StartTime.
        /// </summary>
        public static DateTime StartTime { get; } = DateTime.Now;


        /// <summary>
        /// Each read sends a query, so the value can change between reads; a reply that is not an
        /// integer makes int.Parse throw.
        /// </summary>
        public int ErrorCount
        {
            get
            {
                // Get the count of errors waiting in the device
                return int.Parse(Transport.Query<string>("SYST:ERR:COUN?\n",2));
            }
        }


        /// <summary>
        /// Lazy iterator: nothing is sent until it is enumerated. Each step re-queries the count
        /// and pops one entry with SYST:ERR?, which removes that entry from the device queue.
        /// </summary>
        [System.ComponentModel.Category("Error Information")]
        private IEnumerable<ErrorInfo> Errors
        {
            get
            {
                // Get the count of errors returned from the device, then process each one
                while (this.ErrorCount > 0)
                {
                    string error = Transport.Query<string>("SYST:ERR?\n",2);

                    // Expects a code, a comma, a quoted message, a semicolon and a millisecond
                    // offset; for example 5,"Value out of range;250" gives Code 5, Message "Value
                    // out of range" and offset 250. The message group is greedy, so it runs to the
                    // last semicolon that is followed by digits and a closing quote.
                    if (Regex.IsMatch(error, @"^(?<ErrorCode>[-0-9]+),\""(?<ErrorMessage>.*);(?<TimeOffset>\d+)\"".*$"))
                    {
                        Match match = Regex.Match(error, @"^(?<ErrorCode>[-0-9]+),\""(?<ErrorMessage>.*);(?<TimeOffset>\d+)\"".*$");

                        if (match != null)
                        {
                            DateTime iterationStart = DateTime.Now;

                            ErrorInfo errorInfo = new ErrorInfo
                            {
                                Code = int.Parse(match.Groups["ErrorCode"].Captures[0].Value),
                                Message = match.Groups["ErrorMessage"].Value,
                                TimeStamp = iterationStart.AddMilliseconds(int.Parse(match.Groups["TimeOffset"].Captures[0].Value)),
                            };

                            // Entries with a code of 0 or below, or with an empty message, are
                            // read and dropped, so negative standard SCPI errors never appear in
                            // the sequence.
                            if (errorInfo.Code > 0 && !string.IsNullOrEmpty(errorInfo.Message))
                                yield return errorInfo;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns forward and reflected power into a ratio using rho = sqrt(reflected/forward) and
        /// (1 + rho)/(1 - rho), clamped to 1..100. For example, forward 10 and reflected 0.4 give
        /// rho 0.2 and 1.2/0.8 = 1.5.
        /// </summary>
        public static double calculateMatch(double ForwardPowerAverage, double ReflectedPowerAverage)
        {
            double match = 1;

            // Either power below 0.001 is treated as no measurable signal and reported as the best
            // value, 1.
            if (ForwardPowerAverage < 0.001 || ReflectedPowerAverage < 0.001)
            {
                match = 1;
            }
            else if (ReflectedPowerAverage > ForwardPowerAverage)
            {
                match = 100;
            }
            else
            {
                var voltageRatio = Math.Sqrt(ReflectedPowerAverage / ForwardPowerAverage);
                // Ratios within 0.001 of 1 skip the division, so 1 - voltageRatio never reaches
                // zero here; such a total reflection is the worst match.
                if (voltageRatio > 1.001 || voltageRatio < 0.999)
                {
                    match = ((1 + voltageRatio) / (1 - voltageRatio));
                }
                else
                {
                    match = 100;
                }
                // The clamp keeps near-total reflection finite: forward 10 and reflected 9.9 give
                // rho of about 0.995 and a quotient of about 399, which is reported as 100.
                if (match < 1)
                {
                    match = 1;
                }
                else if (match > 100)
                {
                    match = 100;
                }
            }
            return match;
        }

        /// <summary>
        /// Runs one acquisition and returns a new measurement object. The order matters: *CLS
        /// clears old status so the status byte reflects this run, INIT starts the run, and *STB?
        /// is read with the larger wait argument of 20 before any fetch. Any transport or parse
        /// failure other than a short waveform block propagates to the caller.
        /// </summary>
        public static PulseSensorMeasurements ReadMeasFromSensor(bool isTriggeredGateSupported = true)
        {
            PulseSensorMeasurements ret = new PulseSensorMeasurements();
            int questionableReadings = 0;

            _scpiTransport.Write("*CLS\n");
            Thread.Sleep(10);

            // Perfrom measurement and measure time
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            _scpiTransport.Write("INIT\n");
            // Wait for the sensor to complete and return to ready for trigger.
            var statusByte = int.Parse(_scpiTransport.Query<string>("*STB?\n",20));

            stopWatch.Stop();

            // Bit 3 (value 8) of the status byte is the SCPI questionable-status summary; the
            // condition register is fetched only when that bit is set.
            if ((statusByte & 8) == 8)        // Questionable readings
            {
                questionableReadings = int.Parse(_scpiTransport.Query<string>("STAT:QUES:COND?\n",2));
            }


            // Read the average power measurement
            ret.ForwardPowerAverage = float.Parse(_scpiTransport.Query<string>("FETC:FORW:AVER?\n",2), CultureInfo.InvariantCulture);
            ret.ReflectedPowerAverage = float.Parse(_scpiTransport.Query<string>("FETC:REFL:AVER?\n",2), CultureInfo.InvariantCulture);

            ret.GateMean = float.Parse(_scpiTransport.Query<string>("FETC:GATE:MEAN?\n",2), CultureInfo.InvariantCulture);
            ret.GateMin = float.Parse(_scpiTransport.Query<string>("FETC:GATE:MIN?\n",2), CultureInfo.InvariantCulture);
            ret.GateMax = float.Parse(_scpiTransport.Query<string>("FETC:GATE:MAX?\n",2), CultureInfo.InvariantCulture);
            ret.GateCount = int.Parse(_scpiTransport.Query<string>("FETC:GATE:COUNT?\n",2));

            // Period and pulse width are scaled by 1/1000: a reply of 2.5 is stored as 0.0025.
            ret.Period = (float.Parse(_scpiTransport.Query<string>("FETC:PER?\n",2), CultureInfo.InvariantCulture) / 1000.00f);
            ret.PulseWidth = (float.Parse(_scpiTransport.Query<string>("FETC:WIDT?\n",2), CultureInfo.InvariantCulture) / 1000.00f);

            ret.DutyCycle = float.Parse(_scpiTransport.Query<string>("FETC:DCYC?\n",2), CultureInfo.InvariantCulture);
            ret.PulseRepetitionFrequency = float.Parse(_scpiTransport.Query<string>("FETC:PRF?\n",2), CultureInfo.InvariantCulture);
            ret.Frequency = float.Parse(_scpiTransport.Query<string>("FETC:FREQ?\n",2), CultureInfo.InvariantCulture);
            ret.Temperature = float.Parse(_scpiTransport.Query<string>("FETC:TEMP?\n",2), CultureInfo.InvariantCulture);


            // Skipped when the caller reports no triggered-gate support, in which case the twelve
            // fields keep 0.
            if (isTriggeredGateSupported)
            {
                ret.trgGate1Mean = float.Parse(_scpiTransport.Query<string>("FETC:STAT1?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate2Mean = float.Parse(_scpiTransport.Query<string>("FETC:STAT2?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate3Mean = float.Parse(_scpiTransport.Query<string>("FETC:STAT3?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate4Mean = float.Parse(_scpiTransport.Query<string>("FETC:STAT4?\n", 2), CultureInfo.InvariantCulture);

                ret.trgGate1Min = float.Parse(_scpiTransport.Query<string>("FETC:STAT1:MIN?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate2Min = float.Parse(_scpiTransport.Query<string>("FETC:STAT2:MIN?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate3Min = float.Parse(_scpiTransport.Query<string>("FETC:STAT3:MIN?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate4Min = float.Parse(_scpiTransport.Query<string>("FETC:STAT4:MIN?\n", 2), CultureInfo.InvariantCulture);

                ret.trgGate1Max = float.Parse(_scpiTransport.Query<string>("FETC:STAT1:MAX?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate2Max = float.Parse(_scpiTransport.Query<string>("FETC:STAT2:MAX?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate3Max = float.Parse(_scpiTransport.Query<string>("FETC:STAT3:MAX?\n", 2), CultureInfo.InvariantCulture);
                ret.trgGate4Max = float.Parse(_scpiTransport.Query<string>("FETC:STAT4:MAX?\n", 2), CultureInfo.InvariantCulture);
            }


            // Match is derived locally from the two averages rather than queried.
            ret.Match = calculateMatch(ret.ForwardPowerAverage, ret.ReflectedPowerAverage);

            // The binary reply to TRAC:TIME? is not read by Query; it is collected separately with
            // ReadBlock.
            _scpiTransport.Write("TRAC:TIME?\n");
            try
            {
                byte[] readBytes = _scpiTransport.ReadBlock(2);
                ret.WaveForm = PowerWaveform.FromBuffer(readBytes);
            }
            catch(Calrira.PowerSensor.ScpiTransport.UnexpectedEndOfDataException ex)
            {
                ret.WaveForm = PowerWaveform.FromBuffer(ex.BlockData.Payload);
                ret.WaveForm.NumberOfSamples = 0;
            }

            ret.questionableReadings = questionableReadings;
            ret.MeasElapsedTime = (int)stopWatch.ElapsedMilliseconds;
            ret.newMeas = true;

            return ret;
        }

        /// <summary>
        /// Parses an eight-digit year, month and day string. Because $ in .NET also matches before
        /// a final newline, a reply ending in \n still parses. Null, any other format, or an
        /// impossible value such as month 13 (the DateTime constructor throws) all give
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime ReadDateTime(string s)
        {
            try
            {
                if (s != null)
                {
                    if (Regex.IsMatch(s, @"^(?<Year>\d{4})(?<Month>\d{2})(?<Day>\d{2})$"))
                    {
                        Match match = Regex.Match(s, @"^(?<Year>\d{4})(?<Month>\d{2})(?<Day>\d{2})$");

                        int year = int.Parse(match.Groups["Year"].Captures[0].Value);
                        int month = int.Parse(match.Groups["Month"].Captures[0].Value);
                        int day = int.Parse(match.Groups["Day"].Captures[0].Value);

                        return new DateTime(year, month, day);
                    }
                    return DateTime.MinValue;
                }
                else
                    return DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Queries one identity parameter up to five times and returns the first non-empty reply
        /// with every newline removed. Each empty reply calls
        /// ApplicationShellViewModel.BPVMessageBox with the command text, so five empty replies
        /// produce five calls before "" is returned.
        /// </summary>
        public static string GetSensorInfo(IScpiTransport transport,string sensorParam)
        {
            string ret = "";

            // query the sensor up to 5 times until it returns a value
            for (int i = 0; i < 5 ; i ++)
            {
                ret = transport.Query<string>(sensorParam, 2);
                if (ret != "")
                {
                    return ret.Replace("\n","");
                }
                else
                {
                    ApplicationShellViewModel.BPVMessageBox($"cannot read sensor param cdm: {sensorParam}");
                }
            }

            return ret;
        }

        /// <summary>
        /// The manufacturer comes from Services.SensorManager.CalriraName, not from the device. The
        /// four identity strings use the retrying GetSensorInfo overload, while the dates and
        /// frequency limits are single queries, so a bad numeric reply throws out of this method;
        /// the initializer runs the queries in the order written.
        /// </summary>
        public static PulseSensorInformation ReadDeviceInfoFromSensor()
        {
            return new PulseSensorInformation
            {
                InstrumentManufacturer = Services.SensorManager.CalriraName,
                InstrumentModel = GetSensorInfo(_scpiTransport, "SYST:IDEN:MOD?\n"),
                InstrumentSerialNumber = GetSensorInfo(_scpiTransport, "SYST:IDEN:SN?\n"),
                InstrumentFirmwareRevision = GetSensorInfo(_scpiTransport, "SYST:IDEN:FWR?\n"),
                InstrumentHardwareRevision = GetSensorInfo(_scpiTransport, "SYST:IDEN:HWR?\n"),
                InstrumentCalibrationDate = ReadDateTime(_scpiTransport.Query<string>("SYST:IDEN:CALD?\n",2)),
                InstrumentManufactureDate = ReadDateTime(_scpiTransport.Query<string>("SYST:IDEN:MFGD?\n",2)),
                MinFrequency = float.Parse(_scpiTransport.Query<string>("SENS:FREQ:RANG:LOW?\n",2), CultureInfo.InvariantCulture),
                MaxFrequency = float.Parse(_scpiTransport.Query<string>("SENS:FREQ:RANG:UPP?\n",2), CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Reads a time in seconds and returns it in milliseconds, rounded to 3 decimals, so that
        /// later comparisons with IsFloatEqual are not upset by float noise. For example, a reply
        /// of 0.0012345 s becomes 1.2345 and then 1.235 ms. The reply and the rounding are read with the
        /// invariant culture, as the device sends decimal points whatever the local culture.
        /// </summary>
        private static float ReadParmsInms(IScpiTransport transport, string timeCmd)
        {
            float valueinms = 1000 * float.Parse(transport.Query<string>(timeCmd,2), CultureInfo.InvariantCulture);
            valueinms = float.Parse(valueinms.ToString("0.000", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

            return valueinms;
        }
        /// <summary>
        /// Builds a full snapshot from queries run in initializer order. It never returns null,
        /// because any unparsable reply throws instead. Boolean settings are read as integers, with
        /// any value above 0 counting as enabled. Times go through ReadParmsInms and come back in
        /// milliseconds, while frequencies and levels are stored unscaled.
        /// </summary>
        public static PulseSensorConfigurations ReadConfigFromSensor(bool isTriggeredGateSupported = true)
        {
            PulseSensorConfigurations config = new PulseSensorConfigurations
            {
                AverageParams = new CalcAverage()
                {
                    Enabled = int.Parse(_scpiTransport.Query<string>("CALC:AVER:STAT?\n", 2)) > 0,
                    Count = int.Parse(_scpiTransport.Query<string>("CALC:AVER:COUN?\n", 2)),
                },

                FrequencyParams = new SenseFrequency()
                {
                    FrequencyAuto = int.Parse(_scpiTransport.Query<string>("SENS:FREQ:AUTO?\n", 2)) > 0,
                    Frequency = float.Parse(_scpiTransport.Query<string>("SENS:FREQ?\n", 2), CultureInfo.InvariantCulture),
                    FrequencyUpper = float.Parse(_scpiTransport.Query<string>("SENS:FREQ:RANG:UPP?\n", 2), CultureInfo.InvariantCulture),
                    FrequencyLower = float.Parse(_scpiTransport.Query<string>("SENS:FREQ:RANG:LOW?\n", 2), CultureInfo.InvariantCulture),
                },
                ReflPowerParams = new SenseReflected()
                {
                    Enabled = int.Parse(_scpiTransport.Query<string>("SENS:REFL:ENAB?\n", 2)) > 0,
                },
                PeriodParams = new SensePeriod()
                {
                    PeriodAuto = int.Parse(_scpiTransport.Query<string>("SENS:PER:AUTO?\n", 2)) > 0,
                    Period = ReadParmsInms(_scpiTransport, "SENS:PER?\n")
                },
                TriggerParams = new Trigger
                {
                    Source = (_scpiTransport.Query<string>("TRIG:SOUR?\n", 2).Replace("\n", "") == "INT") ? TriggerSources.INT : TriggerSources.EXT,
                    Slope = (_scpiTransport.Query<string>("TRIG:SLOP?\n", 2).Replace("\n", "") == "POS") ? TriggerSlopes.POS : TriggerSlopes.NEG,
                    Level = float.Parse(_scpiTransport.Query<string>("TRIG:LEV?\n", 2), CultureInfo.InvariantCulture),
                    LevelAuto = (int.Parse(_scpiTransport.Query<string>("TRIG:LEV:AUTO?\n", 2)) > 0),
                    Delay = ReadParmsInms(_scpiTransport, "TRIG:DEL?\n")
                },
                PulseGateParams = new CalcPulseGate()
                {
                    BeginLevelLow = float.Parse(_scpiTransport.Query<string>("CALC:GATE:BEG:LEV:LOW?\n", 2), CultureInfo.InvariantCulture),
                    BeginLevelHigh = float.Parse(_scpiTransport.Query<string>("CALC:GATE:BEG:LEV:HIGH?\n", 2), CultureInfo.InvariantCulture),
                    BeginDelay = ReadParmsInms(_scpiTransport, "CALC:GATE:BEG:DEL?\n"),

                    EndLevelLow = float.Parse(_scpiTransport.Query<string>("CALC:GATE:END:LEV:LOW?\n", 2), CultureInfo.InvariantCulture),
                    EndLevelHigh = float.Parse(_scpiTransport.Query<string>("CALC:GATE:END:LEV:HIGH?\n", 2), CultureInfo.InvariantCulture),
                    EndDelay = ReadParmsInms(_scpiTransport, "CALC:GATE:END:DEL?\n"),
                },

                WaveformParams = new SenseWaveformSweep()
                {
                    SweepDelay = ReadParmsInms(_scpiTransport, "SENS:SWE:DEL?\n"),
                    SweepTime = ReadParmsInms(_scpiTransport, "SENS:SWE:TIME?\n"),
                    SweepTimeAuto = int.Parse(_scpiTransport.Query<string>("SENS:SWE:TIME:AUTO?\n", 2)) > 0,
                    SweepTimeAutoPeriod = int.Parse(_scpiTransport.Query<string>("SENS:SWE:TIME:AUTO:PER?\n", 2)),
                    MaxSamples = int.Parse(_scpiTransport.Query<string>("TRAC:TIME:POIN:MAX?\n", 2)),
                },
            };

            // Without triggered-gate support TriggeredGateParams stays null, so
            // WriteConfigToSensor must then be called with the same false flag, as it reads that
            // group from this snapshot.
            if (isTriggeredGateSupported)
            {
                config.TriggeredGateParams = new CalcTriggeredGate()
                {
                    trgGate1 = new CalculationTrgGate()
                    {
                        Enabled = int.Parse(_scpiTransport.Query<string>("CALC:STAT1:ENAB?\n", 2)) > 0,
                        Begin = ReadParmsInms(_scpiTransport, "CALC:STAT1:BEG:DEL?\n"),
                        End = ReadParmsInms(_scpiTransport, "CALC:STAT1:END:DEL?\n"),
                    },
                    trgGate2 = new CalculationTrgGate()
                    {
                        Enabled = int.Parse(_scpiTransport.Query<string>("CALC:STAT2:ENAB?\n", 2)) > 0,
                        Begin = ReadParmsInms(_scpiTransport, "CALC:STAT2:BEG:DEL?\n"),
                        End = ReadParmsInms(_scpiTransport, "CALC:STAT2:END:DEL?\n"),
                    },
                    trgGate3 = new CalculationTrgGate()
                    {
                        Enabled = int.Parse(_scpiTransport.Query<string>("CALC:STAT3:ENAB?\n", 2)) > 0,
                        Begin = ReadParmsInms(_scpiTransport, "CALC:STAT3:BEG:DEL?\n"),
                        End = ReadParmsInms(_scpiTransport, "CALC:STAT3:END:DEL?\n"),
                    },
                    trgGate4 = new CalculationTrgGate()
                    {
                        Enabled = int.Parse(_scpiTransport.Query<string>("CALC:STAT4:ENAB?\n", 2)) > 0,
                        Begin = ReadParmsInms(_scpiTransport, "CALC:STAT4:BEG:DEL?\n"),
                        End = ReadParmsInms(_scpiTransport, "CALC:STAT4:END:DEL?\n"),
                    },
                };
            }

            return config;
        }

        /// <summary>
        /// Inverse of the millisecond scaling in ReadParmsInms: 2.5 ms becomes 0.0025 s for the
        /// write commands.
        /// </summary>
        private static float ConvertParmsToSec(float valuems)
        {
            return valuems / 1000;
        }
        /// <summary>
        /// Uses an absolute tolerance of 1e-6. Small millisecond values such as 1.235 and 1.2350001
        /// compare equal, but near 1e9 the float spacing is 64, so any representable difference in
        /// a frequency counts as a change.
        /// </summary>
        private static bool IsFloatEqual(float value1, float value2)
        {
            if (((value1 - value2) > 0.000001) || ((value1 - value2) < -0.000001)) {return false;};
            return true;
        }
        /// <summary>
        /// Set to false by ConnectToNetworkSensor and to true by ConnectToUsbTmcSensor after a
        /// successful Initialize.
        /// </summary>
        private static bool isUSBSensor = false;

        /// <summary>
        /// Reads the status byte after a write and, if bit 2 (value 4, error queue not empty) is
        /// set, drains the queue. It re-queries the count after each SYST:ERR?, so entries that
        /// arrive meanwhile are read too. Every parsed entry, whatever the sign of its code,
        /// becomes a message and sets e_trErrParameter, while entries that do not match the pattern
        /// are consumed silently.
        /// </summary>
        public static ConfigSCPIError checkForErrors(IScpiTransport transport, string parameterName)
        {
            transportErrors ret = transportErrors.e_trErrSucess;
            List<string> errorMessages = new List<string>();


            int statusByte = int.Parse(transport.Query<string>("*STB?\n",2));

            if ((statusByte & 4) == 4) // error queue?
            {
                int errorCount = int.Parse(transport.Query<string>("SYST:ERR:COUN?\n",2));

                while (errorCount > 0)
                {
                    string error = transport.Query<string>("SYST:ERR?\n",2);

                    if (Regex.IsMatch(error, @"^(?<ErrorCode>[-0-9]+),\""(?<ErrorMessage>.*);(?<TimeOffset>\d+)\"".*$"))
                    {
                        Match match = Regex.Match(error, @"^(?<ErrorCode>[-0-9]+),\""(?<ErrorMessage>.*);(?<TimeOffset>\d+)\"".*$");

                        if (match != null)
                        {
                            int code = int.Parse(match.Groups["ErrorCode"].Captures[0].Value);
                            string message = match.Groups["ErrorMessage"].Value;

                            // For parameterName "Trigger Level", code -222 and message "Data out
                            // of range", this gives "Error writing Trigger Level: Code = -222,
                            // Message = Data out of range".
                            string errorMessage = $"Error writing {parameterName}: Code = {code}, Message = {message}";
                            Console.WriteLine(errorMessage);
                            errorMessages.Add(errorMessage);
                            ret = transportErrors.e_trErrParameter;
                        }
                    }

                    errorCount = int.Parse(transport.Query<string>("SYST:ERR:COUN?\n",2));
                }
            }
            return new ConfigSCPIError(ret, errorMessages);
        }


        /// <summary>
        /// Reads the device's current settings first and sends only the fields that differ from
        /// pconfig, so an unchanged configuration produces no writes. Each write is followed by
        /// checkForErrors, and only failures are collected. pconfig must have every group set,
        /// including TriggeredGateParams when isTriggeredGateSupported is true.
        /// </summary>
        public static List<ConfigSCPIError> WriteConfigToSensor(PulseSensorConfigurations pconfig, bool isTriggeredGateSupported = true)
        {
            PulseSensorConfigurations lastConfig = ReadConfigFromSensor(isTriggeredGateSupported);

            if (lastConfig == null)
                return null;

            // Times in pconfig must be in milliseconds to match the snapshot, because comparisons
            // are made in milliseconds and ConvertParmsToSec divides by 1000 only when sending.
            var config = pconfig; // Sensor Configuration, compare to current config to determine what should be setup to write


            List<ConfigSCPIError> configErrors = new List<ConfigSCPIError>();
            ConfigSCPIError e;

            if (config.AverageParams.Enabled != lastConfig.AverageParams.Enabled)
            {
                _scpiTransport.Write($"CALCULATE:AVERAGE:STAT {(config.AverageParams.Enabled ? 1 : 0)}\n");
                e = checkForErrors(_scpiTransport, "Average Enabled");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }

            if (config.AverageParams.Count != lastConfig.AverageParams.Count)
            {
                _scpiTransport.Write($"CALCULATE:AVERAGE:COUNT {config.AverageParams.Count}\n");
                e = checkForErrors(_scpiTransport, "Average Count");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            // The auto flag is sent before the frequency value, and the value is only sent while
            // the new configuration has auto turned off.
            if (config.FrequencyParams.FrequencyAuto != lastConfig.FrequencyParams.FrequencyAuto)
            {
                _scpiTransport.Write($"SENSE:FREQUENCY:AUTO {(config.FrequencyParams.FrequencyAuto ? 1 : 0)}\n");
                e = checkForErrors(_scpiTransport, "Auto Frequency Enabled");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if ((IsFloatEqual(config.FrequencyParams.Frequency, lastConfig.FrequencyParams.Frequency) == false) && config.FrequencyParams.FrequencyAuto == false)
            {
                // FormattableString.Invariant keeps a decimal point in the command whatever the
                // host culture is.
                _scpiTransport.Write(FormattableString.Invariant($"SENSE:FREQUENCY {config.FrequencyParams.Frequency}\n"));
                e = checkForErrors(_scpiTransport, "Frequency");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (config.ReflPowerParams.Enabled != lastConfig.ReflPowerParams.Enabled)
            {
                _scpiTransport.Write($"SENSE:REFLECTED:ENABLE {((config.ReflPowerParams.Enabled) ? 1 : 0)}\n");
                e = checkForErrors(_scpiTransport, "Relfected Power Enabled");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (config.PeriodParams.PeriodAuto != lastConfig.PeriodParams.PeriodAuto)
            {
                _scpiTransport.Write($"SENSE:PERIOD:AUTO {((config.PeriodParams.PeriodAuto) ? 1 : 0)}\n");
                e = checkForErrors(_scpiTransport, "Auto Period Enabled");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }

            // Example: a device period of 1.5 ms and a requested 2 ms differ, so "SENSE:PERIOD
            // 0.002" is sent, while 1.5 against 1.5000004 falls within the 1e-6 tolerance and is
            // skipped.
            if ((IsFloatEqual(config.PeriodParams.Period, lastConfig.PeriodParams.Period) == false) && config.PeriodParams.PeriodAuto == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"SENSE:PERIOD {ConvertParmsToSec(config.PeriodParams.Period)}\n"));
                e = checkForErrors(_scpiTransport, "Period");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }

            if (config.TriggerParams.Source != lastConfig.TriggerParams.Source)
            {
                _scpiTransport.Write($"TRIGger:SOURce {((config.TriggerParams.Source == TriggerSources.INT) ? "INT" : "EXT")}\n");
                e = checkForErrors(_scpiTransport, "Trigger Source");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (config.TriggerParams.Slope != lastConfig.TriggerParams.Slope)
            {
                _scpiTransport.Write($"TRIGger:SLOPe {((config.TriggerParams.Slope == TriggerSlopes.POS) ? "POS" : "NEG")}\n");
                e = checkForErrors(_scpiTransport, "Trigger Slope");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }

            // Unlike frequency and period, the trigger level is compared and sent even when auto
            // level is on, and it is sent before the LevelAuto flag.
            if (IsFloatEqual(config.TriggerParams.Level, lastConfig.TriggerParams.Level) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"TRIGger:LEVel {config.TriggerParams.Level}\n"));
                e = checkForErrors(_scpiTransport, "Trigger Level");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (config.TriggerParams.LevelAuto != lastConfig.TriggerParams.LevelAuto)
            {
                _scpiTransport.Write($"TRIGger:LEVel:AUTO {((config.TriggerParams.LevelAuto) ? 1 : 0)}\n");
                e = checkForErrors(_scpiTransport, "Auto Trigger Level Enabled");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (IsFloatEqual(config.TriggerParams.Delay, lastConfig.TriggerParams.Delay) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"TRIGger:DELay {ConvertParmsToSec(config.TriggerParams.Delay)}\n"));
                e = checkForErrors(_scpiTransport, "Trigger Delay");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }

            if (IsFloatEqual(config.PulseGateParams.BeginLevelLow, lastConfig.PulseGateParams.BeginLevelLow) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:GATE:BEGIN:LEVEL:LOW {config.PulseGateParams.BeginLevelLow}\n"));
                e = checkForErrors(_scpiTransport, "Pulse Gate Begin Level Low");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (IsFloatEqual(config.PulseGateParams.BeginLevelHigh, lastConfig.PulseGateParams.BeginLevelHigh) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:GATE:BEGIN:LEVEL:HIGH {config.PulseGateParams.BeginLevelHigh}\n"));
                e = checkForErrors(_scpiTransport, "Pulse Gate Begin Level High");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (IsFloatEqual(config.PulseGateParams.BeginDelay, lastConfig.PulseGateParams.BeginDelay) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:GATE:BEGIN:DELAY {ConvertParmsToSec(config.PulseGateParams.BeginDelay)}\n"));
                e = checkForErrors(_scpiTransport, "Pulse Gate Begin Delay");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (IsFloatEqual(config.PulseGateParams.EndLevelLow, lastConfig.PulseGateParams.EndLevelLow) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:GATE:END:LEVEL:LOW {config.PulseGateParams.EndLevelLow}\n"));
                e = checkForErrors(_scpiTransport, "Pulse Gate End Level Low");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (IsFloatEqual(config.PulseGateParams.EndLevelHigh, lastConfig.PulseGateParams.EndLevelHigh) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:GATE:END:LEVEL:HIGH {config.PulseGateParams.EndLevelHigh}\n"));
                e = checkForErrors(_scpiTransport, "Pulse Gate End Level High");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            if (IsFloatEqual(config.PulseGateParams.EndDelay, lastConfig.PulseGateParams.EndDelay) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:GATE:END:DELAY {ConvertParmsToSec(config.PulseGateParams.EndDelay)}\n"));
                e = checkForErrors(_scpiTransport, "Pulse Gate End Delay");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }

            // For each gate n from 1 to 4 the enable flag goes first. The begin and end delays are
            // only compared and sent when the new configuration enables that gate, so the delays
            // of a disabled gate stay as they are on the device.
            if (isTriggeredGateSupported)
            {
                // state 1
                CalculationTrgGate gateInfoCfg = config.TriggeredGateParams.trgGate1;
                if (gateInfoCfg.Enabled != lastConfig.TriggeredGateParams.trgGate1.Enabled)
                {
                    _scpiTransport.Write($"CALCULATE:STATE{1}:ENABLE {((gateInfoCfg.Enabled == true) ? "1" : "0")}\n");
                    e = checkForErrors(_scpiTransport, "Triggered Gate 1 Enabled");
                    if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                }

                if (gateInfoCfg.Enabled == true)
                {
                    if (IsFloatEqual(config.TriggeredGateParams.trgGate1.Begin, lastConfig.TriggeredGateParams.trgGate1.Begin) == false)
                    {
                        _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:STATE{1}:BEGIN:DELAY {ConvertParmsToSec(gateInfoCfg.Begin)}\n"));
                        e = checkForErrors(_scpiTransport, "Triggered Gate 1 Begin Delay");
                        if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                    }

                    if (IsFloatEqual(config.TriggeredGateParams.trgGate1.End, lastConfig.TriggeredGateParams.trgGate1.End) == false)
                    {
                        _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:STATE{1}:END:DELAY {ConvertParmsToSec(gateInfoCfg.End)}\n"));
                        e = checkForErrors(_scpiTransport, "Triggered Gate 1 End Delay");
                        if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                    }
                }

                // state 2
                gateInfoCfg = config.TriggeredGateParams.trgGate2;
                if (gateInfoCfg.Enabled != lastConfig.TriggeredGateParams.trgGate2.Enabled)
                {
                    _scpiTransport.Write($"CALCULATE:STATE{2}:ENABLE {((gateInfoCfg.Enabled == true) ? "1" : "0")}\n");
                    e = checkForErrors(_scpiTransport, "Triggered Gate 2 Enabled");
                    if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                }

                if (gateInfoCfg.Enabled == true)
                {
                    if (IsFloatEqual(config.TriggeredGateParams.trgGate2.Begin, lastConfig.TriggeredGateParams.trgGate2.Begin) == false)
                    {
                        _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:STATE{2}:BEGIN:DELAY {ConvertParmsToSec(gateInfoCfg.Begin)}\n"));
                        e = checkForErrors(_scpiTransport, "Triggered Gate 2 Begin Delay");
                        if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                    }

                    if (IsFloatEqual(config.TriggeredGateParams.trgGate2.End, lastConfig.TriggeredGateParams.trgGate2.End) == false)
                    {
                        _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:STATE{2}:END:DELAY {ConvertParmsToSec(gateInfoCfg.End)}\n"));
                        e = checkForErrors(_scpiTransport, "Triggered Gate 2 End Delay");
                        if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                    }
                }

                // state  3
                gateInfoCfg = config.TriggeredGateParams.trgGate3;
                if (gateInfoCfg.Enabled != lastConfig.TriggeredGateParams.trgGate3.Enabled)
                {
                    _scpiTransport.Write($"CALCULATE:STATE{3}:ENABLE {((gateInfoCfg.Enabled == true) ? "1" : "0")}\n");
                    e = checkForErrors(_scpiTransport, "Triggered Gate 3 Enabled");
                    if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                }

                if (gateInfoCfg.Enabled == true)
                {
                    if (IsFloatEqual(config.TriggeredGateParams.trgGate3.Begin, lastConfig.TriggeredGateParams.trgGate3.Begin) == false)
                    {
                        _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:STATE{3}:BEGIN:DELAY {ConvertParmsToSec(gateInfoCfg.Begin)}\n"));
                        e = checkForErrors(_scpiTransport, "Triggered Gate 3 Begin Delay");
                        if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                    }

                    if (IsFloatEqual(config.TriggeredGateParams.trgGate3.End, lastConfig.TriggeredGateParams.trgGate3.End) == false)
                    {
                        _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:STATE{3}:END:DELAY {ConvertParmsToSec(gateInfoCfg.End)}\n"));
                        e = checkForErrors(_scpiTransport, "Triggered Gate 3 End Delay");
                        if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                    }
                }

                // state 4
                gateInfoCfg = config.TriggeredGateParams.trgGate4;
                if (gateInfoCfg.Enabled != lastConfig.TriggeredGateParams.trgGate4.Enabled)
                {
                    _scpiTransport.Write($"CALCULATE:STATE{4}:ENABLE {((gateInfoCfg.Enabled == true) ? "1" : "0")}\n");
                    e = checkForErrors(_scpiTransport, "Triggered Gate 4 Enabled");
                    if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                }

                if (gateInfoCfg.Enabled == true)
                {
                    if (IsFloatEqual(config.TriggeredGateParams.trgGate4.Begin, lastConfig.TriggeredGateParams.trgGate4.Begin) == false)
                    {
                        _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:STATE{4}:BEGIN:DELAY {ConvertParmsToSec(gateInfoCfg.Begin)}\n"));
                        e = checkForErrors(_scpiTransport, "Triggered Gate 4 Begin Delay");
                        if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                    }

                    if (IsFloatEqual(config.TriggeredGateParams.trgGate4.End, lastConfig.TriggeredGateParams.trgGate4.End) == false)
                    {
                        _scpiTransport.Write(FormattableString.Invariant($"CALCULATE:STATE{4}:END:DELAY {ConvertParmsToSec(gateInfoCfg.End)}\n"));
                        e = checkForErrors(_scpiTransport, "Triggered Gate 4 End Delay");
                        if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
                    }
                }
            }


            // Sweep delay and sweep time are sent whenever they differ, regardless of
            // SweepTimeAuto, and both go before that flag.
            if (IsFloatEqual(config.WaveformParams.SweepDelay, lastConfig.WaveformParams.SweepDelay) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"SENSE:SWEep:DELay {ConvertParmsToSec(config.WaveformParams.SweepDelay)}\n"));
                e = checkForErrors(_scpiTransport, "Sweep Delay");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);

            }

            if (IsFloatEqual(config.WaveformParams.SweepTime, lastConfig.WaveformParams.SweepTime) == false)
            {
                _scpiTransport.Write(FormattableString.Invariant($"SENSE:SWEep:TIME {ConvertParmsToSec(config.WaveformParams.SweepTime)}\n"));
                e = checkForErrors(_scpiTransport, "Sweep Time");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);

            }

            if (config.WaveformParams.SweepTimeAuto != lastConfig.WaveformParams.SweepTimeAuto)
            {
                _scpiTransport.Write($"SENSE:SWEEP:TIME:AUTO {((config.WaveformParams.SweepTimeAuto) ? 1 : 0)}\n");
                e = checkForErrors(_scpiTransport, "Auto Sweep Time Enabled");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }

            if (config.WaveformParams.SweepTimeAutoPeriod != lastConfig.WaveformParams.SweepTimeAutoPeriod)
            {
                _scpiTransport.Write($"SENSE:SWEep:TIME:AUTO:PERIods {config.WaveformParams.SweepTimeAutoPeriod}\n");
                e = checkForErrors(_scpiTransport, "Sweep Auto Periods");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }

            if (config.WaveformParams.MaxSamples != lastConfig.WaveformParams.MaxSamples)
            {
                _scpiTransport.Write($"TRAC:TIME:POIN:MAX {config.WaveformParams.MaxSamples}\n");
                e = checkForErrors(_scpiTransport, "Sweep Points Max");
                if (e.error != transportErrors.e_trErrSucess) configErrors.Add(e);
            }


            // Entries follow the order of the writes, and each holds all messages drained after
            // that one write. An empty list means every setting sent was accepted or nothing
            // needed sending.
            return configErrors;
        }
    }
}
