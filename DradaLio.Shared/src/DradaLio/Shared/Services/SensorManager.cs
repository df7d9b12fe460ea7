/*
 * Keeps the sensor connection state that every sensor manager shares: a dictionary of held devices
 * keyed by serial number, the serial of the one active connection, the status of the last connect
 * attempt, and a flag that asks for the device list to be republished. OnConnectToDevice drops the
 * previous device, adds the new one to Devices and publishes DeviceConnected through the static
 * event aggregator. OnSensorDisconnected and OnDeviceConnectionLost undo those steps. A JSON file
 * written through FileSave lists the USB sensors held by running instances, so other processes can
 * show them as busy. GetAppInstance empties that file when no other process of the same name is
 * running. Most state is static, so the constructor must run before the static helpers, because it
 * sets the aggregator they publish on.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ivi.Visa;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.Events;
using DradaLio.Shared.Measurement;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Services;
using Prism.Events;
using System.Threading.Tasks;
using System.Diagnostics;
using DradaLio.Shared.Files;
using System.Text.Json;

namespace DradaLio.Shared.Services
{
    public class SensorManager
    {
        /// <summary>
        /// Compared with the vendor ID captured from a USB resource string during discovery. Only
        /// sensors with this vendor are listed.
        /// </summary>
        protected const string CalriraVendorId = "1422";
        internal const string CalriraName = "CALRIRA";
        /// <summary>
        /// Pipe-separated model numbers that are never offered. GetSelectedSensorInfo splits this
        /// string and rejects any instrument model that contains one of the parts. USB discovery
        /// instead skips any ModelId that appears anywhere inside the whole string.
        /// </summary>
        protected const string UnsupportedModels = "7022|7023";

        /// <summary>
        /// Static, and replaced by each manager that is constructed. The static helpers publish
        /// list, connect and disconnect events through it, so a manager must be constructed before
        /// they are used.
        /// </summary>
        public static IEventAggregator _eventAggregator;
        /// <summary>
        /// StartUp resets it and ShutDown sets it. The scan loop waits on it between passes and
        /// stops once it is set.
        /// </summary>
        protected ManualResetEvent ShutdownEvent { get; set; } = new ManualResetEvent(false);

        /// <summary>
        /// Devices this process holds open, keyed by serial number. Because it is static, every
        /// manager instance sees the same entries.
        /// </summary>
        protected readonly static ConcurrentDictionary<string, SensorParametersInfo> Devices = new ConcurrentDictionary<string, SensorParametersInfo>();
        /// <summary>
        /// One entry of the shared connected-sensors file. Ordering and equality use SerialNumber
        /// only, so List.Contains, Sort and BinarySearch can find an entry from a probe that
        /// carries nothing but a serial number.
        /// </summary>
        public class ConnectedSensorInfo : IComparable<ConnectedSensorInfo>, IEquatable<ConnectedSensorInfo>
        {
            public string Model { get; set; }
            public string SerialNumber { get; set; }
            public int CompareTo(ConnectedSensorInfo other)
            {
                if (other == null)
                {
                    return 1;
                }
                return SerialNumber.CompareTo(other.SerialNumber); 
            }
            public bool Equals(ConnectedSensorInfo other)
            {
                if (other == null)
                {
                    return false;
                }
                return SerialNumber.Equals(other.SerialNumber);
            }
        }
        /// <summary>
        /// Subscribes to AppClosingEvent, so closing the app stops the scan loop through ShutDown.
        /// </summary>
        public SensorManager(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<AppClosingEvent>().Subscribe(() =>
            {
                ShutDown();
            });
        }

        /// <summary>
        /// Only signals the event. The scan loop notices it at its next 200 ms wait, so the
        /// returned task completes before scanning has actually stopped.
        /// </summary>
        public Task ShutDown()
        {
            ShutdownEvent.Set();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Set whenever the device list changes or needs redrawing. The scan loop passes it to
        /// OnDeviceListView at the end of each pass and then clears it.
        /// </summary>
        protected static bool bUpdateList_ = false;

        /// <summary>
        /// Returns true when another process with the same name is running. When this process is
        /// the only one, it first rewrites the shared file as an empty list, so entries left by
        /// earlier runs don't mark sensors as busy.
        /// </summary>
        protected static bool GetAppInstance()
        {
            Process cp = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(cp.ProcessName))
            {
                if (p.Id != cp.Id)
                {
                    return true;
                }
            }
            SaveConnectedSensors(null);
            return false;
        }
        /// <summary>
        /// A null list is written as an empty JSON array.
        /// </summary>
        private static void SaveConnectedSensors(List<ConnectedSensorInfo> sensors)
        {
            if (sensors == null)
            {
                sensors = new List<ConnectedSensorInfo>();
            }
            FileSave.SaveConnectedFile(JsonSerializer.Serialize(sensors, new JsonSerializerOptions { WriteIndented = true }));
        }
        /// <summary>
        /// Returns null when the file can't be loaded, so callers must check the result before
        /// using the list.
        /// </summary>
        protected static List<ConnectedSensorInfo> GetConnectedSensors()
        {
            string cString = "";
            if (FileSave.LoadConnectedFile(ref cString))
            {
                return JsonSerializer.Deserialize<List<ConnectedSensorInfo>>(cString);
            }
            return null;
        }
        /// <summary>
        /// Appends the sensor only when no entry with the same serial exists, then rewrites the
        /// file.
        /// </summary>
        private static void AddConnectedSensor(ConnectedSensorInfo sensor)
        {
            List<ConnectedSensorInfo> sensors = GetConnectedSensors();
            if (!sensors.Contains(sensor))
            {
                sensors.Add(sensor);
                SaveConnectedSensors(sensors);
            }
        }
        /// <summary>
        /// Does nothing when the file can't be loaded. An existing entry with the same serial is
        /// left as it is, so its stored model is not updated.
        /// </summary>
        protected static void AddConnectedSensor(string Model, string serialNumber)
        {
            ConnectedSensorInfo _sensor = new ConnectedSensorInfo { Model = Model, SerialNumber = serialNumber };
            List<ConnectedSensorInfo> sensors = GetConnectedSensors();
            if (sensors != null)
            {
                if (!sensors.Contains(_sensor))
                {
                    sensors.Add(_sensor);
                    SaveConnectedSensors(sensors);
                }
            }
        }
        /// <summary>
        /// Removes the entry for connectedDeviceSN, so callers must run this before clearing that
        /// field. BinarySearch needs a sorted list, which is why Sort runs first. If serials are
        /// duplicated, only one entry is removed.
        /// </summary>
        public static void RemoveConnectedSensor()
        {
            ConnectedSensorInfo _sensor = new ConnectedSensorInfo { SerialNumber = connectedDeviceSN };
            List<ConnectedSensorInfo> sensors = GetConnectedSensors();
            if (sensors != null)
            {
                sensors.Sort();
                int n = sensors.BinarySearch(_sensor);
                if (n >= 0) 
                {
                    sensors.RemoveAt(n);
                    SaveConnectedSensors(sensors);
                }
            }
        }
        /// <summary>
        /// True when the shared file lists an entry with this serial.
        /// </summary>
        private bool ConnectedSensorExists(string serialNumber)
        {
            ConnectedSensorInfo _sensor = new ConnectedSensorInfo { SerialNumber = serialNumber };
            List<ConnectedSensorInfo> sensors = GetConnectedSensors();
            return sensors.Contains(_sensor);
        }
        /// <summary>
        /// Returns the stored entry for a serial, whose Model is the one saved at connect time.
        /// Returns null when the file can't be loaded or has no match.
        /// </summary>
        protected ConnectedSensorInfo GetConnectedSensor(string serialNumber)
        {
            ConnectedSensorInfo _sensor = new ConnectedSensorInfo { SerialNumber = serialNumber };
            List<ConnectedSensorInfo> sensors = GetConnectedSensors();
            if (sensors == null)
            {
                return null;
            }

            sensors.Sort();
            int n = sensors.BinarySearch(_sensor);
            if (n >= 0) 
            { 
                return sensors[n];
            }
            return null;
        }
        /// <summary>
        /// Marks each listed device that the shared file reports as held: its model and serial are
        /// replaced by the stored values and its status becomes busy. deviceStruct is a value type,
        /// so the edited copy must be written back into the list. Any exception makes the method
        /// return false.
        /// </summary>
        private bool ValidateSensorConnection(ref List<DradaLio.Shared.Interfaces.deviceStruct> currentDeviceList)
        {
            try
            {
                DradaLio.Shared.Interfaces.deviceStruct info;
                ConnectedSensorInfo cInfo;
                for (int i = 0; i < currentDeviceList.Count; i++)
                {
                    if ((cInfo = GetConnectedSensor(currentDeviceList[i].serialNumber)) != null)
                    {
                        info.ModelId = currentDeviceList[i].ModelId;
                        info.serialNumber = currentDeviceList[i].serialNumber;
                        info.VendorId = currentDeviceList[i].VendorId;
                        info.deviceInfo = currentDeviceList[i].deviceInfo;
                        info.IPAddress = currentDeviceList[i].IPAddress;
                        info.Label = currentDeviceList[i].Label;
                        info.MinFrequency = currentDeviceList[i].MinFrequency;
                        info.MaxFrequency = currentDeviceList[i].MaxFrequency;
                        info.status = currentDeviceList[i].status;

                        info.ModelId = cInfo.Model;
                        info.serialNumber = cInfo.SerialNumber;
                        info.status = DradaLio.Shared.Interfaces.SensorStatus.e_snsBusy;
                        currentDeviceList[i] = info;
                    }
                }

                return true;
            } catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the serial from Devices and returns the entry that was held. Returns null when
        /// the serial is empty or absent. A null serial throws inside the try and ends in the
        /// message box.
        /// </summary>
        protected static SensorParametersInfo RemoveDevice(string connectedDeviceSN)
        {
            try
            {
                if (connectedDeviceSN.Length > 0)
                {
                    SensorParametersInfo info;
                    Devices.TryRemove(connectedDeviceSN, out info);
                    return info;
                }
            } catch
            {
                ApplicationShellViewModel.BPVMessageBox("RemoveDevice: failed to disconnect from the sensor.", "DradaLio");
            }
            return null;
        }
        /// <summary>
        /// Publishes DeviceList only when asked, so passing false does nothing.
        /// </summary>
        protected static void OnDeviceListView(bool bUpdateList)
        {
            if ( bUpdateList)
            {
                _eventAggregator.GetEvent<DeviceList>().Publish();
            }
        }
        /// <summary>
        /// Only raises the flag. The list is republished at the end of the scan loop's next
        /// discovery pass.
        /// </summary>
        public static void UpdateListView()
        {
            bUpdateList_ = true;
        }
        /// <summary>
        /// Publishes DeviceConnected after the add. Returns true whenever no exception occurs,
        /// whatever TryAdd returned.
        /// </summary>
        private static bool ConnectToDevice(string serialNumber, SensorParametersInfo deviceInfo)
        {
            try
            {
                Devices.TryAdd(serialNumber, deviceInfo);
                 _eventAggregator.GetEvent<DeviceConnected>().Publish(deviceInfo);
                return true;
            }
            catch
            {
                ApplicationShellViewModel.BPVMessageBox("ConnectToDevice: unkwon error.", "DradaLio");
            }
            return false;
        }
        /// <summary>
        /// The entry at selectedDevice must be in range and have Ready status. Busy or not-ready
        /// entries are refused with false.
        /// </summary>
        protected static bool OnConnectToDevice(List<DradaLio.Shared.Interfaces.deviceStruct> currentDeviceList, int selectedDevice, bool isNetworkSensor, bool isTriggeredGateSupported)
        {
            if ((selectedDevice < 0 || selectedDevice >= currentDeviceList.Count) || (currentDeviceList[selectedDevice].status != DradaLio.Shared.Interfaces.SensorStatus.e_snsReady))
            {
                return false;
            }
            // Drops the previously connected device, raises its disconnected event and frees it in
            // the shared file before the new one is added.
            OnDeviceConnectionLost();
            RemoveConnectedSensor();
            OnDeviceListView(false);

            // A serial already in Devices is refused, which keeps one entry per sensor.
            if (!Devices.ContainsKey(currentDeviceList[selectedDevice].serialNumber))
            {
                SensorParametersInfo deviceInfo = new SensorParametersInfo
                {
                    DeviceIdentifier = currentDeviceList[selectedDevice].deviceInfo,
                    SerialNumber = currentDeviceList[selectedDevice].serialNumber,
                    ProductID = currentDeviceList[selectedDevice].ModelId,
                    IPAddress = currentDeviceList[selectedDevice].IPAddress,
                    Label = currentDeviceList[selectedDevice].Label,
                    isNetworkSensor = isNetworkSensor,
                    isTriggeredGateSupported = isTriggeredGateSupported,
                };
                if (ConnectToDevice(currentDeviceList[selectedDevice].serialNumber, deviceInfo))
                { 
                    // Recorded only after ConnectToDevice succeeds, because the disconnect steps
                    // and the shared-file removal are keyed on it.
                    connectedDeviceSN = currentDeviceList[selectedDevice].serialNumber;
                    // Only USB sensors are written to the shared file, so other instances see them
                    // as busy. Network sensors are never recorded there.
                    if (!isNetworkSensor)
                    {
                        AddConnectedSensor(currentDeviceList[selectedDevice].ModelId, currentDeviceList[selectedDevice].serialNumber);
                    }
                    return true;
                }
            }
            return false;
        }
        public static void DisconnectFromSensor()
        {
            PulsePowerMeterDeviceConfig.DisconnectFromSensor();
        }

        /// <summary>
        /// Serial of the active connection. An empty string means no sensor is connected.
        /// </summary>
        public static string connectedDeviceSN = "";
        /// <summary>
        /// Result of the last USB connect attempt, and -1 until one is made. 0 means success, and
        /// GetSelectedSensorInfo requires 0 before it reads sensor info.
        /// </summary>
        protected static int connStatus_ = -1;
        /// <summary>
        /// Both calls below use connectedDeviceSN, so the field is cleared only after them. The
        /// list flag is set even when nothing was connected.
        /// </summary>
        protected static void OnSensorDisconnected()
        {
            if (connectedDeviceSN.Length > 0)
            {
                OnDeviceConnectionLost();
                RemoveConnectedSensor();
                connectedDeviceSN = "";
            }

            bUpdateList_ = true;

        }
        /// <summary>
        /// Publishes DeviceDisconnected only when the active serial was actually held in Devices. A
        /// second call after the entry is gone raises no event.
        /// </summary>
        protected static void OnDeviceConnectionLost()
        {
            try
            {
                if (connectedDeviceSN.Length > 0 && RemoveDevice(connectedDeviceSN) != null)
                {
                    _eventAggregator.GetEvent<DeviceDisconnected>().Publish();
                }
            }
            catch
            {
                ApplicationShellViewModel.BPVMessageBox("OnDeviceConnectionLost: lost connection to the sensor.", "DradaLio");
            }
        }
        /// <summary>
        /// Copies the sensor details into a DeviceInformation for the shell. For limits 50 and
        /// 6000, FrequencyRange reads "50 / 6000 MHz". A null sensorInfo does nothing.
        /// </summary>
        public static void SetDeviceInfo(DradaLio.Shared.Devices.PulseSensor.PulseSensorInformation sensorInfo, string IPAddress, string Label)
        {
            DeviceInformation DvcInfo = new DeviceInformation();
            if (sensorInfo != null)
            {
                DvcInfo.InstrumentManufacturer = sensorInfo.InstrumentManufacturer;
                DvcInfo.InstrumentModel = sensorInfo.InstrumentModel;
                DvcInfo.InstrumentSerialNumber = sensorInfo.InstrumentSerialNumber;
                DvcInfo.InstrumentManufactureDate = sensorInfo.InstrumentManufactureDate;
                DvcInfo.InstrumentCalibrationDate = sensorInfo.InstrumentCalibrationDate;
                DvcInfo.InstrumentFirmwareRevision = sensorInfo.InstrumentFirmwareRevision;
                DvcInfo.InstrumentHardwareRevision = sensorInfo.InstrumentHardwareRevision;
                DvcInfo.FrequencyRange = sensorInfo.MinFrequency.ToString() + " / " + sensorInfo.MaxFrequency.ToString() + " MHz";
                DvcInfo.IPAddress = IPAddress;
                DvcInfo.Label = Label;

                ApplicationShellViewModel.SetDeviceInfo(DvcInfo);
            }

            return;
        }

        /// <summary>
        /// Reads info from the connected sensor only when the last connect returned 0. Sensors
        /// whose maker or model is not allowed are rejected with a message and a null result. Any
        /// exception, such as a null model, also gives null.
        /// </summary>
        public static DradaLio.Shared.Devices.PulseSensor.PulseSensorInformation GetSelectedSensorInfo()
        {
            try
            {
                if (connStatus_ == 0)
                {
                    DradaLio.Shared.Devices.PulseSensor.PulseSensorInformation sensorInfo =
                    PulsePowerMeterDeviceConfig.GetSensorInfo();
                    if (sensorInfo != null)
                    {
                        bool isAllowed = true;
                        // The manufacturer must equal "CALRIRA" exactly, and the comparison is case
                        // sensitive. A null manufacturer is not rejected here and goes on to the
                        // model check.
                        if (sensorInfo.InstrumentManufacturer?.Equals(CalriraName) == false)
                        {
                            isAllowed = false;
                        }
                        else
                        {
                            // Yields "7022" and "7023". A model string that contains either one
                            // anywhere is rejected.
                            string[] DisAllowedModels = UnsupportedModels.Split('|');
                            for (int i = 0; i < DisAllowedModels.Length; i++)
                            {
                                if (sensorInfo.InstrumentModel.Contains(DisAllowedModels[i]))
                                {
                                    isAllowed = false; break;
                                }
                            }
                        }
                        if (!isAllowed)
                        {
                            ApplicationShellViewModel.BPVMessageBox("Network Sensor Model (" + sensorInfo.InstrumentModel + ") is not supported.", "DradaLio");
                            return null;
                        }
                    }
                    return sensorInfo;
                }
                return null;
            } catch
            {
                return null;
            }
        }
    }
}
