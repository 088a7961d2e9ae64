using System;

namespace Branelor.ValveControl.Utilities
{
    /// <summary>   Interface of the internal timer. </summary>

    public interface ITimer
    {
        event EventHandler<TimerTickEventArgs> EvtElapsed;

        /// <summary>
        /// With AutoReset false the timer is expected to fire once per Start.
        /// </summary>
        Time Interval { get; set; }
        bool AutoReset { get; set; }

        void Start();
        void Stop();
    }
}
