/*
 * Undoable removal of the protocol row at a fixed index. It keeps the removed entry object, so
 * undo puts the same instance back at the same position.
 */
using Branelor.ValveControl.ViewModels;

namespace Branelor.ValveControl.Utilities
{
    class RowRemoveAction : BaseAction
    {
        #region constructors

        public RowRemoveAction(ProtocolViewModel protocol, int rowIndex)
        {
            this.protocol = protocol;
            this.rowIndex = rowIndex;

            // An out-of-range index leaves removedEntry null.
            if (protocol.Entries.Count > rowIndex)
                removedEntry = protocol.Entries[rowIndex];
        }

        #endregion

        #region protected overrides

        protected override void ExecuteInternal()
        {
            protocol.Entries.RemoveAt(rowIndex);
        }

        protected override void UnExecuteInternal()
        {
            // Mirrors RowAddAction: it appends when the index equals the current count and inserts
            // otherwise.
            if (rowIndex == protocol.Entries.Count)
                protocol.Entries.Add(removedEntry);
            else
                protocol.Entries.Insert(rowIndex, removedEntry);
        }

        #endregion

        #region private fields

        private readonly ProtocolViewModel protocol;
        private readonly int rowIndex;
        private readonly ProtocolEntryViewModel removedEntry;

        #endregion
    }
}
