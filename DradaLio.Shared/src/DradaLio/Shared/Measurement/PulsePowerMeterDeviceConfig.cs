/*
 * Drives one connected pulse power sensor as a view model. A background loop opens the session and
 * reads the sensor's configuration. When a measurement is requested, it writes the edited
 * configuration back and then reads measurement sets continuously, until a disconnect or shutdown.
 * A second background loop polls every 200 ms: it runs pending file actions and compares the
 * edited configuration with serialized snapshots of what was last written to the sensor and last
 * saved to file, and those comparisons drive the file-name status. The UI commands set flags or
 * queue actions that the measurement loop picks up, and when logging is on a third task appends
 * CSV rows from the latest measurement set. Much of the coordination state is static, so every
 * instance shares it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Calrira.PowerSensor;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Interfaces;
using DradaLio.Shared.Events;
using DradaLio.Shared.Files;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.Services;
using DradaLio.Shared.Views;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;

namespace DradaLio.Shared.Measurement
{
    /// <summary>
    /// Raises property-change notifications through BaseViewModel; most display strings below are
    /// plain auto-properties, so they reach the view only when a RaisePropertyChanged call names
    /// them.
    /// </summary>
    public class PulsePowerMeterDeviceConfig : BaseViewModel, IPulsePowerMeterDeviceConfig
    {
        /// <summary>
        /// Connection details supplied by the caller: whether the sensor is network or USBTMC, its
        /// identifier, IP address, label, serial number and product ID, and whether triggered gates
        /// are supported.
        /// </summary>
        readonly SensorParametersInfo _deviceInfo;
        private const double HertzScalingFactor = 1000000.0;//  1E+06 Hz = 1 MHz

        /// <summary>
        /// Used to publish capture progress, received measurements and the close-app request, and
        /// to receive the app-closing notification.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Per-instance start request, set by StartMeasurement and cleared by StopMeasurement; the
        /// measurement loop compares it with isMeasStarted_ to tell a fresh start from a running
        /// measurement.
        /// </summary>
        private bool StartMeas = false;
        /// <summary>
        /// Static, so shared by all instances: becomes true once the measurement loop has begun the
        /// configuration write for the current start, and IsMeasRunning reports it.
        /// </summary>
        private static bool isMeasStarted_ = false;
        /// <summary>
        /// Static flag that keeps the logging task running; StartMeasurement and StopMeasurement
        /// clear it, which ends the LogData loop.
        /// </summary>
        private static bool isLoggingEnabled_ = false;

        /// <summary>
        /// Static; set by SetAppClosing so that dialogs for recorded and general exceptions are
        /// suppressed and so that a disconnect during a measurement publishes CloseApp.
        /// </summary>
        static bool isAppClosing = false;
        /// <summary>
        /// Signalled by AppClosingEvent; each background loop waits on it between iterations, so
        /// setting it ends the monitor, measurement and logging loops.
        /// </summary>
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);

        /// <summary>
        /// Static request flag: the measurement loop disconnects on its next pass while it is true,
        /// and SetSensorDisconnected resets it to false.
        /// </summary>
        private static bool disconnectFromSensor { get; set; }

        /// <summary>
        /// Set by the measurement loop when the session ends or fails to open, so the 200 ms
        /// configuration monitor stops as well.
        /// </summary>
        private bool stopCommMonitor=false;

        /// <summary>
        /// Upper bound that ValidatePowerWaveformConfig accepts for WaveformParams.MaxSamples.
        /// </summary>
        int MaxWaveformSamples = 4096;

        /// <summary>
        /// Static full path and short name chosen through SetCfgAction; the next file load or save
        /// uses them.
        /// </summary>
        private static string FullCfgFilename = null;
        private static string CfgFilename = null;
        /// <summary>
        /// Static pending file action; the configuration monitor consumes it and resets it to idle.
        /// </summary>
        public static FileDialogs.measCfgActions cfgActionType;
        /// <summary>
        /// Static names of the file last loaded or saved; LastCfgFilename is what ConfigFilename
        /// shows, and it becomes "From Sensor" after a read from the sensor.
        /// </summary>
        public static string LastFullCfgFilename { get; set; }
        public static string LastCfgFilename { get; set; }

        private bool logCheckBoxEnabled_;
        private bool loggingEnabled_;

        /// <summary>
        /// Timing state for ValidateLogMeas, reset by InitLogging: current and previous timestamps,
        /// the elapsed count between them, a 2-unit tolerance, and the log interval, where 0 means
        /// one row per new measurement.
        /// </summary>
        private long TimestampVal = 0;
        private long TimestampElapsed = 0; 
        private long logIntervalMs = 0;
        private long timeElapsedAdj = 0;
        private long PrevTimestamp = 0;

        /// <summary>
        /// Number of measurement sets received since the current start, published through
        /// UpdateCapture.
        /// </summary>
        int numDatasets = 0;

        /// <summary>
        /// Logging state: the row counter, the accumulated elapsed time written in the second CSV
        /// column, and the path of the open log file.
        /// </summary>
        int numLogDatasets = 0;
        long logElapsedTime = 0;
        string logFilename_ = null;

        /// <summary>
        /// Status flags that UpdateFileNameStatus renders: whether the edited configuration matches
        /// the last file save or load, and whether it matches what was last written to or read from
        /// the sensor.
        /// </summary>
        private bool isCfgFileSaved { get; set; } = false;
        private bool isSensorUpdated { get; set; } = false;

        /// <summary>
        /// Serialized snapshots used as comparison baselines: SavedSensorCfg is serialized without
        /// the instrument model and SavedFileCfg with it. InitializeSensor sets both to empty, and
        /// a baseline of length 0 or 1 always counts as matching.
        /// </summary>
        private string SavedSensorCfg { get; set; } = null;
        private string SavedFileCfg { get; set; } = null;
        /// <summary>
        /// Static request set when a new configuration is to be opened from the sensor; the
        /// measurement loop clears it, rereads the sensor configuration and stops the measurement.
        /// </summary>
        private static bool isReadSensorConfig_ { get; set; } = false;

        /// <summary>
        /// Separate copy of the configuration last read from or written to the sensor;
        /// SaveSensorConfiguration rebuilds it and GetSavedSensorConfiguration returns it.
        /// </summary>
        public PulsePowerMeterMeasConfig SensorConfiguration;

        /// <summary>
        /// Sets up the commands and status text, then starts the background loops right away, so
        /// the sensor session begins opening as soon as the object is constructed.
        /// </summary>
        public PulsePowerMeterDeviceConfig(SensorParametersInfo deviceInfo, IEventAggregator eventAggregator)
        {
            _deviceInfo = deviceInfo;
            _eventAggregator = eventAggregator;
            LogCheckBoxEnabled = true;
            StartStopMeasCommand = new DelegateCommand(() => StartStopMeasurement());
            DisconnectCommand = new DelegateCommand(() => SetDisconnectFromSensor());
            // Marks the configuration as saved and refreshes the file-name status; the lines below
            // then overwrite the tooltip and colour with their initial values.
            SetCfgFileSaved(true);
            StartStopMeasLabel = "Start Measurement";
            StartStopBckgnd = "DarkGray";
            CfgFileToolTip = "Sensor Updated";
            CfgFileBgndColor = "White";
            // On app closing, signals the shutdown event so the background loops stop waiting and
            // exit.
            eventAggregator.GetEvent<AppClosingEvent>().Subscribe(() =>
            {
                _shutdownEvent.Set();
            });
            // The command only queues the SCPI write, and the measurement loop runs it on its own
            // thread. Each queued action returns false, and the loop does not read the return
            // value.
            ClearAverageCommand = new DelegateCommand(() =>
            {
                lock (Actions)
                {
                    Actions.Add((IScpiTransport ts) =>
                    {
                        ts.Write("CALCULATE:AVERAGE:CLEAR\n");
                        return false;
                    });
                }
            });
            // Queues a bare CONFIGURE write the same way; it reaches the sensor on the measurement
            // loop's next pass.
            ConfigureMeasCommand = new DelegateCommand(() =>
            {
                lock (Actions)
                {
                    Actions.Add((IScpiTransport ts) =>
                    {
                        ts.Write("CONFIGURE\n");
                        return false;
                    });
                }
            });
            // Clears the static closing flag, which an earlier SetAppClosing call may have left
            // set.
            isAppClosing = false;
            IsTriggeredGateSupported = deviceInfo.isTriggeredGateSupported;
            // Started after the fields the loops read have been assigned; the returned task is not
            // awaited.
            StartCommMonitorAsync();
        }

        /// <summary>
        /// Pending transport commands: callers add to the list and the measurement loop runs and
        /// clears it, both while holding a lock on this list.
        /// </summary>
        private List<Func<IScpiTransport, bool>> Actions { get; set; } = new List<Func<IScpiTransport, bool>>();

        public bool GetStartMeas()
        {
            return StartMeas;
        }
        public bool GetLoggingEnabled()
        {
            return isLoggingEnabled_;
        }
        public bool GetTriggeredGateSupported()
        {
            return IsTriggeredGateSupported;
        }

        /// <summary>
        /// Only raises the static request; the measurement loop performs the actual disconnect on
        /// its next pass.
        /// </summary>
        public void SetDisconnectFromSensor()
        {
            PulsePowerMeterDeviceConfig.disconnectFromSensor = true;

        }
        /// <summary>
        /// Requests a disconnect from the running loop and marks the app as closing. Later error
        /// dialogs are silenced, and if a measurement is running, the loop publishes CloseApp after
        /// disconnecting.
        /// </summary>
        public static void SetAppClosing()
        {
            PulsePowerMeterDeviceConfig.disconnectFromSensor = true;
            isAppClosing = true;
        }
        public static bool IsMeasRunning()
        {
            return isMeasStarted_;
        }
        /// <summary>
        /// Records a pending file action, which the configuration monitor runs within about 200 ms.
        /// A null FullFilename keeps the previously chosen paths. Always returns true.
        /// </summary>
        public static bool SetCfgAction(string FullFilename, string Filename, FileDialogs.measCfgActions actionType)
        {
            cfgActionType = actionType;
            if (FullFilename != null)
            {
                FullCfgFilename = FullFilename;
                CfgFilename = Filename;
            }
            return true;
        }
        public string GetConfigFilename()
        {
            return LastCfgFilename;
        }
        /// <summary>
        /// Unconditional setter that always refreshes the status; the 200 ms poll uses
        /// SetSensorUpdateChanged instead, which refreshes only when the value changes.
        /// </summary>
        private void SetSensorUpdated(bool updated)
        {
            isSensorUpdated = updated;      
            UpdateFileNameStatus();
        }
        private void SetSensorUpdateChanged(bool updated)
        {
            if (isSensorUpdated != updated)
            {
                isSensorUpdated = updated;
                UpdateFileNameStatus();
            }
        }
        public bool GetSensorUpdated()
        {
            return isSensorUpdated;
        }
        /// <summary>
        /// Same split as the sensor flag: this setter always refreshes, while SetCfgFileSaveChanged
        /// refreshes only on a change.
        /// </summary>
        private void SetCfgFileSaved(bool saved)
        {
            isCfgFileSaved = saved;
            UpdateFileNameStatus();
        }
        private void SetCfgFileSaveChanged(bool saved)
        {
            if (isCfgFileSaved != saved)
            {
                isCfgFileSaved = saved;
                UpdateFileNameStatus();
            }
        }
        public bool GetCfgFileSaved()
        {
            return isCfgFileSaved;
        }
        public PulsePowerMeterMeasConfig GetSavedSensorConfiguration()
        {
            return SensorConfiguration;
        }
        /// <summary>
        /// Writes the current configuration to the chosen file, then makes it the new file baseline
        /// by updating the names, the saved flag and SavedFileCfg. The sensor flag is set to false,
        /// and the next monitor tick turns it back to true if the configuration still matches
        /// SavedSensorCfg. On an exception a dialog is shown, the exception is logged, and the
        /// baselines stay as they were.
        /// </summary>
        public void SaveCfgToFile()
        {
            cfgActionType = FileDialogs.measCfgActions.idle;
            try
            {
                PulsePowerMeterFileSaveConfig.SaveConfiguration(FullCfgFilename, Configuration, this.DeviceInformation.InstrumentModel, string.Empty);
                LastFullCfgFilename = FullCfgFilename;
                LastCfgFilename = CfgFilename;
                SetCfgFileSaved(true);
                SetSensorUpdated(false);
                // Serialized with the instrument model, the same way ValidateConfiguration
                // serializes for the file comparison, so an unchanged configuration compares
                // equal.
                SavedFileCfg = PulsePowerMeterFileSaveConfig.SerializeConfiguration(Configuration, this.DeviceInformation.InstrumentModel, string.Empty, true);
            }
            catch (Exception e)
            {
                string caption = "Save Sensor Configuration Failed";
                string messageBoxText = "Save Sensor Configuration failed with exception message \"" + e.Message + "\".";
                MessageBoxButton button = MessageBoxButton.OK;

                ApplicationShellViewModel.BPVMessageBox(messageBoxText, caption, button);
                DiagnosticsLog.Instance.LogException(e);
            }
        }
        /// <summary>
        /// Loads into the existing Configuration object. If there is none, or the load fails, it
        /// shows a dialog naming the file and returns false without touching the baselines.
        /// </summary>
        public bool LoadCfgFromFile()
        {
            cfgActionType = FileDialogs.measCfgActions.idle;
            if (Configuration != null)
            {
                if (PulsePowerMeterFileSaveConfig.LoadConfiguration(FullCfgFilename, Configuration, this.DeviceInformation.InstrumentModel))
                {
                    LastFullCfgFilename = FullCfgFilename;
                    LastCfgFilename = CfgFilename;
                    SetCfgFileSaved(true);
                    SetSensorUpdated(false);

                    SavedFileCfg = PulsePowerMeterFileSaveConfig.SerializeConfiguration(Configuration, this.DeviceInformation.InstrumentModel, string.Empty, true);
                    return true;
                }
            }
            ApplicationShellViewModel.BPVMessageBox("Failed to load from configuration file: " + FullCfgFilename, "DradaLio");
            return false;
        }
        /// <summary>
        /// Rebuilds the file-name display from both flags. Example: unsaved and not written to the
        /// sensor gives "name*", a yellow background and a tooltip with both messages; saved and
        /// updated gives the plain name, a white background and "Sensor Updated.". The
        /// notifications are raised by hand because these properties do not raise them.
        /// </summary>
        public void UpdateFileNameStatus()
        {
            CfgFileBgndColor = "White";
            CfgFileToolTip = "";
            ConfigFilename = GetConfigFilename();
            if (!GetCfgFileSaved())
            {
                ConfigFilename = ConfigFilename+ "*";
                CfgFileToolTip = CfgFileToolTip + "File not Saved.\n\n";
            }
            if (!GetSensorUpdated())
            {
                CfgFileBgndColor = "Yellow";
                CfgFileToolTip = CfgFileToolTip + "Sensor Not Updated.\n Please restart measurement to update sensor.\n";
            }
            else
            {
                CfgFileToolTip = CfgFileToolTip + "Sensor Updated.\n";
            }
            RaisePropertyChanged("ConfigFilename");
            RaisePropertyChanged("CfgFileToolTip");
            RaisePropertyChanged("CfgFileBgndColor");
            RaisePropertyChanged("Configuration");
           
        }

        /// <summary>
        /// Runs every 200 ms on the monitor thread. It first runs at most one pending file action,
        /// then reserializes the current configuration and compares it with the two baselines to
        /// update the status flags.
        /// </summary>
        private void ValidateConfiguration()
        {
            switch (cfgActionType)
            {
                // Opening a new configuration from the sensor asks for confirmation only while
                // measuring. On Yes, or when idle, the measurement loop is asked to reread the
                // sensor, which also stops the measurement; on No nothing changes.
                case FileDialogs.measCfgActions.OpenNewMeasCfg:
                    cfgActionType = FileDialogs.measCfgActions.idle;
                    if (isMeasStarted_)
                    {
                        if (ApplicationShellViewModel.BPVMessageBox("Measurements will be turned off, do you want to continue?", "Measurement warning", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        { 
                            isReadSensorConfig_ = true;     
                        }
                    }
                    else
                    {
                        isReadSensorConfig_ = true;
                    }
                    break;
                
                case FileDialogs.measCfgActions.OpenMeasCfg:
                    LoadCfgFromFile();
                    break;
                case FileDialogs.measCfgActions.SaveMeasCfg:
                    SaveCfgToFile();
                    break;
                case FileDialogs.measCfgActions.idle:
                default:
                    break;
            }
            // Serialized with an empty model and tag, as SaveSensorConfiguration does, so the
            // strings differ only when configuration values differ. A baseline of length 0 or 1
            // falls to the else branch and counts as updated.
            if (SavedSensorCfg != null)
            {
                if ((SavedSensorCfg.Length > 1) && (SavedSensorCfg.CompareTo(PulsePowerMeterFileSaveConfig.SerializeConfiguration(Configuration, string.Empty, string.Empty, true)) != 0))
                {
                    SetSensorUpdateChanged(false);
                }
                else
                {
                    SetSensorUpdateChanged(true);
                }
            }
            // Same comparison, this time against the last file save or load and including the
            // instrument model.
            if (SavedFileCfg != null)
            {
                if ((SavedFileCfg.Length > 1) && (SavedFileCfg.CompareTo(PulsePowerMeterFileSaveConfig.SerializeConfiguration(Configuration, this.DeviceInformation.InstrumentModel, string.Empty, true)) != 0))
                {
                    SetCfgFileSaveChanged(false);
                }
                else
                {
                    SetCfgFileSaveChanged(true);
                }
            }
        }

        /// <summary>
        /// Starts the configuration monitor and the measurement loop on thread-pool threads; both
        /// run until shutdown or until the session ends.
        /// </summary>
        private Task StartCommMonitorAsync()
        {
            Task a = Task.Run(() => CommunicationMonitor());
            a = Task.Run(() => GetMeasurement());

            return Task.WhenAll(a);
        }
        private Task logTask;
        private Task StartLoggingAsync()
        {
            // A new logging run starts only once the one before has seen logging turned off and
            // ended, so a quick stop and restart never leaves two runs logging side by side.
            logTask = (logTask ?? Task.CompletedTask).ContinueWith(t => LogData(), TaskScheduler.Default);
            return Task.WhenAll(logTask);
        }

        /// <summary>
        /// Polls every 200 ms until the shutdown event fires or the measurement loop sets
        /// stopCommMonitor.
        /// </summary>
        private void CommunicationMonitor()
        {
            stopCommMonitor = false;
            while (!_shutdownEvent.WaitOne((200)))
            {
                if (stopCommMonitor == true)
                {
                    break;
                }
                ValidateConfiguration();
            }
        }
        /// <summary>
        /// Owns the sensor session. It opens the session, then about every 1 ms handles, in this
        /// order: a disconnect request, a configuration reread, queued commands, and either the
        /// first step of a new measurement or a measurement read. When the loop exits, the
        /// measurement is left stopped.
        /// </summary>
        private void GetMeasurement()
        { 
            // A failed start has already closed the session; the configuration monitor ends too.
            if (InitializeSensor() == false)
            {
                stopCommMonitor = true;
                return;
            }

            while (!_shutdownEvent.WaitOne((1)))
            {
                // Checked first, so a disconnect requested by a failed write, a failed read or the
                // Disconnect command takes priority over any other work in this pass.
                if (disconnectFromSensor == true)
                {
                    DisconnectFromSensor();
                    SetSensorDisconnected();
                    stopCommMonitor = true;
                    // The loop asks the app to close only when closing happens during a
                    // measurement; otherwise it simply ends.
                    if (isAppClosing && isMeasStarted_)
                    {
                        _eventAggregator.GetEvent<CloseApp>().Publish();
                    }
                    break;
                }
                // Rereading replaces Configuration with the sensor's values and then stops the
                // measurement, so the next start writes the configuration again.
                if (isReadSensorConfig_ == true)
                {
                    isReadSensorConfig_ = false;
                    ReadConfigurationFromSensor();
                    StopMeasurement();
                }
                // Queued commands (Clear Average, Configure) run here, on the thread that talks to
                // the open transport, so they never interleave with a measurement read. A failed
                // write ends the session through the disconnect path, as other transport errors do.
                lock (Actions)
                {
                    try
                    {
                        Actions.ForEach(action => action(new PulseSensor().Transport));
                    }
                    catch (Exception)
                    {
                        disconnectFromSensor = true;
                    }
                    Actions.Clear();
                }
                if (StartMeas == true)
                {
                    // First pass after StartMeasurement: isMeasStarted_ is still false, so the
                    // loop resets the display state, optionally starts logging, and writes the
                    // configuration before any read.
                    if (isMeasStarted_ == false)
                    {
                        // While Measurements is null, ValidateLogMeas does nothing, so the logging
                        // task cannot write data from a previous run before the first new read.
                        Measurements = null;
                        isMeasStarted_ = true;
                        numDatasets = 0;
                        // LoggingEnabled is sampled only here, so toggling it during a running
                        // measurement takes effect at the next start.
                        if (LoggingEnabled == true)
                        {
                            StartLoggingAsync();
                        }

                        PulseSensor.transportErrors err = WriteConfigurationToSensor();
                        RaisePropertyChangedOnMainThread("ResetMeasurementsDisplay", null);
                        // A rejected parameter stops the measurement but keeps the session open.
                        // Any other failure, including a null error list from the sensor, requests
                        // a disconnect.
                        if (err == PulseSensor.transportErrors.e_trErrParameter)
                        {
                            StopMeasurement();
                        }
                        else if (err != PulseSensor.transportErrors.e_trErrSucess)
                        {
                            disconnectFromSensor = true;
                            isMeasStarted_ = false;
                        }
                    }
                    else
                    {
                        // While running, a read with no waveform samples is tolerated and retried
                        // on the next pass; any other error ends the session.
                        PulseSensor.transportErrors terr = RetrieveMeasurements();
                        switch (terr)
                        {
                            case PulseSensor.transportErrors.e_trErrSucess:
                            case PulseSensor.transportErrors.e_trErrNoValidWaveformData:
                                break;
                            default:
                                disconnectFromSensor = true;
                                break;
                        }
                    }
                }
            }
            // Reached on shutdown or after a disconnect; it resets the start flags and the button
            // state.
            StopMeasurement();
        }

        public static bool SetNSBridgeBypass()
        {
            return PulseSensor.SetNSBridgeBypass();
        }
        public static PulseSensor.PulseSensorInformation GetSensorInfo()
        {
            return PulseSensor.GetSensorInfo();
        }
        /// <summary>
        /// Returns the library's status code; InitializeSensor treats any nonzero value as failure.
        /// The timeout defaults to 8 seconds.
        /// </summary>
        public static int ConnectToUSBTMCSensor(SensorParametersInfo deviceInfo, float timeoutSeconds = 8f)
        {
            return PulseSensor.ConnectToUsbTmcSensor(deviceInfo.DeviceIdentifier, timeoutSeconds);
        }
        /// <summary>
        /// Connects by the configured IP address with a fixed 8-second timeout.
        /// </summary>
        public static int ConnectToNetworkSensor(SensorParametersInfo deviceInfo)
        {
            return PulseSensor.ConnectToNetworkSensor(deviceInfo.IPAddress, 8f);
        }
        public static void DisconnectFromSensor()
        {
            PulseSensor.DisconnectFromDevice();
        }
        /// <summary>
        /// Closes the device, tells the USBTMC or network manager that this sensor is gone, and
        /// clears the disconnect request so it cannot affect a later session.
        /// </summary>
        private void SetSensorDisconnected()
        {
            PulseSensor.DisconnectFromDevice();
            if (_deviceInfo.isNetworkSensor) {
                NetworkSensorManager.SetSensorDisconnected();
            } else {
                USBTMCSensorManager.SetSensorDisconnected();
            }
            disconnectFromSensor = false;
        }

        /// <summary>
        /// Runs once at the start of the measurement thread. It clears both baselines and the
        /// last-file names, so both status flags read as matching. The sensor read then sets
        /// SavedSensorCfg, while the file flag keeps matching until a save or load. USBTMC sensors
        /// are connected here after a 200 ms pause; network sensors skip this step. Returns false
        /// only when the USBTMC connect fails.
        /// </summary>
        private bool InitializeSensor()
        {
            SavedFileCfg = "";
            SavedSensorCfg = "";

            LastFullCfgFilename = "";
            LastCfgFilename = "";
            SetCfgFileSaved(true);

            if (_deviceInfo.isNetworkSensor == false )
            {
                USBTMCSensorManager.SetMeasStarted(true);
                Thread.Sleep(200);
                if (ConnectToUSBTMCSensor(_deviceInfo, 8f) != 0)
                {
                    DisplayError("Sensor was disconnected.\n\nSession will be closed.", "Measurement Error");

                    DisconnectFromSensor();
                    SetSensorDisconnected();

                    return false;
                }
            }

            // Device information is filled in before the configuration read, so error dialogs
            // raised by the read can show the serial number and model.
            PerformDeviceInitialization();

            InitializeDeviceInformation();

            ReadConfigurationFromSensor();

            PulsePowerMeterDeviceConfig.cfgActionType = FileDialogs.measCfgActions.idle;
            StartStopMeasLabel = "Start Measurement";
            StartStopBckgnd = "DarkGray";
            CfgFileToolTip = "Sensor Updated";
            CfgFileBgndColor = "White";
            ApplicationShellViewModel.SetDeviceInfo(this.DeviceInformation);
            return true;
        }
        private bool PerformDeviceInitialization()
        {
            return PulseSensor.PerformDeviceInitialization();
        }
     
        [Display(Name = "Device Information", Order = -98)]
        public DeviceInformation DeviceInformation { get; private set; } = new DeviceInformation();
        /// <summary>
        /// Reads identity data on the calling worker thread and copies it into DeviceInformation on
        /// the UI thread with a blocking Invoke. Frequency range example: a minimum of 10 and a
        /// maximum of 1000 give "10 / 1000 MHz".
        /// </summary>
        private bool InitializeDeviceInformation()
        {
            PulseSensor.PulseSensorInformation info = PulseSensor.ReadDeviceInfoFromSensor();

            // With no Application or Dispatcher, the null-conditional calls skip the whole copy,
            // and DeviceInformation keeps its previous values.
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                DeviceInformation.InstrumentManufacturer = info.InstrumentManufacturer;
                DeviceInformation.InstrumentModel = info.InstrumentModel;
                DeviceInformation.InstrumentSerialNumber = info.InstrumentSerialNumber;
                DeviceInformation.InstrumentManufactureDate = info.InstrumentManufactureDate;
                DeviceInformation.InstrumentCalibrationDate = info.InstrumentCalibrationDate;
                DeviceInformation.InstrumentFirmwareRevision = info.InstrumentFirmwareRevision;
                DeviceInformation.InstrumentHardwareRevision = info.InstrumentHardwareRevision;
                DeviceInformation.FrequencyRange = info.MinFrequency.ToString() + " / " + info.MaxFrequency.ToString() + " MHz";
                DeviceInformation.IPAddress = _deviceInfo.IPAddress;
                DeviceInformation.Label = _deviceInfo.Label;
                RaisePropertyChanged("DeviceInformation");
            }));
            return false;
        }

        [Browsable(false)]
        public bool AutoMeasure { get { return _autoMeasure; } set { SetProperty(ref _autoMeasure, value); } }
        private bool _autoMeasure = true;

        /// <summary>
        /// Stores the sensor baseline as serialized text and builds SensorConfiguration afresh from
        /// that text, giving a separate object that later edits to Configuration do not change.
        /// </summary>
        private void SaveSensorConfiguration(PulsePowerMeterMeasConfig SensorCfg)
        {
            SavedSensorCfg = PulsePowerMeterFileSaveConfig.SerializeConfiguration(SensorCfg, string.Empty, string.Empty, true);
            SensorConfiguration = new PulsePowerMeterMeasConfig();
            PulsePowerMeterFileSaveConfig.DeserializeConfiguration(SavedSensorCfg, SensorConfiguration, string.Empty);
        }



        /// <summary>
        /// Translates the library's configuration read into this application's configuration type,
        /// field by field, and returns null when the sensor read returns null. Triggered-gate
        /// values are copied only when supported; otherwise the four gate objects keep their
        /// constructed defaults.
        /// </summary>
        PulsePowerMeterMeasConfig GetConfig()
        {
            PulseSensor.PulseSensorConfigurations ConfigurationsOut = PulseSensor.ReadConfigFromSensor(IsTriggeredGateSupported);

            if (ConfigurationsOut != null)
            {
                PulsePowerMeterMeasConfig Configuration = new PulsePowerMeterMeasConfig();

                Configuration.AverageParams = new CalcAverage();
                Configuration.FrequencyParams = new SenseFrequency();
                Configuration.PeriodParams = new SensePeriod();
                Configuration.ReflPowerParams = new SenseReflected();
                Configuration.TriggerParams = new Trigger();
                Configuration.PulseGateParams = new CalcPulseGate();
                Configuration.TriggeredGateParams = new CalcTriggeredGate();
                Configuration.TriggeredGateParams.trgGate1 = new CalculationTrgGate();
                Configuration.TriggeredGateParams.trgGate2 = new CalculationTrgGate();
                Configuration.TriggeredGateParams.trgGate3 = new CalculationTrgGate();
                Configuration.TriggeredGateParams.trgGate4 = new CalculationTrgGate();
                Configuration.WaveformParams = new SenseWaveformSweep();

                Configuration.AverageParams.Enabled = ConfigurationsOut.AverageParams.Enabled;
                Configuration.AverageParams.Count = ConfigurationsOut.AverageParams.Count;

                Configuration.FrequencyParams.Frequency = ConfigurationsOut.FrequencyParams.Frequency;
                Configuration.FrequencyParams.FrequencyAuto = ConfigurationsOut.FrequencyParams.FrequencyAuto;
                Configuration.FrequencyParams.FrequencyLower = ConfigurationsOut.FrequencyParams.FrequencyLower;
                Configuration.FrequencyParams.FrequencyUpper = ConfigurationsOut.FrequencyParams.FrequencyUpper;

                Configuration.PeriodParams.PeriodAuto = ConfigurationsOut.PeriodParams.PeriodAuto;
                Configuration.PeriodParams.Period = ConfigurationsOut.PeriodParams.Period;

                Configuration.ReflPowerParams.Enabled = ConfigurationsOut.ReflPowerParams.Enabled;

                Configuration.TriggerParams.Source = ConfigurationsOut.TriggerParams.Source;
                Configuration.TriggerParams.Slope = ConfigurationsOut.TriggerParams.Slope;
                Configuration.TriggerParams.Level = ConfigurationsOut.TriggerParams.Level;
                Configuration.TriggerParams.LevelAuto = ConfigurationsOut.TriggerParams.LevelAuto;
                Configuration.TriggerParams.Delay = ConfigurationsOut.TriggerParams.Delay;

                Configuration.PulseGateParams.BeginLevelLow = ConfigurationsOut.PulseGateParams.BeginLevelLow;
                Configuration.PulseGateParams.BeginLevelHigh = ConfigurationsOut.PulseGateParams.BeginLevelHigh;
                Configuration.PulseGateParams.BeginDelay = ConfigurationsOut.PulseGateParams.BeginDelay;
                Configuration.PulseGateParams.EndLevelLow = ConfigurationsOut.PulseGateParams.EndLevelLow;
                Configuration.PulseGateParams.EndLevelHigh = ConfigurationsOut.PulseGateParams.EndLevelHigh;
                Configuration.PulseGateParams.EndDelay = ConfigurationsOut.PulseGateParams.EndDelay;
                if(IsTriggeredGateSupported)
                {
                    Configuration.TriggeredGateParams.trgGate1.Enabled = ConfigurationsOut.TriggeredGateParams.trgGate1.Enabled;
                    Configuration.TriggeredGateParams.trgGate1.Begin = ConfigurationsOut.TriggeredGateParams.trgGate1.Begin;
                    Configuration.TriggeredGateParams.trgGate1.End = ConfigurationsOut.TriggeredGateParams.trgGate1.End;

                    Configuration.TriggeredGateParams.trgGate2.Enabled = ConfigurationsOut.TriggeredGateParams.trgGate2.Enabled;
                    Configuration.TriggeredGateParams.trgGate2.Begin = ConfigurationsOut.TriggeredGateParams.trgGate2.Begin;
                    Configuration.TriggeredGateParams.trgGate2.End = ConfigurationsOut.TriggeredGateParams.trgGate2.End;

                    Configuration.TriggeredGateParams.trgGate3.Enabled = ConfigurationsOut.TriggeredGateParams.trgGate3.Enabled;
                    Configuration.TriggeredGateParams.trgGate3.Begin = ConfigurationsOut.TriggeredGateParams.trgGate3.Begin;
                    Configuration.TriggeredGateParams.trgGate3.End = ConfigurationsOut.TriggeredGateParams.trgGate3.End;

                    Configuration.TriggeredGateParams.trgGate4.Enabled = ConfigurationsOut.TriggeredGateParams.trgGate4.Enabled;
                    Configuration.TriggeredGateParams.trgGate4.Begin = ConfigurationsOut.TriggeredGateParams.trgGate4.Begin;
                    Configuration.TriggeredGateParams.trgGate4.End = ConfigurationsOut.TriggeredGateParams.trgGate4.End;
                }
                Configuration.WaveformParams.SweepDelay = ConfigurationsOut.WaveformParams.SweepDelay;
                Configuration.WaveformParams.SweepTime = ConfigurationsOut.WaveformParams.SweepTime;
                Configuration.WaveformParams.SweepTimeAuto = ConfigurationsOut.WaveformParams.SweepTimeAuto;
                Configuration.WaveformParams.SweepTimeAutoPeriod = ConfigurationsOut.WaveformParams.SweepTimeAutoPeriod;
                Configuration.WaveformParams.MaxSamples = ConfigurationsOut.WaveformParams.MaxSamples;

                return Configuration;
            }
            return null;
        }

        /// <summary>
        /// Replaces Configuration with the sensor's values, then on the UI thread makes them the
        /// sensor baseline and labels the source "From Sensor". Exceptions map to status codes for
        /// a disconnect, a recorded exception or a general exception, each with a dialog; the
        /// dialogs for the last two are suppressed while the app is closing.
        /// </summary>
        private PulseSensor.transportErrors ReadConfigurationFromSensor()
        {
            try
            {
                // A null result leaves Configuration null and returns a general error without
                // touching the baselines.
                Configuration = GetConfig();

                if (Configuration == null)
                {
                    return PulseSensor.transportErrors.e_trErrGeneralEx;
                }
                Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    SaveSensorConfiguration(Configuration);
                    LastFullCfgFilename = "";
                    LastCfgFilename = "From Sensor";
                    SetSensorUpdated(true);
                    RaisePropertyChanged("Configuration");
                }));
                return PulseSensor.transportErrors.e_trErrSucess;
            }
            catch (ScpiTransport.DeviceDisconnectException)
            {
                DisplayError("Sensor was disconnected.\n\nSession will be closed.", "Measurement Error");
                return PulseSensor.transportErrors.e_trErrDisconnected;
            }
            catch (DiagnosticsLog.RecordedException)
            {
                if (!isAppClosing)
                {
                    DisplayError("Unexpected exception was recorded in " + DiagnosticsLog.Instance.ErrorLogFilePath + "\n\nSession will be closed.", "Measurement Error");
                }            
                return PulseSensor.transportErrors.e_trErrRecordedEx;
            }
            catch (Exception e)
            {
                if (!isAppClosing)
                {
                    DiagnosticsLog log = DiagnosticsLog.Instance;
                    log.LogException(e);
                    log.WriteDiagnosticsToErrorLog();
                    DisplayError("Not possible to continue due to error. See error log here: " + log.ErrorLogFilePath + "\n\nSession will be closed.", "Measurement Error");
                }
                return PulseSensor.transportErrors.e_trErrGeneralEx;
            }
        }

        /// <summary>
        /// Mirror of GetConfig: copies Configuration into the library type for writing, and returns
        /// null when Configuration is null.
        /// </summary>
        PulseSensor.PulseSensorConfigurations SetConfig()
        {
            PulseSensor.PulseSensorConfigurations ConfigurationsIn = new PulseSensor.PulseSensorConfigurations();
            if (Configuration != null)
            {
                ConfigurationsIn.AverageParams = new PulseSensor.CalcAverage();
                ConfigurationsIn.FrequencyParams = new PulseSensor.SenseFrequency();
                ConfigurationsIn.PeriodParams = new PulseSensor.SensePeriod();
                ConfigurationsIn.ReflPowerParams = new PulseSensor.SenseReflected();
                ConfigurationsIn.TriggerParams = new PulseSensor.Trigger();
                ConfigurationsIn.PulseGateParams = new PulseSensor.CalcPulseGate();
                ConfigurationsIn.TriggeredGateParams = new PulseSensor.CalcTriggeredGate();
                ConfigurationsIn.TriggeredGateParams.trgGate1 = new PulseSensor.CalculationTrgGate();
                ConfigurationsIn.TriggeredGateParams.trgGate2 = new PulseSensor.CalculationTrgGate();
                ConfigurationsIn.TriggeredGateParams.trgGate3 = new PulseSensor.CalculationTrgGate();
                ConfigurationsIn.TriggeredGateParams.trgGate4 = new PulseSensor.CalculationTrgGate();
                ConfigurationsIn.WaveformParams = new PulseSensor.SenseWaveformSweep();

                ConfigurationsIn.AverageParams.Enabled = Configuration.AverageParams.Enabled;
                ConfigurationsIn.AverageParams.Count = Configuration.AverageParams.Count;

                ConfigurationsIn.FrequencyParams.Frequency = Configuration.FrequencyParams.Frequency;
                ConfigurationsIn.FrequencyParams.FrequencyAuto = Configuration.FrequencyParams.FrequencyAuto;
                ConfigurationsIn.FrequencyParams.FrequencyLower = Configuration.FrequencyParams.FrequencyLower;
                ConfigurationsIn.FrequencyParams.FrequencyUpper = Configuration.FrequencyParams.FrequencyUpper;

                ConfigurationsIn.PeriodParams.PeriodAuto = Configuration.PeriodParams.PeriodAuto;
                ConfigurationsIn.PeriodParams.Period = Configuration.PeriodParams.Period;

                ConfigurationsIn.ReflPowerParams.Enabled = Configuration.ReflPowerParams.Enabled;

                ConfigurationsIn.TriggerParams.Source = Configuration.TriggerParams.Source;
                ConfigurationsIn.TriggerParams.Slope = Configuration.TriggerParams.Slope;
                ConfigurationsIn.TriggerParams.Level = Configuration.TriggerParams.Level;
                ConfigurationsIn.TriggerParams.LevelAuto = Configuration.TriggerParams.LevelAuto;
                ConfigurationsIn.TriggerParams.Delay = Configuration.TriggerParams.Delay;

                ConfigurationsIn.PulseGateParams.BeginLevelLow = Configuration.PulseGateParams.BeginLevelLow;
                ConfigurationsIn.PulseGateParams.BeginLevelHigh = Configuration.PulseGateParams.BeginLevelHigh;
                ConfigurationsIn.PulseGateParams.BeginDelay = Configuration.PulseGateParams.BeginDelay;
                ConfigurationsIn.PulseGateParams.EndLevelLow = Configuration.PulseGateParams.EndLevelLow;
                ConfigurationsIn.PulseGateParams.EndLevelHigh = Configuration.PulseGateParams.EndLevelHigh;
                ConfigurationsIn.PulseGateParams.EndDelay = Configuration.PulseGateParams.EndDelay;
                if (IsTriggeredGateSupported)
                {
                    ConfigurationsIn.TriggeredGateParams.trgGate1.Enabled = Configuration.TriggeredGateParams.trgGate1.Enabled;
                    ConfigurationsIn.TriggeredGateParams.trgGate1.Begin = Configuration.TriggeredGateParams.trgGate1.Begin;
                    ConfigurationsIn.TriggeredGateParams.trgGate1.End = Configuration.TriggeredGateParams.trgGate1.End;

                    ConfigurationsIn.TriggeredGateParams.trgGate2.Enabled = Configuration.TriggeredGateParams.trgGate2.Enabled;
                    ConfigurationsIn.TriggeredGateParams.trgGate2.Begin = Configuration.TriggeredGateParams.trgGate2.Begin;
                    ConfigurationsIn.TriggeredGateParams.trgGate2.End = Configuration.TriggeredGateParams.trgGate2.End;

                    ConfigurationsIn.TriggeredGateParams.trgGate3.Enabled = Configuration.TriggeredGateParams.trgGate3.Enabled;
                    ConfigurationsIn.TriggeredGateParams.trgGate3.Begin = Configuration.TriggeredGateParams.trgGate3.Begin;
                    ConfigurationsIn.TriggeredGateParams.trgGate3.End = Configuration.TriggeredGateParams.trgGate3.End;

                    ConfigurationsIn.TriggeredGateParams.trgGate4.Enabled = Configuration.TriggeredGateParams.trgGate4.Enabled;
                    ConfigurationsIn.TriggeredGateParams.trgGate4.Begin = Configuration.TriggeredGateParams.trgGate4.Begin;
                    ConfigurationsIn.TriggeredGateParams.trgGate4.End = Configuration.TriggeredGateParams.trgGate4.End;
                }
                ConfigurationsIn.WaveformParams.SweepDelay = Configuration.WaveformParams.SweepDelay;
                ConfigurationsIn.WaveformParams.SweepTime = Configuration.WaveformParams.SweepTime;
                ConfigurationsIn.WaveformParams.SweepTimeAuto = Configuration.WaveformParams.SweepTimeAuto;
                ConfigurationsIn.WaveformParams.SweepTimeAutoPeriod = Configuration.WaveformParams.SweepTimeAutoPeriod;
                ConfigurationsIn.WaveformParams.MaxSamples = Configuration.WaveformParams.MaxSamples;

                return ConfigurationsIn;
            }
            return null;
        }
        /// <summary>
        /// Validates locally before using the transport, then writes. The sensor reports
        /// per-parameter errors as a list. An empty list means success, and only then does the
        /// written configuration become the sensor baseline. A non-empty list shows the errors and
        /// returns a parameter error, and a null list shows a could-not-read message.
        /// </summary>
        private PulseSensor.transportErrors WriteConfigurationToSensor()
        {

            try
            {
                // Local validation shows its own dialog and returns a parameter error, which the
                // loop treats as stop but stay connected.
                if (false == ValidateConfiguration(Configuration))
                {
                    return PulseSensor.transportErrors.e_trErrParameter;
                }

                PulseSensor.PulseSensorConfigurations ConfigurationsIn = SetConfig();
                if (ConfigurationsIn == null)
                {
                    return PulseSensor.transportErrors.e_trErrGeneralEx;
                }

                List<PulseSensor.ConfigSCPIError> configErrors = PulseSensor.WriteConfigToSensor(ConfigurationsIn, IsTriggeredGateSupported);

                if (configErrors == null)
                {
                    DisplayConfigError(configErrors);
                    return PulseSensor.transportErrors.e_trErrReadConfig;       
                }    
                if (configErrors.Count == 0)
                {
                    SaveSensorConfiguration(Configuration);
                    SetSensorUpdated(true);
                    return PulseSensor.transportErrors.e_trErrSucess;
                }
                else
                {
                    DisplayConfigError(configErrors);
                    return PulseSensor.transportErrors.e_trErrParameter;
                }
            }
            catch (ScpiTransport.DeviceDisconnectException)
            {
                DisplayError("Sensor was disconnected.\n\nSession will be closed.", "Measurement Error");
                return PulseSensor.transportErrors.e_trErrDisconnected;
            }
            catch (DiagnosticsLog.RecordedException)
            {
                if (!isAppClosing)
                {
                    DisplayError("Unexpected exception was recorded in " + DiagnosticsLog.Instance.ErrorLogFilePath + "\n\nSession will be closed.", "Measurement Error");
                }
                return PulseSensor.transportErrors.e_trErrRecordedEx;
            }
            catch (Exception e)
            {
                if (!isAppClosing)
                {
                    DiagnosticsLog log = DiagnosticsLog.Instance;
                    log.LogException(e);
                    log.WriteDiagnosticsToErrorLog();
                    DisplayError("Not possible to continue due to error. See error log here: " + log.ErrorLogFilePath + "\n\nSession will be closed.", "Measurement Error");
                }
                return PulseSensor.transportErrors.e_trErrGeneralEx;
            }
        }

        public PulseSensor.PulseSensorMeasurements Measurements { get; private set; }
        /// <summary>
        /// Reads one measurement set. Zero waveform samples returns a no-data code without
        /// counting, publishing or updating the display. Otherwise the dataset count rises, capture
        /// status is published, the display property is updated on the UI thread, and the set is
        /// published to subscribers.
        /// </summary>
        private PulseSensor.transportErrors RetrieveMeasurements()
        {
            try
            {
                // Assigned here on the worker thread as well, so the logging task sees the new set
                // before the UI update below runs.
                Measurements = PulseSensor.ReadMeasFromSensor(IsTriggeredGateSupported);

                if (Measurements.WaveForm.NumberOfSamples == 0)
                {
                    return PulseSensor.transportErrors.e_trErrNoValidWaveformData;
                }
                ++numDatasets; // keep track how many datasets
                UpdateCapture(true);

                RaisePropertyChangedOnMainThread("Measurements", (PulsePowerMeterDeviceConfig d) =>
                {
                    d.Measurements = Measurements;
                });

                _eventAggregator.GetEvent<PulseMeasurementsReceived>().Publish(Measurements);
                return PulseSensor.transportErrors.e_trErrSucess;
            }
            catch (ScpiTransport.DeviceDisconnectException)
            {
                DisplayError("Sensor was disconnected.\n\nSession will be closed.", "Measurement Error");
                return PulseSensor.transportErrors.e_trErrDisconnected;
            }
            catch (DiagnosticsLog.RecordedException)
            {
                if (!isAppClosing) { 
                    DisplayError("Unexpected exception was recorded in " + DiagnosticsLog.Instance.ErrorLogFilePath + "\n\nSession will be closed.", "Measurement Error");
                }
                return PulseSensor.transportErrors.e_trErrRecordedEx;
            }
            catch (Exception e)
            {
                if (!isAppClosing) { 
                    DiagnosticsLog log = DiagnosticsLog.Instance;
                    log.LogException(e);
                    log.WriteDiagnosticsToErrorLog();

                    DisplayError("Not possible to continue due to error. See error log here: " + log.ErrorLogFilePath + ".\n\nSession will be closed.", "Measurement Error");
                }
                return PulseSensor.transportErrors.e_trErrGeneralEx;
            }
        }


        /// <summary>
        /// Publishes capture state; Status is true only when a measurement is requested and the
        /// caller passes true. Example: StopMeasurement calls this with false after clearing
        /// StartMeas, so subscribers see false along with the final dataset count.
        /// </summary>
        public void UpdateCapture(bool status)
        {
            CaptureInfo captureInfo = new CaptureInfo();
            captureInfo.Status = false;
            if (StartMeas)
            {
                captureInfo.Status = status;
            }
                
            captureInfo.NumDatasets = numDatasets;

            _eventAggregator.GetEvent<DeviceCapturing>().Publish(captureInfo);
        }

        /// <summary>
        /// Appends a text block to the given file: the model and serial number, then the ToString
        /// output of each parameter group, one per line. Waveform parameters are not included.
        /// </summary>
        public void AddSensorConfiguration(string FullCfgFilename, PulsePowerMeterMeasConfig pconfig, string InstrumentModel, string SerialNumber)
        {
            string header = "\nSensor Configuration starts\n";

            
            header = header + "Model," + InstrumentModel + ",Serial Number," + SerialNumber + "\n";

            header = header + pconfig.AverageParams.ToString() + "\n";
            header = header + pconfig.FrequencyParams.ToString() + "\n";
            header = header + pconfig.PeriodParams.ToString() + "\n";
            header = header + pconfig.TriggerParams.ToString() + "\n";
            header = header + pconfig.ReflPowerParams.ToString() + "\n";
            header = header + pconfig.PulseGateParams.ToString() + "\n";
            header = header + pconfig.TriggeredGateParams.ToString() + "\n";
            header = header + "Sensor Configuration ends\n";


            FileSave.AppendFile(FullCfgFilename, header);

        }
        /// <summary>
        /// Appends the logging settings: rate type 0 records the interval in milliseconds and the
        /// user-defined label, and any other value records only the sensor-defined minimum-rate
        /// label.
        /// </summary>
        public void AddLogConfiguration(string FullCfgFilename)
        {
            string header;
            int LoggingIntervalValue = LoggingSettings.logIntervalValueMs;
            int LoggingRateType = LoggingSettings.logRateType;

            header = "\nLog Configuration starts\n";
            if (LoggingRateType == 0)
            {
                header = header + "Logging Interval Value: " + LoggingIntervalValue.ToString() + " milliseconds\n";
                header = header + "Logging Rate Type: 'User Defined Logging Rate'\n";
            }
            else
            {
                header = header + "Logging Rate Type: 'Sensor Define Minimum Logging Rate'\n";
            }
            header = header + "Log Configuration starts\n\n";

            FileSave.AppendFile(FullCfgFilename, header);
        }
        /// <summary>
        /// Creates the CSV log file in the configured folder. After FileSave.OpenLogFileWrite
        /// prepares the file, it appends the sensor block, the log settings block and the column
        /// header row, in that order. The name joins "LogM", the product ID, "SN", the serial
        /// number and the current local time, with a literal D before the date and a literal T
        /// between date and time.
        /// </summary>
        private string OpenLogFile()
        {

            DateTime myDateTime = DateTime.Now;
            string sortable = myDateTime.ToString("DyyyyMMddTHHmmss");
            // The header has 28 columns, and LogMeasurementData must append its values in exactly
            // this order.
            string header = "Datasets,Elapsed Time(ms),Average Forward Power (W),Average Reflected Power (W),Match (VSWR),Frequency (MHz),Pulse Width (ms),Pulse Repetition Frequency (Hz),Pulse Period (ms),Pulse Duty Cycle (%),Pulse Forward Power (W),Triggered Gate 1 Mean (W),Triggered Gate 1 Min (W),Triggered Gate 1 Max (W),Triggered Gate 2 Mean (W),Triggered Gate 2 Min (W),Triggered Gate 2 Max (W),Triggered Gate 3 Mean (W),Triggered Gate 3 Min (W),Triggered Gate 3 Max (W),Triggered Gate 4 Mean (W),Triggered Gate 4 Min (W),Triggered Gate 4 Max (W),Measurement Elapsed Time(ms),Power?,Frequency?,Pulse?,Pulse Gate?\n";
            string logFileName = Path.Combine(LoggingSettings.logfilePath, "LogM" + ProductID + "SN" + SerialNumber + sortable + ".csv");
            FileSave.OpenLogFileWrite(LoggingSettings.logfilePath, logFileName, this.DeviceInformation.InstrumentModel, SerialNumber);
            AddSensorConfiguration(logFileName, Configuration, this.DeviceInformation.InstrumentModel, SerialNumber);

            AddLogConfiguration(logFileName);

            FileSave.AppendFile(logFileName, header);

            return logFileName;
        }
        /// <summary>
        /// Builds one CSV row in header order and appends it. Columns whose readings are flagged in
        /// questionableReadings get "NA", a disabled triggered gate gets three NA values, and the
        /// last four columns hold '?' when the matching mask bits are all set and are empty
        /// otherwise.
        /// </summary>
        private void LogMeasurementData(PulseSensor.PulseSensorMeasurements LogMeasurements, long logElapsedTime, string logFilename)
        {

            if (LogMeasurements != null)
            {
                string buffer;
                string Separator = ",";

                // NumberOfLogDatasets was set by ValidateLogMeas just before this call, starting
                // from 0.
                buffer = LogMeasurements.NumberOfLogDatasets.ToString();
                buffer += Separator;

                buffer += logElapsedTime.ToString(); 
                buffer += Separator;

                buffer += LogMeasurements.ForwardPowerAverage.ToString();
                buffer += Separator;

                buffer += LogMeasurements.ReflectedPowerAverage.ToString();
                buffer += Separator;

                buffer += LogMeasurements.Match.ToString();
                buffer += Separator;

                // Each test needs every bit of its mask to be set, not just one of them.
                if ((LogMeasurements.questionableReadings & 10) == 10)
                {
                    buffer += "NA";
                }
                else
                {
                    buffer += LogMeasurements.Frequency.ToString();
                }
                buffer += Separator;

                // One mask decides all four pulse columns, so they are NA together; the NA branch
                // keeps the same separators, so the row stays 28 columns wide.
                if ((LogMeasurements.questionableReadings & 512) == 512)
                {
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                }
                else
                {
                    buffer += LogMeasurements.PulseWidth.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.PulseRepetitionFrequency.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.Period.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.DutyCycle.ToString();
                }
                buffer += Separator;

                // The pulse forward power column is NA if either mask matches.
                if ((LogMeasurements.questionableReadings & 512) == 512 ||
                    (LogMeasurements.questionableReadings & 1024) == 1024)
                {
                    buffer += "NA";
                }
                else
                {
                    buffer += LogMeasurements.GateMean.ToString();
                }
                buffer += Separator;

                // Triggered Gate 1
                if (!Configuration.TriggeredGateParams.trgGate1.Enabled)
                {
                    // The gate columns follow the enable flags in Configuration at the moment the
                    // row is written, not anything in the measurement set.
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                }
                else
                {
                    buffer += LogMeasurements.trgGate1Mean.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.trgGate1Min.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.trgGate1Max.ToString();
                }
                buffer += Separator;

                // Triggered Gate 2
                if (!Configuration.TriggeredGateParams.trgGate2.Enabled)
                {
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                }
                else
                {
                    buffer += LogMeasurements.trgGate2Mean.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.trgGate2Min.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.trgGate2Max.ToString();
                }
                buffer += Separator;

                // Triggered Gate 3
                if (!Configuration.TriggeredGateParams.trgGate3.Enabled)
                {
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                }
                else
                {
                    buffer += LogMeasurements.trgGate3Mean.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.trgGate3Min.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.trgGate3Max.ToString();
                }
                buffer += Separator;

                // Triggered Gate 4
                if (!Configuration.TriggeredGateParams.trgGate4.Enabled)
                {
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                    buffer += Separator;
                    buffer += "NA";
                }
                else
                {
                    buffer += LogMeasurements.trgGate4Mean.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.trgGate4Min.ToString();
                    buffer += Separator;

                    buffer += LogMeasurements.trgGate4Max.ToString();
                }
                buffer += Separator;

               
                // The sensor-reported elapsed time for this set, separate from the logging elapsed
                // time in column 2.
                buffer += LogMeasurements.MeasElapsedTime.ToString();
                buffer += Separator;

                // A flag column holds '?' when flagged and is empty otherwise; separators are
                // always written. The last flag has no separator after it, and the row ends with a
                // newline.
                if ((LogMeasurements.questionableReadings & 8) == 8)
                {
                    buffer += '?';
                }
                buffer += Separator;

                if ((LogMeasurements.questionableReadings & 160) == 160)
                {
                    buffer += '?';
                }
                buffer += Separator;

                if ((LogMeasurements.questionableReadings & 512) == 512)
                {
                    buffer += '?';
                }
                buffer += Separator;

                if ((LogMeasurements.questionableReadings & 1024) == 1024)
                {
                    buffer += '?';
                }
                buffer += '\n';

                FileSave.AppendFile(logFilename, buffer);
            }
        }

        /// <summary>
        /// Runs the optional update and then the notification on the UI thread, blocking until both
        /// finish. Without an Application or Dispatcher, neither runs.
        /// </summary>
        private void RaisePropertyChangedOnMainThread(string propertyName, Action<PulsePowerMeterDeviceConfig> update = null)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                update?.Invoke(this);
                RaisePropertyChanged(propertyName);
            }));
        }

        /// <summary>
        /// Resets every logging counter and timing value, reloads the logging settings and opens a
        /// new file. Rate type 0 uses the configured interval in milliseconds; otherwise the
        /// interval stays 0 and a row is written per new measurement. If opening fails, a dialog is
        /// shown and logging is disabled, so LogData exits on its first check. Always returns true.
        /// </summary>
        private bool InitLogging()
        {
            numLogDatasets = 0;
            logIntervalMs = 0;
            logElapsedTime = 0;

            TimestampVal = 0;
            TimestampElapsed = 0;
            timeElapsedAdj = 0;
            PrevTimestamp = 0;
            numLogDatasets = 0;
            logFilename_ = null;

            LoggingSettings.ReadLogConfigFile();

            if (LoggingSettings.logRateType == 0)
            {
                logIntervalMs = LoggingSettings.logIntervalValueMs;
            }

            try
            {
                logFilename_ = OpenLogFile();
                isLoggingEnabled_ = true;
            }
            catch (FileSave.BPVFileSaveException ex)
            {
                string exceptionMessage = "";
                if (ex != null)
                {
                    exceptionMessage = ex.Message;
                }
                if (ex.InnerException != null)
                {
                    exceptionMessage = ex.InnerException.Message;
                }
                string messageBoxCaption = "Failed to write Log file";
                string messageBoxText = "Attempt to open or write the Log file failed with the exception message, \""
                     + exceptionMessage + "\"." + "\n\rLogging will not continue.";

                MessageBoxButton button = MessageBoxButton.OK;

                ApplicationShellViewModel.BPVMessageBox(messageBoxText, messageBoxCaption, button);
                Calrira.PowerSensor.DiagnosticsLog.Instance.LogException(ex);

                isLoggingEnabled_ = false;
            }
            return true;
        }

        /// <summary>
        /// Logging task body: after InitLogging it calls ValidateLogMeas about every 1 ms until
        /// logging is turned off, a write fails, or shutdown is signalled.
        /// </summary>
        private void LogData()
        {
            InitLogging();
            while (!_shutdownEvent.WaitOne((1)))
            {
                try
                {
                    // StopMeasurement clears this flag from another thread, and that ends the run.
                    if (isLoggingEnabled_ == true)
                    {
                        ValidateLogMeas();
                    }
                    else
                    {
                        break; // disabled
                    }
                }
                catch (FileSave.BPVFileSaveException ex)
                {
                    string exceptionMessage = "";
                    if (ex != null)
                    {
                        exceptionMessage = ex.Message;
                    }
                    if (ex.InnerException != null)
                    {
                        exceptionMessage = ex.InnerException.Message;
                    }
                    string messageBoxCaption = "Failed to append file";
                    string messageBoxText = "Attempt to write the Log file failed with the exception message, \""
                         + exceptionMessage + "\"." + "\n\rLogging will not continue.";

                    MessageBoxButton button = MessageBoxButton.OK;

                    ApplicationShellViewModel.BPVMessageBox(messageBoxText, messageBoxCaption, button);
                    Calrira.PowerSensor.DiagnosticsLog.Instance.LogException(ex);

                    isLoggingEnabled_ = false;
                }
            }           
        }
        /// <summary>
        /// Decides whether to write a row now. With interval 0, it logs when the current
        /// Measurements is marked new, adds its MeasElapsedTime to the total and clears the mark.
        /// With an interval above 0, it logs once the time since the previous row reaches the
        /// interval minus 2, and adds the nominal interval. Example, 1000: rows at totals 0, 1000,
        /// 2000 whatever the actual spacing, each once TickCount has advanced at least 998, then a
        /// 500 ms sleep. Always returns 0.
        /// </summary>
        private int ValidateLogMeas()
        {

            if (Measurements != null)
            {
                // Intervals under 500 use the Stopwatch timestamp difference divided by 10000.
                // Longer intervals use Environment.TickCount with the sign bit masked off, so the
                // value stays non-negative.
                if (logIntervalMs<500)
                {
                    TimestampVal = System.Diagnostics.Stopwatch.GetTimestamp();
                    TimestampElapsed = (TimestampVal - PrevTimestamp)/10000;
                    timeElapsedAdj = 2;
                }
                else
                {
                    TimestampVal = Environment.TickCount & Int32.MaxValue;
                    TimestampElapsed = TimestampVal - PrevTimestamp;
                    timeElapsedAdj = 2;
                }

                if (((logIntervalMs > 0) && (TimestampElapsed >= (logIntervalMs - timeElapsedAdj)) ||                 
                    ((logIntervalMs == 0) && (Measurements.newMeas == true))))
                {
                    if (logIntervalMs == 0)
                    {
                        TimestampElapsed = Measurements.MeasElapsedTime;
                        Measurements.newMeas = false;
                    }
                    else
                    {
                        TimestampElapsed = logIntervalMs;
                    }
                        
                    // Post-increment, so the first row gets 0.
                    Measurements.NumberOfLogDatasets = numLogDatasets++;

                    // if not first dataset, accumulate
                    if ((PrevTimestamp > 0)  && (Measurements.NumberOfLogDatasets>0))
                    {
                        // Accumulates the nominal interval or the sensor-reported time, not the
                        // measured gap between rows.
                        logElapsedTime = logElapsedTime + TimestampElapsed;
                    }                         
                    else 
                    {
                        // On the first row, or while PrevTimestamp is still 0, the elapsed column
                        // is 0 and timing starts from this row.
                        logElapsedTime = 0;
                        PrevTimestamp = TimestampVal;
                    }

                    LogMeasurementData(Measurements, logElapsedTime, logFilename_);

                    PrevTimestamp = TimestampVal;

                    // Sleeps half the interval after writing a row so the 1 ms poll does not spin;
                    // an interval of 2 or less never sleeps.
                    if (logIntervalMs>(2))
                    {
                        Thread.Sleep((int)(logIntervalMs/2));
                    }
                       
                }
            }
            return 0;
        }
        /// <summary>
        /// Runs every group check without stopping at the first failure, so one dialog lists all
        /// the problems. Example: BeginLevelLow 120 with BeginLevelHigh 90 adds a range error and
        /// an ordering error, and the message ends with "Number of Errors: 2".
        /// </summary>
        private bool ValidateConfiguration(PulsePowerMeterMeasConfig pconfig)
        {
            bool isValid = true;
            string validationError = "";
            int errorCount = 0;
            if (false == ValidateAverageConfig(pconfig.AverageParams, ref errorCount, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidateFrequencyConfig(pconfig.FrequencyParams, ref errorCount, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidatePeriodConfig(pconfig.PeriodParams, ref errorCount, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidateTriggerConfig(pconfig.TriggerParams, ref errorCount, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidatePulseGateConfig(pconfig.PulseGateParams, ref errorCount, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidateTriggeredGateConfig(pconfig.TriggeredGateParams, pconfig.PeriodParams, ref errorCount, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidatePowerWaveformConfig(pconfig.WaveformParams, ref errorCount, ref validationError))
            {
                isValid = false;
            }

            if (!isValid)
            {
                validationError = validationError + "Number of Errors: " + errorCount.ToString();
                DisplayError(validationError, "Configuration Error");
            }
            return isValid;
        }

        /// <summary>
        /// The count is checked only when averaging is enabled; any non-negative count passes,
        /// including 0.
        /// </summary>
        private bool ValidateAverageConfig(CalcAverage AverageParams, ref int numErrors, ref string validationError)
        {
            bool isValid = true;
            // check average parameters
            if ((AverageParams.Enabled == true) && (AverageParams.Count < 0))
            {
                numErrors++;
                validationError = validationError + "Average count (" + AverageParams.Count.ToString() + ") cannot be greater than less than 0.\n";
                isValid = false;
            }
            return isValid;
        }
        /// <summary>
        /// The bounds apply only when the frequency is set manually, and each bound is checked
        /// separately. Example: 1200 with an upper bound of 1000 and a lower bound of 10 adds one
        /// error.
        /// </summary>
        private bool ValidateFrequencyConfig(SenseFrequency FrequencyParams, ref int numErrors, ref string validationError)
        {
      
            bool isValid = true;
            // check Frequency parameters
            if (FrequencyParams.FrequencyAuto == false)
            {
                if (FrequencyParams.Frequency > FrequencyParams.FrequencyUpper)
                {
                    numErrors++;
                    validationError = validationError + "Frequency (" + FrequencyParams.Frequency.ToString() + " MHz) cannot be greater than the Max Frequency ("
                        + FrequencyParams.FrequencyUpper.ToString() + "MHz).\n";
                    isValid = false;
                }
                if (FrequencyParams.Frequency < FrequencyParams.FrequencyLower)
                {
                    numErrors++;
                    validationError = validationError + "Frequency (" + FrequencyParams.Frequency.ToString() + " MHz) cannot be lower than the Min Frequency ("
                        + FrequencyParams.FrequencyLower.ToString() + " MHz).\n";
                    isValid = false;
                }
            }
            return isValid;
        }
        /// <summary>
        /// Only a negative period is rejected; PeriodAuto does not affect this check.
        /// </summary>
        private bool ValidatePeriodConfig (SensePeriod PeriodParams, ref int numErrors, ref string validationError)
        {
 
            bool isValid = true;

            // check Period parameters
            if (PeriodParams.Period < 0)
            {
                numErrors++;
                validationError = validationError + "The period (" + PeriodParams.Period.ToString() + ") cannot be less than 0. \n";
                isValid = false;
            }
            return isValid;
        }
        /// <summary>
        /// Adds no errors and always returns true.
        /// </summary>
        private bool ValidateTriggerConfig(Trigger TriggerParams, ref int numErrors, ref string validationError)
        {
            // All values should be valid so nothing to do unless they are set with a min and max.
            return true;
        }
        /// <summary>
        /// All four levels must lie between 0 and 100 inclusive, and each low level must not exceed
        /// its high level; equal low and high levels pass.
        /// </summary>
        private bool ValidatePulseGateConfig(CalcPulseGate PulseGateParams, ref int numErrors, ref string validationError)
        {
            bool isValid = true;
            // check Pulse Gate parameters
            if ((PulseGateParams.BeginLevelLow < 0) || (PulseGateParams.BeginLevelLow > 100))
            {
                numErrors++;
                validationError = validationError + "Pulse Gate Begin level low %(" + PulseGateParams.BeginLevelLow.ToString() + ") must be between 0 and 100.\n";
                isValid = false;
            }
            if ((PulseGateParams.BeginLevelHigh < 0) || (PulseGateParams.BeginLevelHigh > 100))
            {
                numErrors++;
                validationError = validationError + "Pulse Gate Begin High Low %(" + PulseGateParams.BeginLevelHigh.ToString() + ") must be between 0 and 100.\n";
                isValid = false;
            }
            if (PulseGateParams.BeginLevelLow > PulseGateParams.BeginLevelHigh)
            {
                numErrors++;
                validationError = validationError + "Pulse Gate Begin Level Low (" + PulseGateParams.BeginLevelLow.ToString() +
                    ") cannot be greater than  Pulse Gate Begin level High(" + PulseGateParams.BeginLevelHigh.ToString() + "). \n";
                isValid = false;
            }
            if ((PulseGateParams.EndLevelLow < 0) || (PulseGateParams.EndLevelLow > 100))
            {
                numErrors++;
                validationError = validationError + "Pulse Gate End Level Low (" + PulseGateParams.EndLevelLow.ToString() + ")% must be between 0 and 100. \n";
                isValid = false;
            }
            if ((PulseGateParams.EndLevelHigh < 0) || (PulseGateParams.EndLevelHigh > 100))
            {
                numErrors++;
                validationError = validationError + "Pulse Gate End Level High % (" + PulseGateParams.EndLevelHigh.ToString() + ") must be between 0 and 100. \n";
                isValid = false;
            }
            if (PulseGateParams.EndLevelLow > PulseGateParams.EndLevelHigh)
            {
                numErrors++;
                validationError = validationError + "Pulse Gate End Level Low (" + PulseGateParams.EndLevelLow.ToString() +
                    ") cannot be greater than  Pulse Gate End Level High(" + PulseGateParams.EndLevelHigh.ToString() + "). \n";
                isValid = false;
            }
            return isValid;
        }
        /// <summary>
        /// Checks all four gates in turn, so each failing gate adds its own error to the shared
        /// message and count.
        /// </summary>
        private bool ValidateTriggeredGateConfig(CalcTriggeredGate TriggeredGateParams, SensePeriod PeriodParams, ref int numErrors, ref string validationError)
        {
            bool isValid = true;

            if (false == ValidateTriggeredGate1Config(TriggeredGateParams, PeriodParams, ref numErrors, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidateTriggeredGate2Config(TriggeredGateParams, PeriodParams, ref numErrors, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidateTriggeredGate3Config(TriggeredGateParams, PeriodParams, ref numErrors, ref validationError))
            {
                isValid = false;
            }
            if (false == ValidateTriggeredGate4Config(TriggeredGateParams, PeriodParams, ref numErrors, ref validationError))
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// A gate is checked only when it is enabled, and it needs End strictly greater than Begin.
        /// Example: Begin 2 with End 2 fails; a disabled gate passes with any values.
        /// </summary>
        private bool ValidateTriggeredGate1Config(CalcTriggeredGate TriggeredGateParams, SensePeriod PeriodParams, ref int numErrors, ref string validationError)
        {
            bool isValid = true;

            // check Triggered Gate 1 Parameters
            var gate1Begin = TriggeredGateParams.trgGate1.Begin;
            var gate1End = TriggeredGateParams.trgGate1.End;

            //Triggered Gate 1
            if ((TriggeredGateParams.trgGate1.Enabled == true) && (gate1End <= gate1Begin))
            {
                numErrors++;
                validationError = validationError + "Triggered Gate 1 End (" + gate1End.ToString() + " ms) must be greater than Triggered Gate 1 Begin ("
                    + gate1Begin.ToString() + " ms). \n";
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Same rule as gate 1, applied to gate 2.
        /// </summary>
        private bool ValidateTriggeredGate2Config(CalcTriggeredGate TriggeredGateParams, SensePeriod PeriodParams, ref int numErrors, ref string validationError)
        {
            bool isValid = true;

            // check Triggered Gate 2 Parameters
            var gate2Begin = TriggeredGateParams.trgGate2.Begin;
            var gate2End = TriggeredGateParams.trgGate2.End;

            // Triggered Gate 2
            if ((TriggeredGateParams.trgGate2.Enabled == true) && (gate2End <= gate2Begin))
            {
                numErrors++;
                validationError = validationError + "Triggered Gate 2 End (" + gate2End.ToString() + " ms) must be greater than Triggered Gate 2 Begin ("
                    + gate2Begin.ToString() + " ms). \n";
                isValid = false;
            }

            return isValid;
        }
        /// <summary>
        /// Same rule, applied to gate 3.
        /// </summary>
        private bool ValidateTriggeredGate3Config(CalcTriggeredGate TriggeredGateParams, SensePeriod PeriodParams, ref int numErrors, ref string validationError)
        {
            bool isValid = true;

            // check Triggered Gate 3 Parameters
            var gate3Begin = TriggeredGateParams.trgGate3.Begin;
            var gate3End = TriggeredGateParams.trgGate3.End;

            // Triggered Gate 3
            if ((TriggeredGateParams.trgGate3.Enabled == true) && (gate3End <= gate3Begin))
            {
                numErrors++;
                validationError = validationError + "Triggered Gate 3 End (" + gate3End.ToString() + " ms) must be greater than Triggered Gate 3 Begin ("
                    + gate3Begin.ToString() + " ms). \n";
                isValid = false;
            }
            return isValid;
        }
        /// <summary>
        /// Same rule, applied to gate 4.
        /// </summary>
        private bool ValidateTriggeredGate4Config(CalcTriggeredGate TriggeredGateParams, SensePeriod PeriodParams, ref int numErrors, ref string validationError)
        {
            bool isValid = true;

            // check Triggered Gate 4 Parameters
            var gate4Begin = TriggeredGateParams.trgGate4.Begin;
            var gate4End = TriggeredGateParams.trgGate4.End;

            // Triggered Gate 4
            if ((TriggeredGateParams.trgGate4.Enabled == true) && (gate4End <= gate4Begin))
            {
                numErrors++;
                validationError = validationError + "Triggered Gate 4 End (" + gate4End.ToString() + " ms) must be greater than Triggered Gate 4 Begin ("
                    + gate4Begin.ToString() + " ms). \n";
                isValid = false;
            }

            return isValid;
        }
        /// <summary>
        /// Accepts 0 through MaxWaveformSamples inclusive, and reports success by comparing the
        /// error count before and after. Example: 5000 adds one error, and -1 adds one error.
        /// </summary>
        private bool ValidatePowerWaveformConfig(SenseWaveformSweep WaveformParams, ref int numErrors, ref string validationError)
        {
            int numErrorsBefore = numErrors;
            if (WaveformParams.MaxSamples < 0)
            {
                numErrors++;
                validationError = validationError + "The Power Waveform number of samples  (" + WaveformParams.MaxSamples.ToString() + ") cannot be less than 0. \n";
            }

            if (WaveformParams.MaxSamples > MaxWaveformSamples)
            {
                numErrors++;
                validationError = validationError + "The Power Waveform number of samples (" + WaveformParams.MaxSamples.ToString() + ") cannot be greater than the maximum number of samples (" + MaxWaveformSamples.ToString() + " ms). \n";
            }

            return numErrors == numErrorsBefore;
        }
        /// <summary>
        /// The measurement loop reads this only when a measurement starts.
        /// </summary>
        [Browsable(false)]
        public bool LoggingEnabled
        {
            get { return loggingEnabled_; }
            set { if (loggingEnabled_ != value) { loggingEnabled_ = value; RaisePropertyChanged("LoggingEnabled"); } }
        }
        [Browsable(false)]  public ICommand StartStopMeasCommand { get; private set; }
        [Browsable(false)]  public ICommand DisconnectCommand { get; private set; }
        [Browsable(false)]  public ICommand ClearAverageCommand { get; private set; }
        [Browsable(false)]  public ICommand ConfigureMeasCommand { get; set; }
        /// <summary>
        /// StartMeasurement sets it to false and StopMeasurement sets it back to true.
        /// </summary>
        [Browsable(false)]
        public bool LogCheckBoxEnabled
        {
            get { return logCheckBoxEnabled_; }
            set { SetProperty(ref logCheckBoxEnabled_, value); }
        }
        /// <summary>
        /// Shows an error dialog with the sensor's identity appended: the sensor type, plus the IP
        /// address and label for network sensors, then the serial number and model from
        /// DeviceInformation. It is called from worker threads as well as the UI thread.
        /// </summary>
        private void DisplayError(string errorStr, string ErrorType)
        {
   
            {
                string Caption = "DradaLio  Error";
                string buffer = ErrorType + "\n\nError(s):\n" + errorStr;

                if (_deviceInfo.isNetworkSensor == false)
                {
                    buffer = buffer + "\n\nUSBTMC Sensor: ";
                }
                else
                {
                    buffer = buffer + "\n\nNetwork Sensor: \nIP Address:" + this.DeviceInformation.IPAddress + "\nLabel: " + this.DeviceInformation.Label;
                }

                buffer = buffer + "\nSerial Number: " + this.DeviceInformation.InstrumentSerialNumber +
                    "\nModel: " + this.DeviceInformation.InstrumentModel;

                ApplicationShellViewModel.BPVMessageBox(buffer, Caption, MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Lists every message of every returned SCPI error after the intro line; a null list
        /// replaces the whole text with a could-not-read message. In both cases the text ends by
        /// saying measurements will not start.
        /// </summary>
        private void DisplayConfigError(List<PulseSensor.ConfigSCPIError> configErrors)
        {
            string Caption = "Sensor Configuration Error";
            string buffer = "One or more configuration parameters is invalid. The sensor returned the following errors:.\n\n";
            if (configErrors != null)
            {
                foreach (PulseSensor.ConfigSCPIError i in configErrors)
                {
                    foreach (string s in i.messages)
                    {
                        buffer = buffer + "   :" + s.ToString();
                    }
                }
            }
            else
            {
                buffer = "Could not read the configuration from sensor.";
            }
            buffer += "\n\nMeasurements will not be started.";

            MessageBoxButton button = MessageBoxButton.OK;
            ApplicationShellViewModel.BPVMessageBox(buffer, Caption, button);

        }
        /// <summary>
        /// The edited configuration: replaced by sensor reads, changed in place by file loads, and
        /// compared with the baselines every 200 ms. It can be null if a sensor read returns
        /// nothing.
        /// </summary>
        public PulsePowerMeterMeasConfig Configuration {get; set;}

        [Browsable(false)]  public string SerialNumber { get { return _deviceInfo.SerialNumber;  } }
        [Browsable(false)]  public string ProductID { get { return _deviceInfo.ProductID; } }

        public bool IsTriggeredGateSupported { get; set; }

        /// <summary>
        /// Toggles on the requested state StartMeas rather than isMeasStarted_, so a stop works
        /// even before the loop has written the configuration.
        /// </summary>
        public void StartStopMeasurement()
        {
            if (StartMeas == false)
            {
                StartMeasurement();
            }
            else
            {
                StopMeasurement();
            }
        }
        /// <summary>
        /// Clears the started flags first and sets StartMeas last, so the measurement loop sees a
        /// fresh start and runs the write step before reading. It also resets the dataset count and
        /// publishes capture status. Because StartMeas is still false at that point, the published
        /// status is false.
        /// </summary>
        public void StartMeasurement()
        {
            StartMeas = false;
            isMeasStarted_ = false;
            isLoggingEnabled_ = false;
            StartStopMeasLabel = "Stop Measurement";
            StartStopBckgnd = "LightGreen";


            LogCheckBoxEnabled = false;

            RaisePropertyChanged("StartStopMeasLabel");
            RaisePropertyChanged("StartStopBckgnd");
            RaisePropertyChanged("LogCheckBoxEnabled");

            RaisePropertyChangedOnMainThread("ResetMeasurementsDisplay", null);

            numDatasets = 0;
            UpdateCapture(true);

            StartMeas = true;
        }

        /// <summary>
        /// Clears the request, the started flag and the logging flag. This ends a running LogData
        /// loop and makes the next start write the configuration again. Called from the UI and from
        /// the measurement thread.
        /// </summary>
        public void StopMeasurement()
        {
            StartMeas = false;
            isMeasStarted_ = false;
            isLoggingEnabled_ = false;

            UpdateCapture(false);

            LogCheckBoxEnabled = true;
            StartStopMeasLabel = "Start Measurement";
            StartStopBckgnd = "DarkGray";
            RaisePropertyChanged("StartStopMeasLabel");
            RaisePropertyChanged("StartStopBckgnd");
            RaisePropertyChanged("LogCheckBoxEnabled");
    

        }
        /// <summary>
        /// Plain auto-properties: setting them raises no notification, so code that changes them
        /// calls RaisePropertyChanged with the property name.
        /// </summary>
        public string ConfigFilename { get; set; }

        public string CfgFileBgndColor { get; set; }

        [Browsable(false)]
        public string CfgFileToolTip { get; set; }

        [Browsable(false)]    public string StartStopMeasLabel { get; set; }

        [Browsable(false)]    public string StartStopBckgnd { get; set; }

    }
}
