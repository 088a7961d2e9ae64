/*
 * Backs a protocol editor grid. It holds the rows of a valve protocol as entry view models, turns
 * edits into undoable actions in one shared history, and converts between the grid and a Protocol
 * object for files, device memory slots and the run handler. A device must be set before almost
 * anything works, because Valves, ValveCount and ProtocolsOnDevice all read through Device; for
 * that reason the constructor starts with an eight-valve simulator. Initialize first calls
 * SetDevice, which swaps event hookups and builds a new handler, and then InitializeInternal,
 * which rebuilds the rows and clears the history. Edits raised by rows come back through
 * OnValveStateChanged and OnDurationChanged, which record them and recompute start times.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Branelor.Tools;
using Branelor.ValveControl.Device;
using Branelor.ValveControl.IO;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using WpfTools.MVVM;

namespace Branelor.ValveControl.ViewModels
{
	public sealed class ProtocolViewModel : ViewModelBase, IDisposable
	{
		#region Events

		/// <summary>
		/// Carries the text shown when a run ends. OnProtocolFinished builds it from the label and
		/// from whether the handler reports the run as finished or as stopped.
		/// </summary>
		public class ProtocolFinishedEventArgs
			: EventArgs
		{
			#region Properties

			public string Message { get; }

			#endregion

			#region Constructor

			public ProtocolFinishedEventArgs(string message)
			{
				Message = message;
			}

			#endregion
		}

		/// <summary>
		/// Raised through SignalError for failed file reads and writes, and for a valve count
		/// mismatch on load.
		/// </summary>
		public event EventHandler<ErrorEventArgs> EvtProtocolError;

		/// <summary>
		/// Raised through SignalMessage. The three-argument form attaches a labelled action, which
		/// is used after a store to offer starting the stored protocol on the device.
		/// </summary>
		public event EventHandler<MessageEventArgs> EvtProtocolMessage;

		public event EventHandler<ProtocolFinishedEventArgs> EvtProtocolFinished;

		public event EventHandler EvtProtocolStarted;

		/// <summary>
		/// Raised after a row is inserted or appended so the view can refresh its layout.
		/// </summary>
		public event EventHandler EvtUpdateLayout;

		#endregion

		#region Members

		private string label;
		private int selectedRowIndex;
		/// <summary>
		/// Holds the grid's clipboard, which can be a whole row, a duration cell or a valve cell.
		/// It stays null until something is copied, and both paste methods refuse while it is null.
		/// </summary>
		private ICopyInfo currentCopy;
		/// <summary>
		/// Undo/redo stack shared by every edit command. InitializeInternal and
		/// CmdNewProtocolExecute clear it. LoadFromFile inserts its load action after that clear,
		/// so a file load can itself be undone.
		/// </summary>
		private UndoRedo history;
		private string startTimeUnitString;
		private bool showManageProtocolsPopup;
		private IProtocolHandler protocolHandler;
		/// <summary>
		/// When true, loading a file also applies the file's valve names to the device valves as a
		/// separate undo step. The constructor sets it to true.
		/// </summary>
		private bool loadValveNamesInProtocol;

		#endregion

		#region Properties

		public ObservableCollection<int> PossibleValveCounts { get; }

		/// <summary>
		/// Replacing the handler first unhooks the old handler's four events and disposes it if it
		/// is the concrete ProtocolHandler, so a discarded handler no longer updates this view
		/// model. The new handler is then hooked. Null is accepted and leaves nothing hooked.
		/// </summary>
		internal IProtocolHandler ProtocolHandler
		{
			get { return protocolHandler; }
			set
			{
				if (protocolHandler != null)
				{
					protocolHandler.EvtProtocolStateChanged -= OnProtocolStateChanged;
					protocolHandler.EvtTick -= OnProtocolTick;
					protocolHandler.EvtProtocolFinished -= OnProtocolFinished;
					protocolHandler.EvtProtocolStarted -= OnProtocolStarted;
					if (protocolHandler is ProtocolHandler oldHandler)
					{
						oldHandler.Dispose();
					}
				}

				protocolHandler = value;
				if (protocolHandler != null)
				{
					protocolHandler.EvtProtocolStateChanged += OnProtocolStateChanged;
					protocolHandler.EvtTick += OnProtocolTick;
					protocolHandler.EvtProtocolFinished += OnProtocolFinished;
					protocolHandler.EvtProtocolStarted += OnProtocolStarted;
				}
			}
		}

		/// <summary>
		/// Set only by SetDevice. Most properties read through it without a null check, so a device
		/// must be in place before binding; the constructor ensures that.
		/// </summary>
		internal IValveControlDevice Device { get; private set; }

		public string Label
		{
			get
			{
				return label;
			}
			set
			{
				label = value;
				OnChanged(nameof(Label));
			}
		}

		public int SelectedRowIndex
		{
			get
			{
				return selectedRowIndex;
			}
			set
			{
				selectedRowIndex = value;
				OnChanged(nameof(SelectedRowIndex));
			}
		}
		/// <summary>
		/// The getter reads the device's valve count. A write takes effect only on a simulator and
		/// only when the count differs: the simulator is resized and Initialize rebuilds everything
		/// from new Protocol(value). On a real device the value is ignored, but the change is still
		/// raised, so a bound selector reads back the real count.
		/// </summary>
		public int ValveCount
		{
			get
			{
				return Valves.Count;
			}
			set
			{
				if (Device is SimulatorDevice sim)
				{
					if (value != sim.Valves.Count)
					{
						sim.SetValveCount(value);
						Initialize(new Protocol(value), Device);
					}
				}

				OnChanged(nameof(ValveCount));
			}
		}
		/// <summary>
		/// Header for the start-time column, set by UpdateStartTime to match the time format it
		/// uses.
		/// </summary>
		public string StartTimeUnitString
		{
			get
			{
				return startTimeUnitString;
			}
			set
			{
				startTimeUnitString = value;
				OnChanged(nameof(StartTimeUnitString));
			}
		}
		/// <summary>
		/// Grid rows. Rows added here are passed through ConnectEntry so their edits reach the
		/// history, and the code disconnects them before clearing.
		/// </summary>
		public ObservableCollection<ProtocolEntryViewModel> Entries { get; }
		public ObservableCollection<Valve> Valves
		{
			get
			{
				return Device.Valves;
			}
		}

		public ObservableCollection<ProtocolOnDevice> ProtocolsOnDevice
		{
			get
			{
				return Device.ProtocolsOnDevice;
			}
		}

		public bool ShowManageProtocolsPopup
		{
			get
			{
				return showManageProtocolsPopup;
			}
			set
			{
				showManageProtocolsPopup = value;
				OnChanged(nameof(ShowManageProtocolsPopup));
			}

		}

		/// <summary>
		/// A simulator counts as invalid, so play, pause, stop and skip stay disabled on it even
		/// though editing works.
		/// </summary>
		public bool IsInvalidDevice
		{
			get
			{
				return Device == null || !Device.IsConnected || Device is SimulatorDevice;
			}
		}

		public bool IsProtocolRunning
		{
			get
			{
				return ProtocolHandler?.IsRunning ?? false;
			}
		}

		public bool IsProtocolPaused
		{
			get
			{
				return ProtocolHandler?.IsPaused ?? false;
			}
		}

		/// <summary>
		/// True only for a pause that closed all valves (CmdPauseAndClose), as opposed to the
		/// keep-state pause of CmdPauseResume.
		/// </summary>
		public bool IsProtocolPausedWithClosedValves
		{
			get
			{
				if (ProtocolHandler == null)
				{
					return false;
				}

				return ProtocolHandler.IsPaused && ProtocolHandler.PauseMode == enProtocolPauseMode.CloseAll;
			}
		}

		public bool IsProtocolRunningOrPaused
		{
			get
			{
				return IsProtocolRunning || IsProtocolPaused;
			}
		}

		/// <summary>
		/// Derived from valve state rather than from the local handler: any logic-mode valve with a
		/// positive ActiveValue counts, so this reflects a protocol the device itself is running.
		/// OnValvePropertyChanged raises it again whenever a valve's ActiveValue changes.
		/// </summary>
		public bool IsProtocolRunningOnDevice
		{
			get
			{
				if (!IsInvalidDevice)
				{
					return Device.Valves.Any(x => x.ValveMode == Usb.WvcValveModeEnumNet.Logic && x.ActiveValue > 0);
				}

				return false;
			}
		}
		/// <summary>
		/// This is a narrower case of IsProtocolRunningOnDevice: it is true only when a logic valve
		/// reports an ActiveValue of exactly Finished.
		/// </summary>
		public bool IsProtocolPausedOnDeviceWithClosedValves
		{
			get
			{
				if (!IsInvalidDevice)
				{
					return Device.Valves.Any(x => x.ValveMode == Usb.WvcValveModeEnumNet.Logic && x.ActiveValue == (int)enValveProtocolState.Finished);
				}

				return false;
			}
		}


		/// <summary>
		/// Both time properties fall back to zero without a handler. OnProtocolTick raises change
		/// notifications for them on each tick.
		/// </summary>
		public Time CurrentElapsedTime
		{
			get
			{
				return ProtocolHandler?.CurrentTime ?? Time.Zero;
			}
		}

		public Time TotalTime
		{
			get
			{
				return ProtocolHandler?.TotalTime ?? Time.Zero;
			}
		}

		public bool LoadValveNamesInProtocol
		{
			get
			{
				return loadValveNamesInProtocol;
			}
			set
			{
				loadValveNamesInProtocol = value;
				OnChanged(nameof(LoadValveNamesInProtocol));
			}
		}

		#endregion

		#region Commands

		public ICommand CmdNewProtocol { get; set; }
		public ICommand CmdManageProtocols { get; set; }
		public ICommand CmdAppendEntry { get; set; }
		public ICommand CmdRemoveEntry { get; set; }
		public ICommand CmdRemoveAll { get; set; }
		public ICommand CmdInsertAbove { get; set; }
		public ICommand CmdInsertBelow { get; set; }
		public ICommand CmdCopyCell { get; set; }
		public ICommand CmdCopyRow { get; set; }
		public ICommand CmdPaste { get; set; }
		public ICommand CmdToggleValve { get; set; }
		public ICommand CmdUndo { get; set; }
		public ICommand CmdRedo { get; set; }
		public ICommand CmdPlay { get; set; }
		public ICommand CmdPauseResume { get; set; }
		public ICommand CmdPauseAndClose { get; set; }
		public ICommand CmdStop { get; set; }
		public ICommand CmdSkipToNext { get; set; }
		public ICommand CmdSkipToPrevious { get; set; }
		public ICommand CmdClosePopups { get; set; }

		/// <summary>
		/// Order matters here. Entries and the commands must exist before Initialize, because
		/// Initialize fills Entries and raises CanExecuteChanged on the commands. The history must
		/// exist before InitializeInternal clears it.
		/// </summary>
		public ProtocolViewModel()
		{
			Entries = new ObservableCollection<ProtocolEntryViewModel>();
			CmdNewProtocol = new ActionCommand(CmdNewProtocolExecute, CmdNewProtocolCanExecute);
			CmdManageProtocols = new ActionCommand(CmdManageProtocolsExecute, CmdManageProtocolsCanExecute);
			CmdAppendEntry = new ActionCommand(CmdAppendEntryExecute, CmdAppendEntryCanExecute);
			CmdRemoveEntry = new ActionCommand(CmdRemoveEntryExecute, CmdRemoveEntryCanExecute);
			CmdRemoveAll = new ActionCommand(CmdRemoveAllExecute, CmdRemoveAllCanExecute);
			CmdInsertAbove = new ActionCommand(CmdInsertAboveExecute, CmdInsertAboveCanExecute);
			CmdInsertBelow = new ActionCommand(CmdInsertBelowExecute, CmdInsertBelowCanExecute);
			CmdToggleValve = new ActionCommand(CmdToggleValveExecute, CmdToggleValveCanExecute);
			CmdCopyCell = new ActionCommand(CmdCopyCellExecute, CmdCopyCellCanExecute);
			CmdCopyRow = new ActionCommand(CmdCopyRowExecute, CmdCopyRowCanExecute);
			CmdPaste = new ActionCommand(CmdPasteExecute, CmdPasteCanExecute);
			CmdUndo = new ActionCommand(CmdUndoExecute, CmdUndoCanExecute);
			CmdRedo = new ActionCommand(CmdRedoExecute, CmdRedoCanExecute);
			CmdPlay = new ActionCommand(CmdPlayExecute, CmdPlayCanExecute);
			CmdPauseResume = new ActionCommand(CmdPauseResumeExecute, CmdPauseResumeCanExecute);
			CmdPauseAndClose = new ActionCommand(CmdPauseAndCloseExecute, CmdPauseAndCloseCanExecute);
			CmdStop = new ActionCommand(CmdStopExecute, CmdStopCanExecute);
			CmdSkipToNext = new ActionCommand(CmdSkipToNextExecute, CmdSkipToNextCanExecute);
			CmdSkipToPrevious = new ActionCommand(CmdSkipToPreviousExecute, CmdSkipToPreviousCanExecute);
			CmdClosePopups = new ActionCommand(CmdClosePopupsExecute, CmdClosePopupsCanExecute);
			// Valve counts offered for selection; the ValveCount setter only acts on a simulator.
			PossibleValveCounts = new ObservableCollection<int>(new[] { 6, 8 });

			history = new UndoRedo();
			Initialize(Protocol.CreateDefaultProtocol(8), new SimulatorDevice(8));

			LoadValveNamesInProtocol = true;
		}

		private void CmdPauseAndCloseExecute(object obj)
		{
			// Pauses and closes all valves. The run is later resumed through CmdPauseResume,
			// because IsPaused is then true.
			ProtocolHandler?.PauseProtocol(enProtocolPauseMode.CloseAll);
		}

		private bool CmdPauseAndCloseCanExecute(object arg)
		{
			if (ProtocolHandler != null && (ProtocolHandler.IsRunning || ProtocolHandler.IsPaused))
			{
				return !IsInvalidDevice;
			}

			return false;
		}

		private void CmdClosePopupsExecute(object obj)
		{
			ShowManageProtocolsPopup = false;
		}

		private bool CmdClosePopupsCanExecute(object arg)
		{
			return ShowManageProtocolsPopup;
		}

		/// <summary>
		/// Gives the handler a Protocol built from the current rows by ReadOutProtocol. The state
		/// properties are raised right away instead of waiting for the handler's state event, and
		/// the selection moves to the first row.
		/// </summary>
		private void CmdPlayExecute(object obj)
		{
			Protocol protocol = ReadOutProtocol();
			ProtocolHandler?.RunProtocol(protocol);
			OnChanged(nameof(IsProtocolRunning));
			OnChanged(nameof(IsProtocolPaused));
			OnChanged(nameof(IsProtocolPausedWithClosedValves));
			OnChanged(nameof(IsProtocolRunningOrPaused));
			SelectedRowIndex = 0;
		}

		private bool CmdPlayCanExecute(object arg)
		{
			return ProtocolHandler != null &&
				   !ProtocolHandler.IsRunning &&
				   !ProtocolHandler.IsPaused &&
				   !IsInvalidDevice;
		}

		/// <summary>
		/// A paused handler resumes; otherwise the run pauses and keeps the valves as they are.
		/// </summary>
		private void CmdPauseResumeExecute(object obj)
		{
			if (ProtocolHandler == null)
			{
				return;
			}

			if (ProtocolHandler.IsPaused)
			{
				ProtocolHandler.ResumeProtocol();
			}
			else
			{
				ProtocolHandler.PauseProtocol(enProtocolPauseMode.KeepState);
			}
		}

		private bool CmdPauseResumeCanExecute(object arg)
		{
			if (ProtocolHandler != null && (ProtocolHandler.IsRunning || ProtocolHandler.IsPaused))
			{
				return !IsInvalidDevice;
			}

			return false;
		}

		/// <summary>
		/// Stops the run, raises the state properties at once and resets the selection to the first
		/// row.
		/// </summary>
		private void CmdStopExecute(object obj)
		{
			ProtocolHandler?.StopProtocol();
			OnChanged(nameof(IsProtocolRunning));
			OnChanged(nameof(IsProtocolPaused));
			OnChanged(nameof(IsProtocolPausedWithClosedValves));
			OnChanged(nameof(IsProtocolRunningOrPaused));
			SelectedRowIndex = 0;
		}

		private bool CmdStopCanExecute(object arg)
		{
			if (ProtocolHandler != null && (ProtocolHandler.IsRunning || ProtocolHandler.IsPaused))
			{
				return !IsInvalidDevice;
			}

			return false;
		}

		private void CmdSkipToNextExecute(object obj)
		{
			ProtocolHandler?.SkipToNextEntry();
		}

		/// <summary>
		/// Skipping also needs the handler's own CanSkipToNextEntry flag; OnProtocolStateChanged
		/// re-queries these commands.
		/// </summary>
		private bool CmdSkipToNextCanExecute(object arg)
		{
			if (ProtocolHandler != null && (ProtocolHandler.IsRunning || ProtocolHandler.IsPaused) &&
				ProtocolHandler.CanSkipToNextEntry)
			{
				return !IsInvalidDevice;
			}

			return false;
		}

		private void CmdSkipToPreviousExecute(object obj)
		{
			ProtocolHandler?.SkipToPreviousEntry();
		}

		private bool CmdSkipToPreviousCanExecute(object arg)
		{
			if (ProtocolHandler != null && (ProtocolHandler.IsRunning || ProtocolHandler.IsPaused) &&
				ProtocolHandler.CanSkipToPreviousEntry)
			{
				return !IsInvalidDevice;
			}

			return false;
		}

		/// <summary>
		/// Clears the rows and the history but keeps the device and its valve names. No undo step
		/// is recorded, so this cannot be undone.
		/// </summary>
		private void CmdNewProtocolExecute(object obj)
		{
			Label = "Protocol";
			foreach (ProtocolEntryViewModel e in Entries)
			{
				DisconnectEntry(e);
			}
			Entries.Clear();
			history.Clear();
			UpdateUndoRedoState();
		}

		private bool CmdNewProtocolCanExecute(object arg)
		{
			return true;
		}

		/// <summary>
		/// The action is created from the grid as it was before the load, and its after-state is
		/// copied from the file, so undo restores the previous rows. On a simulator a valve count
		/// mismatch resizes the simulator. On a real device the mismatch is reported as an error
		/// and the rows are not replaced. The row limit check only raises a message; all rows are
		/// still loaded.
		/// </summary>
		public void LoadFromFile(string fileName)
		{
			(ResultTuple result, Protocol protocol) = ProtocolReader.ReadFromFile(fileName);
			if (result.IsOK())
			{
				ProtocolAction act = new ProtocolAction(ReadOutProtocol());
				act.ProtocolAfter.Copy(protocol);
				if (protocol.ValveCount != ValveCount)
				{
					if (Device is SimulatorDevice sim)
					{
						sim.SetValveCount(protocol.ValveCount);
						// Initialize rebuilds the handler and the event hookups for the resized
						// simulator and clears the history before the load action is pushed.
						Initialize(protocol, sim);
						HandleLoadedProtocol(act, protocol);
					}
					else
					{
						SignalError($"Reading Protocol from file {fileName} failed", $"Valve Count does not match!{Environment.NewLine}{Environment.NewLine}" + $"The Protocol in file {fileName} is defined for {protocol.ValveCount} valves but the currently connected device has {ValveCount} valves.");
					}
				}
				else
				{
					InitializeInternal(protocol);
					HandleLoadedProtocol(act, protocol);
				}

				if (protocol.Entries.Count > Device.Info.MaxProtocolEntries)
				{
					SignalMessage($"This protocol has more than {Device.Info.MaxProtocolEntries} rows, exceeding the memory capacity of the VCS device. It will be truncated if downloaded to the device.");
				}
			}
			else
			{
				SignalError($"Reading Protocol from file {fileName} failed", result.Message);
			}
		}

		/// <summary>
		/// Registers the load as an undoable step; the action's execute and unexecute rebuild the
		/// grid from its after-protocol or before-protocol through CopyProtocol. The action is
		/// inserted rather than executed because the grid already shows the loaded protocol.
		/// </summary>
		private void HandleLoadedProtocol(ProtocolAction act, Protocol protocol)
		{
			act.EvtExecute += OnProtocolActionExecute;
			act.EvtUnExecute += OnProtocolActionUnExecute;
			history.Insert(act);

			// load valve names
			if (LoadValveNamesInProtocol)
			{
				LoadValveNames(protocol);
			}
		}

		/// <summary>
		/// Pushes a separate undo step for the valve names, then writes the names onto the device's
		/// valves. The loop runs to ValveCount, so protocol.ValveNames must hold at least that many
		/// names.
		/// </summary>
		private void LoadValveNames(Protocol protocol)
		{
			ProtocolValveNamesAction valveNamesAction = new ProtocolValveNamesAction(Device);
			valveNamesAction.ValveNamesAfter = protocol.ValveNames;
			history.Insert(valveNamesAction);

			for (int i = 0; i < ValveCount; i++)
			{
				Valves[i].Label = protocol.ValveNames[i];
			}
		}

		internal void SignalMessage(string message)
		{
			EvtProtocolMessage?.Invoke(this, new MessageEventArgs(message));
		}

		internal void SignalMessage(string message, string actionLabel, Action action)
		{
			EvtProtocolMessage?.Invoke(this, new MessageEventArgs(message, actionLabel, action));
		}

		internal void SignalError(string message, string details)
		{
			EvtProtocolError?.Invoke(this, new ErrorEventArgs(message, details));
		}

		public void SaveToFile(string fileName)
		{
			Protocol protocol = ReadOutProtocol();
			ResultTuple result = ProtocolWriter.WriteToFile(fileName, protocol);
			if (!result.IsOK())
			{
				SignalError($"Writing Protocol to file {fileName} failed", result.Message);
			}
		}

		/// <summary>
		/// Replaces the grid with a protocol read from a memory slot. InitializeInternal also
		/// clears the history, so this load cannot be undone.
		/// </summary>
		private void OnLoadProtocolFromDevice(object sender, ProtocolOnDevice.ProtocolOnDeviceActionEventArgs e)
		{
			ProtocolOnDevice protocolOnDevice = Device.LoadProtocolFromDevice(e.MemoryIndex);
			InitializeInternal(protocolOnDevice.Protocol);
			ShowManageProtocolsPopup = false;
		}

		private void CmdManageProtocolsExecute(object obj)
		{
			ShowManageProtocolsPopup = true;
		}

		private bool CmdManageProtocolsCanExecute(object arg)
		{
			return Device.IsConnected && (ValveCount == Device.Valves.Count);
		}

		/// <summary>
		/// Writes the current grid to the slot given in the event args, re-reads and rehooks the
		/// slot list so the popup shows the new content, and closes the popup. On success it offers
		/// a START action that runs that slot on the device. The truncation notice is only a
		/// message: the rows are passed to SaveProtocolToDevice as they are.
		/// </summary>
		private void OnStoreProtocolToDevice(object sender, ProtocolOnDevice.ProtocolOnDeviceActionEventArgs e)
		{
			Protocol protocol = ReadOutProtocol();

			if (protocol.Entries.Count > Device.Info.MaxProtocolEntries)
			{
				SignalMessage("Protocol \"" + protocol.Label + "\" was truncated to " + Device.Info.MaxProtocolEntries.ToString() + " rows");
			}

			ResultTuple result = Device.SaveProtocolToDevice(protocol, e.MemoryIndex, false);
			UpdateProtocolsOnDevice();
			OnChanged(nameof(ProtocolsOnDevice));

			ShowManageProtocolsPopup = false;

			if (result.IsOK())
			{
				SignalMessage("Protocol \"" + protocol.Label + "\" downloaded to device", "START", () => { Device.StartProtocolOnDevice(e.MemoryIndex); });
			}
		}

		private void OnDeleteProtocolFromDevice(object sender, ProtocolOnDevice.ProtocolOnDeviceActionEventArgs e)
		{
			Device.DeleteProtocolOnDevice(e.MemoryIndex);
			UpdateProtocolsOnDevice();
			OnChanged(nameof(ProtocolsOnDevice));
		}

		/// <summary>
		/// The label lookup uses MemoryIndex as a list position in ProtocolsOnDevice.
		/// </summary>
		private void OnPlayProtocolOnDevice(object sender, ProtocolOnDevice.ProtocolOnDeviceActionEventArgs e)
		{
			ResultTuple result = Device.StartProtocolOnDevice(e.MemoryIndex);
			ShowManageProtocolsPopup = false;

			if (result.IsOK())
			{
				SignalMessage("Started Protocol \"" + ProtocolsOnDevice[e.MemoryIndex].Protocol.Label + "\".");
			}
		}

		/// <summary>
		/// Builds a Protocol from the label, the device's current valve labels as valve names, and
		/// one entry per row from GetEntry, in row order. Playback, saving, storing to the device
		/// and the snapshots of whole-protocol actions all use it.
		/// </summary>
		public Protocol ReadOutProtocol()
		{
			Protocol protocol = new Protocol(ValveCount);
			protocol.Label = label;

			for (int v = 0; v < ValveCount; v++)
			{
				protocol.ValveNames[v] = Device.Valves[v].Label;
			}

			foreach (ProtocolEntryViewModel entryViewModel in Entries)
			{
				ProtocolEntry entry = entryViewModel.GetEntry();
				protocol.Entries.Add(entry);
			}

			return protocol;
		}

		/// <summary>
		/// Start times are recomputed after undo because row adds, row removes and duration changes
		/// all shift them. CanUndo is checked again so the method is harmless if it is invoked
		/// without its CanExecute.
		/// </summary>
		private void CmdUndoExecute(object obj)
		{
			if (history.CanUndo())
			{
				history.Undo();
			}
			UpdateUndoRedoState();
			UpdateStartTime();
		}

		private bool CmdUndoCanExecute(object arg)
		{
			return history.CanUndo();
		}

		private void CmdRedoExecute(object obj)
		{
			if (history.CanRedo())
			{
				history.Redo();
			}
			UpdateUndoRedoState();
			UpdateStartTime();
		}

		private bool CmdRedoCanExecute(object arg)
		{
			return history.CanRedo();
		}

		/// <summary>
		/// Called after each history change so the undo and redo buttons re-query CanUndo and
		/// CanRedo.
		/// </summary>
		private void UpdateUndoRedoState()
		{
			((ActionCommand)CmdUndo).RaiseCanExecuteChanged(false);
			((ActionCommand)CmdRedo).RaiseCanExecuteChanged(false);
		}

		/// <summary>
		/// Column 0 is the duration column, and column n (n ≥ 1) maps to valve n−1. For example,
		/// column 3 copies the state of valve 2 in the selected row.
		/// </summary>
		private void CmdCopyCellExecute(object obj)
		{
			if (obj is int columnIndex && SelectedRowIndex >= 0 && Entries.Count > SelectedRowIndex)
			{
				if (columnIndex == 0)
				{
					currentCopy = new CopyDurationCellInfo(Entries[SelectedRowIndex].Duration);
					return;
				}

				int valveIndex = columnIndex - 1;
				currentCopy = new CopyValveCellInfo(Entries[SelectedRowIndex].States[valveIndex].State);
			}
		}

		private bool CmdCopyCellCanExecute(object arg)
		{
			if (Entries.Count > 0 && SelectedRowIndex >= 0 && SelectedRowIndex < Entries.Count &&
				arg is int columnIndex && columnIndex >= 0)
			{
				// Valid columns run from 0 to ValveCount; with 8 valves that is 0 through 8.
				return columnIndex < ValveCount + 1;
			}

			return false;
		}

		private void CmdCopyRowExecute(object obj)
		{
			if (SelectedRowIndex >= 0 && Entries.Count > SelectedRowIndex)
			{
				ProtocolEntryViewModel entryViewModel = Entries[SelectedRowIndex];
				currentCopy = new CopyRowInfo(entryViewModel);
			}
		}

		private bool CmdCopyRowCanExecute(object arg)
		{
			return Entries.Count > 0 && SelectedRowIndex >= 0 && SelectedRowIndex < Entries.Count;
		}

		/// <summary>
		/// A row paste works from any column and overwrites the whole selected row. A cell paste
		/// applies only to a column of its own kind and is skipped when the value would not change,
		/// so it records no empty undo step. Each paste that applies is executed and then pushed as
		/// one undo step.
		/// </summary>
		private void CmdPasteExecute(object obj)
		{
			if (obj is not int columnIndex || currentCopy == null || SelectedRowIndex < 0 || columnIndex < 0 ||
				columnIndex >= ValveCount + 1)
			{
				return;
			}

			if (currentCopy is CopyRowInfo rowCopy)
			{
				RowModifyAction action = new RowModifyAction(Entries[SelectedRowIndex]);
				action.EntryAfter.Copy(rowCopy.OriginalEntry);
				action.Execute();
				history.Insert(action);
			}

			if (currentCopy is CopyValveCellInfo valveCopy && columnIndex > 0)
			{
				int valveIndex = columnIndex - 1;
				ValveStateCellModifyAction action = new ValveStateCellModifyAction(Entries[SelectedRowIndex], valveIndex);
				action.StateAfter = valveCopy.OriginalState;
				if (action.StateBefore != action.StateAfter)
				{
					action.Execute();
					history.Insert(action);
				}
			}

			if (currentCopy is CopyDurationCellInfo durationCopy && columnIndex == 0)
			{
				DurationCellModifyAction action = new DurationCellModifyAction(Entries[SelectedRowIndex]);
				action.DurationAfter = durationCopy.OriginalDuration;
				if (action.DurationBefore != action.DurationAfter)
				{
					action.Execute();
					history.Insert(action);
				}
			}

			UpdateUndoRedoState();
		}

		private bool CmdPasteCanExecute(object arg)
		{
			if (arg is not int columnIndex || currentCopy == null || Entries.Count == 0 || SelectedRowIndex < 0)
			{
				return false;
			}

			bool isEntry = currentCopy is CopyRowInfo;
			bool isValveCell = currentCopy is CopyValveCellInfo;
			bool isDurationCell = currentCopy is CopyDurationCellInfo;
			if (isEntry)
			{
				return true;
			}

			if (isValveCell && columnIndex > 0)
			{
				return true;
			}

			if (isDurationCell && columnIndex == 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Delegates to the selected row's CmdToggle with the same valve index and respects that
		/// command's CanExecute. This method inserts no history step itself.
		/// </summary>
		private void CmdToggleValveExecute(object obj)
		{
			if (SelectedRowIndex >= 0 && Entries.Count > SelectedRowIndex && obj is int valveIndex && valveIndex < Entries[SelectedRowIndex].States.Count)
			{
				ProtocolEntryViewModel entry = Entries[SelectedRowIndex];
				if (entry.CmdToggle.CanExecute(obj))
				{
					entry.CmdToggle.Execute(obj);
				}
			}
		}

		private bool CmdToggleValveCanExecute(object arg)
		{
			if (Entries.Count > 0 && SelectedRowIndex >= 0 && SelectedRowIndex < Entries.Count && arg is int valveIndex && valveIndex >= 0)
			{
				return valveIndex < ValveCount;
			}

			return false;
		}

		/// <summary>
		/// The new row goes after the selection. If that position is the end of the list, the
		/// append command is used instead. With no selection (−1), the index becomes 0. The new row
		/// copies its duration from the selected row, or otherwise from the last row. ConnectEntry
		/// runs before Execute so that later edits of the row are recorded.
		/// </summary>
		private void CmdInsertBelowExecute(object obj)
		{
			int index = Math.Max(0, SelectedRowIndex + 1);
			if (index == Entries.Count)
			{
				CmdAppendEntry.Execute(obj);
				return;
			}

			// The action receives this view model and the target index. It is executed here and
			// then pushed onto the history.
			RowAddAction rowAddAction = new RowAddAction(this, index);
			ProtocolEntryViewModel entryViewModel = new ProtocolEntryViewModel(ValveCount);
			// copy duration of above entry
			if (SelectedRowIndex >= 0 && Entries.Count > SelectedRowIndex)
			{
				ProtocolEntryViewModel oldEntry = Entries[SelectedRowIndex];
				entryViewModel.CopyDuration(oldEntry);
			}
			else if (Entries.Count > 0)
			{
				ProtocolEntryViewModel oldEntry = Entries.Last();
				entryViewModel.CopyDuration(oldEntry);
			}

			ConnectEntry(entryViewModel);


			rowAddAction.AddedEntry = entryViewModel;
			rowAddAction.Execute();
			SelectedRowIndex = index;
			((ActionCommand)CmdInsertBelow).RaiseCanExecuteChanged(true);
			history.Insert(rowAddAction);
			UpdateUndoRedoState();
			UpdateStartTime();
			EvtUpdateLayout?.Invoke(this, EventArgs.Empty);
		}

		private bool CmdInsertBelowCanExecute(object arg)
		{
			// Inserting needs a valid selection and room below the device's maximum row count.
			return Entries.Count > 0 && Entries.Count < Device.Info.MaxProtocolEntries && SelectedRowIndex >= 0 && SelectedRowIndex < Entries.Count;
		}

		/// <summary>
		/// Paired with DisconnectEntry, which the code calls before clearing rows so discarded rows
		/// stop feeding the history.
		/// </summary>
		private void ConnectEntry(ProtocolEntryViewModel entry)
		{
			entry.EvtDurationChanged += OnDurationChanged;
			entry.EvtStateChange += OnValveStateChanged;
		}

		private void DisconnectEntry(ProtocolEntryViewModel entry)
		{
			entry.EvtDurationChanged -= OnDurationChanged;
			entry.EvtStateChange -= OnValveStateChanged;
		}

		/// <summary>
		/// The index is the selection, or 0 without one. The new row pushes the selected row down
		/// and becomes the selection itself. Its duration is copied the same way as in
		/// insert-below.
		/// </summary>
		private void CmdInsertAboveExecute(object obj)
		{
			int index = Math.Max(0, SelectedRowIndex);
			RowAddAction rowAddAction = new RowAddAction(this, index);
			ProtocolEntryViewModel entryViewModel = new ProtocolEntryViewModel(ValveCount);
			if (SelectedRowIndex >= 0 && Entries.Count > SelectedRowIndex)
			{
				ProtocolEntryViewModel oldEntry = Entries[SelectedRowIndex];
				entryViewModel.CopyDuration(oldEntry);
			}
			else if (Entries.Count > 0)
			{
				ProtocolEntryViewModel oldEntry = Entries.Last();
				entryViewModel.CopyDuration(oldEntry);
			}

			ConnectEntry(entryViewModel);
			rowAddAction.AddedEntry = entryViewModel;
			rowAddAction.Execute();
			SelectedRowIndex = index;
			((ActionCommand)CmdInsertAbove).RaiseCanExecuteChanged(true);
			history.Insert(rowAddAction);
			UpdateUndoRedoState();
			UpdateStartTime();
			EvtUpdateLayout?.Invoke(this, EventArgs.Empty);
		}

		private bool CmdInsertAboveCanExecute(object arg)
		{
			return Entries.Count > 0 && Entries.Count < Device.Info.MaxProtocolEntries && SelectedRowIndex >= 0 && SelectedRowIndex < Entries.Count;
		}


		/// <summary>
		/// Recorded as a ProtocolAction. The before-state is read before the clear, and the
		/// after-state is the empty grid read back afterwards, so undo rebuilds all rows through
		/// CopyProtocol.
		/// </summary>
		private void CmdRemoveAllExecute(object obj)
		{
			Protocol protocol = ReadOutProtocol();
			ProtocolAction action = new ProtocolAction(protocol);
			action.EvtExecute += OnProtocolActionExecute;
			action.EvtUnExecute += OnProtocolActionUnExecute;

			foreach (ProtocolEntryViewModel model in Entries)
			{
				DisconnectEntry(model);
			}
			Entries.Clear();
			protocol.Entries.Clear();
			((ActionCommand)CmdRemoveAll).RaiseCanExecuteChanged(true);

			action.ProtocolAfter.Copy(ReadOutProtocol());
			history.Insert(action);
			UpdateUndoRedoState();
		}

		private bool CmdRemoveAllCanExecute(object arg)
		{
			return Entries.Count > 0;
		}

		/// <summary>
		/// Whole-protocol undo and redo rebuild every row from the stored snapshot; the rows are
		/// new view models each time.
		/// </summary>
		private void OnProtocolActionExecute(object sender, EventArgs e)
		{
			ProtocolAction act = (ProtocolAction)sender;
			CopyProtocol(act.ProtocolAfter);
		}

		private void OnProtocolActionUnExecute(object sender, EventArgs e)
		{
			ProtocolAction act = (ProtocolAction)sender;
			CopyProtocol(act.ProtocolBefore);
		}

		/// <summary>
		/// The selection stays at the same index, clamped to the new last row; removing the only
		/// row leaves −1. Example: with rows 0–4, removing row 4 selects row 3, and removing row 2
		/// selects the new row 2.
		/// </summary>
		private void CmdRemoveEntryExecute(object obj)
		{
			if (SelectedRowIndex >= 0 && Entries.Count > SelectedRowIndex)
			{
				RowRemoveAction rowRemoveAction = new RowRemoveAction(this, SelectedRowIndex);
				int oldIndex = SelectedRowIndex;
				rowRemoveAction.Execute();
				SelectedRowIndex = Math.Min(Entries.Count - 1, oldIndex);
				((ActionCommand)CmdRemoveEntry).RaiseCanExecuteChanged(true);
				history.Insert(rowRemoveAction);
				UpdateUndoRedoState();
				UpdateStartTime();
			}
		}

		private bool CmdRemoveEntryCanExecute(object arg)
		{
			return SelectedRowIndex >= 0 && Entries.Count > SelectedRowIndex;
		}

		/// <summary>
		/// Always appends at the end and copies the duration of the selected row, or otherwise of
		/// the last row. The new row becomes the selection.
		/// </summary>
		private void CmdAppendEntryExecute(object obj)
		{
			RowAddAction rowAddAction = new RowAddAction(this, Entries.Count);
			ProtocolEntryViewModel entryViewModel = new ProtocolEntryViewModel(ValveCount);
			// copy duration of above entry
			if (SelectedRowIndex >= 0 && Entries.Count > SelectedRowIndex)
			{
				ProtocolEntryViewModel oldEntry = Entries[SelectedRowIndex];
				entryViewModel.CopyDuration(oldEntry);
			}
			else if (Entries.Count > 0)
			{
				ProtocolEntryViewModel oldEntry = Entries.Last();
				entryViewModel.CopyDuration(oldEntry);
			}

			ConnectEntry(entryViewModel);
			rowAddAction.AddedEntry = entryViewModel;
			rowAddAction.Execute();
			SelectedRowIndex = Entries.Count - 1;
			((ActionCommand)CmdAppendEntry).RaiseCanExecuteChanged(true);
			history.Insert(rowAddAction);
			UpdateUndoRedoState();
			UpdateStartTime();
			EvtUpdateLayout?.Invoke(this, EventArgs.Empty);
		}

		private bool CmdAppendEntryCanExecute(object arg)
		{
			// Appending is capped at the device's maximum row count. Files loaded through
			// LoadFromFile can still exceed that count.
			return Entries.Count < Device.Info.MaxProtocolEntries;
		}

		/// <summary>
		/// Rebuilds the rows from the protocol and then clears the history, so this step is not
		/// undoable. Callers that want an undo step push one afterwards, as LoadFromFile does. It
		/// also refreshes the device-related bindings and the append and manage buttons.
		/// </summary>
		private void InitializeInternal(Protocol protocol)
		{
			CopyProtocol(protocol);
			history.Clear();

			OnChanged(nameof(Label));
			OnChanged(nameof(IsInvalidDevice));
			OnChanged(nameof(ProtocolsOnDevice));
			((ActionCommand)CmdAppendEntry).RaiseCanExecuteChanged(true);
			((ActionCommand)CmdManageProtocols).RaiseCanExecuteChanged(true);
		}

		/// <summary>
		/// Unhooks the old device's disconnect event and valve listeners before switching. It then
		/// hooks the new device's valves, creates a ProtocolHandler for it (the setter disposes the
		/// previous handler) and re-reads the stored protocols. The rows are left alone; Initialize
		/// follows up with InitializeInternal to replace them. The device argument is dereferenced
		/// at once, so null is not accepted.
		/// </summary>
		public void SetDevice(IValveControlDevice device)
		{
			if (Device != null)
			{
				Device.EvtDisconnect -= OnDeviceDisconnect;
				foreach (Valve valve in Valves)
				{
					valve.PropertyChanged -= OnValvePropertyChanged;
				}
			}
			Device = device;
			OnChanged(nameof(ValveCount));
			foreach (Valve valve in Valves)
			{
				valve.PropertyChanged += OnValvePropertyChanged;
			}
			Device.EvtDisconnect += OnDeviceDisconnect;
			ProtocolHandler = new ProtocolHandler(device);

			UpdateProtocolsOnDevice();
			OnChanged(nameof(Label));
			OnChanged(nameof(IsInvalidDevice));
			OnChanged(nameof(ProtocolsOnDevice));
			OnChanged(nameof(Valves));
			((ActionCommand)CmdAppendEntry).RaiseCanExecuteChanged(true);
		}

		/// <summary>
		/// A label change raises Valves again so column headers pick up the new name. An
		/// ActiveValue change re-evaluates the device-run properties, which scan all valves.
		/// </summary>
		private void OnValvePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Valve.Label))
			{
				OnChanged(nameof(Valves));
			}
			else if (e.PropertyName == nameof(Valve.ActiveValue))
			{
				OnChanged(nameof(IsProtocolRunningOnDevice));
				OnChanged(nameof(IsProtocolPausedOnDeviceWithClosedValves));
			}
		}

		private void OnProtocolTick(object sender, EventArgs e)
		{
			OnChanged(nameof(CurrentElapsedTime));
			OnChanged(nameof(TotalTime));
		}

		/// <summary>
		/// Moves the grid selection to the row the handler is executing, so the selection follows
		/// the run.
		/// </summary>
		private void OnProtocolStateChanged(object sender, EventArgs e)
		{
			OnChanged(nameof(IsProtocolRunning));
			OnChanged(nameof(IsProtocolPaused));
			OnChanged(nameof(IsProtocolPausedWithClosedValves));
			OnChanged(nameof(IsProtocolRunningOrPaused));
			SelectedRowIndex = ProtocolHandler.CurrentIndex;
			((ActionCommand)CmdSkipToPrevious).RaiseCanExecuteChanged(true);
			((ActionCommand)CmdSkipToNext).RaiseCanExecuteChanged(true);
		}

		private void OnProtocolStarted(object sender, EventArgs e)
		{
			EvtProtocolStarted?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The message says that the labelled protocol "has finished" or "has been stopped",
		/// depending on HasFinished.
		/// </summary>
		private void OnProtocolFinished(object sender, Models.ProtocolFinishedEventArgs e)
		{
			EvtProtocolFinished?.Invoke(this, new ProtocolFinishedEventArgs($"Protocol \"{Label}{(e.HasFinished ? "\" has finished" : "\" has been stopped")}"));
		}

		public void Initialize(Protocol protocol, IValveControlDevice device)
		{
			SetDevice(device);
			InitializeInternal(protocol);
		}

		/// <summary>
		/// Handlers are unhooked before ReadProtocolsOnDevice and hooked again afterwards. This
		/// attaches them to whatever slot objects the list holds after the read and avoids
		/// attaching them twice to slots that remain.
		/// </summary>
		private void UpdateProtocolsOnDevice()
		{
			foreach (ProtocolOnDevice protocolOnDevice in ProtocolsOnDevice)
			{
				protocolOnDevice.EvtLoad -= OnLoadProtocolFromDevice;
				protocolOnDevice.EvtStore -= OnStoreProtocolToDevice;
				protocolOnDevice.EvtDelete -= OnDeleteProtocolFromDevice;
				protocolOnDevice.EvtPlay -= OnPlayProtocolOnDevice;
			}

			Device.ReadProtocolsOnDevice();
			foreach (ProtocolOnDevice protocolOnDevice in ProtocolsOnDevice)
			{
				protocolOnDevice.EvtLoad += OnLoadProtocolFromDevice;
				protocolOnDevice.EvtStore += OnStoreProtocolToDevice;
				protocolOnDevice.EvtDelete += OnDeleteProtocolFromDevice;
				protocolOnDevice.EvtPlay += OnPlayProtocolOnDevice;
			}
		}

		/// <summary>
		/// A disconnect stops any local run and raises IsInvalidDevice, which disables the playback
		/// commands.
		/// </summary>
		private void OnDeviceDisconnect(object sender, DeviceArrivalRemovalEventArgs e)
		{
			OnChanged(nameof(IsInvalidDevice));
			ProtocolHandler.StopProtocol();
		}

		/// <summary>
		/// Sets the label, disconnects and drops the old rows, then creates one connected view
		/// model per entry, sized to the current ValveCount, and recomputes the start times. The
		/// history is left untouched, which lets the undo and redo handlers call it.
		/// </summary>
		private void CopyProtocol(Protocol protocol)
		{
			Label = protocol.Label;
			foreach (ProtocolEntryViewModel oldEntry in Entries)
			{
				DisconnectEntry(oldEntry);
			}

			Entries.Clear();
			foreach (ProtocolEntry entry in protocol.Entries)
			{
				ProtocolEntryViewModel entryViewModel = new ProtocolEntryViewModel(ValveCount);
				entryViewModel.Initialize(entry);
				ConnectEntry(entryViewModel);
				Entries.Add(entryViewModel);
			}

			UpdateStartTime();
		}

		/// <summary>
		/// Records a valve change made inside a row. The change is already applied, so the action
		/// is only inserted, not executed. Changes where the old and new values are equal are
		/// ignored.
		/// </summary>
		private void OnValveStateChanged(object sender, ProtocolEntryViewModel.StateChangeEventArgs e)
		{
			ValveStateCellModifyAction modifyAction = new ValveStateCellModifyAction(sender as ProtocolEntryViewModel, e.ValveIndex);
			modifyAction.StateBefore = e.OldState;
			modifyAction.StateAfter = e.NewState;
			if (modifyAction.StateBefore != modifyAction.StateAfter)
			{
				history.Insert(modifyAction);
				UpdateUndoRedoState();
			}
		}

		/// <summary>
		/// Start times are recomputed for every duration change. Only changes flagged as user
		/// edits, and whose value actually changed, enter the history.
		/// </summary>
		private void OnDurationChanged(object sender, ProtocolEntryViewModel.DurationChangedEventArgs e)
		{
			UpdateStartTime();
			DurationCellModifyAction modifyAction = new DurationCellModifyAction(sender as ProtocolEntryViewModel);
			modifyAction.DurationBefore = e.OldDuration;
			modifyAction.DurationAfter = e.NewDuration;
			if (e.IsUserAction && (modifyAction.DurationBefore != modifyAction.DurationAfter))
			{
				history.Insert(modifyAction);
				UpdateUndoRedoState();
			}
		}

		/// <summary>
		/// Each row's start is the sum of the durations above it, and the format switches to hours
		/// only when the total is strictly more than one hour. Example: durations of 30, 20 and 15
		/// minutes total 65 minutes, so the hours format is used and the starts are 0, 30 and 50
		/// minutes. A total of exactly one hour keeps minutes:seconds.
		/// </summary>
		private void UpdateStartTime()
		{
			Time totalTime = new Time(Entries.Sum(x => x.Duration.Value));
			bool showHours = false;
			if (totalTime > new Time("1 h"))
			{
				showHours = true;
				StartTimeUnitString = "[hh:mm:ss]";
			}
			else
			{
				StartTimeUnitString = "[mm:ss]";
			}

			Time startTime = Time.Zero;
			foreach (ProtocolEntryViewModel entry in Entries)
			{
				entry.StartTime = showHours ? startTime.ToHourMinuteSecondString(false) : startTime.ToMinuteSecondString(false);
				startTime += entry.Duration;
			}
		}

		#endregion

		/// <summary>
		/// Disposes only a concrete ProtocolHandler; the device is not disposed here.
		/// </summary>
		public void Dispose()
		{
			if (ProtocolHandler is ProtocolHandler handler)
			{
				handler.Dispose();
			}
		}
	}
}
