/*
 * Base of the undoable actions. Execute and UnExecute first run the subclass's change and raise
 * the matching event only after it returns, so a subclass that throws leaves the event unraised.
 */
using System;

namespace Branelor.ValveControl.Utilities
{
    abstract class BaseAction : IAction
    {
        #region public events

        public event EventHandler EvtExecute;
        public event EventHandler EvtUnExecute;

        #endregion

        #region public methods

        public void Execute()
        {
            ExecuteInternal();

            EvtExecute?.Invoke(this, EventArgs.Empty);
        }

        public void UnExecute()
        {
            UnExecuteInternal();

            EvtUnExecute?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region protected methods

        protected abstract void ExecuteInternal();

        protected abstract void UnExecuteInternal();

        #endregion
    }
}
