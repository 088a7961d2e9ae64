using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Branelor.ValveControl.Device;
using Branelor.ValveControl.Utilities;

namespace Branelor.ValveControl.Models
{
	/// <summary>
	/// Provides the interface for loading and executing protocols.
	/// </summary>
	internal class ProtocolHandler : IProtocolHandler, IDisposable
	{
		/// <summary>
		/// Only Valves and the SetPCMode/SetWorkMode calls are used here, so this class works the
		/// same against a simulator or real hardware.
		/// </summary>
		private readonly IValveControlDevice device;
		/// <summary>
		/// Volatile because timer callbacks change the index from pool threads while the UI thread
		/// reads CurrentIndex.
		/// </summary>
		private volatile int currentIndex;
		private Protocol protocol;
		private ITimer protocolTimer;
		private ITimer tickTimer;
		private ITimer pcModeTimer;

		/// <summary>
		/// Current entry index in the protocol (zero based).
		/// </summary>
		public int CurrentIndex => currentIndex;

		/// <summary>
		/// Time spent in current entry.
		/// </summary>
		public Time CurrentTime { get; private set; }

		/// <summary>
		/// Time spent in whole protocol.
		/// </summary>
		public Time TotalTime { get; private set; }

		/// <summary>
		/// How to pause a protocol.
		/// </summary>
		public enProtocolPauseMode PauseMode { get; private set; }
		/// <summary>
		/// True if some protocol is running.
		/// </summary>
		public bool IsRunning { get; internal set; }
		/// <summary>
		/// True if some protocol is paused.
		/// </summary>
		public bool IsPaused { get; internal set; }

		/// <summary>
		/// If a protocol is running or paused, returns weather you can skip to next entry.
		/// </summary>
		public bool CanSkipToNextEntry { get; private set; }
		/// <summary>
		/// If a protocol is running or paused, returns weather you can skip to previous entry.
		/// </summary>
		public bool CanSkipToPreviousEntry { get; private set; }

		internal ITimer ProtocolTimer
		{
			get { return protocolTimer; }
			// Swapping a timer unhooks and disposes the old one first, so a replaced timer can
			// never fire OnProtocolTimerTick again. A null value throws at the subscribe line.
			set
			{
				if (protocolTimer != null)
				{
					protocolTimer.EvtElapsed -= OnProtocolTimerTick;
					if (protocolTimer is TimerWrapper tw)
						tw.Dispose();
				}

				protocolTimer = value;
				protocolTimer.EvtElapsed += OnProtocolTimerTick;
			}
		}
		internal ITimer TickTimer
		{
			get { return tickTimer; }
			// Same swap rule as ProtocolTimer: the old timer is unhooked and disposed before the
			// new one is subscribed.
			set
			{
				if (tickTimer != null)
				{
					tickTimer.EvtElapsed -= OnTimerTick;
					if (tickTimer is TimerWrapper tw)
						tw.Dispose();
				}

				tickTimer = value;
				tickTimer.EvtElapsed += OnTimerTick;
			}
		}
		internal ITimer PCModeTimer
		{
			get { return pcModeTimer; }
			// Same swap rule as ProtocolTimer; the new timer is subscribed to OnPCTimerTick.
			set
			{
				if (pcModeTimer != null)
				{
					pcModeTimer.EvtElapsed -= OnPCTimerTick;
					if (pcModeTimer is TimerWrapper tw)
						tw.Dispose();
				}

				pcModeTimer = value;
				pcModeTimer.EvtElapsed += OnPCTimerTick;
			}
		}
		internal Dispatcher Dispatcher { get; set; }

		/// <summary>
		/// Event raised when a protocol has been started by user.
		/// </summary>
		public event EventHandler EvtProtocolStarted;

		/// <summary>
		/// Event raised when the protocol state changes (entries, pause, skip).
		/// </summary>
		public event EventHandler EvtProtocolStateChanged;

		/// <summary>
		/// Event raised when a protocol has finished.
		/// </summary>
		public event EventHandler<ProtocolFinishedEventArgs> EvtProtocolFinished;

		/// <summary>
		/// Event raised when an internal time tick has been performed.
		/// </summary>
		public event EventHandler EvtTick;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="device">The connected Branelor.ValveControl device.</param>
		public ProtocolHandler(IValveControlDevice device)
		{
			this.device = device;
			// Stays null outside a WPF application, so SendToDispatcher then runs every action
			// inline on the caller's thread.
			this.Dispatcher = Application.Current?.Dispatcher;

			CurrentTime = Time.Zero;
			TotalTime = Time.Zero;

			// One-shot timer; each entry restarts it with that entry's duration, so a fire means
			// "current entry is over".
			ProtocolTimer = new TimerWrapper();
			ProtocolTimer.AutoReset = false;

			// Repeating timer that adds elapsed time to CurrentTime and TotalTime while running.
			TickTimer = new TimerWrapper();
			TickTimer.AutoReset = true;

			// Repeats every 500 ms to keep the device in PC mode for as long as a protocol runs.
			PCModeTimer = new TimerWrapper();
			PCModeTimer.AutoReset = true;
			PCModeTimer.Interval = new Time("500 ms");
		}

		/// <summary>
		/// Runs the given protocol on the connected device.
		/// </summary>
		/// <param name="protocol">Self-constructed or the one loaded from file.</param>
		public void RunProtocol(Protocol protocol)
		{
			// An empty protocol still raises Started then Finished(true), so listeners see a full
			// cycle, but no valve or timer is touched.
			if (protocol.Entries.Count == 0)
			{
				SignalStart();
				SignalFinish(true);
				return;
			}

			this.protocol = protocol;

			// Stops timers left over from an earlier run before the state is reset.
			ProtocolTimer.Stop();
			TickTimer.Stop();
			PCModeTimer.Stop();

			device.SetPCMode();

			IsRunning = true;
			IsPaused = false;

			TotalTime = Time.Zero;
			CurrentTime = Time.Zero;
			currentIndex = 0;

			// The handler is detached while the valves are set, so forcing ActiveValue to 1 here
			// cannot look like a manual toggle; it is attached again afterwards.
			foreach (var valve in device.Valves)
			{
				valve.PropertyChanged -= OnValvePropertyChanged;
				valve.ValveMode = Usb.WvcValveModeEnumNet.OPEN_MODE;
				valve.ActiveValue = 1;
				valve.PropertyChanged += OnValvePropertyChanged;
			}

			SignalStart();

			TickTimer.Start();
			PCModeTimer.Start();

			PrepareAndExecuteEntry(0);
		}

		/// <summary>
		/// Valve index 0 acting as a master switch: if it becomes inactive during a run or pause,
		/// the whole protocol is stopped and all valves are closed.
		/// </summary>
		private void OnValvePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "ActiveValue")
			{
				if (sender is Valve valve)
				{
					if (IsRunning || IsPaused)
					{
						if (!valve.IsActive)
						{
							if (valve.Index == 0)
							{
								// Valve 1 was toggled in manual mode! 
								// ==> stop everything, close all, put device in work mode.
								// It is possible to start another protocol after that.
								if (device is ValveControlDevice dev)
								{
									// The flag is set only around the stop and cleared right after
									// it.
									dev.ForceUserAction = true;
									StopProtocolInternal(false);
									dev.ForceUserAction = false;
								}
								else
								{
									StopProtocolInternal(false);
								}
							}
						}
					}
				}
			}
		}

		private void OnTimerTick(object sender, TimerTickEventArgs e)
		{
			SendToDispatcher(() =>
				{
					// Only positive ticks are added, so a zero or negative Elapsed leaves both
					// times as they are.
					if (e.Elapsed > Time.Zero)
					{
						CurrentTime += e.Elapsed;
						TotalTime += e.Elapsed;
					}

					// signal the main model (view model) to update all public members
					EvtTick?.Invoke(this, EventArgs.Empty);
				});
		}

		/// <summary>
		/// Runs synchronously with Invoke when the caller needs the work done before it goes on, as
		/// with valve states and the interval; otherwise it queues with BeginInvoke.
		/// </summary>
		private void SendToDispatcher(Action action, bool synchronous = false)
		{
			if (Dispatcher == null)
			{
				action();
				return;
			}

			if (synchronous)
			{
				Dispatcher.Invoke(action);
			}
			else
			{
				Dispatcher.BeginInvoke(action);
			}
		}

		private bool PrepareEntryExecution(int index, bool setValveState = true)
		{
			// An index past the end does nothing and returns false; callers then start no timer.
			bool ret = protocol.Entries.Count > index;
			if (ret)
			{
				SendToDispatcher(() =>
				{
					var e = protocol.Entries[index];
					// configure valve states
					if (setValveState)
					{
						foreach (var valve in device.Valves)
							valve.State = e.ValveStates[valve.Index];
					}

					// start timer to end the entry
					ProtocolTimer.Interval = e.Duration;
				}, true);

				// Index, skip flags and CurrentTime are updated only after the synchronous
				// dispatch, so the valves already match the new entry; listeners are told last.
				currentIndex = index;
				UpdateCanSkip();
				CurrentTime = Time.Zero;
				SignalStateChange();
			}
			return ret;
		}

		private void PrepareAndExecuteEntry(int index)
		{
			if (PrepareEntryExecution(index))
			{
				ProtocolTimer.Start();
			}
		}
		private void PrepareEntryAndExecuteIfNonPaused(int index)
		{
			// When paused with CloseAll the valves stay closed and only the index and timer
			// interval move to the new entry.
			bool changeState = !(IsPaused && PauseMode == enProtocolPauseMode.CloseAll);
			if (PrepareEntryExecution(index, changeState) && !IsPaused)
			{
				ProtocolTimer.Start();
			}
		}

		private void SignalStateChange()
		{
			SendToDispatcher(() =>
			{
				EvtProtocolStateChanged?.Invoke(this, EventArgs.Empty);
			});
		}
		private void UpdateCanSkip()
		{
			if (protocol != null)
			{
				// Example: with 3 entries, index 2 gives next = false and previous = true.
				CanSkipToNextEntry = currentIndex < protocol.Entries.Count - 1;
				CanSkipToPreviousEntry = currentIndex > 0;
			}
		}

		private void CloseAll()
		{
			// set valves to closed (power off)
			SendToDispatcher(() =>
			{
				foreach (var valve in device.Valves)
				{
					// The handler is detached and never attached again here; RunProtocol attaches
					// it anew, so closing and clearing ActiveValue cannot cause a second stop.
					valve.PropertyChanged -= OnValvePropertyChanged;
					valve.State = enValveState.Closed;
					valve.ActiveValue = 0;
					valve.ValveMode = Usb.WvcValveModeEnumNet.VALVE_OFF;
				}
				device.SetWorkMode();
			}, true);
		}

		private void OnProtocolTimerTick(object sender, EventArgs e)
		{
			// The last entry ending finishes the protocol with hasFinished = true.
			if (protocol.Entries.Count > currentIndex + 1)
			{
				PrepareAndExecuteEntry(currentIndex + 1);
			}
			else
			{
				SendToDispatcher(() =>
				{
					StopProtocolInternal(true);
				});
			}
		}

		private void OnPCTimerTick(object sender, TimerTickEventArgs e)
		{
			device.SetPCMode();
		}

		/// <summary>
		/// Pauses a running protocol.
		/// </summary>
		/// <param name="pauseMode">
		/// Closes all power off, or keeps the last recent states. You can however change valve 
		/// states while paused.
		/// </param>
		public void PauseProtocol(enProtocolPauseMode pauseMode)
		{
			// PCModeTimer is left running, so the device stays in PC mode while paused.
			IsRunning = false;
			IsPaused = true;
			PauseMode = pauseMode;

			if (PauseMode == enProtocolPauseMode.CloseAll)
				foreach (var valve in device.Valves)
					valve.State = enValveState.Closed;

			ProtocolTimer.Stop();
			TickTimer.Stop();
			SignalStateChange();
		}
		/// <summary>
		/// Resumes a paused protocol.
		/// </summary>
		public void ResumeProtocol()
		{
			if (IsPaused)
			{
				IsRunning = true;
				IsPaused = false;

				// Example: a 10 s entry paused at 4 s resumes with a 6 s interval. With no time
				// left it ends the entry as the protocol timer would: the next entry starts, or
				// after the last one the protocol finishes.
				var timeLeft = protocol.Entries[currentIndex].Duration - CurrentTime;
				if (timeLeft <= Time.Zero)
				{
					TickTimer.Start();
					OnProtocolTimerTick(this, EventArgs.Empty);
				}
				else
				{
					ProtocolTimer.Interval = timeLeft;

					var entry = protocol.Entries[currentIndex];
					foreach (var valve in device.Valves)
						valve.State = entry.ValveStates[valve.Index];

					ProtocolTimer.Start();
					TickTimer.Start();
					SignalStateChange();
				}
			}
		}

		/// <summary>
		/// Stops a runnin or paused protocol.
		/// </summary>
		public void StopProtocol()
		{
			StopProtocolInternal(false);
		}
		private void StopProtocolInternal(bool hasFinished)
		{
			// A second call or a call when idle does nothing, so Finished is raised at most once
			// per run.
			if (IsRunning || IsPaused)
			{
				IsRunning = false;
				IsPaused = false;

				ProtocolTimer.Stop();
				TickTimer.Stop();
				PCModeTimer.Stop();

				// Reset to 0 before UpdateCanSkip so the skip flags reflect the start of the
				// protocol.
				currentIndex = 0;

				// set valves to closed (power off)
				CloseAll();
				UpdateCanSkip();
				SignalStateChange();
				SignalFinish(hasFinished);
			}
		}

		private void SignalFinish(bool hasFinished)
		{
			SendToDispatcher(() =>
			{
				// signal the main model (view model) to update all public members
				EvtProtocolFinished?.Invoke(this, new ProtocolFinishedEventArgs(hasFinished));
			});
		}
		private void SignalStart()
		{
			SendToDispatcher(() =>
			{
				// signal the main model (view model) to update all public members
				EvtProtocolStarted?.Invoke(this, EventArgs.Empty);
			});
		}

		/// <summary>
		/// Skip to next entry in protocol.
		/// </summary>
		public void SkipToNextEntry()
		{
			if (IsRunning || IsPaused)
			{
				ProtocolTimer.Stop();

				// Skipping past the last entry ends the protocol as finished, not as stopped.
				if (protocol.Entries.Count > currentIndex + 1)
				{
					PrepareEntryAndExecuteIfNonPaused(currentIndex + 1);
				}
				else
				{
					StopProtocolInternal(true);
				}
			}
		}
		/// <summary>
		/// Skip to previous entry in protocol.
		/// </summary>
		public void SkipToPreviousEntry()
		{
			if (IsRunning || IsPaused)
			{
				ProtocolTimer.Stop();

				if (currentIndex - 1 >= 0)
				{
					PrepareEntryAndExecuteIfNonPaused(currentIndex - 1);
				}
			}
		}

		/// <summary>
		/// Disposes this handler
		/// </summary>
		public void Dispose()
		{
			// Timers are disposed first so no tick can run while the valves are closed.
			if (TickTimer is TimerWrapper tw) tw.Dispose();
			if (ProtocolTimer is TimerWrapper pw) pw.Dispose();
			if (PCModeTimer is TimerWrapper tp) tp.Dispose();

			// Errors while closing valves on dispose are swallowed so that dispose never throws.
			try
			{
				if (IsRunning || IsPaused)
				{
					CloseAll();
				}
			}
			catch (Exception)
			{ }
		}
	}
}
