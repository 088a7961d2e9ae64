namespace Branelor.ValveControl.Utilities
{
    /// <summary>   Marker for whatever the protocol editor holds as copied: a row, a valve cell or a
    ///             duration cell. </summary>

    public interface ICopyInfo
    {
    }
}
