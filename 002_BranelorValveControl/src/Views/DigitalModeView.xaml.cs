using System.Windows.Controls;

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
    }
}
