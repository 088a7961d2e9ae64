/*
 * Undoable edit of a whole protocol row. The constructor copies the row into a private snapshot
 * and creates an empty EntryAfter with the same valve count, for the caller to fill.
 */
using Branelor.ValveControl.ViewModels;

namespace Branelor.ValveControl.Utilities
{
    class RowModifyAction : BaseAction
    {
        #region fields

        private readonly ProtocolEntryViewModel entryRef;

        #endregion

        #region constructors

        public RowModifyAction(ProtocolEntryViewModel entry)
        {
            entryRef = entry;
            entryBefore = new ProtocolEntryViewModel(entry.NumValves);
            entryBefore.Copy(entry);
            EntryAfter = new ProtocolEntryViewModel(entry.NumValves);
        }

        #endregion

        #region public properties

        public ProtocolEntryViewModel EntryAfter { get; }

        #endregion

        #region protected overrides

        protected override void ExecuteInternal()
        {
            // Copies into the existing row object instead of replacing it, so anything holding
            // that object sees the new values. Undo restores the snapshot the same way.
            entryRef.Copy(EntryAfter);
        }

        protected override void UnExecuteInternal()
        {
            entryRef.Copy(entryBefore);
        }

        #endregion

        #region private fields

        private ProtocolEntryViewModel entryBefore;

        #endregion
    }
}
