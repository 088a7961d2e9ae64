using System.Windows;
using System.Windows.Controls;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction logic for DeviceConfigView.xaml
    /// </summary>
    public partial class DeviceConfigView : UserControl
    {
        /// <summary>
        /// Constructor of class 'DeviceConfigView'
        /// </summary>
        public DeviceConfigView()
        {
            InitializeComponent();
        }
    }
}
