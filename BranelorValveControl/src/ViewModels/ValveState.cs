/*
 * Observable holder for one valve's open/closed state; Toggle flips it through the property, so
 * the change notification is raised.
 */
using Branelor.ValveControl.Models;
using WpfTools.MVVM;

namespace Branelor.ValveControl.ViewModels
{
    public class ValveState : ViewModelBase
    {
        private enValveState state;

        public enValveState State
        {
            get => state;
            set
            {
                state = value;
                OnChanged(nameof(State));
            }
        }

        public ValveState(enValveState state = enValveState.Closed)
        {
            this.state = state;
        }

        public void Toggle()
        {
            // Closed becomes Open, and any other state becomes Closed.
            State = State == enValveState.Closed ? enValveState.Open : enValveState.Closed;
        }
    }
}
