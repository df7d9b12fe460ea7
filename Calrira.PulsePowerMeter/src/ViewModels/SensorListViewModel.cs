/*
 * Backs a sensor-selection page that lists network and USBTMC power sensors, lets the user add,
 * edit, remove and check network sensors by IPv4 address, and opens a session on the chosen
 * sensor. SetNetworkSensorList and SetUSBTMCSensorsList rebuild the display lists, adding a
 * placeholder row when a list is empty. The selection handlers copy the chosen row into edit
 * fields and into the *IndexSaved fields, which later save, remove and open calls use. A network
 * connection runs two background tasks that share the IsConnecting flag: one retries the
 * connection and clears the flag when it finishes, and the other animates a progress value until
 * the flag drops. Panel visibility is held as "Visible"/"Hidden" strings, and each change is
 * followed by a change notification raised by property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Events;
using DradaLio.Shared;
using DradaLio.Shared.Interfaces;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.TelerikSupport;
using System.Windows;
using static DradaLio.Shared.Devices.PulseSensor;
using DradaLio.Shared.Services;
using System.Threading;
using System.Windows.Input;

namespace Calrira.PulsePowerMeter.ViewModels
{
	public class SensorListViewModel : BaseViewModel, IPageTitle, IViewBehavior
	{
		#region sensorInfo Class

		/// <summary>
		/// One row of either list. Network rows fill only sIPAddress and sLabel. USBTMC rows fill
		/// model, serial number, frequency range and status text.
		/// </summary>
		public class sensorInfo
		{
			public string sIPAddress { get; set; }
			public string sLabel { get; set; }
			public string sFrequencyRange { get; set; }
			public string sSerialNumber { get; set; }
			public string sModelId { get; set; }
			public string sStatus { get; set; }
		}
		#endregion

		#region Network Sensors List Members

		/// <summary>
		/// Replaced by SetNetworkSensorList. When there are no sensors it holds a single
		/// placeholder row whose sIPAddress contains "No", and the checks on element 0 use that to
		/// refuse selection, removal and opening.
		/// </summary>
		public List<sensorInfo> ViewModelNetworkSensorList { get; set; }

		/// <summary>
		/// Index confirmed by the last valid selection, or -1 when there is none. Save, remove and
		/// connection-result writes use it rather than the live NetworkSensorIndex, and
		/// SetNetworkSensorList copies it back into the live index after a rebuild.
		/// </summary>
		public int NetworkSensorIndexSaved;
		public int NetworkSensorIndex { get; set; }
		/// <summary>
		/// True after AddNetworkSensor and false after a valid selection. It decides add versus
		/// update on save, reset versus restore on cancel, and whether connection results are
		/// written back to the list.
		/// </summary>
		private bool NewNetworkSensor;
		public ICommand NSAddSensorCommand { get; private set; }

		/// <summary>
		/// Copies taken at selection time so that CancelNetworkSensor can restore the edit fields.
		/// </summary>
		public string NSIPAddressSaved;
		public string NSLabelSaved;

		/// <summary>
		/// Besides controlling display, OpenSensorSession reads this value to choose the network
		/// path over the USBTMC path.
		/// </summary>
		public string NSVisibility { get; set; } = "Hidden";
		public string NSRemoveVisibility { get; set; } = "Hidden";
		public string SensorOpenVisibility { get; set; } = "Hidden";
		public string NSEditVisibility { get; set; } = "Hidden";
		public string SensorEditHeader { get; set; }

		#endregion


		/// <summary>
		/// Each command wraps one method. The lists start empty rather than null, and every index
		/// starts at -1, so nothing counts as selected until a list is set and a row is picked.
		/// </summary>
		public SensorListViewModel(IEventAggregator eventAggregator)
		{
			OpenSessionCommand = new Prism.Commands.DelegateCommand(() => { OpenSensorSession(); });
			NSAddSensorCommand = new Prism.Commands.DelegateCommand(() => { AddNetworkSensor(); });
			// The async methods are not awaited here, so their connection work keeps running on
			// background tasks after the command returns.
			NSCheckConnectionCommand = new Prism.Commands.DelegateCommand(() => { CheckNetworkSensorConnectionAsync(); });
			NSRemoveSensorCommand = new Prism.Commands.DelegateCommand(() => { RemoveNetworkSensor(); });
			NSSaveCommand = new Prism.Commands.DelegateCommand(() => { SaveNetworkSensor(); });
			NSCancelCommand = new Prism.Commands.DelegateCommand(() => { CancelNetworkSensor(); });
			NSCancelConnCommand = new Prism.Commands.DelegateCommand(() => { CancelConnNetworkSensor(); });
			ViewModelUSBTMCSensorList = new List<sensorInfo>();
			ViewModelNetworkSensorList = new List<sensorInfo>();
			NetworkSensorIndex = -1;
			NetworkSensorIndexSaved = -1;
			USBTMCSensorIndex = -1;
			USBTMCSensorIndexSaved = -1;
			ConnProgressBarValue = 0;
			SensorEditHeader = "Selected Sensor";
        }


        #region Network Sensors List Methods

        public ICommand NSCheckConnectionCommand { get; private set; }
        public ICommand NSRemoveSensorCommand { get; private set; }
        public ICommand NSSaveCommand { get; private set; }
        public ICommand NSCancelCommand { get; private set; }

        /// <summary>
        /// The connection panel is shown by ConnectionStatus. It is hidden on a successful
        /// connection, on cancel, and when the IP address or label is edited.
        /// </summary>
        public string GrpNSEditVisibility { get; set; } = "Hidden";
        public string GrpNSConnVisibility { get; set; } = "Hidden";
        public string NSConnVisibility { get; set; } = "Hidden";
        public string GrpSensorInfoVisibility { get; set; } = "Hidden";

        // Editing parameters
        public string NSIPAddress { get; set; }
        public string NSLabel { get; set; }

        // Network sensor connection status 
        public string ConnStatusText { get; set; }

        public ICommand NSCancelConnCommand { get; private set; }

        /// <summary>
        /// Set to false while a new sensor is being entered and while ConnectionStatus runs.
        /// ResetToDefault, IPAddressOrLabelChanged and the end of ConnectionStatus set it back to
        /// true.
        /// </summary>
        public bool MenusEnabled { get; set; } = true;

        /// <summary>
        /// Upper bound on the connect attempts made by ConnectToNetworkSensor. Each attempt is
        /// passed an 8-second timeout, so 75 attempts could take up to 600 seconds if every attempt
        /// ran to that timeout.
        /// </summary>
        private int numPingTries = 75;


        /// <summary>
        /// Hides every panel, restores the default header and re-enables menus, then raises a
        /// notification for each. It does not touch indexes or edit fields, so callers clear the
        /// *IndexSaved fields themselves.
        /// </summary>
        private void ResetToDefault()
        {
            GrpSensorInfoVisibility = "Hidden";
            GrpNSEditVisibility = "Hidden";
            GrpNSConnVisibility = "Hidden";
            NSVisibility = "Hidden";
            SensorOpenVisibility = "Hidden";
            NSRemoveVisibility = "Hidden";
            NSEditVisibility = "Hidden";
            SensorEditHeader = "Selected Sensor";
            GrpNSEditVisibility = "Hidden";
			MenusEnabled = true;

			RaisePropertyChanged("GrpNSEditVisibility");
			RaisePropertyChanged("SensorEditHeader");
			RaisePropertyChanged("SensorOpenVisibility");
			RaisePropertyChanged("NSRemoveVisibility");
			RaisePropertyChanged("NSVisibility");
			RaisePropertyChanged("NSEditVisibility");
			RaisePropertyChanged("GrpSensorInfoVisibility");
			RaisePropertyChanged("GrpNSConnVisibility");
            RaisePropertyChanged("MenusEnabled");
        }

        /// <summary>
        /// With a null SNInfo nothing is assigned but the notifications still fire, so the panel
        /// keeps its previous visibility and values. The range text is built from the two limits,
        /// so MinFrequency 50 and MaxFrequency 6000 give "50 / 6000 MHz".
        /// </summary>
        private void DisplaySensorInfo(PulseSensorInformation SNInfo)
        {
            if (SNInfo != null)
            {
                GrpSensorInfoVisibility = "Visible";
                InstrumentManufacturer = SNInfo.InstrumentManufacturer;
                InstrumentModel = SNInfo.InstrumentModel; 
                InstrumentSerialNumber = SNInfo.InstrumentSerialNumber;
                InstrumentManufactureDate = SNInfo.InstrumentManufactureDate;
                InstrumentCalibrationDate = SNInfo.InstrumentCalibrationDate;
                InstrumentFirmwareRevision = SNInfo.InstrumentFirmwareRevision;  
                InstrumentHardwareRevision = SNInfo.InstrumentHardwareRevision;  
                InstrumentFrequencyRange = SNInfo.MinFrequency.ToString() + " / " + SNInfo.MaxFrequency.ToString() + " MHz";
            }
            RaisePropertyChanged("GrpSensorInfoVisibility");
            RaisePropertyChanged("InstrumentManufacturer");
            RaisePropertyChanged("InstrumentModel");
            RaisePropertyChanged("InstrumentSerialNumber");
            RaisePropertyChanged("InstrumentManufactureDate");
            RaisePropertyChanged("InstrumentCalibrationDate");
            RaisePropertyChanged("InstrumentFirmwareRevision");
            RaisePropertyChanged("InstrumentHardwareRevision");
            RaisePropertyChanged("InstrumentFrequencyRange");
        }

        /// <summary>
        /// NSVisibility becomes "Visible" only through DisplayNetworkSensorParams, which runs on
        /// network selection or add. A USBTMC selection leaves it hidden through ResetToDefault, so
        /// the open request goes to the USBTMC path.
        /// </summary>
        public void OpenSensorSession()
        {
            if (NSVisibility == "Visible")
            {
                StartNetworkSensorSessionAsync();
            }
            else
            {
                OpenUSBTMCSensorSession();
            }
        }

        /// <summary>
        /// Returns true only for a non-empty list and an in-range index. A list of three rows
        /// accepts 0 to 2, and rejects -1 (no selection) and 3. The placeholder row counts as an
        /// item, so callers test for it separately.
        /// </summary>
        private bool ValidateListIndex(List<sensorInfo> SensorList, int listIndex)
        {
            if (SensorList == null || SensorList.Count <= 0)
            {
                return false;
            }
            // Negative indexes and indexes past the last entry are rejected here.
            if ((listIndex < 0) || (listIndex >= SensorList.Count))
            {
                return false;
            }
            return true;
        }

        private int ValidateIPAddress(string IPAddress)
        {
            if (IPAddress == null)
            {
                ApplicationShellViewModel.BPVMessageBox(
                    "Invalid IP address ( \"" + IPAddress + "\" ) .\n" +
                    "An IPv4 address must have four sets of numbers" + " from 0 to 255 such as 192.168.0.151");

                return -1;
            }
            // Check for proper IPV4 format... should be 4 sets of numbers from 0 to 255 seperated with decimals... ###.###.###.###
            string[] sets = IPAddress.Split(new char[] { '.' });
            // A trailing or extra dot changes the count: "1.2.3.4." splits into five parts and is
            // rejected here.
            if (sets.Count() != 4)
            {
                ApplicationShellViewModel.BPVMessageBox(
                    "Invalid IP address ( \"" + IPAddress + "\" ) .\n" +
                    "An IPv4 address must have four sets of numbers" + " from 0 to 255 such as 192.168.0.151");
                return -1;
            }
            for (int i = 0; i < sets.Count(); i++)
            {
                try
                {
                    // int.Parse accepts leading and trailing whitespace, so this explicit test is
                    // what rejects parts such as " 1".
                    if (sets[i].Contains(" "))
                    {
                        ApplicationShellViewModel.BPVMessageBox(
                            "Invalid IP address ( \"" + IPAddress + "\" ) .\n" +
                            "An IPv4 address set ( " + "\"" + sets[i] + "\"" +
                            " ) must be from 0 to 255 and must not contain any spaces.");
                        return -1;
                    }

                    int setVal = int.Parse(sets[i]);
                    if (setVal < 0 || setVal > 255)
                    {
                        ApplicationShellViewModel.BPVMessageBox(
                            "Invalid IP address ( \"" + IPAddress + "\" ) .\n" +
                            "An IPv4 address set ( " + "\"" + sets[i] + "\"" +
                            " ) must be from 0 to 255.");
                        return -1;
                    }
                }
                catch
                {
                    ApplicationShellViewModel.BPVMessageBox(
                        "Invalid IP address ( \"" + IPAddress + "\" ) .\n" +
                        "An IPv4 address set ( " + "\"" + sets[i] + "\"" +
                        " ) must be from 0 to 255.");
                    return -1;
                }
            }

            return 0; // Good 
        }


        /// <summary>
        /// Works on the saved index, not the live one. After removal the later rows shift down, so
        /// both saved indexes are cleared to keep a following save or open from hitting the wrong
        /// sensor.
        /// </summary>
        public void RemoveNetworkSensor()
        {
            if (!ValidateListIndex(ViewModelNetworkSensorList, NetworkSensorIndexSaved))
            {
                return;
            }

            // In the placeholder list, element 0 is the only row and its address text contains
            // "No".
            if (ViewModelNetworkSensorList[0].sIPAddress != null && ViewModelNetworkSensorList[0].sIPAddress.Contains("No"))
            {
                return;
            }
            
            // Remove from sensor list
            NetworkSensorManager.RemoveNetworkSensorFromList(NetworkSensorIndexSaved );

             // refresh both sensor lists for updated view model and also update in main view model.
            USBTMCSensorManager.RefreshSensorList();
 
            // Just reset combo box and display
            ResetToDefault();
            NetworkSensorIndexSaved = -1;
            USBTMCSensorIndexSaved = -1;
            return;
        }

        public void SaveNetworkSensor()
        {
            if (NewNetworkSensor)
            {
                SaveNewNetworkSensor();
            }
            else
            {
                SaveSelectedNetworkSensor();
            }
        }

        /// <summary>
        /// Stores only the address and label. Frequency, model, serial number and vendor are blank
        /// and the status is "not found" until a connection check writes real values. Every field
        /// is assigned because a struct local must be fully assigned before it can be passed.
        /// </summary>
        private void SaveNewNetworkSensor()
        {
            // Check for proper IPV4 format... should be 4 sets of numbers from 0 to 255 seperated with decimals... ###.###.###.###
            if (ValidateIPAddress(NSIPAddress) != 0)
            {
                return; // Did not validate, dont save.
            }
            deviceStruct thisSns;
            thisSns.IPAddress = NSIPAddress;
            thisSns.Label = NSLabel;
            thisSns.MinFrequency = 0;
            thisSns.MaxFrequency = 0;
            thisSns.ModelId = "";
            thisSns.serialNumber = "";
            thisSns.status = SensorStatus.e_snsNotFound;
            thisSns.VendorId = "";
            thisSns.deviceInfo = null;

            NetworkSensorManager.AddNetworkSensorList(thisSns);

            // update application shell view model with refreshed sensor lists
            USBTMCSensorManager.RefreshSensorList();
        }

        /// <summary>
        /// Overwrites the entry at NetworkSensorIndexSaved with blank device details and a "not
        /// found" status. Any model, serial number or frequency learned earlier is dropped until
        /// the sensor is checked again.
        /// </summary>
        private void SaveSelectedNetworkSensor()
        {
            // Check for proper IPV4 format... should be 4 sets of numbers from 0 to 255 seperated with decimals... ###.###.###.###
            if (ValidateIPAddress(NSIPAddress) != 0)
            {
                return; // Did not validate, dont save.
            }
            deviceStruct thisSns;
            thisSns.IPAddress = NSIPAddress;
            thisSns.Label = NSLabel;
            thisSns.MinFrequency = 0;
            thisSns.MaxFrequency = 0;
            thisSns.ModelId = "";
            thisSns.serialNumber = "";
            NSEditVisibility = "Hidden";
            RaisePropertyChanged("NSEditVisibility");
            thisSns.status = SensorStatus.e_snsNotFound;
            thisSns.VendorId = "";
            thisSns.deviceInfo = null;
            NetworkSensorManager.UpdateNetworkSensorList(thisSns, NetworkSensorIndexSaved);

            // Update the SensorManager GUI List
            SensorManager.UpdateListView();

        }

        /// <summary>
        /// For an existing sensor, restores the values copied at selection and hides the
        /// save/cancel controls. For a new sensor, clears the whole form instead.
        /// </summary>
        public void CancelNetworkSensor()
        {
            if (!NewNetworkSensor)
            {
                NSIPAddress = NSIPAddressSaved;
                NSLabel = NSLabelSaved;
                RaisePropertyChanged("NSIPAddress");
                RaisePropertyChanged("NSLabel");
                NSEditVisibility = "Hidden";
                RaisePropertyChanged("NSEditVisibility");
            }
            else
            {
                // reset to previous display..
                ResetToDefault();
            }
        }


        /// <summary>
        /// Clears both selections first so that save and connection results do not touch an
        /// existing entry.
        /// </summary>
        public void AddNetworkSensor()
        {
            ResetToDefault();
            NetworkSensorIndexSaved = -1;
            USBTMCSensorIndexSaved = -1;
            NewNetworkSensor = true;   
            DisplayNetworkSensorParams();
            // The header is set after DisplayNetworkSensorParams because that call runs
            // ResetToDefault, which would put "Selected Sensor" back.
            SensorEditHeader = "New Sensor";
            RaisePropertyChanged("SensorEditHeader");
            NSEditVisibility = "Visible";
            RaisePropertyChanged("NSEditVisibility");
            MenusEnabled = false;
            RaisePropertyChanged("MenusEnabled");

        }

        /// <summary>
        /// Saved indexes are cleared before validation, so an invalid or placeholder selection
        /// leaves nothing selected.
        /// </summary>
        public void NetworkSensorListSelectionChanged()
        {

            ResetToDefault();
            NetworkSensorIndexSaved = -1;
            USBTMCSensorIndexSaved = -1;
            if (!ValidateListIndex(ViewModelNetworkSensorList, NetworkSensorIndex))
            {
                return;
            }

            if (ViewModelNetworkSensorList[0].sIPAddress != null && ViewModelNetworkSensorList[0].sIPAddress.Contains("No"))
            {
                return;
            }
           
            NewNetworkSensor = false;
            // Called before the edit fields are filled because it blanks NSIPAddress and NSLabel.
            DisplayNetworkSensorParams();
            NetworkSensorIndexSaved = NetworkSensorIndex;
            NSIPAddress = ViewModelNetworkSensorList[NetworkSensorIndex].sIPAddress;
            NSLabel = ViewModelNetworkSensorList[NetworkSensorIndex].sLabel;
            NSIPAddressSaved = NSIPAddress;
            NSLabelSaved = NSLabel;
            SensorOpenVisibility = "Visible";
            NSRemoveVisibility = "Visible";
            RaisePropertyChanged("NSIPAddress");
            RaisePropertyChanged("NSLabel");
            RaisePropertyChanged("SensorOpenVisibility");
            RaisePropertyChanged("NSRemoveVisibility");
        }

        /// <summary>
        /// Resets the page, then shows the edit group with empty fields. NSVisibility also marks
        /// the network path for OpenSensorSession.
        /// </summary>
        private void DisplayNetworkSensorParams()
        {
            ResetToDefault();
            NSIPAddress = "";
            NSLabel = "";
            GrpNSEditVisibility = "Visible";
            NSVisibility = "Visible";
            RaisePropertyChanged("GrpNSEditVisibility");
            RaisePropertyChanged("NSVisibility");
            RaisePropertyChanged("NSIPAddress");
            RaisePropertyChanged("NSLabel");
        }



		/// <summary>
		/// A null list is ignored and the previous list stays. Each call builds a new list instance
		/// and raises a notification for the property.
		/// </summary>
		public void SetNetworkSensorList(List<deviceStruct> currentNetworkSensorList)
		{
			if (currentNetworkSensorList == null)
			{
				return;
			}

			
			// Save list internaly for edits.

			ViewModelNetworkSensorList = new List<sensorInfo>();
			if (currentNetworkSensorList.Count == 0)
			{
				ViewModelNetworkSensorList.Add( new sensorInfo { sLabel = "", sIPAddress = "\"No Network Sensor Added\"" } );
				NetworkSensorIndex = -1;
				NetworkSensorIndexSaved = -1;
			}
			else
			{
				for (int i = 0; i < currentNetworkSensorList.Count; i++)
				{
					ViewModelNetworkSensorList.Add( new sensorInfo { sLabel = currentNetworkSensorList[i].Label, sIPAddress = currentNetworkSensorList[i].IPAddress }  );
				}
			}
			// Reselects the row confirmed earlier. A saved index of 2 with a rebuilt list of three
			// rows shows row 2 selected again, and -1 shows no selection.
			NetworkSensorIndex = NetworkSensorIndexSaved;

			RaisePropertyChanged("ViewModelNetworkSensorList");
			RaisePropertyChanged("NetworkSensorIndex");
		}

		/// <summary>
		/// A nonzero connStatus means "not found". Status 0 with null info means "not ready", which
		/// happens when a connection succeeded but GetSelectedSensorInfo returned null. Otherwise
		/// the status is "ready" and the details are shown. The resulting status is written to an
		/// existing entry only, not to a sensor still being added.
		/// </summary>
		private void DisplayNetworkSensorInfo(PulseSensorInformation SNInfo, int connStatus)
		{
			var stat = SensorStatus.e_snsReady;
			
			if ((connStatus != 0)||(SNInfo == null))
			{
				if (connStatus != 0)
				{
					stat = SensorStatus.e_snsNotFound;
					ConnStatusText = "Network sensor not found";
				}
				else
				{
					stat = SensorStatus.e_snsNotReady;
					ConnStatusText = "Network sensor not Ready";
				}
				GrpNSConnVisibility = "Visible";
				NSConnVisibility = "Hidden";
				RaisePropertyChanged("ConnStatusText");
			}
			else
			{
				DisplaySensorInfo(SNInfo);
				
				// Show Sensor Open button... 
				NSVisibility = "Visible";
				RaisePropertyChanged("NSVisibility");

				// Hide connection panel
					GrpNSConnVisibility = "Hidden";
					NSConnVisibility = "Hidden";
				
			}
			RaisePropertyChanged("GrpNSConnVisibility");
			RaisePropertyChanged("NSConnVisibility");

			// save network sensor info..
			if (!NewNetworkSensor)
			{ 
				SaveNetworkSensorInfo(SNInfo, stat);
			}
		}

		/// <summary>
		/// SNInfo is read only when the status is ready. Both callers pass ready only with non-null
		/// info. The current edit-field address and label are stored together with the status at
		/// the saved index.
		/// </summary>
		public void SaveNetworkSensorInfo(PulseSensorInformation SNInfo, SensorStatus snsStatus)
		{
			deviceStruct temp;
			temp.IPAddress = NSIPAddress;
			temp.Label = NSLabel;
			if (snsStatus == SensorStatus.e_snsReady)
			{
				temp.MinFrequency = SNInfo.MinFrequency;
				temp.MaxFrequency = SNInfo.MaxFrequency;
				temp.ModelId = SNInfo.InstrumentModel;
				temp.serialNumber = SNInfo.InstrumentSerialNumber;
				temp.VendorId = SNInfo.InstrumentManufacturer;
			}
			else
			{
				temp.MinFrequency = 0;
				temp.MaxFrequency = 0;
				temp.ModelId = "";
				temp.serialNumber = "";
				temp.VendorId = "";
			}
			temp.status = snsStatus;
			temp.deviceInfo = null;

			NetworkSensorManager.UpdateNetworkSensorList(temp, NetworkSensorIndexSaved);
			// Update the SensorManager GUI List
			SensorManager.UpdateListView();
		}

		/// <summary>
		/// Shows save/cancel, hides the stale connection and info panels, and clears IsConnecting.
		/// That stops the retry loop after its current attempt and ends the progress animation.
		/// </summary>
		public void IPAddressOrLabelChanged()
		{
			NSEditVisibility = "Visible";
			RaisePropertyChanged("NSEditVisibility");
			MenusEnabled = true;
			RaisePropertyChanged("MenusEnabled");
			GrpNSConnVisibility = "Hidden";
			GrpSensorInfoVisibility = "Hidden";
			RaisePropertyChanged("GrpNSConnVisibility");
			RaisePropertyChanged("GrpSensorInfoVisibility");
			IsConnecting = false;
		}
		
		/// <summary>
		/// Clearing IsConnecting is the only way cancellation reaches the retry loop. The attempt
		/// already in progress still runs until it returns before the flag is read.
		/// </summary>
		private void CancelConnNetworkSensor()
		{
			IsConnecting = false;
			GrpNSConnVisibility = "Hidden";
			RaisePropertyChanged("GrpNSConnVisibility");
		}

		/// <summary>
		/// Reached only after a successful connection with sensor info. It stores the ready status,
		/// then passes the device details and saved index to the managers to make this sensor the
		/// active one.
		/// </summary>
		private void OpenNetworkSensorSession(PulseSensorInformation SNInfo, int connStatus)
		{

			if (connStatus == 0)
			{
				bool trigSupported = NetworkSensorManager.GetTriggeredGatesSupported();

				SaveNetworkSensorInfo(SNInfo, SensorStatus.e_snsReady);
				// don't check for success here... only called when success 
				if (ViewModelNetworkSensorList.Count > 0 && NetworkSensorIndexSaved<ViewModelNetworkSensorList.Count)
				{
					SensorManager.SetDeviceInfo(SNInfo, NSIPAddress, NSLabel);

					NetworkSensorManager.SetSelectedDevice(NetworkSensorIndexSaved, trigSupported);
				}

			}
		}

		/// <summary>
		/// IsCheckConnection is false here, so on success ConnectToNetworkSensor opens a session
		/// instead of only showing details.
		/// </summary>
		public async void StartNetworkSensorSessionAsync()
		{
            USBTMCSensorIndexSaved = -1;
			// The placeholder row carries "No" in its address, so there is nothing to open.
			if (ViewModelNetworkSensorList[0].sIPAddress.Contains("No"))
			{
				return; // Nothing to select...
			}

			IsCheckConnection = false;
			if (ViewModelNetworkSensorList.Count > 0)
			{
				// Check for proper IPV4 format... should be 4 sets of numbers from 0 to 255 seperated with decimals... ###.###.###.###
				if (ValidateIPAddress(NSIPAddress) != 0)
				{
					return; // Did not validate, dont save.
				}

				// try for quick spin up...
				IsConnecting = true;
				// The connection task is not awaited. The await waits only for the progress loop,
				// which ends once ConnectToNetworkSensor clears IsConnecting. The flag is set
				// before either task starts so that the loop does not exit immediately.
				Task.Run(() => ConnectToNetworkSensor());
				await Task.Run(() => ConnectionStatus());
			}
		}

		/// <summary>
		/// Same start-up as StartNetworkSensorSessionAsync, but IsCheckConnection is true, so a
		/// success only shows the sensor details and then disconnects.
		/// </summary>
		public async void CheckNetworkSensorConnectionAsync()
		{
			// Check for proper IPV4 format... should be 4 sets of numbers from 0 to 255 seperated with decimals... ###.###.###.###
			if (ValidateIPAddress(NSIPAddress) != 0)
			{
				return; // Did not validate, dont save.
			}
			IsCheckConnection = true;
			IsConnecting = true;
			Task.Run(() => ConnectToNetworkSensor());
			await Task.Run(() => ConnectionStatus());
		}

		/// <summary>
		/// Runs on a background task. It marks a measurement as started, drops any current sensor
		/// connection, and retries the connection to NSIPAddress. It then shows the result or opens
		/// a session. Every path except opening a session calls SetMeasStarted(false) and
		/// disconnects.
		/// </summary>
		private void ConnectToNetworkSensor()
		{
			// try repeatedly to see if we can talk to the sensor..

			IsConnecting = true;
			USBTMCSensorManager.SetMeasStarted(true);
			System.Threading.Thread.Sleep(200);

			int iStatus = -1;

			float fTimeOut = 8; // sec

			//first... disconnect from current sensors.... 
			SensorManager.DisconnectFromSensor();


			PulseSensorInformation SNInfo = null;
			// IsConnecting is read after each attempt returns, so a cancel takes effect between
			// attempts. If all attempts fail, iStatus keeps the last nonzero result and SNInfo
			// stays null, which displays "not found".
			for (int j = 0; j < numPingTries; j++)
			{
				iStatus = NetworkSensorManager.ConnectToNetworkSensor(NSIPAddress, fTimeOut);
				if (!IsConnecting)
				{
					SensorManager.DisconnectFromSensor();
					USBTMCSensorManager.SetMeasStarted(false);
					return;
				}
				if (iStatus == 0)
				{
					SNInfo = SensorManager.GetSelectedSensorInfo();
					break;
				}
			}
			// A null SNInfo covers both outcomes: every attempt failed, or a connection succeeded
			// but returned no info.
			if (SNInfo == null)
			{
				// fail... 
				DisplayNetworkSensorInfo(SNInfo, iStatus);
				SensorManager.DisconnectFromSensor();
				USBTMCSensorManager.SetMeasStarted(false);   
			}
			else
			{
				if (IsCheckConnection)
				{ 
					// just display sensor info
					DisplayNetworkSensorInfo(SNInfo, iStatus);
					SensorManager.DisconnectFromSensor();
					USBTMCSensorManager.SetMeasStarted(false);
				}
				else
				{
					OpenNetworkSensorSession(SNInfo, iStatus);
				}
			}
			// Clearing the flag ends the ConnectionStatus loop, which completes the awaiting
			// command method.
			IsConnecting = false;
			return;
		}

		/// <summary>
		/// Private and readonly, and nothing in this class sets it. It stays unsignalled, so each
		/// WaitOne(10) returns false after 10 ms and serves as the loop's tick.
		/// </summary>
		private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);

		/// <summary>
		/// Runs on a background task beside ConnectToNetworkSensor and disables menus while the
		/// connection is in progress.
		/// </summary>
		private void ConnectionStatus()
		{
			MenusEnabled = false;
			RaisePropertyChanged("MenusEnabled");
			GrpNSConnVisibility = "Visible";
			NSConnVisibility = "Visible";
			ConnStatusText = "Connecting...";
			RaisePropertyChanged("ConnProgressBarValue");
			RaisePropertyChanged("GrpNSConnVisibility");
			RaisePropertyChanged("NSConnVisibility");
			RaisePropertyChanged("ConnStatusText");
			while (!_shutdownEvent.WaitOne(10)) {
				
				if (!IsConnecting)
				{
					break;
				}
				// Advances one step per 10 ms tick and wraps from 101 back to 1, so a full sweep
				// of the bar takes about one second.
				ConnProgressBarValue += 1;
				if (ConnProgressBarValue > 100)
				{
					ConnProgressBarValue = 1;
				}
				RaisePropertyChanged("ConnProgressBarValue");
				
		
			}
			// Menus come back on whether the connection finished or was cancelled.
			MenusEnabled = true;
			RaisePropertyChanged("MenusEnabled");
		}

		

    #endregion

    #region USBTMC Sensor List Members
    /// <summary>
    /// Replaced by SetUSBTMCSensorsList. When no devices are found it holds a placeholder row whose
    /// sModelId contains "No".
    /// </summary>
    public List<sensorInfo> ViewModelUSBTMCSensorList { get; set; }

		public int USBTMCSensorIndex { get; set; }

		/// <summary>
		/// Set only when a row with "Sensor Ready" status is picked, or when a session is opened.
		/// Otherwise it is -1, and SetUSBTMCSensorsList copies it back into the live index.
		/// </summary>
		public int USBTMCSensorIndexSaved;


		#endregion

		#region USBTMC Sensors list methods

		public ICommand OpenSessionCommand { get; private set; }

		/// <summary>
		/// Shared by the UI handlers and both background tasks. Setting it true starts the progress
		/// loop, and clearing it stops both the retry loop and the progress loop.
		/// </summary>
		private bool IsConnecting;
		/// <summary>
		/// Chooses the outcome of a successful connection: true shows details only, false opens a
		/// session.
		/// </summary>
		private bool IsCheckConnection;
		/// <summary>
		/// Starts at 0. During a connection it cycles from 1 to 100.
		/// </summary>
		public int ConnProgressBarValue { get; set; }

		//
		// Sensor information >> Sensor Device Information
		//
		public string? InstrumentManufacturer { get; set; }
		public string? InstrumentModel { get; set; }
		public string? InstrumentSerialNumber { get; set; }
		public DateTime InstrumentManufactureDate { get; set; }
		public DateTime InstrumentCalibrationDate { get; set; }
		public string? InstrumentFirmwareRevision { get; set; }
		public string? InstrumentHardwareRevision { get; set; }
		
		public string InstrumentFrequencyRange { get; set; }


		/// <summary>
		/// An empty list yields a single placeholder row. If a sensor had been selected, the page
		/// is also reset, because that sensor is gone.
		/// </summary>
		public void SetUSBTMCSensorsList(List<deviceStruct> currentUSBTMCSensorList)
		{
			// Save list internaly for edits.
			ViewModelUSBTMCSensorList = new List<sensorInfo>();
			if (currentUSBTMCSensorList.Count == 0)
			{
				// empty list.. dont allow selection if it is displaying "no sensor found"
				ViewModelUSBTMCSensorList.Add( new sensorInfo { sModelId = "No USBTMC sensor found", sSerialNumber = "", sFrequencyRange = "", sStatus = "" } );
				if (USBTMCSensorIndexSaved > -1)
				{ 
					// if a sensor was previously ready and we "lost" and no sensors are found 
					// then display the grays out the sensor display panel..
					ResetToDefault();
				}
				USBTMCSensorIndex = -1;
				USBTMCSensorIndexSaved = -1;
			}
			else
			{
				for (int i = 0; i < currentUSBTMCSensorList.Count; i++)
				{
					string sFreqRange = "";
					// "Sensor Not Ready" is the default, covering e_snsNotReady and any unlisted
					// status. The selection and open methods compare against the exact text
					// "Sensor Ready", so changing it here means changing those comparisons too.
					string sStat = "Sensor Not Ready";
					switch (currentUSBTMCSensorList[i].status)
					{
						case SensorStatus.e_snsBusy:
							sStat = "Sensor Busy";
							break;
						case SensorStatus.e_snsReady:
							sStat = "Sensor Ready";
							// Only ready sensors show a range, so MinFrequency 10 and MaxFrequency
							// 18000 give "10 / 18000 MHz".
							sFreqRange = currentUSBTMCSensorList[i].MinFrequency.ToString() + " / " + currentUSBTMCSensorList[i].MaxFrequency.ToString() + " MHz";
							break;
						case SensorStatus.e_snsNotReady:
							break;
						case SensorStatus.e_snsNotFound:
							sStat = "Sensor Not Found";
							break;
						default:
							break;
					}

					ViewModelUSBTMCSensorList.Add( new sensorInfo
					{ sFrequencyRange = sFreqRange, 
					  sModelId = currentUSBTMCSensorList[i].ModelId, 
					  sSerialNumber = currentUSBTMCSensorList[i].serialNumber,
					  sStatus = sStat });


				}

			}
			// Reselects the confirmed row, or none when the saved index is -1.
			USBTMCSensorIndex = USBTMCSensorIndexSaved;

			RaisePropertyChanged("ViewModelUSBTMCSensorList");
			RaisePropertyChanged("USBTMCSensorIndex");
		}

	

		/// <summary>
		/// Only rows showing "Sensor Ready" are confirmed. For such a row, the handler briefly
		/// connects on the calling thread to read the sensor details, registers them with "USBTMC"
		/// in the address slot and an empty label, disconnects, and displays them.
		/// </summary>
		public void USBTMCSensorListSelectionChanged()
		{
			ResetToDefault();
			NetworkSensorIndexSaved = -1;
			USBTMCSensorIndexSaved = -1;
			
			if (!ValidateListIndex(ViewModelUSBTMCSensorList, USBTMCSensorIndex))
			{
				return;
			}

			if (ViewModelUSBTMCSensorList[0].sModelId != null && ViewModelUSBTMCSensorList[0].sModelId.Contains("No"))
			{
				return;
			}
			// Rows that are busy, not ready or not found leave the selection cleared and no
			// details shown.
			if (USBTMCSensorIndex >= 0 && ViewModelUSBTMCSensorList.Count >= 0 && ViewModelUSBTMCSensorList[USBTMCSensorIndex].sStatus != "Sensor Ready")
			{
				return;
			}
			
			USBTMCSensorIndexSaved = USBTMCSensorIndex;
			SensorOpenVisibility = "Visible";
			RaisePropertyChanged("SensorOpenVisibility");


			// dont disable other passes until we "OPEN" the current sensor..

			// Kinda ugh... should be async but pretty quick to repoll for the sensor..
			USBTMCSensorManager.SetMeasStarted(true);
			System.Threading.Thread.Sleep(200);


			// The connection, reading the info and disconnecting all block the calling thread
			// until they return.
			USBTMCSensorManager.ConnectToUSBTMCSensor(USBTMCSensorIndexSaved, 8);
			PulseSensorInformation SNInfo = SensorManager.GetSelectedSensorInfo();
			SensorManager.SetDeviceInfo(SNInfo, "USBTMC", "");
			SensorManager.DisconnectFromSensor();
			USBTMCSensorManager.SetMeasStarted(false);
			DisplaySensorInfo(SNInfo);

		}

		/// <summary>
		/// Uses the live USBTMCSensorIndex rather than the saved one, copies it into the saved
		/// index, and refuses the placeholder row and any row whose status text is not "Sensor
		/// Ready".
		/// </summary>
		public void OpenUSBTMCSensorSession()
		{
			NetworkSensorIndexSaved = -1;
			if (ViewModelUSBTMCSensorList[0].sModelId.Contains("No") || USBTMCSensorIndex >= ViewModelUSBTMCSensorList.Count)
			{
				return; // Nothing to select...
			}

			USBTMCSensorIndexSaved = USBTMCSensorIndex;
			if (USBTMCSensorIndexSaved >= 0 && ViewModelUSBTMCSensorList[USBTMCSensorIndexSaved].sStatus != "Sensor Ready")
			{
				return;
			}
			

			if (ViewModelUSBTMCSensorList.Count>0 && USBTMCSensorIndexSaved < ViewModelUSBTMCSensorList.Count)
			{
				USBTMCSensorManager.SetSelectedDevice(USBTMCSensorIndexSaved);
			}
		}

		#endregion

		#region Telerik Support


		/// <summary>
		/// Docking settings for the hosting page: it can be closed in code but not by the user,
		/// cannot float, cannot be pinned, and cannot dock.
		/// </summary>
		public bool CanClose => true;                   // IPageTitle

		public bool CanUserClose => false;

		public bool CanFloat => false;

		public bool CanUserPin => false;
		public bool CanDock => false;

		public string PageTitle => "Sensors Selection List";
        #endregion


    }
}
