/*
 * Backs the main window by tracking sensor connection and capture through Prism events delivered
 * on the UI thread. It also gates the configuration-file menu commands on a connected sensor,
 * shows device details and version text, and decides whether the application may close. Device
 * details come from the static DeviceInformation, which SetDeviceInfo must set before a connect
 * event for the fields to fill. CloseCommand and the window's Closing path both mark the app as
 * closing and stop if a measurement is running. The Closing path also asks each active view's
 * IViewBehavior whether it can close before publishing AppClosingEvent.
 */
using System;
using System.Composition;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Events;
using DradaLio.Shared.Files;
using DradaLio.Shared.Interfaces;
using DradaLio.Shared.Measurement;
using DradaLio.Shared.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using DradaLio.Shared.TelerikSupport;

namespace DradaLio.Shared.ViewModels
{
	public class ApplicationShellViewModel : ViewModelBase
    {
		private readonly IDialogService _dialogService;
		/// <summary>
		/// Static so the static OnCloseApplication can publish; it is set in the constructor, so
		/// OnCloseApplication needs a view model to have been built first.
		/// </summary>
		private static IEventAggregator _eventAggregator;

		public ICommand NewCfgMenuCommand { get; private set; }
		public ICommand OpenCfgMenuCommand { get; private set; }
		public ICommand OpenRecentCfgMenuCommand { get; private set; }
		public ICommand SaveCfgMenuCommand { get; private set; }
		public ICommand SaveCfgAsMenuCommand { get; private set; }
		public ICommand CloseCommand { get; private set; }
		public ICommand ClosingCommand { get; private set; }
		public ICommand AboutsMenuCommand { get; private set; }
		public bool IsCfgMenuCmdEnabled { get; set; }
		public string BPVTitle { get; set; }
		public string BPVVersion { get; set; }
		public static DeviceInformation DeviceInformation { get; set; }

		public string IPAddress { get; set; }
		public string Label { get; set; }
		public string Model { get; set; }
		public string SerialNumber { get; set; }
		public string FirmwareRevision { get; set; }
		public string HardwareRevision { get; set; }
		public string CaptureVisibility { get; set; }
		public string CaptureNumDatasets { get; set; }
		public string SensorInfoVisibility { get; set; }

		public static void SetDeviceInfo(DeviceInformation DeviceInfo)
		{
			DeviceInformation = DeviceInfo;
		}

		public ApplicationShellViewModel(IRegionManager regionManager,
										IDialogService dialogService,
										IEventAggregator eventAggregator)
        {
			_dialogService = dialogService;
			// Starts in the disconnected state before subscribing: file commands off, device
			// fields cleared, capture indicator hidden.
			EnabledFileCommands(false);
			// SetBPVVersion reads ApplicationShell.APP_VERSION without a null check, so the shell
			// must have been constructed first.
			SetBPVVersion();
			SetBPVTitle();
			OnDeviceDisconnected();
			OnDeviceCapture(null);
			_eventAggregator = eventAggregator;
			// With keepSubscriberReferenceAlive true the aggregator holds strong references, so
			// these handlers stay subscribed until removed; UIThread marshals each call to the UI
			// thread.
			_eventAggregator.GetEvent<DeviceConnected>().Subscribe(OnDeviceConnected, ThreadOption.UIThread, true);
			_eventAggregator.GetEvent<DeviceDisconnected>().Subscribe(OnDeviceDisconnected, ThreadOption.UIThread, true);
			eventAggregator.GetEvent<DeviceCapturing>().Subscribe(OnDeviceCapture, ThreadOption.UIThread, true);

			_eventAggregator.GetEvent<CloseApp>().Subscribe(OnCloseApplication, ThreadOption.UIThread, true);

			//--------------------------------------------------------------------------------------
			// Initialize File menu commands
			//--------------------------------------------------------------------------------------
			NewCfgMenuCommand = new DelegateCommand(() =>
			{
				// These commands have no can-execute check, so they stay clickable; without a
				// connected sensor they show a message instead of acting.
				if (IsCfgMenuCmdEnabled)
				{
					FileDialogs.OpenNewConfigFile();
				}
				else
				{
					_ =	 BPVMessageBox("Please connect to a sensor and try again.", "Power Viewer");
				}
			});

			OpenCfgMenuCommand = new DelegateCommand(() =>
			{
				if (IsCfgMenuCmdEnabled)
				{
					FileDialogs.OpenConfigFileDialog();
				}
				else
				{
					_ = BPVMessageBox("Please connect to a sensor and try again.", "Power Viewer");
				}
			});

			OpenRecentCfgMenuCommand = new DelegateCommand(() =>
			{
				if (IsCfgMenuCmdEnabled)
				{
					FileDialogs.OpenRecentConfigFile();
				}
				else
				{
					_ =	 BPVMessageBox("Please connect to a sensor and try again.", "Power Viewer");
				}
			});

			SaveCfgMenuCommand = new DelegateCommand(() =>
			{
				if (IsCfgMenuCmdEnabled)
				{
					FileDialogs.SaveConfigFile();
				}
				else
				{
					_ =	 BPVMessageBox("Please connect to a sensor and try again.", "Power Viewer");
				}
			});

			SaveCfgAsMenuCommand = new DelegateCommand(() =>
			{
				if (IsCfgMenuCmdEnabled)
				{
					FileDialogs.SaveConfigFileAsDialog();
				}
				else
				{
					_ =	 BPVMessageBox("Please connect to a sensor and try again.", "Power Viewer");
				}
			});

			CloseCommand = new DelegateCommand(() =>
			{
				// we need to stop the measurement ASAP in the most user friendly manner possible.
				PulsePowerMeterDeviceConfig.SetAppClosing();
				// While a measurement runs the window is left open, and the closing flag set just
				// before stays set.
				if (PulsePowerMeterDeviceConfig.IsMeasRunning())
					return;

				OnCloseApplication();
			}
			);

			// This catches "normal" closing from the X button, close, and alt-F4 and anything that does not call
			// the close command (above).
			ClosingCommand = new DelegateCommand<System.ComponentModel.CancelEventArgs>(args =>
			{
				// we need to stop the measurement ASAP in the most user friendly manner possible.
				PulsePowerMeterDeviceConfig.SetAppClosing();
				if (PulsePowerMeterDeviceConfig.IsMeasRunning())
				{
					// A running measurement cancels this close.
					args.Cancel = true;
					return;
				}

				// Checks the active views across all regions; a view that is not a
				// FrameworkElement, or whose DataContext is not an IViewBehavior, never blocks
				// closing.
				foreach (var r in regionManager.Regions.SelectMany(r => r.ActiveViews))
				{
					var v = r as FrameworkElement;
					if (v != null)
					{
						var b = v.DataContext as IViewBehavior;
						if (b != null)
						{
							if (!b.CanClose)
							{
								args.Cancel = true;
								// The first view that refuses ends the scan.
								break;
							}
						}
					}
				}

				// Cancel may also have been set before this handler ran; in either case
				// AppClosingEvent is not published.
				if (!args.Cancel)
				{
					eventAggregator.GetEvent<AppClosingEvent>().Publish();
				}
			}
			);


			AboutsMenuCommand = new DelegateCommand(() =>
			{
				ShowVersionActionClass();
			});
		}

		public static void OnCloseApplication()
		{
			// Closing the main window also raises the Closing path, so the closing checks run
			// again; AppClosedEvent goes out only if they let the window close, which takes it out
			// of the application's windows.
			var mainWindow = Application.Current.MainWindow;
			mainWindow.Close();
			if (!Application.Current.Windows.OfType<Window>().Contains(mainWindow))
				_eventAggregator.GetEvent<AppClosedEvent>().Publish();
		}

		/// <summary>
		/// Resets to hidden first, so null info or a false Status hides the indicator; with Status
		/// true and 5 datasets the text becomes "  Capturing... 5  ".
		/// </summary>
		private void OnDeviceCapture(ICaptureInfo captureInfo)
		{
			CaptureVisibility = "Hidden";
			CaptureNumDatasets = "";

			if ((captureInfo != null) && captureInfo.Status)
			{
				CaptureVisibility = "Visible";
				CaptureNumDatasets = "  Capturing... " + captureInfo.NumDatasets.ToString() + "  ";
			}
			RaisePropertyChanged("CaptureVisibility");
			RaisePropertyChanged("CaptureNumDatasets");
		}

		/// <summary>
		/// Device fields come from the static DeviceInformation through EnabledFileCommands(true).
		/// </summary>
		private void OnDeviceConnected(IDeviceInfo deviceInfo)
		{
			SensorInfoVisibility = "Visible";
			RaisePropertyChanged("SensorInfoVisibility");
			OnDeviceCapture(null);
			EnabledFileCommands(true);
		}

		private void OnDeviceDisconnected()
		{
			SensorInfoVisibility = "Hidden";
			RaisePropertyChanged("SensorInfoVisibility");
			EnabledFileCommands(false);
			OnDeviceCapture(null);
		}
		#region "ShowVersionActionClass"

		public void SetBPVVersion()
		{
			BPVVersion = ApplicationShell.APP_VERSION.ToString();
			RaisePropertyChanged("BPVVersion");
		}

		public void SetBPVTitle()
		{
			BPVTitle = ApplicationShell.APP_NAME;
		}

		public void ShowVersionActionClass()
		{
			// The null-conditional leaves the version text empty when APP_VERSION is null.
			_ = BPVMessageBox(ApplicationShell.APP_NAME + " Version: " + ApplicationShell.APP_VERSION?.ToString()
						+ "\n\n" + ApplicationShell.APP_COPYRIGHT, ApplicationShell.APP_NAME, MessageBoxButton.OK, MessageBoxImage.Information);

		}

		/// <summary>
		/// Returns the version of the assembly that contains this class.
		/// </summary>
		public Version getRunningVersion()
		{
			try
			{
				return Assembly.GetExecutingAssembly().GetName().Version;
			}
			catch (Exception)
			{
				return Assembly.GetExecutingAssembly().GetName().Version;
			}

		}
		#endregion "ShowVersionActionClass"

		/// <summary>
		/// Disabling clears the six device fields, with the IP address and label set to empty and
		/// the rest to a single space. Enabling copies them from DeviceInformation, or leaves the
		/// previous values when it is null. All six change notifications are raised either way.
		/// </summary>
		public void EnabledFileCommands(bool IsEnabled)
		{
			IsCfgMenuCmdEnabled = IsEnabled;

			RaisePropertyChanged("IsCfgMenuCmdEnabled");

			if (IsEnabled != true)
			{
				IPAddress = "";
				Label = "";
				Model = " ";
				SerialNumber = " ";
				FirmwareRevision = " ";
				HardwareRevision = " ";
			}
			else
			{
				if (DeviceInformation != null)
				{
					IPAddress = DeviceInformation.IPAddress;
					Label = DeviceInformation.Label;
					Model = DeviceInformation.InstrumentModel;
					SerialNumber = DeviceInformation.InstrumentSerialNumber;
					FirmwareRevision = DeviceInformation.InstrumentFirmwareRevision;
					HardwareRevision = DeviceInformation.InstrumentHardwareRevision;
				}
			}
			RaisePropertyChanged("IPAddress");
			RaisePropertyChanged("Label");
			RaisePropertyChanged("Model");
			RaisePropertyChanged("SerialNumber");
			RaisePropertyChanged("FirmwareRevision");
			RaisePropertyChanged("HardwareRevision");
		}
		/// <summary>
		/// Callable from any thread: off the UI thread it shows the box through Dispatcher.Invoke,
		/// which blocks the caller until the box is closed, then returns the button pressed.
		/// </summary>
		public static MessageBoxResult BPVMessageBox(string msg,
			string caption = "Power Viewer",
			MessageBoxButton button = MessageBoxButton.OK,
			MessageBoxImage icon = MessageBoxImage.None,
			MessageBoxResult result = MessageBoxResult.None,
			MessageBoxOptions options = MessageBoxOptions.None)
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				var msgResult = MessageBoxResult.None;

				Application.Current.Dispatcher.Invoke(() =>
				{
					msgResult = MessageBox.Show(msg, caption, button, icon, result, options);
				});

				return msgResult;
			}

			return MessageBox.Show(msg, caption, button, icon, result, options);
		}
	}
}
