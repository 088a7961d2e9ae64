/*
 * Code-behind for the manual mode view; it only loads its XAML layout.
 */
using Branelor.ValveControl.ViewModels;
using System.Windows.Controls;

namespace Branelor.ValveControl.Views
{
    public partial class ManualModeView : UserControl
    {
        public ManualModeView()
        {
            this.InitializeComponent();
        }
    }
}
