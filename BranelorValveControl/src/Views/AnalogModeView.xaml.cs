/*
 * Code-behind that only loads the analog mode view's layout defined in XAML.
 */
using System.Windows.Controls;

namespace Branelor.ValveControl.Views
{
    public partial class AnalogModeView : UserControl
    {
        public AnalogModeView()
        {
            this.InitializeComponent();
        }
    }
}
