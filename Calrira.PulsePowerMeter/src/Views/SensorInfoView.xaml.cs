using System.Windows.Controls;

namespace Calrira.PulsePowerMeter.Views
{
    /// <summary>
    /// Interaction logic for SensorInfoView.xaml
    /// </summary>
    public partial class SensorInfoView : UserControl
    {
        public SensorInfoView()
        {
            InitializeComponent();
        }
    }
}
