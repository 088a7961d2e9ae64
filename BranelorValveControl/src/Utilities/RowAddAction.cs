/*
 * Undoable insertion of a protocol row at a fixed index. The caller assigns AddedEntry before
 * Execute, and undo removes whatever entry sits at that index.
 */
using Branelor.ValveControl.ViewModels;

namespace Branelor.ValveControl.Utilities
{
    class RowAddAction : BaseAction
    {
        #region constructors

        public RowAddAction(ProtocolViewModel protocol, int rowIndex)
        {
            this.protocol = protocol;
            this.rowIndex = rowIndex;
        }

        #endregion

        #region public properties

        public ProtocolEntryViewModel AddedEntry { get; set; }

        #endregion

        #region protected overrides

        protected override void ExecuteInternal()
        {
            // An index equal to the row count appends at the end; a smaller index inserts the row
            // there and shifts the later rows down by one.
            if (rowIndex == protocol.Entries.Count)
                protocol.Entries.Add(AddedEntry);
            else
                protocol.Entries.Insert(rowIndex, AddedEntry);
        }

        protected override void UnExecuteInternal()
        {
            // Skips removal when the list has shrunk to the index or below it.
            if (protocol.Entries.Count > rowIndex)
                protocol.Entries.RemoveAt(rowIndex);
        }

        #endregion

        #region private fields

        private readonly ProtocolViewModel protocol;
        private readonly int rowIndex;

        #endregion
    }
}
