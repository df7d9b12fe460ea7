using Calrira.PulsePowerMeter.ViewModels;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System;

namespace Calrira.PulsePowerMeter.Views
{
    /// <summary>
    /// sensorlistview.xaml の相互作用ロジック
    /// </summary>
    public partial class SensorListView : UserControl
    {
        private bool ListDoubleClick = false;
        private SensorListViewModel sensorListVM;

        public SensorListView(SensorListViewModel slVM)
        {
            InitializeComponent();
            sensorListVM = slVM;
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, or null if there is
        /// none.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject current) where T: class
        { 
            DependencyObject parentObject = VisualTreeHelper.GetParent(current);
            if (parentObject == null)
                return default(T);
            if (parentObject is T)
                return parentObject as T;
                return TryFindParent<T>(parentObject);
        }

        public void NetworkSensorListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click on a column header also sorts the list and changes the selection, so
            // it is not treated as a request to connect.
            if (TryFindParent<GridViewColumnHeader>(e.OriginalSource as DependencyObject) != null)
            {
                // Double clicking on a one of the Column Headers will activate the sort function of the GNetworkSensorList,
                // The sort function changes the selected Model object of the ONetworkSensorList ad this cause the selection changed
                // event code to be processed. The net effect of this is that that the DoubleClick event handling would cause a USBTMC
                // device connect fail when the GNetworkSensorList does have a non USBTMC Power Sensor in the selected item.
                // When this occurs e.Handled is set to "true" to cause the exit from the DoubleClick handling function.
                e.Handled = true;
                return;
            }
            else
            {
                // Not awaited; the flag below is set before the session finishes starting.
                sensorListVM.StartNetworkSensorSessionAsync();
                // The mouse-up that ends a double click sees this flag and skips the selection
                // update, so the session just started is not followed by a selection change.
                ListDoubleClick = true;
            }
        }
        private void NetworkSensorListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void NetworkSensorListMouseUp(object sender, MouseEventArgs e)
        {
            // Only one flag is shared by both lists, so a double click on one list suppresses the
            // next mouse-up on either list.
            if (ListDoubleClick)
            {
                ListDoubleClick = false;
            }
            else
            {
                sensorListVM.NetworkSensorListSelectionChanged();
            }
        }

        public void USBTMCSensorListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (TryFindParent<GridViewColumnHeader>(e.OriginalSource as DependencyObject) != null)
            {
                e.Handled = true;
                return;
            }
            else
            {
                sensorListVM.OpenUSBTMCSensorSession();
                ListDoubleClick = true;
            }
        }
        private void USBTMCSensorListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void USBTMCSensorListMouseUp(object sender, MouseEventArgs e)
        {
            if (ListDoubleClick)
            {
                ListDoubleClick = false;
            }
            else
            {
                sensorListVM.USBTMCSensorListSelectionChanged();
            }
        }

        private void IPAddressTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox textBox = e.OriginalSource as TextBox;
            bool didIPTextChange = ValidateIPText(textBox);
            if (didIPTextChange)
            {
                sensorListVM.IPAddressOrLabelChanged();
            }
        }
        private bool ValidateIPText(TextBox textBox)
        {
            // Reports a change only when the text is non-blank and differs from NSIPAddress.
            if ((textBox.Text.Trim().Length > 0) && (sensorListVM.NSIPAddress != textBox.Text))
            {
                return true;
            }

            return false;
        }

        private void LabelTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox textBox = e.OriginalSource as TextBox;
            bool didLabelTextChange = ValidateLabelText(textBox);
            if (didLabelTextChange)
            {
                sensorListVM.IPAddressOrLabelChanged();
            }
        }
        private bool ValidateLabelText(TextBox textBox)
        {
            // Reports a change only when the text differs from the view model's NSLabel.
            if (sensorListVM.NSLabel != textBox.Text)
            {
                return true;
            }
            return false;
        }
    }
}
