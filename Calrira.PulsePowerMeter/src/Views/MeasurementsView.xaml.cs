using System.Windows.Controls;

namespace Calrira.PulsePowerMeter.Views
{
    /// <summary>
    /// Interaction logic for MeasurementsView.xaml
    /// </summary>
    public partial class MeasurementsView : UserControl
    {
        public MeasurementsView()
        {
            InitializeComponent();
        }
    }
}
