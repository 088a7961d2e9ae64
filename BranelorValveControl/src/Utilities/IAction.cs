namespace Branelor.ValveControl.Utilities
{
    /// <summary>   Interface for an action. Separates doing and undoing as specific methods.
    ///             This is a prerequisite to apply the command pattern. </summary>

    public interface IAction
    {
        void Execute();
        void UnExecute();
    }
}
