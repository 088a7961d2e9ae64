/*
 * Adapts System.Timers.Timer to microsecond Time values. With each tick it reports the time
 * actually passed since the previous tick, or since Start for the first tick. Start resets that
 * reference time before enabling the timer. Ticks arrive on the timer's thread-pool thread rather
 * than the UI thread.
 */
using System;
using System.Timers;

namespace Branelor.ValveControl.Utilities
{
    public class TimerTickEventArgs : EventArgs
    {
        #region public constructors

        public TimerTickEventArgs(Time elapsed)
        {
            Elapsed = elapsed;
        }
        #endregion

        #region public properties

        public Time Elapsed { get; }
        #endregion
    }

    sealed class TimerWrapper : ITimer, IDisposable
    {
        #region fields
        
        private Timer timer;
        private DateTime lastTickTime;

        #endregion

        #region constructors

        public TimerWrapper()
        {
            this.timer = new Timer();
            this.timer.Elapsed += OnTimerElapsed;
        }

        #endregion

        #region public events

        public event EventHandler<TimerTickEventArgs> EvtElapsed;

        #endregion

        #region public properties

        public Time Interval
        {
            get
            {
                // The underlying interval is in milliseconds, and multiplying by 1000 gives
                // microseconds; for example, 100 ms reads back as 100,000 µs.
                return new Time((long)(timer.Interval * 1000));
            }
            set
            {
                // Truncates to whole milliseconds, so 1,500 µs sets 1 ms. Anything under 1,000 µs
                // becomes 0, which the timer rejects because it accepts only positive intervals.
                this.timer.Interval = value.AsMilliseconds();
            }
        }

        public bool AutoReset
        {
            get
            {
                return this.timer.AutoReset;
            }
            set
            {
                this.timer.AutoReset = value;
            }
        }

        #endregion

        #region event handlers

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Measured from the tick's SignalTime rather than the configured interval, so a late
            // tick reports the longer real gap; 100.25 ms becomes 100,250 µs.
            Time elapsed = new Time((long)((e.SignalTime - lastTickTime).TotalMilliseconds * 1000));
            lastTickTime = e.SignalTime;

            EvtElapsed?.Invoke(this, new TimerTickEventArgs(elapsed));
        }

        #endregion

        #region public methods

        public void Start()
        {
            lastTickTime = DateTime.Now;
            this.timer.Start();
        }

        public void Stop()
        {
            this.timer.Stop();
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }

        #endregion
    }
}
