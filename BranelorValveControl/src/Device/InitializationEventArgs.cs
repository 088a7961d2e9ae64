using System;

namespace Branelor.ValveControl.Device
{
    /// <summary>
    /// Information about current initialization.
    /// </summary>
    public class InitializationEventArgs : EventArgs
    {
        /// <summary>
        /// Percentage [0..100] of initialization.
        /// </summary>
        public int PercentageDone { get; }
        /// <summary>
        /// Describes the next action to be taken.
        /// </summary>
        public string NextTask { get; }

        /// <summary>
        /// Initializes a new InitializationEventArgs instance.
        /// </summary>
        /// <param name="percentageDone">Defines PercentageDone.</param>
        /// <param name="nextTask">Defines NextTask.</param>
        public InitializationEventArgs(int percentageDone, string nextTask)
        {
            // Neither value is checked here; a percentage outside 0 to 100 is stored as it is.
            NextTask = nextTask;
            PercentageDone = percentageDone;
        }
    }
}
