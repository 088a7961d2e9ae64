using System;
using System.Linq;
using System.Windows.Input;
using Branelor.Usb;
using WpfTools.MVVM;
using Branelor.ValveControl.Device;
using Branelor.ValveControl.Models;

namespace Branelor.ValveControl.ViewModels
{
  /// <summary>
  /// View model for the main window, exposing one shared valve mode for the whole device plus
  /// commands to activate or deactivate that mode and to pause, resume or finish a device-run
  /// protocol. Device and protocol events are forwarded to the UI through EvtMessage and EvtError.
  /// </summary>
  public sealed class MainViewViewModel : ViewModelBase, IDisposable
  {
    #region Read-Only-Properties 

    public int ValveCount => this.DeviceConfigViewModel?.Device?.Valves?.Count ?? 0; 

    public DeviceConfigViewModel DeviceConfigViewModel { get; set; }

    public ProtocolViewModel ProtocolViewModel { get; private set; }

    public WaterfallViewModel WaterfallViewModel { get; private set; }

    public WvcValveModeEnumNet DeviceMode
    {
      get
      {
        // A protocol that is running or paused always reports Protocol, whatever Valve[0] holds.
        // With no device or no valves, or with the valves off as a run from the PC leaves them,
        // the result also falls back to Protocol.
        return this.ProtocolViewModel?.IsProtocolRunningOrPaused == true   
            ? WvcValveModeEnumNet.Protocol
            : ValveCount > 0 && this.DeviceConfigViewModel.Device.Valves[0].ValveMode != WvcValveModeEnumNet.VALVE_OFF
              ? this.DeviceConfigViewModel.Device.Valves[0].ValveMode
              : WvcValveModeEnumNet.Protocol;
      }
      set
      {
        // Do not allow mixed modes per device. Use mode of Valve[0] only.
        if (ValveCount > 0)
        {
          // The loop runs only when Valve[0] differs from the new value, so valves that hold
          // another mode are left alone whenever Valve[0] already matches.
          if (this.DeviceConfigViewModel.Device.Valves[0].ValveMode != value)
          foreach (Valve valve in this.DeviceConfigViewModel.Device.Valves)
          {
              valve.ValveMode = value; // Sets all valves to same mode.
          }
        
          ((ActionCommand)CmdDeactivateMode).RaiseCanExecuteChanged(true);
        }
      }
    }
    
    public bool DeviceModeActive
    {
      get
      {
        if (ValveCount > 0)
        {
          // A running or paused protocol counts as active even when no valve reports an
          // ActiveValue yet.
          if (this.ProtocolViewModel?.IsProtocolRunningOrPaused == true)
          return true;

          // In Protocol mode ActiveValue holds the protocol state, so any value above zero counts
          // as active.
          if (DeviceMode == WvcValveModeEnumNet.Protocol)
          return this.DeviceConfigViewModel.Device.Valves.Any(x => x.ActiveValue > 0); // If protocol mode, return true if the protocol is active on any valve.

          return this.DeviceConfigViewModel.Device.Valves.Any(x => x.IsActive); // If not protocol mode - return true if ANY valves are controlled. Other valves will be controlled directly.
        }
        return false;
      }
      set
      {
        if (ValveCount > 0) // Device MUST be connected.
        {
          // SetDeviceMode is reached while any valve differs from the new value. With some valves
          // active, both setting true and setting false reach it.
          if (this.DeviceConfigViewModel.Device.Valves.Any(x => x.IsActive != value))
          {
            // Set all valves to the corresponding mode. Do not over write other modes ( MODE 0 means digital operation ).
            // This means protocol state also keeps the other valve DIGITAL states intact while activating control by protocol-engine.
            this.DeviceConfigViewModel.Device.SetDeviceMode(DeviceMode, value);
            OnChanged();
          }
        }
      }
    }

    /// <summary>
    /// A device is valid only when it is a ValveControlDevice and has at least one valve. Views can
    /// key off this instead of testing ValveCount.
    /// </summary>
    public bool IsValidDevice => this.DeviceConfigViewModel?.Device is ValveControlDevice &&
                                  this.DeviceConfigViewModel.Device.Valves.Count > 0;

    public bool IsProtocolRunning => this.ProtocolViewModel?.IsProtocolRunning == true;

    /// <summary>
    /// Reports true only when every valve is in Protocol mode and Running. A single valve in
    /// another state makes it false.
    /// </summary>
    public bool IsProtocolRunningOnDevice => this.DeviceConfigViewModel?.Device.Valves.All(x => x.ValveMode == WvcValveModeEnumNet.Protocol && x.ActiveValue == (int)enValveProtocolState.Running) == true;

    /// <summary>
    /// Any state value at or above Finished counts as paused. This is the same threshold the pause
    /// toggle uses to resume.
    /// </summary>
    public bool IsProtocolPausedOnDevice => this.DeviceConfigViewModel?.Device.Valves.All(x => x.ValveMode == WvcValveModeEnumNet.Protocol && x.ActiveValue >= (int)enValveProtocolState.Finished) == true;

    #endregion

    #region Commands

     public ICommand CmdActivateMode { get; set; }

    public ICommand CmdDeactivateMode { get; set; }

    public ICommand CmdPauseProtocolOnDevice { get; set; }

    public ICommand CmdPauseProtocolOnDeviceAndClose { get; set; }

    #endregion

    #region Events

    public event EventHandler<ErrorEventArgs> EvtError;

    public event EventHandler<MessageEventArgs>EvtMessage;
    
    #endregion

    #region Cstor.
    
    public MainViewViewModel()
    {
        CmdActivateMode = new ActionCommand(CmdActivateModeExecute, CmdActivateModeCanExecute);

        CmdDeactivateMode = new ActionCommand(CmdDeactivateModeExecute, CmdDeactivateModeCanExecute);
          
        CmdPauseProtocolOnDevice = new ActionCommand(CmdPauseProtocolOnDeviceExecute, CmdPauseProtocolOnDeviceCanExecute);

        CmdPauseProtocolOnDeviceAndClose = new ActionCommand(CmdPauseProtocolOnDeviceAndCloseExecute, CmdPauseProtocolOnDeviceAndCloseCanExecute);

        this.WaterfallViewModel = new WaterfallViewModel();

        this.ProtocolViewModel = new ProtocolViewModel(); 
    }

    #endregion

    #region CommandHandlers
    /// <summary>
    /// Sets every valve to Finished. Because Finished passes the "&gt;= Finished" test, the
    /// protocol then reads as paused on the device, and a later pause toggle would set it to
    /// Running again.
    /// </summary>
    void CmdPauseProtocolOnDeviceAndCloseExecute(object obj)
    {
        if (DeviceMode != WvcValveModeEnumNet.Protocol)
        {
        return;
        }

        foreach (Valve valve in this.DeviceConfigViewModel.Device.Valves)
        {
          valve.ActiveValue = (int)enValveProtocolState.Finished;
        }
    }

    bool CmdPauseProtocolOnDeviceAndCloseCanExecute(object arg)
    {
        // Disabled when no valve is in Protocol mode or when every valve is Idle. A mix of modes
        // still enables the command.
        if (this.DeviceConfigViewModel == null || this.DeviceConfigViewModel.Device.Valves.All(valve => valve.ValveMode != WvcValveModeEnumNet.Protocol) || this.DeviceConfigViewModel.Device.Valves.All(valve => valve.ActiveValue == (int)enValveProtocolState.Idle))
        {
          return false;
        }
        return true;
    }

    void CmdPauseProtocolOnDeviceExecute(object obj)
    {
        if (DeviceMode != WvcValveModeEnumNet.Protocol)
        {
        return;
        }

        // Toggle pause/resume
        if (this.DeviceConfigViewModel.Device.Valves.All(valve => valve.ActiveValue == (int)enValveProtocolState.Running))
        {
            foreach (Valve valve in this.DeviceConfigViewModel.Device.Valves)
           {
              valve.ActiveValue = (int)enValveProtocolState.Paused;
           }
        }
        else if (this.DeviceConfigViewModel.Device.Valves.All(valve => valve.ActiveValue >= (int)enValveProtocolState.Finished))
        {
          foreach (Valve valve in this.DeviceConfigViewModel.Device.Valves)
          {
            valve.ActiveValue = (int)enValveProtocolState.Running;
          }
        }
    }

    bool CmdPauseProtocolOnDeviceCanExecute(object arg)
    {
      if (this.DeviceConfigViewModel == null || this.DeviceConfigViewModel.Device.Valves.All(valve => valve.ValveMode != WvcValveModeEnumNet.Protocol) || this.DeviceConfigViewModel.Device.Valves.All(valve => valve.ActiveValue == (int)enValveProtocolState.Idle))
      {
        return false;
      }
      return true; 
    }

    /// <summary>
    /// Activate (or prepare to activate in protocol mode) by setting device mode of all valves to the selected mode.
    /// </summary>
    /// <param name="obj">string representation of current button column header</param>
    void CmdActivateModeExecute(Object obj)
    {
        string btnHeaderContent = obj as string;
        if (btnHeaderContent == null)
            return;

        // Enum.Parse throws on a header that is not a mode name. The command parameter must
        // therefore be exactly an enum member name, since no TryParse guard exists here.
        WvcValveModeEnumNet mode = (WvcValveModeEnumNet) Enum.Parse(typeof(WvcValveModeEnumNet), btnHeaderContent);
        if (mode == WvcValveModeEnumNet.Protocol)
        {
            // Play button means device will now drive the protocol and not external FW.
            if (ProtocolViewModel.CmdPlay.CanExecute(obj))
            {
                ProtocolViewModel.CmdPlay.Execute(obj);
            }
        }
        else
        {
            DeviceConfigViewModel.Device.SetDeviceMode(mode, true);
        }

        // Whatever the state, old frames during activation are obsolete
        WaterfallViewModel?.Clear();

        // Inform UI
        UpdatePropertiesForDeviceModeChange();
    }

    /// <summary>
    /// All header buttons are available as long as desired device button is not active.
    /// </summary>
    /// <param name="obj">string representation of current button column header</param>
    /// <returns></returns>
    bool CmdActivateModeCanExecute(Object obj)
    {
        string btnHeaderContent = obj as string;
        if (btnHeaderContent == null)
            return false;
        
        WvcValveModeEnumNet mode = (WvcValveModeEnumNet)Enum.Parse(typeof(WvcValveModeEnumNet), btnHeaderContent);
        // Only the button for the current device mode is enabled, and only while that mode is
        // inactive. This makes activate and deactivate mutually exclusive for one header.
        if (this.DeviceConfigViewModel == null ||
            this.DeviceMode != mode ||  // Button clicked is not related to the current device mode
            (this.DeviceModeActive == true))  // Device mode is already active - cannot click again
            return false;

        return true;
    }

    /// <summary>
    /// Deactivate the selected mode; in digital mode all valves are closed.
    /// </summary>
    /// <param name="obj">string representation of current button column header</param>
    void CmdDeactivateModeExecute(Object obj)
    {
        string btnHeaderContent = obj as string;
        if (btnHeaderContent == null)
            return;

        WvcValveModeEnumNet mode = (WvcValveModeEnumNet)Enum.Parse(typeof(WvcValveModeEnumNet), btnHeaderContent);
        if (mode == WvcValveModeEnumNet.Digital)
        {
            // In digital mode all valves are also set to CLOSED straight away.
            foreach (Valve valve in this.DeviceConfigViewModel.Device.Valves)
            {
                valve.State = enValveState.Closed;
            }
        }

        // The mode is deactivated on the device.
        DeviceConfigViewModel.Device.SetDeviceMode(mode, false);
        UpdatePropertiesForDeviceModeChange();
    }

    /// <summary>
    /// Active device mode can be deactivated (-> back to digital).
    /// </summary>
    /// <param name="obj">string representation of current button column header</param>
    /// <returns>If the selected device button header is the active device mode, the device mode can be "deactivated" (set back to zero)</returns>
    bool CmdDeactivateModeCanExecute(Object obj)
    {
        string btnHeaderContent = obj as string;
        if (btnHeaderContent == null)
            return false;

        WvcValveModeEnumNet mode = (WvcValveModeEnumNet)Enum.Parse(typeof(WvcValveModeEnumNet), btnHeaderContent);
        // The mirror of CmdActivateModeCanExecute: enabled only for the current mode while it is
        // active.
        if (this.DeviceConfigViewModel == null || this.DeviceMode != mode ||  // Button clicked is not related to the current device mode
            (this.DeviceModeActive == false))  // Device mode is inactive - no need to deactivate it
            return false;

        return true;
    }
    #endregion

    #region Methods
    
       /// <summary>
       /// Replaces the protocol view model, unhooking the old one first so its events no longer
       /// reach this instance. DeviceConfigViewModel must be set before this call. Its handlers are
       /// added without removing earlier ones, so calling Initialize twice on the same
       /// DeviceConfigViewModel subscribes them twice.
       /// </summary>
       internal void Initialize(IDeviceConnector connector)
        {
            if (this.ProtocolViewModel != null)
            {
                this.ProtocolViewModel.EvtProtocolStarted -= OnProtocolStarted;
                this.ProtocolViewModel.EvtProtocolFinished -= OnProtocolFinished;
                this.ProtocolViewModel.EvtProtocolError -= OnProtocolError;
                this.ProtocolViewModel.EvtProtocolMessage -= OnProtocolMessage;
                this.ProtocolViewModel.PropertyChanged -= OnProtocolViewModelPropertyChanged;
                this.ProtocolViewModel.Dispose();
            }
            this.ProtocolViewModel = new ProtocolViewModel();
            this.ProtocolViewModel.EvtProtocolStarted += OnProtocolStarted;
            this.ProtocolViewModel.EvtProtocolError += OnProtocolError;
            this.ProtocolViewModel.EvtProtocolFinished += OnProtocolFinished;
            this.ProtocolViewModel.EvtProtocolMessage += OnProtocolMessage;
            this.ProtocolViewModel.PropertyChanged += OnProtocolViewModelPropertyChanged;
            OnChanged(nameof(ProtocolViewModel));
            
            this.DeviceConfigViewModel.EvtDeviceArrival += OnDeviceArrival;
            this.DeviceConfigViewModel.EvtDeviceConnected += OnDeviceConnect;
            this.DeviceConfigViewModel.EvtFirmwareUpdateAvailable += OnFirmwareUpdateAvailable;
            this.DeviceConfigViewModel.EvtSelectedDeviceDisconnected += OnSelectedDeviceDisconnect;
            // The EvtDeviceError handler is attached only after Initialize(connector), so errors
            // raised during that call are not forwarded.
            this.DeviceConfigViewModel.Initialize(connector); 
            this.DeviceConfigViewModel.EvtDeviceError += OnDeviceError;

            InitializeProtocol();

            // Device.Valves must be non-null here. The waterfall is bound to the valve collection
            // that exists at this point.
            this.WaterfallViewModel.Initialize(this.DeviceConfigViewModel.Device.Valves);
        }

        /// <summary>
        /// While a protocol runs the device cannot be disconnected. CanDisconnect is restored only
        /// in OnProtocolFinished.
        /// </summary>
        void OnProtocolStarted(object sender, EventArgs e)
        {
            // Does not allow to change device selection (disabled CONNECT button) as long as protocol is running.
            this.DeviceConfigViewModel.CanDisconnect = false;
        }

        void OnProtocolMessage(object sender, MessageEventArgs e)
        {
            EvtMessage?.Invoke(sender, e);
        }

        void OnProtocolFinished(object sender, ProtocolViewModel.ProtocolFinishedEventArgs e)
        {
            EvtMessage?.Invoke(this, new MessageEventArgs(e.Message));

            // Allow to change device selection again once the protocol has finished.
            this.DeviceConfigViewModel.CanDisconnect = true;

            // The run leaves the valves off, which reads as Protocol, so Play is enabled again.
            UpdatePropertiesForDeviceModeChange();
        }

        /// <summary>
        /// ValveCount is raised when the protocol view model gets a device (connect, disconnect)
        /// and when a simulator's valve count changes, which replaces its valves. The waterfall
        /// follows the device's current valves.
        /// </summary>
        void OnProtocolViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProtocolViewModel.ValveCount))
            {
                this.WaterfallViewModel?.Initialize(this.DeviceConfigViewModel.Device.Valves);
            }
        }

        void OnProtocolError(object sender, ErrorEventArgs e)
        {
            EvtError?.Invoke(sender, e);
        }

        /// <summary>
        /// The protocol is re-initialized against the device after disconnect, so entry counts
        /// follow the new valve count.
        /// </summary>
        void OnSelectedDeviceDisconnect(object sender, DeviceArrivalRemovalEventArgs e)
        {
            EvtMessage?.Invoke(this, new MessageEventArgs(e.Device?.ToString() + " Disconnected"));
            UpdatePropertiesForDeviceModeChange();
            InitializeProtocol();
        }

        void OnDeviceArrival(object sender, DeviceArrivalRemovalEventArgs e)
        {
            if (e.Arrival)
            {
                // The message carries a CONNECT action. It is checked against CanExecute when the
                // user invokes it, not when the message is created.
                EvtMessage?.Invoke(this, new MessageEventArgs(e.Device?.ToString() + " Detected", "CONNECT", () => 
                {
                    if (this.DeviceConfigViewModel != null && this.DeviceConfigViewModel.CmdConnect.CanExecute(e.Device))
                    {
                        this.DeviceConfigViewModel.CmdConnect.Execute(e.Device);
                    }
                }));
            }
        }

        void OnFirmwareUpdateAvailable(object sender, EventArgs e)
        {
            EvtMessage?.Invoke(this, new MessageEventArgs("Firmware Update Available", "UPDATE", () => 
            {
                if (this.DeviceConfigViewModel != null && this.DeviceConfigViewModel.CmdUpdateFirmware.CanExecute(null))
                {
                    this.DeviceConfigViewModel.CmdUpdateFirmware.Execute(null);
                }
            })); 
        }

        void OnDeviceConnect(object sender, EventArgs e)
        {
            InitializeProtocol();
            UpdatePropertiesForDeviceModeChange();

            // Each connect subscribes to the valve PropertyChanged events without unsubscribing.
            // If the same valve instances are reconnected, handlers accumulate.
            if (this.DeviceConfigViewModel.Device.Valves.Count > 0)
            {
                foreach (Valve valve in this.DeviceConfigViewModel.Device.Valves)
                    valve.PropertyChanged += OnValvePropertyChanged;
            }

            this.WaterfallViewModel?.Initialize(this.DeviceConfigViewModel.Device.Valves);
        }  

        /// <summary>
        /// Refreshes the derived mode properties and the deactivate command. Call it after any
        /// change to valve modes or activity that is not raised per valve.
        /// </summary>
        internal void UpdatePropertiesForDeviceModeChange()
        {
            OnChanged(nameof(DeviceMode));
            OnChanged(nameof(DeviceModeActive));
            OnChanged(nameof(IsValidDevice)); // PRQA S 3193
            ((ActionCommand)CmdDeactivateMode).RaiseCanExecuteChanged(true);
        }

        void OnDeviceError(object sender, ErrorEventArgs e)
        {
            EvtError?.Invoke(sender, e);
        }

        void OnValvePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Valve valve = sender as Valve;
            if (valve != null)
            {
                if (e.PropertyName == nameof(Valve.ValveMode))
                { 
                    // DeviceMode is derived from Valve[0] only, so mode changes on the other
                    // valves do not affect it.
                    if (valve.Index == 0 )
                    {
                    OnChanged(nameof(DeviceMode));
                    }
                }
                else if (e.PropertyName == nameof(Valve.ActiveValue))
                {
                    OnChanged(nameof(DeviceModeActive));
                    OnChanged(nameof(DeviceMode));
                    OnChanged(nameof(IsProtocolRunningOnDevice));
                    OnChanged(nameof(IsProtocolPausedOnDevice));
                    ((ActionCommand)CmdDeactivateMode).RaiseCanExecuteChanged(true);
                }
                else if (e.PropertyName == nameof(Valve.State))
                { 
                    // Valve State counts toward DeviceModeActive only in Digital mode, where
                    // IsActive follows direct valve control.
                    if (valve.ValveMode == WvcValveModeEnumNet.Digital)
                    {
                        OnChanged(nameof(DeviceModeActive));
                    }
                }
            }
        }

        private void InitializeProtocol()
        {
          // The existing protocol is kept when its entry count matches the valve count. Otherwise
          // it is replaced by a default protocol sized to the device, for example 8 valves giving
          // 8 entries.
          int valveCount = this.DeviceConfigViewModel.Device.Valves.Count;
          if (this.ProtocolViewModel.Entries.Count != valveCount)
            {
              // Initialize new default protocol
              Protocol protocol = Protocol.CreateDefaultProtocol(valveCount);
              this.ProtocolViewModel.Initialize(protocol, this.DeviceConfigViewModel.Device);
          }
          else
          {
              this.ProtocolViewModel.SetDevice(this.DeviceConfigViewModel.Device);
          }
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Only the protocol view model is disposed. Subscriptions on DeviceConfigViewModel and on
        /// the valves stay attached.
        /// </summary>
        private void ReleaseUnmanagedResources()
        {
            this.ProtocolViewModel?.Dispose();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            this.ReleaseUnmanagedResources();
        }

        #endregion
    }
}
