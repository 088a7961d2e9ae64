/*
 * Checks that a protocol change recorded in UndoRedo can be undone and redone on the same Protocol
 * instance, and that Copy leaves the copy with no link to its source.
 */
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using Xunit;

namespace ValveControl.Tests
{
    public class UndoRedoTests
    {
        [Fact]
        public void ProtocolChangeIsUndoneRedoneAndANewActionClearsRedo()
        {
            Protocol protocol = Protocol.CreateDefaultProtocol(2);
            UndoRedo history = new UndoRedo();
            ProtocolAction action = new ProtocolAction(protocol);
            // The action's after-state is an empty two-valve protocol labelled "Empty"; Execute
            // applies it to the shared protocol before Insert records the action.
            action.ProtocolAfter.Copy(new Protocol(2) { Label = "Empty" });
            action.Execute();
            history.Insert(action);

            Assert.Equal("Empty", protocol.Label);
            Assert.Empty(protocol.Entries);

            history.Undo();
            Assert.Equal("Protocol", protocol.Label);
            Assert.Equal(2, protocol.Entries.Count);
            Assert.Equal(enValveState.Open, protocol.Entries[1].ValveStates[1]);
            Assert.True(history.CanRedo());

            history.Redo();
            Assert.Equal("Empty", protocol.Label);
            Assert.Empty(protocol.Entries);

            // Undoing and then inserting a fresh action must discard the pending redo step but
            // still leave a step to undo.
            history.Undo();
            history.Insert(new ProtocolAction(protocol));
            Assert.False(history.CanRedo());
            Assert.True(history.CanUndo());
        }

        [Fact]
        public void CopiedProtocolIsIndependentOfItsSource()
        {
            Protocol source = Protocol.CreateDefaultProtocol(2);
            Protocol copy = new Protocol(8);
            copy.Copy(source);

            // Edits to the source after Copy must not show in the copy, which also takes the
            // source's two valves in place of its own eight.
            source.Entries[0].ValveStates[0] = enValveState.Closed;
            source.ValveNames[0] = "Changed";

            Assert.Equal(2, copy.ValveCount);
            Assert.Equal(enValveState.Open, copy.Entries[0].ValveStates[0]);
            Assert.Equal("Valve 1", copy.ValveNames[0]);
        }
    }
}
