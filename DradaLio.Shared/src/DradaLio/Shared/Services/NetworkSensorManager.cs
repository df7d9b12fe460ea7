/*
 * Keeps one process-wide list of network sensors, each known by a label and an IP address, and
 * mirrors it to a JSON file through FileSave. The list lives in a static field, so every instance
 * and every static call share it. StartUp rebuilds it from the file, and each add, update or
 * remove writes the whole list back. Only Label and IPAddress survive a save, so status, model and
 * frequency fields come back as not-found defaults on every load. Connecting goes through
 * PulseSensor, and the result kept in connStatus_ decides whether the triggered-gate query runs.
 */
using Prism.Events;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Files;
using DradaLio.Shared.Interfaces;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using Telerik.Windows.Controls.Navigation;

namespace DradaLio.Shared.Services
{
    public class NetworkSensorManager : SensorManager
    {
        /// <summary>
        /// File record for one sensor. System.Text.Json writes these two property names as they
        /// stand and by default matches them case-sensitively when reading, so renaming either one
        /// makes earlier saved files load with nulls.
        /// </summary>
        public class NetworkSensorInfo
        {
            public string Label { get; set; }
            public string IPAddress { get; set; }
        }

        /// <summary>
        /// Null until the first load, reset or add. Load and reset replace it with a new list
        /// rather than clearing it.
        /// </summary>
        static List<deviceStruct> currentNetworkSensorList_ = null;
        static bool IsDeviceConnected = false;

        public NetworkSensorManager(IEventAggregator eventAggregator) : base(eventAggregator)
        {
        }

        /// <summary>
        /// Clears the inherited ShutdownEvent and rebuilds the list from the saved file; the work
        /// is synchronous, and the returned task is already completed.
        /// </summary>
        public Task StartUp()
        {
            ShutdownEvent.Reset();
            ResetNetworkSensorListStatus();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hands the shared list and the index to the inherited OnConnectToDevice. The connected
        /// flag is set only on success and is not cleared here on failure.
        /// </summary>
        public static void SetSelectedDevice(int selectedDeviceIndex, bool isTriggeredGateSupported)
        {
            if (OnConnectToDevice(currentNetworkSensorList_, selectedDeviceIndex, true, isTriggeredGateSupported))
            {
                IsDeviceConnected = true;
            }
        }

        /// <summary>
        /// Any exception from PulseSensor becomes -1. Either way the value is stored in connStatus_
        /// for GetTriggeredGatesSupported before it is returned.
        /// </summary>
        public static int ConnectToNetworkSensor(string IPAddress, float timeoutSeconds = 8)
        {
            try
            {
                connStatus_ = PulseSensor.ConnectToNetworkSensor(IPAddress, timeoutSeconds);
            }
            catch
            {
                connStatus_ = -1;
            }
            return connStatus_;
        }

        /// <summary>
        /// Calls PulseSensor only when the last connection attempt stored 0; any other value,
        /// including the -1 from a failed connect, gives false without a call.
        /// </summary>
        public static bool GetTriggeredGatesSupported()
        {
            if ( connStatus_  == 0)
            {
                return PulseSensor.SetNSBridgeBypass();
            }
            
            return false;
            
        }

        /// <summary>
        /// Returns the live list, not a copy, and null before any load or add; changes made through
        /// it skip the save that the add, update and remove methods perform.
        /// </summary>
        public static List<deviceStruct> GetNetworkSensorsList()
        {
            return currentNetworkSensorList_;
        }

        public static void SetSensorDisconnected()
        {
            OnSensorDisconnected();
            OnDeviceListView(true);
            USBTMCSensorManager.SetMeasStarted(false);
            IsDeviceConnected = false;
        }

        /// <summary>
        /// The entry stays in memory even when the save fails; the return value reports only the
        /// file write.
        /// </summary>
        public static bool AddNetworkSensorList(deviceStruct sensorInfo)
        {
            if (currentNetworkSensorList_ == null)
            {
                currentNetworkSensorList_ = new List<deviceStruct>();
            }
            currentNetworkSensorList_.Add(sensorInfo);

            return SaveNetworkSensors();
        }

        /// <summary>
        /// The index is checked against the current count: with 3 entries only 0 to 2 are replaced,
        /// and anything else returns false without saving.
        /// </summary>
        public static bool UpdateNetworkSensorList(deviceStruct sensorInfo, int listIndex)
        {
            if (currentNetworkSensorList_ == null) return false;
            if ((listIndex >= 0) && (listIndex < currentNetworkSensorList_.Count))
            {
                currentNetworkSensorList_[listIndex] = sensorInfo;
                return SaveNetworkSensors();
            }
            return false;
        }

        /// <summary>
        /// Removes the selected Sensor from the List based on its index in the List.
        /// </summary>
        /// <param name="listIndex">Index for the Sensor in List.</param>
        /// <returns>True for the success of Sensor removal.</returns>
        public static bool RemoveNetworkSensorFromList(int listIndex)
        {
            if ((currentNetworkSensorList_ == null) || (currentNetworkSensorList_.Count == 0))
            {
                return false;
            }
            if ((listIndex >= 0) && (listIndex < currentNetworkSensorList_.Count))
            {
                // The entry is removed in memory before saving, so a false result can mean a bad
                // index or a failed file write after the removal.
                currentNetworkSensorList_.RemoveAt(listIndex);
                return SaveNetworkSensors();
            }
            return false;
        }

        /// <summary>
        /// Projects each entry to Label and IPAddress only and writes indented JSON. An empty list
        /// is saved as an empty JSON array; a null list is not saved at all.
        /// </summary>
        private static bool SaveNetworkSensors()
        {
            if ( currentNetworkSensorList_ == null ) return false;
            List <NetworkSensorInfo> sensors = new List<NetworkSensorInfo>();
            for ( int j = 0; j < currentNetworkSensorList_.Count; j++ )
            {
                NetworkSensorInfo info = new NetworkSensorInfo
                {
                    Label = currentNetworkSensorList_[j].Label,
                    IPAddress = currentNetworkSensorList_[j].IPAddress,
                };
                sensors.Add(info);
            }
            JsonSerializerOptions options = new JsonSerializerOptions {
                WriteIndented = true
            };
            string updatedString = JsonSerializer.Serialize(sensors, options);
            return FileSave.SaveNetworkSensorsFile(updatedString);
        }

        /// <summary>
        /// Gives null when the file cannot be loaded. Malformed JSON makes Deserialize throw, which
        /// both callers catch and report as false.
        /// </summary>
        private static List<NetworkSensorInfo> GetNetworkSensors()
        {
            string networkSensorsRetrieved = "";
            if (FileSave.LoadNetworkSensorsFile(ref networkSensorsRetrieved) == true)
            {
                return JsonSerializer.Deserialize<List<NetworkSensorInfo>>(networkSensorsRetrieved);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the shared list before reading the file, so a missing file leaves an empty list
        /// and still returns true. After an exception the list may hold only the entries added
        /// before it.
        /// </summary>
        public static bool LoadNetworkSensorList()
        {
            try
            {
                List<NetworkSensorInfo> infoList = new List<NetworkSensorInfo>();
                currentNetworkSensorList_ = new List<deviceStruct>();

                infoList = GetNetworkSensors();

                if (infoList != null)
                {
                    for (int j = 0; j < infoList.Count; j++)
                    {
                        deviceStruct device = new deviceStruct();

                        device.ModelId = "";
                        device.serialNumber = "";
                        device.VendorId = "";
                        device.deviceInfo = null;

                        // Every loaded sensor starts as not found, with blank identity fields and
                        // a zero frequency range, since the file carries none of these.
                        device.status = SensorStatus.e_snsNotFound;
                        device.IPAddress = infoList[j].IPAddress;
                        device.Label = infoList[j].Label;
                        device.MinFrequency = 0;
                        device.MaxFrequency = 0;

                        currentNetworkSensorList_.Add(device);
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Does the same rebuild as LoadNetworkSensorList and then always saves, so the file is
        /// rewritten from the rebuilt list. When the file cannot be loaded, that save writes an
        /// empty array.
        /// </summary>
        public static bool ResetNetworkSensorListStatus()
        {
            try
            {
                List<NetworkSensorInfo> infoList = new List<NetworkSensorInfo>();

                infoList = GetNetworkSensors();

                currentNetworkSensorList_ = new List<deviceStruct>();

                if (infoList != null)
                {
                    for ( int j=0; j < infoList.Count; j++)
                    {
                        
                        // Entries with a null address are left out of the rebuilt list, so the
                        // save below drops them from the file too.
                        if (infoList[j].IPAddress != null)
                        {
                            deviceStruct device = new deviceStruct();

                            device.ModelId = "";
                            device.serialNumber = "";
                            device.VendorId = "";
                            device.deviceInfo = null;
                            
                            device.status = SensorStatus.e_snsNotFound;
                            device.IPAddress = infoList[j].IPAddress;
                            device.Label = infoList[j].Label;
                            device.MinFrequency = 0;
                            device.MaxFrequency = 0;
                            currentNetworkSensorList_.Add(device);
                        }
                        else
                        {
                            RemoveNetworkSensorFromList(j);
                        }
                    }
                }
                SaveNetworkSensors();
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
