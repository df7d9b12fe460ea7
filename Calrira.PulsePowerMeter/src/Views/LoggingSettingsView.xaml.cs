/*
 * Code-behind for the logging settings form. It loads the saved log interval, interval unit, rate
 * source and log folder into the controls. It keeps the interval inside a range set by the
 * selected unit and keeps the folder pointing at an existing directory. It writes the values back
 * through LoggingSettings when OK is clicked. Edits enable the save button and loading or saving
 * disables it, so the button shows whether the controls differ from what was last loaded or saved;
 * Cancel discards edits by reloading the file.
 */
using Calrira.PulsePowerMeter.ViewModels;
using DradaLio.Shared.ViewModels;
using DradaLio.Shared.Views;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calrira.PulsePowerMeter.Views
{
    /// <summary>
    /// Interaction logic for LoggingSettingsView.xaml
    /// </summary>
    public partial class LoggingSettingsView : UserControl
    {
        int SensorDefinedMeasRate { get; set; } //false (0) = user defined rate, true (1) = device defiend rate

        public LoggingSettingsView()
        {
            // The controls must exist before readLogConfigParams fills them, so
            // InitializeComponent has to run first.
            InitializeComponent();
            readLogConfigParams();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (logInterval.Text != "")
            {
                // The text is parsed as a double and truncated to an int, so "12" stores 12.
                LoggingSettings.logIntervalValue = (int)(double.Parse(logInterval.Text));
                // The unit is stored one-based, as the zero-based index plus one;
                // readLogConfigParams subtracts the one again.
                LoggingSettings.logIntervalUnits = IntervalUnits.SelectedIndex + 1;
                LoggingSettings.logRateType = SensorDefinedMeasRate;
                LoggingSettings.logfilePath = logFilePath.Text;

                LoggingSettings.SaveLogConfig();
                // Disabled after saving so the button lights up again only on a new edit.
                SaveButton.IsEnabled = false;
            }
            else
            {
                ApplicationShellViewModel.BPVMessageBox("Please enter a valid value for the Logging Rate Interval.");
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            readLogConfigParams();   //reread the original parameters from the config file
        }

        private void ValidLogInterval(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            // Setting Handled rejects typed text that holds any non-digit, so "7" reaches the box
            // while "-" or "." does not.
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Clamps an interval to the range of the selected unit: index 0 allows 10 to 9999, index 1
        /// allows 1 to 9999, index 2 allows 1 to 1440, and any other index, including -1 with
        /// nothing selected, allows 1 to 24. For example, 5 with index 0 becomes 10, and 2000 with
        /// index 2 becomes 1440.
        /// </summary>
        private int ValidateLogIntervalRange(int interval)
        {
            int result = interval;
            int minValue = 1;
            int maxValue = 24;
            if (IntervalUnits.SelectedIndex == 0)
            {
                minValue = 10;                                                     //seconds
                maxValue = 9999;                                                    //seconds
            }
            else if (IntervalUnits.SelectedIndex == 1)
            {
                maxValue = 9999;                                                   //minutes
            }
            else if (IntervalUnits.SelectedIndex == 2)
            {
                maxValue = 1440;
            }

            if (interval < minValue) result = minValue;

            if (interval > maxValue) result = maxValue;

            return result;
        }

        private void ComboBoxUnitSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int currentInterval = 1;
            try
            {
                // A number too large for an int counts as the largest int, so it is clamped to the
                // maximum of the new unit; other text that cannot be parsed leaves the value at 1.
                currentInterval = logInterval.Text == string.Empty ? 1 : int.Parse(logInterval.Text);
            }
            catch (OverflowException) { currentInterval = int.MaxValue; }
            catch { }

            // The clamped value replaces the text using the range of the newly selected unit; for
            // example, 5 switched to index 0 shows 10.
            logInterval.Text = ValidateLogIntervalRange(currentInterval).ToString();
            SaveButton.IsEnabled = true;
        }

        private void OnLoggingIntervalTextChanged(object sender, RoutedEventArgs e)
        {
            SaveButton.IsEnabled = true;
        }


        private bool readLogConfigParams()
        {
            LoggingSettings.ReadLogConfigFile();
            //get config from config settings
            IntervalUnits.SelectedIndex = LoggingSettings.logIntervalUnits - 1;
            // The interval is held in a local and written to the text box only after the unit is
            // selected, so it replaces any clamped text that a unit change wrote.
            int interval = LoggingSettings.logIntervalValue;
            SensorDefinedMeasRate = LoggingSettings.logRateType;
            logFilePath.Text = LoggingSettings.logfilePath;

            // Any positive stored rate type means the device sets the rate, so the interval
            // controls are locked.
            if (SensorDefinedMeasRate > 0)
            {
                SensorRateButton.IsChecked = true;
                IntervalUnits.IsEnabled = false;
                logInterval.IsEnabled = false;
            }
            else
            {
                UserRateButton.IsChecked = true;
                IntervalUnits.IsEnabled = true;
                logInterval.IsEnabled = true;
            }

            logInterval.Text = interval.ToString();
            // Disabled last because the assignments above can run this class's change handlers,
            // and those handlers enable Save.
            SaveButton.IsEnabled = false;
            return true;  //in case we want to make some sort of change here at some point
        }

        private void SensorRateButton_Checked(object sender, RoutedEventArgs e)
        {
            // Choosing the device rate locks the interval fields but keeps their values, and OK
            // still saves those values.
            SensorDefinedMeasRate = 1;
            IntervalUnits.IsEnabled = false;
            logInterval.IsEnabled = false;
            SaveButton.IsEnabled = true;
        }

        private void UserRateButton_Checked(object sender, RoutedEventArgs e)
        {
            SensorDefinedMeasRate = 0;
            IntervalUnits.IsEnabled = true;
            logInterval.IsEnabled = true;
            SaveButton.IsEnabled = true;
        }

        private void logInterval_LostFocus(object sender, RoutedEventArgs e)
        {
            var obj = e.OriginalSource as TextBox;
            // Empty text counts as 1 before clamping, so clearing the box with unit index 0 leaves
            // 10.
            int currentInterval = 1;
            try
            {
                currentInterval = obj.Text == string.Empty ? 1 : int.Parse(obj.Text);
            }
            catch (OverflowException) { currentInterval = int.MaxValue; }
            catch { }

            obj.Text = ValidateLogIntervalRange(currentInterval).ToString();
        }

        private void logInterval_KeyDown(object sender, KeyEventArgs e)
        {
            // Return and Tab apply the same clamp as losing focus does.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                var obj = e.OriginalSource as TextBox;
                int currentInterval = 1;
                try
                {
                    currentInterval = obj.Text == string.Empty ? 1 : int.Parse(obj.Text);
                }
                catch (OverflowException) { currentInterval = int.MaxValue; }
                catch { }

                obj.Text = ValidateLogIntervalRange(currentInterval).ToString();
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Only an OK result changes the path; cancelling the dialog leaves the text and
                // the save state as they were.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    logFilePath.Text = dialog.SelectedPath;
                    SaveButton.IsEnabled = true;
                }
            }
        }

        private void logFilePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            SaveButton.IsEnabled = true;
        }

        private void logFilePath_LostFocus(object sender, RoutedEventArgs e)
        {
            var obj = e.OriginalSource as TextBox;
            // An empty or missing directory shows a message and falls back to the user's Personal
            // folder; replacing the text raises TextChanged, which enables Save.
            if (!System.IO.Directory.Exists(logFilePath.Text))
            {
                showInvalidPathMessage(logFilePath.Text);
                logFilePath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
        }

        private void logFilePath_KeyDown(object sender, KeyEventArgs e)
        {
            // Return and Tab run the same directory check as losing focus does.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                var obj = e.OriginalSource as TextBox;
                if (!System.IO.Directory.Exists(logFilePath.Text))
                {
                    showInvalidPathMessage(logFilePath.Text);
                    logFilePath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
            }
        }

        private void showInvalidPathMessage(string badPath)
        {
            // The rejected path is also written to the console, and the message box names the
            // default folder.
            Console.WriteLine(badPath);
            string Title = "Invalid Log File Path";
            string MessageBoxText = "The entered log file path (" + badPath +") is not valid. Please enter a valid path.\n\n" +
                "By default, log files are written to " + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + ".";

            MessageBoxButton buttonType = MessageBoxButton.OK;
            ApplicationShellViewModel.BPVMessageBox(MessageBoxText, Title, buttonType);
        }
    }
}
