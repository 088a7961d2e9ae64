/*
 * Code-behind of the initialization view; its constructor only loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction logic for InitializationView.xaml
    /// </summary>
    public partial class InitializationView : UserControl
    {
        public InitializationView()
        {
            InitializeComponent();
        }
    }
}
