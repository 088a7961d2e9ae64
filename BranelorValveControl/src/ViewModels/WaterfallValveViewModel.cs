/*
 * Keeps a history of one valve's state changes for a waterfall display, newest first, fed by the
 * valve's PropertyChanged event and aged by periodic ticks. Changes that arrive between two ticks
 * wait in a pending list. The next nonzero Tick gives them their share of the elapsed time and
 * empties the list. After each Tick, IsVisible on each entry tells whether it starts inside the
 * visible duration counted back from the newest entry. Finish detaches the handler from the valve.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using WpfTools.MVVM;

namespace Branelor.ValveControl.ViewModels
{
    public class WaterfallValveViewModel : ViewModelBase
    {
        private readonly Valve valve;
        public ObservableCollection<StateChangeViewModel> StateChanges { get; }

        /// <summary>
        /// Entries inserted since the last nonzero tick, each of which is also in StateChanges.
        /// </summary>
        private List<StateChangeViewModel> newStateChanges;
        
        public WaterfallValveViewModel(Valve valve)
        {
            this.valve = valve;
            StateChanges = new ObservableCollection<StateChangeViewModel>();
            // Seeded with the valve's current state so that the history starts non-empty and the
            // first tick has an entry to grow.
            StateChanges.Add(new StateChangeViewModel(valve.State));
            newStateChanges = new List<StateChangeViewModel>();
            valve.PropertyChanged += OnValvePropertyChanged;
        }

        private void OnValvePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Valve.State))
            {
                // A notification that leaves the state equal to the newest entry's is ignored, so
                // neighbouring entries never repeat a state.
                if (StateChanges.Count > 0 && StateChanges[0].State == valve.State)
                {
                    return;
                }
                var newStateChange = new StateChangeViewModel(valve.State);
                StateChanges.Insert(0, newStateChange);
                newStateChanges.Add(newStateChange);
            }
        }

        public void Finish()
        {
            // Without this, the valve's event keeps a reference to this object, which keeps adding
            // entries after it is discarded.
            valve.PropertyChanged -= OnValvePropertyChanged;
        }

        public void Tick(Time tick, Time visibleDuration)
        {
            // A zero tick, as sent when only the visible range changes, skips the time update and
            // leaves pending changes for the next real tick.
            if (tick > Time.Zero && StateChanges.Count > 0)
            {
                if (newStateChanges.Count > 1)
                {
                    // Several changes within one tick split it evenly, and each takes its share as
                    // its whole duration. Example: a tick of 1000 with three changes gives each
                    // 333, and integer division drops the remainder.
                    var partialTick = new Time(tick.Value/newStateChanges.Count);
                    foreach (var state in newStateChanges)
                    {
                        state.Duration = partialTick;
                    }
                }
                else
                {
                    // With no pending change or only one, the newest entry grows by the full tick.
                    // A single pending change is that newest entry, which starts at zero.
                    StateChanges[0].Duration = new Time(StateChanges[0].Duration.Value + tick.Value);
                }
                newStateChanges.Clear();
                
            }
            
            // determine visibility by evaluating which state is, even partially, in the visible
            // range
            var accDur = 0L;
            foreach (var stateChange in StateChanges)
            {
                // Example: a 20 s window with durations of 5, 10, 8 and 4 s, newest first, gives
                // start offsets of 0, 5, 15 and 23 s, so only the last entry is hidden. Entries
                // are only flagged here, never removed.
                stateChange.IsVisible = accDur <= visibleDuration.Value;
                accDur += stateChange.Duration.Value;
            }
        }

        /// <summary>
        /// Changes pending since the last tick are dropped with the history, so the next tick goes
        /// to the fresh entry.
        /// </summary>
        public void Clear()
        {
            StateChanges.Clear();
            newStateChanges.Clear();
            StateChanges.Add(new StateChangeViewModel(valve.State));
        }
    }

    public class StateChangeViewModel : ViewModelBase
    {
        private enValveState state;
        private Time duration;
        private bool isVisible;
        public enValveState State
        {
            get => state;
            set
            {
                state = value;
                OnChanged(nameof(State));
            }
        }

        public Time Duration
        {
            get => duration;
            set
            {
                duration = value;
                OnChanged(nameof(Duration));
            }
        }

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                OnChanged(nameof(IsVisible));
            }
        }

        public StateChangeViewModel(enValveState state)
        {
            this.state = state;
            duration = Time.Zero;
            IsVisible = true;
        }
    }
}
