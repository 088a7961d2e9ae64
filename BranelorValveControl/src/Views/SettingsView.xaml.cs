using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Branelor.ValveControl.Models;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction Logik für SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Filter handler for a CollectionViewSource; accepts only ports with Index 1 to 16, so
        /// trigger ports and any item that is not a DigitalPortConfig stay hidden.
        /// </summary>
        private void FilterNonTriggerPorts(object sender, FilterEventArgs e)
        {
            e.Accepted = e.Item is DigitalPortConfig port && port.Index > 0 && port.Index < 17;
        }

        /// <summary>
        /// Takes the output port of the clicked row off any valve.
        /// </summary>
        private void OnClearValve(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is DigitalPortConfig port)
            {
                port.Valve = null;
            }
        }
    }
}
