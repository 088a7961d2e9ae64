using System.Windows;
using System.Windows.Controls;
using Branelor.ValveControl.Models;

namespace Branelor.ValveControl.Views
{
    public partial class DigitalModeView : UserControl
    {
        /// <summary>
        /// Contains only the generated initialization. The device is bound from MainView through
        /// DataContext.
        /// </summary>
        public DigitalModeView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Takes the valve of the clicked row off any digital input port.
        /// </summary>
        private void OnClearDigitalInPort(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is Valve valve)
            {
                valve.DigitalInPort = null;
            }
        }
    }
}
