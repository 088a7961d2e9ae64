/*
 * Undoable edit of one protocol entry's duration. The constructor snapshots the current duration,
 * and the caller sets DurationAfter before the action is executed.
 */
using Branelor.ValveControl.ViewModels;

namespace Branelor.ValveControl.Utilities
{
    class DurationCellModifyAction : BaseAction
    {
        #region public properties

        public Time DurationBefore { get; set; }
        public Time DurationAfter { get; set; }

        #endregion

        #region constructors

        public DurationCellModifyAction(ProtocolEntryViewModel entry)
        {
            entryRef = entry;
            // Builds a new Time from the current count, so the snapshot is its own instance and
            // does not depend on the entry's object.
            DurationBefore = new Time(entry.Duration.Value);
        }

        #endregion

        #region protected overrides

        protected override void ExecuteInternal()
        {
            entryRef.Duration = DurationAfter;
        }

        protected override void UnExecuteInternal()
        {
            entryRef.Duration = DurationBefore;
        }

        #endregion

        #region private fields

        private ProtocolEntryViewModel entryRef;

        #endregion
    }
}
