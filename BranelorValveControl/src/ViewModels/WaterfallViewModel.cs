/*
 * Drives the waterfall display for all valves: one WaterfallValveViewModel per valve, a shared
 * visible time window and zoom commands. Tick forwards elapsed time to every valve with
 * TotalDuration as the window. Changing TotalDuration re-evaluates visibility by ticking each
 * valve with zero time. Zooming moves TotalDuration one step along a fixed ladder: 500 ms; 1, 2,
 * 5, 10, 20 and 40 s; 1, 2, 5, 10, 20 and 40 min; then hours. No history is recorded until
 * Initialize supplies the valves.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using WpfTools.MVVM;

namespace Branelor.ValveControl.ViewModels
{
    public class WaterfallViewModel : ViewModelBase
    {
        public ObservableCollection<WaterfallValveViewModel> ValveStateChanges { get; }

        private Time totalDuration;
        public Time TotalDuration
        {
            get => totalDuration;
            set
            {
                totalDuration = value;
                OnChanged(nameof(TotalDuration));
                foreach (var valve in ValveStateChanges)
                {
                    // A zero tick leaves durations and pending changes as they are and only
                    // recomputes IsVisible for the new window.
                    valve.Tick(Time.Zero, totalDuration);
                }
            }
        }

        public ICommand CmdZoomIn { get; set; }
        public ICommand CmdZoomOut { get; set; }

        public WaterfallViewModel()
        {
            ValveStateChanges = new ObservableCollection<WaterfallValveViewModel>();
            // Must come after the collection is created, since the setter iterates
            // ValveStateChanges.
            TotalDuration = new Time("20 s");
            CmdZoomIn = new ActionCommand(CmdZoomInExecute, CmdZoomInCanExecute);
            CmdZoomOut = new ActionCommand(CmdZoomOutExecute, CmdZoomOutCanExecute);
        }

        private void CmdZoomOutExecute(object obj)
        {
            TotalDuration = ZoomOut(TotalDuration);
        }

        /// <summary>
        /// Always enabled; from 250 h upward ZoomOut returns 500 h.
        /// </summary>
        private bool CmdZoomOutCanExecute(object arg)
        {
            return true;
        }

        private void CmdZoomInExecute(object obj)
        {
            TotalDuration = ZoomIn(TotalDuration);
        }

        /// <summary>
        /// Always enabled; at 500 ms ZoomIn returns 500 ms again.
        /// </summary>
        private bool CmdZoomInCanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Returns the next larger step above the current window, so 20 s gives 40 s, 40 s gives 1
        /// min and 1 h gives 2 h. From one hour up the hour count doubles, and a window of 250 h or
        /// more becomes 500 h.
        /// </summary>
        static private Time ZoomOut(Time currentZoom)
        {
            var ms = currentZoom.AsMilliseconds();
            if (ms < 500)
            {
                // Windows below 500 ms jump straight to the smallest step.
                return new Time("500 ms");
            }

            if (ms < 1000)
            {
                return new Time("1 s");
            }
            
            var s = ms / 1000;
            if (s < 2)
            {
                return new Time("2 s");
            }

            if (s < 5)
            {
                return new Time("5 s");
            }
            
            if (s < 10)
            {
                return new Time("10 s");
            }
            
            if (s < 20)
            {
                return new Time("20 s");
            }
            
            if (s < 40)
            {
                return new Time("40 s");
            }
            
            if (s < 60)
            {
                return new Time("1 min");
            }
            
            var min = s / 60;
            if (min < 2)
            {
                return new Time("2 min");
            }

            if (min < 5)
            {
                return new Time("5 min");
            }
            
            if (min < 10)
            {
                return new Time("10 min");
            }
            
            if (min < 20)
            {
                return new Time("20 min");
            }
            
            if (min < 40)
            {
                return new Time("40 min");
            }
            
            if (min < 60)
            {
                return new Time("1 h");
            }

            var h = min / 60;
            if (h < 250)
            {
                return new Time((h * 2) + " h");    
            }
            return new Time("500 h");
        }
        
        /// <summary>
        /// Returns the next smaller step, using &lt;= so that a window sitting exactly on a step
        /// moves one step down. So 40 s gives 20 s, 1 min gives 40 s and 2 h gives 1 h. Above 2 h
        /// the hour count is halved, so 8 h gives 4 h, and anything at or below 1 s gives 500 ms.
        /// </summary>
        static private Time ZoomIn(Time currentZoom)
        {
            var ms = currentZoom.AsMilliseconds();
            if (ms <= 1000)
            {
                return new Time("500 ms");
            }
            
            var s = ms / 1000;
            if (s <= 2)
            {
                return new Time("1 s");
            }

            if (s <= 5)
            {
                return new Time("2 s");
            }
            
            if (s <= 10)
            {
                return new Time("5 s");
            }
            
            if (s <= 20)
            {
                return new Time("10 s");
            }
            
            if (s <= 40)
            {
                return new Time("20 s");
            }
            
            if (s <= 60)
            {
                return new Time("40 s");
            }

            var min = s / 60;
            if (min <= 2)
            {
                return new Time("1 min");
            }
            
            if (min <= 5)
            {
                return new Time("2 min");
            }
            
            if (min <= 10)
            {
                return new Time("5 min");
            }
            
            if (min <= 20)
            {
                return new Time("10 min");
            }
            
            if (min <= 40)
            {
                return new Time("20 min");
            }
            
            if (min <= 60)
            {
                return new Time("40 min");
            }

            var h = min / 60;
            if (h <= 2)
            {
                return new Time("1 h");    
            }

            return new Time((h / 2) + " h");
        }

        /// <summary>
        /// The old view models detach from their valves through Finish before the list is cleared.
        /// Then one new view model per valve is added in enumeration order, each starting with that
        /// valve's current state.
        /// </summary>
        public void Initialize(System.Collections.Generic.IEnumerable<Valve> valves)
        {
            foreach (var valve in ValveStateChanges)
            {
                valve.Finish();
            }
            ValveStateChanges.Clear();
            foreach (var valve in valves)
            {
                var valveVm = new WaterfallValveViewModel(valve);
                ValveStateChanges.Add(valveVm);
            }
        }
        
        /// <summary>
        /// Resets every valve's history to a single entry holding its current state, keeping the
        /// same valves.
        /// </summary>
        public void Clear()
        {
            foreach (var valve in ValveStateChanges)
            {
                valve.Clear();
            }
        }

        /// <summary>
        /// Advances every valve's history by the elapsed tick, with the current TotalDuration as
        /// the visible window.
        /// </summary>
        public void Tick(Time tick)
        {
            foreach (var valve in ValveStateChanges)
            {
                valve.Tick(tick, TotalDuration);
            }
        }
    }
}
