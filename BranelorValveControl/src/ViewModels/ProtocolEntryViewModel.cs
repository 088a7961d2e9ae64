/*
 * View model for one protocol step: a duration plus one open/closed state per valve, editable in
 * the view and convertible to and from a ProtocolEntry. Duration holds the value: each assignment
 * splits its text into DurationValue and DurationUnit, and those two setters rebuild Duration from
 * the number and unit. Changes are announced through property notifications and two events.
 * EvtDurationChanged reports whether the number or unit setter caused the change, and
 * EvtStateChange is raised when CmdToggle flips a valve.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using WpfTools.MVVM;

namespace Branelor.ValveControl.ViewModels
{
    public class ProtocolEntryViewModel : ViewModelBase
    {
        public class DurationChangedEventArgs : EventArgs
        {
            public Time OldDuration { get; }
            public Time NewDuration { get; }
            public bool IsUserAction { get; }

            public DurationChangedEventArgs(Time oldDuration, Time newDuration, bool isUserAction)
            {
                OldDuration = oldDuration;
                NewDuration = newDuration;
                IsUserAction = isUserAction;
            }
        }

        public class StateChangeEventArgs : EventArgs
        {
            public enValveState OldState { get; }
            public enValveState NewState { get; }
            public int ValveIndex { get; }
            public StateChangeEventArgs(int valveIndex, enValveState oldState, enValveState newState)
            {
                ValveIndex = valveIndex;
                OldState = oldState;
                NewState = newState;
            }
        }

        /// <summary>
        /// Seed value only: the constructor assigns Duration again so that the split number and
        /// unit fields get filled.
        /// </summary>
        private Time duration = new Time("10 s");
        private int durationValue;
        private string durationUnit;
        private string startTime;
        private bool isUserAction;

        public Time Duration
        {
            get => duration;
            set
            {
                // The old value is captured as a new Time built from its Value before the field is
                // replaced, for the event arguments.
                var oldValue = new Time(duration.Value);
                duration = value;
                
                // Expects Time's text as "<integer> <unit>", so "10 s" gives 10 and "s". A number
                // that int.Parse rejects throws here.
                durationValue = int.Parse(Duration.ToString().Split()[0]); 
                durationUnit = Duration.ToString().Split()[1];
                
                OnChanged(nameof(Duration));
                OnChanged(nameof(DurationValue));
                OnChanged(nameof(DurationUnit));
                
                // isUserAction is true only while the DurationValue or DurationUnit setter runs,
                // so assignments from the constructor, Initialize, Copy or CopyDuration report
                // false.
                EvtDurationChanged?.Invoke(this, new DurationChangedEventArgs(oldValue, duration, isUserAction));
            }
        }

        public int DurationValue
        {
            get => durationValue;
            set
            {
                // Values below 1 are raised to 1 so a step never gets a zero or negative length.
                if (value < 1)
                {
                    value = 1;
                }
                // Example: 0 with unit "min" becomes 1 and builds Time("1 min"). The Duration
                // setter then re-derives both fields from that Time's text.
                durationValue = value;
                isUserAction = true;
                Duration = new Time(durationValue + " " + DurationUnit);
                isUserAction = false;
                OnChanged(nameof(DurationValue)); 
            }    
        }

        public string DurationUnit
        {
            get => durationUnit;
            set
            {
                durationUnit = value;
                // Keeps the current number and swaps only the unit, so changing "10 s" to "min"
                // gives 10 min, not the same span in minutes.
                isUserAction = true;
                Duration = new Time(DurationValue + " " + durationUnit);
                isUserAction = false;
                OnChanged(nameof(DurationUnit));
            }
        }
        public string StartTime 
        { 
            get => startTime;
            set
            {
                startTime = value;
                OnChanged(nameof(StartTime));
            }
        }
        
        public ObservableCollection<string> AvailableUnits { get; }

        public ObservableCollection<ValveState> States { get; }
        /// <summary>
        /// This is the live count of States, which Initialize and Copy may change.
        /// </summary>
        public int NumValves => States.Count;

        public ICommand CmdToggle { get; set; }

        public event EventHandler<DurationChangedEventArgs> EvtDurationChanged;
        public event EventHandler<StateChangeEventArgs> EvtStateChange;

        public ProtocolEntryViewModel(int numValves)
        {
            // Goes through the setter so that durationValue and durationUnit are set. No handler
            // can be attached yet, so the event reaches nobody.
            Duration = new Time("10 s");
            States = new ObservableCollection<ValveState>();
            for (int i = 0; i < numValves; ++i)
            {
                States.Add(new ValveState());
            }

            AvailableUnits = new ObservableCollection<string> {"s", "min", "h"};
            
            CmdToggle = new ActionCommand(CmdToggleExecute, CmdToggleCanExecute);
        }

        private void CmdToggleExecute(object obj)
        {
            // Needs an int index below the valve count. EvtStateChange then carries the index and
            // the states before and after the toggle.
            if (obj is int i && States.Count > i)
            {
                var oldState = States[i].State;
                States[i].Toggle();
                EvtStateChange?.Invoke(this, new StateChangeEventArgs(i, oldState, States[i].State));
            }
        }

        private bool CmdToggleCanExecute(object arg)
        {
            if (arg is int i)
            {
                // Enables the command only for indices in 0..NumValves-1, and a non-int argument
                // disables it.
                return i >= 0 && i < NumValves;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds States only when the valve count differs. Otherwise it updates the existing
        /// ValveState objects in place, so views bound to them keep their items.
        /// </summary>
        public void Initialize(ProtocolEntry entry)
        {
            if (entry.ValveStates.Length != States.Count)
            {
                States.Clear();
                foreach (var state in entry.ValveStates)
                {
                    States.Add(new ValveState(state));
                }
            }
            else
            {
                for (var i = 0; i < States.Count; ++i)
                {
                    States[i].State = entry.ValveStates[i];
                }
            }

            Duration = new Time(entry.Duration.Value);
            
            OnChanged(nameof(Duration));
            OnChanged(nameof(DurationValue));
            OnChanged(nameof(DurationUnit));
        }

        /// <summary>
        /// Copies the duration and valve states under the same rebuild-or-update rule as
        /// Initialize, and nothing else such as StartTime. State changes made here raise no
        /// EvtStateChange, which only CmdToggle raises.
        /// </summary>
        public void Copy(ProtocolEntryViewModel source)
        {
            Duration = new Time(source.Duration.Value);
            if (States.Count != source.States.Count)
            {
                States.Clear();
                for (var i = 0; i < source.States.Count; ++i)
                {
                    States.Add(new ValveState(source.States[i].State));    
                }
            }
            else
            {
                for (var i = 0; i < source.States.Count; ++i)
                {
                    States[i].State = source.States[i].State;
                }
            }

            
        }

        public void CopyDuration(ProtocolEntryViewModel source)
        {
            Duration = new Time(source.Duration.Value);    
        }
        
        /// <summary>
        /// Builds a ProtocolEntry sized to the current valve count, fills its states by index and
        /// assigns Duration as it is.
        /// </summary>
        public ProtocolEntry GetEntry()
        {
            var entry = new ProtocolEntry(NumValves);
            entry.Duration = Duration;
            for (var i = 0; i < States.Count; ++i)
            {
                entry.ValveStates[i] = States[i].State;
            }
            return entry;
        }
    }
}
