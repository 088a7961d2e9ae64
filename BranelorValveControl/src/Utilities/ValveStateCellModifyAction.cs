/*
 * Undoable change of one valve's state in one protocol row. The constructor records the state at
 * valveIndex, and the caller sets StateAfter before executing.
 */
using Branelor.ValveControl.Models;
using Branelor.ValveControl.ViewModels;

namespace Branelor.ValveControl.Utilities
{
    class ValveStateCellModifyAction : BaseAction
    {
        #region public properties

        public enValveState StateBefore { get; set; }
        public enValveState StateAfter { get; set; }

        #endregion

        #region constructors

        public ValveStateCellModifyAction(ProtocolEntryViewModel entry, int valveIndex)
        {
            entryRef = entry;
            this.valveIndex = valveIndex;

            // An index beyond the row's states leaves StateBefore at the enum's default value.
            if (entry.States.Count > valveIndex)
                StateBefore = entry.States[valveIndex].State;
        }

        #endregion

        #region protected overrides

        protected override void ExecuteInternal()
        {
            // Indexes States directly, so valveIndex must still be in range whenever the action is
            // executed or undone.
            entryRef.States[valveIndex].State = StateAfter;
        }

        protected override void UnExecuteInternal()
        {
            entryRef.States[valveIndex].State = StateBefore;
        }

        #endregion

        #region private fields

        private ProtocolEntryViewModel entryRef;
        private readonly int valveIndex;

        #endregion
    }
}
