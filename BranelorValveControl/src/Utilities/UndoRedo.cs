/*
 * Keeps two stacks of actions. Insert records an action the caller has already carried out and
 * empties the redo stack. Undo moves the newest action to the redo stack and reverts it, and Redo
 * moves it back and reapplies it. Undo, Redo, Insert and Clear take one shared lock, so each stack
 * move and its call finish before another of them starts.
 */
using System.Collections.Generic;

namespace Branelor.ValveControl.Utilities
{
    class UndoRedo
    {
        #region fields

        private Stack<IAction> undoStack;
        private Stack<IAction> redoStack;

        private readonly object stackLock = new object();

        #endregion

        #region constructors

        public UndoRedo()
        {
            undoStack = new Stack<IAction>();
            redoStack = new Stack<IAction>();
        }

        #endregion

        #region public methods

        public void Undo()
        {
            lock (stackLock)
            {
                if (undoStack.Count == 0)
                    return;

                var command = undoStack.Pop();
                // The action is moved before it is reverted, so if UnExecute throws, the action
                // remains on the redo stack.
                redoStack.Push(command);
                command.UnExecute();
            }
        }

        public void Redo()
        {
            lock (stackLock)
            {
                if (redoStack.Count == 0)
                    return;

                var command = redoStack.Pop();
                undoStack.Push(command);
                command.Execute();
            }
        }

        public void Insert(IAction command)
        {
            lock (stackLock)
            {
                // Does not call Execute, so the caller must apply the change itself. Any new
                // action discards the redo history.
                undoStack.Push(command);
                redoStack.Clear();
            }
        }

        public void Clear()
        {
            lock (stackLock)
            {
                undoStack.Clear();
                redoStack.Clear();
            }
        }

        public bool CanUndo()
        {
            return (undoStack.Count > 0);
        }

        public bool CanRedo()
        {
            return (redoStack.Count > 0);
        }

        #endregion
    }
}
