using System.Windows;
using System.Windows.Controls;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction logic for ManageDeviceProtocolsView.xaml
    /// </summary>
    public partial class ManageDeviceProtocolsView : UserControl
    {
        /// <summary>
        /// Constructor of 'ManageDeviceProtocolsView' class
        /// </summary>
        public ManageDeviceProtocolsView()
        {
            // Builds the visual tree declared in the XAML; all behaviour comes from bindings to
            // the data context.
            InitializeComponent();
        }
    }
}
