/*
 * Finds USB test-and-measurement sensors through VISA and keeps a static list of them, each with a
 * status of not ready, ready or busy. StartUp launches ScanForDevices on a pool thread. Every 200
 * ms, until ShutdownEvent is set and while no measurement runs, that loop calls OnDiscoverDevice.
 * Each pass lists matching VISA resources, adds new serials, drops missing ones, marks sensors
 * named in the shared connected-sensors file as busy, and briefly opens each not-ready sensor to
 * read its details and mark it ready. The list is republished when any step set bUpdateList_, and
 * the UI connects to an entry through SetSelectedDevice.
 */
using Ivi.Visa;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.Events;
using DradaLio.Shared.Measurement;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Services;
using Prism.Events;
using System.Threading.Tasks;

namespace DradaLio.Shared.Services
{
    public class USBTMCSensorManager : SensorManager
    {
        /// <summary>
        /// The live list shown to the UI. It is null until RefreshSensorList runs, the scan thread
        /// edits it in place, and GetUSBTMCSensorsList hands out this same instance.
        /// </summary>
        private static List<DradaLio.Shared.Interfaces.deviceStruct> currentUSBTMCSensorList_;
        public USBTMCSensorManager(IEventAggregator eventAggregator) : base(eventAggregator)
        {

        }
        /// <summary>
        /// Re-arms ShutdownEvent so that a restart after ShutDown scans again. The scan task is not
        /// awaited, so this method returns at once.
        /// </summary>
        public Task StartUp()
        {
            ShutdownEvent.Reset();
            StartScanForDevicesAsync();
            return Task.CompletedTask;
        }
        private Task StartScanForDevicesAsync()
        {
            return Task.Run(() => { ScanForDevices(); });
        }

        /// <summary>
        /// Reads the NI-VISA version string from the 64-bit HKLM registry view. A missing key, a
        /// missing value or any exception gives an empty string.
        /// </summary>
        private static string getNIVISAVersionRegistryKey()
        {
            string VISAVersion = string.Empty;

            string visaRegistryKey = @"SOFTWARE\National Instruments\NI-VISA\CurrentVersion";
            string versionKey = @"Version";
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var niVisaKey = localKey.OpenSubKey(visaRegistryKey))
                    {
                        if (niVisaKey?.GetValue(versionKey) != null)
                        {
                            VISAVersion = niVisaKey.GetValue(versionKey).ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                VISAVersion = string.Empty;
            }
            return VISAVersion;
        }
        
        /// <summary>
        /// Compares the first two dotted parts of the installed version with major.minor, and the
        /// string needs at least three parts. For example, "21.5.0" gives 21 and 5, which passes a
        /// request for 20.0 or 21.5 but fails 21.6, while "21.5" counts as not detected. Every
        /// failure shows a message and returns false, including a non-numeric part that makes
        /// Int32.Parse throw.
        /// </summary>
        public static bool NIVISAVersionIsCompatible(int major, int minor = 0)
        {
            try
            {
                string version = getNIVISAVersionRegistryKey();
                if (string.IsNullOrEmpty(version))
                {
                    ApplicationShellViewModel.BPVMessageBox(string.Format("No compaibtle VISA version was detected. Please install National Instruments VISA version {0}.{1} or greater", major, minor), "DradaLio");
                }
                else
                {
                    int d_major = 0;
                    int d_minor = 0;
                    string[] v = version.Split(new[] { '.' });
                    if (v.Length > 2)
                    {
                        d_major = Int32.Parse(v[0]);
                        d_minor = Int32.Parse(v[1]);

                        if (d_major < major || (d_major == major && d_minor < minor))
                        {
                            ApplicationShellViewModel.BPVMessageBox(string.Format("The detected National Instruments Visa version ({0}.{1}) is not compatible with the DradaLio. Please update to NI VISA version {2}.{3} or greater.", d_major, d_minor, major, minor), "DradaLio");
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        ApplicationShellViewModel.BPVMessageBox(string.Format("No compaibtle VISA version was detected. Please install National Instruments VISA version {0}.{1} or greater", major, minor), "DradaLio");
                    }
                }
            } catch (Exception)
            {
                ApplicationShellViewModel.BPVMessageBox(string.Format("No compaibtle VISA version was detected. Please install National Instruments VISA version {0}.{1} or greater", major, minor), "DradaLio");
            }
            return false;
        }
        /// <summary>
        /// Replaces the list with a new empty one and flags a republish. Later scan passes rebuild
        /// the entries.
        /// </summary>
        public static bool RefreshSensorList()
        {
            try
            {
                currentUSBTMCSensorList_ = new List<DradaLio.Shared.Interfaces.deviceStruct>();
                bUpdateList_ = true;
                return true;
            } catch
            {
                return false;
            }
        }
        /// <summary>
        /// Runs on the pool thread started by StartUp. It starts from an empty list and, through
        /// GetAppInstance, clears the shared file when no other instance runs, then loops until
        /// ShutdownEvent is set.
        /// </summary>
        private void ScanForDevices()
        {
            RefreshSensorList();
            OnDeviceListView(true);

            GetAppInstance();
            bUpdateList_ = true;

            // WaitOne returns false after each 200 ms timeout and true once the event is set,
            // which ends the loop. A pass that probes sensors can take longer than this interval.
            while (!ShutdownEvent.WaitOne(200))
            {
                try
                {
                    // Discovery pauses while a measurement runs, so the list keeps its last state
                    // until SetMeasStarted(false) or SetSensorDisconnected is called.
                    if (!IsMeasStarted)
                    {
                        try
                        {
                            // For a resource such as "USB0::0x1422::0x7010::12345::INSTR" this
                            // captures VendorId 1422, Model 7010 and SerialNumber 12345. The ID
                            // fields accept digits only, so IDs with hex letters, or serials with
                            // other characters, don't match.
                            string USBTMC_DEVICE_EXPR =
                                "^(?<InterfaceType>\\w{3})" +
                                "(?<InterfaceNumber>\\d{1})" +
                                "::0x(?<VendorId>\\d{4})" +
                                "::0x(?<Model>\\d+)" +
                                "::(?<SerialNumber>\\d+)" +
                                "::(?<ResourceClass>\\w+)$";
                            OnDiscoverDevice(USBTMC_DEVICE_EXPR, ref currentUSBTMCSensorList_);
                            // Cleared after OnDiscoverDevice has published any change from this
                            // pass.
                            bUpdateList_ = false;
                        } catch (NativeVisaException)
                        {
                            // When a VISA error escapes OnDiscoverDevice, the flag is not cleared,
                            // so the next pass republishes as well. Here the current list is
                            // republished at once.
                            OnDeviceListView(true);
                        }
                    }
                }
                catch (NativeVisaException)
                {
                    // A failure anywhere in the pass is handled as a lost link to the active
                    // sensor.
                    OnDeviceConnectionLost();
                }
                catch (Exception)
                {
                    OnDeviceConnectionLost();
                }
            }
        }
        /// <summary>
        /// Returns the live list, not a copy, and the scan thread keeps changing it.
        /// </summary>
        public static List<DradaLio.Shared.Interfaces.deviceStruct> GetUSBTMCSensorsList()
        {
            return currentUSBTMCSensorList_;
        }

        /// <summary>
        /// Fills discoveredDeviceList with each USB resource of vendor 0x1422 that parses with
        /// ResourceExpr, has the expected vendor and has a supported model. Each entry gets
        /// NotReady status and "USBTMC" as its IPAddress.
        /// </summary>
        private void DiscoverDevice(string ResourceExpr, ref List<DradaLio.Shared.Interfaces.deviceStruct> discoveredDeviceList)
        {
            DradaLio.Shared.Interfaces.deviceStruct info;

            // A VISA search pattern in which ?* matches any text. It limits the search to board
            // USB0 and vendor 0x1422, with any model and serial.
            string pattern = @"USB0::0x1422::?*::?*::INSTR*";

            try
            {
                foreach (var resourceString in GlobalResourceManager.Find(pattern))
                {
                    Match m = Regex.Match(
                      resourceString,
                      ResourceExpr,
                      RegexOptions.IgnoreCase | RegexOptions.Singleline);

                    // A failed match has Length 0, so resources that don't parse are skipped.
                    if (m.Length > 0)
                    {
                        info.VendorId = m.Groups["VendorId"].Captures[0].Value;
                        info.ModelId = m.Groups["Model"].Captures[0].Value;
                        info.serialNumber = m.Groups["SerialNumber"].Captures[0].Value;
                        info.deviceInfo = resourceString;
                        info.status = DradaLio.Shared.Interfaces.SensorStatus.e_snsNotReady;
                        info.IPAddress = "USBTMC";
                        info.Label = "";
                        info.MinFrequency = 0.0f;
                        info.MaxFrequency = 0.0f;

                        // UnsupportedModels.Contains tests for a substring of "7022|7023". A
                        // ModelId of 7022 or 7023 is therefore skipped, and so is any shorter
                        // piece of that text.
                        if (info.VendorId?.Equals(CalriraVendorId) == true && UnsupportedModels.Contains(info.ModelId) == false)
                        {
                            discoveredDeviceList.Add(info);
                        }
                    }
                }
            } catch (NativeVisaException)
            {
                // An exception ends the search with a partial or empty list, so the removal step
                // later drops every sensor not found. The active connection is also handled as
                // lost.
                OnDeviceConnectionLost();
            } catch (Exception)
            {
                OnDeviceConnectionLost();
            }
        }

        /// <summary>
        /// Appends each discovered serial not yet listed, with NotReady status so that
        /// UpdateSensorInfo probes it. Listed serials keep their entries and status. Matching uses
        /// exact string equality on serialNumber.
        /// </summary>
        private void AddDeviceToList(List<DradaLio.Shared.Interfaces.deviceStruct> discoveredDeviceList, ref List<DradaLio.Shared.Interfaces.deviceStruct> currentDeviceList)
        {
            bool NotFound = false;

            DradaLio.Shared.Interfaces.deviceStruct info;
                 
            foreach (var device in discoveredDeviceList) //<---- Added Devices
            {
                NotFound = true;
                foreach (var listDev in currentDeviceList)
                {
                    if (device.serialNumber == listDev.serialNumber) { NotFound = false; }
                }

                if (NotFound == true)
                {
                    info.ModelId = device.ModelId;
                    info.serialNumber = device.serialNumber;
                    info.VendorId = device.VendorId;
                    info.deviceInfo = device.deviceInfo;
                    info.status = DradaLio.Shared.Interfaces.SensorStatus.e_snsNotReady;
                    info.IPAddress = device.IPAddress;
                    info.Label = device.Label;
                    info.MinFrequency = device.MinFrequency;
                    info.MaxFrequency = device.MaxFrequency;
                    currentDeviceList.Add(info);
                    bUpdateList_ = true;
                }
            }
        }
        /// <summary>
        /// Probes every NotReady entry with a 0.5 s connect. A result of 0 leaves connStatus_ at 0,
        /// which GetSelectedSensorInfo needs. An accepted sensor then gets the model, serial and
        /// frequency limits it reports, plus Ready status. After any successful connect, the probe
        /// is closed and removed from Devices. Sensors that fail or are rejected stay NotReady and
        /// are probed again on the next pass.
        /// </summary>
        private bool UpdateSensorInfo(ref List<DradaLio.Shared.Interfaces.deviceStruct> currentDeviceList)
        {
            try
            {
                DradaLio.Shared.Interfaces.deviceStruct info;
                for (int i = 0; i < currentDeviceList.Count; i++)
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

                    if (info.status == DradaLio.Shared.Interfaces.SensorStatus.e_snsNotReady)
                    {
                        if (ConnectToUSBTMCSensor(i, 0.5f) == 0)
                        {
                            DradaLio.Shared.Devices.PulseSensor.PulseSensorInformation sInfo = GetSelectedSensorInfo();
                            if (sInfo != null)
                            {
                                // Line feeds in the reported strings are stripped before those
                                // strings replace the listed values.
                                info.ModelId = sInfo.InstrumentModel.Replace("\n", "");
                                info.serialNumber = sInfo.InstrumentSerialNumber.Replace("\n", "");
                                info.MinFrequency = sInfo.MinFrequency;
                                info.MaxFrequency = sInfo.MaxFrequency;
                                info.status = DradaLio.Shared.Interfaces.SensorStatus.e_snsReady;
                                currentDeviceList[i] = info;
                                bUpdateList_ = true;
                            }
                            DisconnectFromSensor();
                            // Uses the reported serial when the sensor was accepted, and the
                            // listed serial otherwise.
                            RemoveDevice(currentDeviceList[i].serialNumber);
                        }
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
        /// Drops each listed entry whose serial was not discovered in this pass. Removal waits
        /// until the loop ends, because changing a List during foreach throws. The removal list
        /// holds copies carrying all fields of the entries, and Remove matches them by Equals.
        /// </summary>
        private void RemoveDeviceFromList(List<DradaLio.Shared.Interfaces.deviceStruct> discoveredDeviceList, ref List<DradaLio.Shared.Interfaces.deviceStruct> currentDeviceList)
        {
            bool NotFound = false;

            DradaLio.Shared.Interfaces.deviceStruct info;
            List<DradaLio.Shared.Interfaces.deviceStruct> _removeList = new List<DradaLio.Shared.Interfaces.deviceStruct>();

            //REMOVED DEVICES
            foreach (var device in currentDeviceList)
            {
                NotFound = true;
                foreach (var listDev in discoveredDeviceList)
                {
                    if (listDev.serialNumber == device.serialNumber) { NotFound = false; }
                }

                if (NotFound == true)
                {
                    info.ModelId = device.ModelId;
                    info.serialNumber = device.serialNumber;
                    info.VendorId = device.VendorId;
                    info.deviceInfo = device.deviceInfo;
                    info.IPAddress = device.IPAddress;
                    info.Label = device.Label;
                    info.MinFrequency = device.MinFrequency;
                    info.MaxFrequency = device.MaxFrequency;
                    info.status = device.status;
                    _removeList.Add(info);
                    bUpdateList_ = true;
                }
            }

            foreach (var device in _removeList)
            {
                currentDeviceList.Remove(device);
            }
        }
        /// <summary>
        /// Rewrites each entry that isn't Ready with a copy of its own fields, so every value,
        /// status included, stays as it was.
        /// </summary>
        private bool ValidateDeviceReady(List<DradaLio.Shared.Interfaces.deviceStruct> currentDeviceList)
        {
            try
            {
                DradaLio.Shared.Interfaces.deviceStruct info;
                for (int i = 0; i < currentDeviceList.Count; i++)
                {
                    if (currentDeviceList[i].status != DradaLio.Shared.Interfaces.SensorStatus.e_snsReady)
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
                        currentDeviceList[i] = info;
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
        /// One scan pass, and the order matters. Removal needs this pass's discoveries. Busy
        /// marking must come before probing so held sensors are not opened. OnDeviceListView reads
        /// the flag that the earlier steps set.
        /// </summary>
        private void OnDiscoverDevice(string ResourceExpr, ref List<DradaLio.Shared.Interfaces.deviceStruct> currentDeviceList)
        {
            ValidateDeviceReady(currentDeviceList);
            List<DradaLio.Shared.Interfaces.deviceStruct> discoveredDeviceList = new List<DradaLio.Shared.Interfaces.deviceStruct>();

            DiscoverDevice(ResourceExpr, ref discoveredDeviceList);

            AddDeviceToList(discoveredDeviceList, ref currentDeviceList);
            RemoveDeviceFromList(discoveredDeviceList, ref currentDeviceList);
            ValidateSensorConnection(ref currentDeviceList);
            UpdateSensorInfo(ref currentDeviceList);
            OnDeviceListView(bUpdateList_);
        }
        /// <summary>
        /// Syncs busy state with the shared file. A listed sensor found in the file becomes Busy
        /// with the stored model and serial. A Busy sensor no longer in the file returns to
        /// NotReady so the next step probes it. The flag is set only on a change. A sensor this
        /// instance connected over USB is in the file as well, so it also shows as Busy.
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
                        if (currentDeviceList[i].status != DradaLio.Shared.Interfaces.SensorStatus.e_snsBusy)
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
                            bUpdateList_ = true;
                        }
                    }
                    else
                    {
                        if (currentDeviceList[i].status == DradaLio.Shared.Interfaces.SensorStatus.e_snsBusy)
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
                            info.status = DradaLio.Shared.Interfaces.SensorStatus.e_snsNotReady;
                            currentDeviceList[i] = info;
                            bUpdateList_ = true;
                        }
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
        /// Opens the sensor by its resource string with an 8 s timeout, reads its info, closes it
        /// and removes it from Devices. Returns null on a failed connect or any exception.
        /// </summary>
        private DradaLio.Shared.Devices.PulseSensor.PulseSensorInformation GetUsbTmcSensorInfo(SensorParametersInfo deviceInfo)
        {
            try
            {
                if (DradaLio.Shared.Devices.PulseSensor.ConnectToUsbTmcSensor(deviceInfo.DeviceIdentifier, 8.0f) == 0)
                {
                    DradaLio.Shared.Devices.PulseSensor.PulseSensorInformation sInfo = DradaLio.Shared.Devices.PulseSensor.GetSensorInfo();
                    DradaLio.Shared.Devices.PulseSensor.DisconnectFromDevice();
                    RemoveDevice(deviceInfo.SerialNumber);
                    return sInfo;                    
                }
                return null;
            } catch
            {
                return null;
            }
        }
        /// <summary>
        /// Connects a listed USB sensor as a non-network sensor with triggered gating supported.
        /// The result is not passed back to the caller.
        /// </summary>
        public static void SetSelectedDevice(int selectedDeviceIndex)
        {
            try
            {
                if (OnConnectToDevice(currentUSBTMCSensorList_, selectedDeviceIndex, false, true)) { }
            }
            catch
            {
                ApplicationShellViewModel.BPVMessageBox("ConnectToDevice: unkwon error.", "DradaLio");
            }
            return;
        }

        /// <summary>
        /// Connects the entry at selectedDeviceIndex and stores the result in connStatus_, where 0
        /// means success. An exception, such as a bad index or a null list, returns -1 and leaves
        /// connStatus_ unchanged.
        /// </summary>
        public static int ConnectToUSBTMCSensor(int selectedDeviceIndex, float timeoutSeconds = 8.0f)
        {
            try
            {
                SensorParametersInfo deviceInfo = new SensorParametersInfo
                {
                    DeviceIdentifier = currentUSBTMCSensorList_[selectedDeviceIndex].deviceInfo,
                    SerialNumber = currentUSBTMCSensorList_[selectedDeviceIndex].serialNumber,
                    ProductID = currentUSBTMCSensorList_[selectedDeviceIndex].ModelId,
                };
                connStatus_ = PulsePowerMeterDeviceConfig.ConnectToUSBTMCSensor(deviceInfo, timeoutSeconds);
                return connStatus_;
            } catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Clears the active connection and sets every entry to NotReady so each one is probed
        /// again. It then republishes the list and clears the measurement flag so scanning resumes.
        /// </summary>
        public static void SetSensorDisconnected()
        {
            OnSensorDisconnected();
            for (int i = 0; i < currentUSBTMCSensorList_.Count; i++)
            {
                DradaLio.Shared.Interfaces.deviceStruct info = currentUSBTMCSensorList_[i];
                info.status = DradaLio.Shared.Interfaces.SensorStatus.e_snsNotReady;
                currentUSBTMCSensorList_[i] = info;
            }
            OnDeviceListView(true);
            SetMeasStarted(false);
        }
        /// <summary>
        /// While this is true, the scan loop skips discovery. Only SetMeasStarted and
        /// SetSensorDisconnected change it.
        /// </summary>
        private static bool IsMeasStarted = false;
        public static void SetMeasStarted(bool measureStarted)
        {
            IsMeasStarted = measureStarted;
        }
    }
}
