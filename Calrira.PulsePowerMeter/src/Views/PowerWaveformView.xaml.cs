using System.Windows.Controls;

namespace Calrira.PulsePowerMeter.Views
{
    /// <summary>
    /// Interaction logic for PowerWaveformView.xaml
    /// </summary>
    public partial class PowerWaveformView : UserControl
    {
        public PowerWaveformView()
        {
            InitializeComponent();
        }
    }
}
