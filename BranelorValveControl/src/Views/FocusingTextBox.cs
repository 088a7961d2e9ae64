using System.Windows.Controls;
using System.Windows.Input;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// A TextBox that takes the keyboard focus when it is clicked, also where its parent (such as
    /// a DataGrid column header) would otherwise handle the click.
    /// </summary>
    public class FocusingTextBox : TextBox
    {
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!IsKeyboardFocusWithin)
            {
                Keyboard.Focus(this);
                e.Handled = true;
            }

            base.OnPreviewMouseLeftButtonDown(e);
        }
    }
}
