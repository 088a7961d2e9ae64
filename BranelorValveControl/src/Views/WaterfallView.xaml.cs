/*
 * Turns mouse-wheel turns over the waterfall view into zoom commands on its WaterfallViewModel. A
 * positive delta zooms in and any other delta, including zero, zooms out; each command runs only
 * if it can currently execute.
 */
using Branelor.ValveControl.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Interaction logic for WaterfallView.xaml
    /// </summary>
    public partial class WaterfallView : UserControl
    {
        public WaterfallView()
        {
            InitializeComponent();
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without a WaterfallViewModel as DataContext, the wheel event is ignored.
            if (DataContext is WaterfallViewModel viewModel)
            {
                if (e.Delta > 0)
                {
                    if (viewModel.CmdZoomIn.CanExecute(null))
                    {
                        viewModel.CmdZoomIn.Execute(null);
                    }
                    return;
                }

                if (viewModel.CmdZoomOut.CanExecute(null))
                {
                    viewModel.CmdZoomOut.Execute(null);
                }
            }
        }
    }
}
