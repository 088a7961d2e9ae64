using System.Windows;
using System.Windows.Controls;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction logic for ProtocolRunningOnDeviceView.xaml
    /// </summary>
    public partial class ProtocolRunningOnDeviceView : UserControl
    {
        /// <summary>
        /// Constructor of 'ProtocolRunningOnDeviceView' class
        /// </summary>
        public ProtocolRunningOnDeviceView()
        {
            // Builds the visual tree declared in the XAML; the view has no code-behind logic of
            // its own.
            InitializeComponent();            
        }
    }
}
