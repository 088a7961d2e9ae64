/*
 * Manages which valve-control device the application talks to, falling back to a simulator
 * whenever no real device is connected. Initialize attaches a device connector, copies its device
 * list into AvailableDevices and tries each entry in turn. Assigning SelectedDevice is what
 * triggers Connect, which runs the connector's connect, then device initialization, then a
 * firmware-update check, in that order. Device event handlers are attached only to the current
 * Device and detached before it is replaced. While a connect or a firmware update runs, the
 * connectInProgress flag and the device's firmware-update state suppress arrival and removal
 * handling.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Branelor.Tools;
using Branelor.ValveControl.Device;
using Branelor.ValveControl.Models;
using WpfTools.MVVM;

namespace Branelor.ValveControl.ViewModels
{
    public class DeviceConfigViewModel : ViewModelBase
    {
        private string initializationMessage = string.Empty;
        private IDeviceConnector deviceConnector = null;

        private bool canPerformFirmwareUpdate = false;
        private bool canDisconnect = false;
        private NamedDevice selectedDevice;
        /// <summary>
        /// Set only for the duration of the connector's Connect call. OnDeviceDisconnect ignores
        /// disconnect events during that call, and OnDeviceArrival ignores arrival of the selected
        /// device.
        /// </summary>
        private bool connectInProgress = false;
        private bool initializationInProgress = false;
        private int initializationPercentage = 0;
        /// <summary>
        /// Backing field of Device, read directly by the disconnect and arrival handlers to check
        /// FirmwareUpdateInProgress.
        /// </summary>
        private IValveControlDevice device;

        #region public properties
        #region ObservableCollections
        public ObservableCollection<NamedDevice> AvailableDevices { get; }
        #endregion ObservableCollections

        #region simple properties

        public NamedDevice SelectedDevice 
        { 
            get => selectedDevice; 
            // A non-null selection connects only while no real device is connected. Once
            // IsValidDevice is true, a new selection is stored and announced but not connected, so
            // switching devices needs a disconnect first.
            set 
            { 
                selectedDevice = value; 
                OnChanged("SelectedDevice");
                if (!IsValidDevice && selectedDevice != null)
                {
                    // Called with the NamedDevice itself, so this only checks that a connector has
                    // been supplied through Initialize.
                    if (CmdConnectCanExecute(selectedDevice))
                    {
                        Connect();
                    }
                }
            } 
        }

        public IValveControlDevice Device { get => device; internal set { device = value; OnChanged("Device"); } }
        public bool CanDisconnect { get => canDisconnect; set { canDisconnect = value; OnChanged("CanDisconnect"); } }
        public bool CanPerformFirmwareUpdate { get => canPerformFirmwareUpdate; set { canPerformFirmwareUpdate = value; OnChanged("CanPerformFirmwareUpdate"); } }
        public bool InitializationInProgress { get => initializationInProgress; set { initializationInProgress = value; OnChanged("InitializationInProgress"); } }
        public string InitializationMessage { get => initializationMessage; set { initializationMessage = value; OnChanged("InitializationMessage"); } }
        public int InitializationPercentage { get => initializationPercentage; set { initializationPercentage = value; OnChanged("InitializationPercentage"); } }
        #endregion simple properties

        #region properties with only getter accessor
        /// <summary>
        /// True only for a connected non-simulator device. These three getters have no setters, so
        /// bindings learn of their changes only through CallOnChangedDevice.
        /// </summary>
        public bool IsValidDevice => !(Device is SimulatorDevice) && Device.IsConnected;
        public bool IsSimulatorWithConnectOptions => Device is SimulatorDevice && AvailableDevices.Count > 0;
        /// <summary>
        /// Also true before any device exists, so with an empty device list this holds and
        /// IsSimulatorWithConnectOptions does not.
        /// </summary>
        public bool IsSimulatorWithoutConnectOptions => AvailableDevices.Count == 0 && (Device == null || Device is SimulatorDevice);
        #endregion properties with only getter accessor

        #region commands
        public ICommand CmdConnect { get; set; }
        public ICommand CmdDisconnect { get; set; }
        public ICommand CmdUpdateFirmware { get; set; }
        #endregion commands

        #region events
        public event EventHandler<DeviceArrivalRemovalEventArgs> EvtDeviceArrival;
        public event EventHandler EvtDeviceConnected;
        public event EventHandler<DeviceArrivalRemovalEventArgs> EvtSelectedDeviceDisconnected;
        public event EventHandler<ErrorEventArgs> EvtDeviceError;
        public event EventHandler EvtFirmwareUpdateAvailable;
        #endregion events
        #endregion public properties

        #region constructors
        public DeviceConfigViewModel()
        {
            AvailableDevices = new ObservableCollection<NamedDevice>();
            // Starts on a simulator so the bound properties have a device to read before
            // Initialize supplies a connector. Each replacement simulator copies the valve count
            // of the device it replaces.
            Device = new SimulatorDevice(8);

            CmdConnect = new ActionCommand(CmdConnectExecute, CmdConnectCanExecute);
            CmdDisconnect = new ActionCommand(CmdDisconnectExecute, CmdDisconnectCanExecute);
            CmdUpdateFirmware = new ActionCommand(CmdUpdateFirmwareExecute, CmdUpdateFirmwareCanExecute);
        }
        #endregion constructors

        #region command functions

        private void CmdUpdateFirmwareExecute(object obj)
        {
            // Only a concrete ValveControlDevice is updated; for the simulator or another
            // implementation the command does nothing.
            if (Device is ValveControlDevice device)
            {
                device.PerformFirmwareUpdate();
            }
        }

        private bool CmdUpdateFirmwareCanExecute(object arg)
        {
            // Set by CheckForFirmwareUpdate after a successful connect and cleared whenever
            // CallOnInvalidDevice runs.
            return CanPerformFirmwareUpdate;
        }

        /// <summary>
        /// The device's disconnect event swaps in the simulator (OnDeviceDisconnect), as it does
        /// when the device is unplugged.
        /// </summary>
        private void CmdDisconnectExecute(object obj)
        {
            Device.Disconnect();
        }

        /// <summary>
        /// The valve count is read before disconnecting, so the replacement simulator keeps the
        /// same number of valves. The old device's handlers are detached, so it raises no more
        /// events here.
        /// </summary>
        private void DisconnectInternal()
        {
            int valveCount = Device.Valves.Count;
            Device.Disconnect();
            Device.EvtDeviceError -= OnDeviceError;
            Device.EvtDisconnect -= OnDeviceDisconnect;
            Device.EvtInitialization -= OnDeviceInitialization;
            Device = new SimulatorDevice(valveCount);
        }

        private bool CmdDisconnectCanExecute(object arg)
        {
            // Needs both a concrete ValveControlDevice and the CanDisconnect flag, which
            // CallOnValidDevice sets after a successful connect.
            return Device is ValveControlDevice && CanDisconnect;
        }

        private bool CmdConnectCanExecute(object arg)
        {
            // A NamedDevice parameter is enough on its own; without one, the current
            // SelectedDevice must also exist.
            if (arg is NamedDevice)
            {
                return deviceConnector != null;
            }

            return deviceConnector != null && SelectedDevice != null;
        }

        private void CmdConnectExecute(object obj)
        {
            // Selecting goes through the SelectedDevice setter, which connects if no real device
            // is connected yet.
            if (obj is NamedDevice namedDevice)
            {
                SelectedDevice = namedDevice;
            }
            else
            {
                Connect();
            }
        }
        #endregion command functions

        private void Connect()
        {
            if (SelectedDevice == null)
            {
                CallOnInvalidDevice();
                return;
            }

            // Handlers leave the current device before it is replaced, so it raises nothing into
            // this view model. ConnectSelectedDevice attaches them to the new device.
            Device.EvtDeviceError -= OnDeviceError;
            Device.EvtDisconnect -= OnDeviceDisconnect;
            Device.EvtInitialization -= OnDeviceInitialization;

            if (!ConnectSelectedDevice().IsOK())
            {
                CallOnInvalidDevice();
                return;
            }

            if (!InitializeDevice().IsOK())
            {
                // Its disconnect event swaps in the simulator, as for a disconnect by the user.
                Device.Disconnect();
                CallOnInvalidDevice();
                return;
            }

            // The update check runs before CallOnValidDevice, so CanPerformFirmwareUpdate is
            // already settled when EvtDeviceConnected fires.
            CheckForFirmwareUpdate();

            CallOnValidDevice();
        }

        private void CallOnValidDevice()
        {
            EvtDeviceConnected?.Invoke(this, EventArgs.Empty);
            CanDisconnect = true;
            CallOnChangedDevice();
        }

        private void CallOnInvalidDevice()
        {
            // Both command flags are reset together, whether connecting failed or the device went
            // away.
            CanPerformFirmwareUpdate = false;
            CanDisconnect = false;
            CallOnChangedDevice();
        }

        private void CheckForFirmwareUpdate()
        {
            CanPerformFirmwareUpdate = Device.IsFirmwareUpdateAvailable();

            if (CanPerformFirmwareUpdate)
            {
                EvtFirmwareUpdateAvailable?.Invoke(this, EventArgs.Empty);
            }
        }

        private ResultTuple InitializeDevice()
        {
            if (Device.IsConnected)
            {
                // The progress handler is attached only for a connected device.
                // InitializationInProgress is true only while Initialize runs, because that call
                // returns its result directly.
                Device.EvtInitialization += OnDeviceInitialization;
                InitializationInProgress = true;
                var result = Device.Initialize();
                InitializationInProgress = false;

                return result;
            }

            return ResultTuple.CreateFailTuple("Can't initialize a disconnected device");
        }

        private ResultTuple ConnectSelectedDevice()
        {
            connectInProgress = true;
            // The connector returns both the outcome and the device instance to use from now on.
            var (result, device) = deviceConnector.Connect(SelectedDevice);
            connectInProgress = false;

            if (!result.IsOK())
            {
                // On failure a simulator with the same valve count takes over. The error is
                // forwarded with this view model as sender and empty details.
                Device = new SimulatorDevice(Device.Valves.Count);

                CanPerformFirmwareUpdate = false;
                CanDisconnect = false;
                CallOnChangedDevice();

                EvtDeviceError?.Invoke(this, new ErrorEventArgs(result.Message, ""));
                return result;
            }

            Device = device;
            // Only error and disconnect handlers are attached here; InitializeDevice adds the
            // initialization progress handler.
            Device.EvtDeviceError += OnDeviceError;
            Device.EvtDisconnect += OnDeviceDisconnect;

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Forwards with the device as sender, unlike the connect-failure path, which sends this
        /// view model.
        /// </summary>
        private void OnDeviceError(object sender, ErrorEventArgs e)
        {
            EvtDeviceError?.Invoke(sender, e);
        }

        /// <summary>
        /// Subscribed both to the current device's EvtDisconnect and to the connector's
        /// EvtDisconnectSelectedDevice, so either source leads to the same fallback.
        /// </summary>
        private void OnDeviceDisconnect(object sender, DeviceArrivalRemovalEventArgs e)
        {
            if (connectInProgress)
            {
                return;
            }

            // During a firmware update the disconnect is ignored and the current device is kept.
            if (device != null && device.FirmwareUpdateInProgress)
            {
                return;
            }

            // The list is refreshed from the connector before the fallback, so
            // IsSimulatorWithConnectOptions reflects the devices still listed.
            AvailableDevices.Clear();
            foreach (var availableDevice in deviceConnector.AvailableDevices)
            {
                AvailableDevices.Add(availableDevice);
            }

            DisconnectInternal();

            EvtSelectedDeviceDisconnected?.Invoke(this, e);

            // Runs after DisconnectInternal, so the derived flags are evaluated against the new
            // simulator.
            CallOnInvalidDevice();
        }

        /// <summary>
        /// These getters derive from Device and AvailableDevices, so code that changes either one
        /// calls this to notify bindings.
        /// </summary>
        private void CallOnChangedDevice()
        {
            OnChanged("IsValidDevice");
            OnChanged("IsSimulatorWithConnectOptions");
            OnChanged("IsSimulatorWithoutConnectOptions");
        }

        private void OnDeviceInitialization(object sender, InitializationEventArgs e)
        {
            InitializationMessage = e.NextTask;
            InitializationPercentage = e.PercentageDone;
        }

        internal void Initialize(IDeviceConnector connector)
        {
            // Handlers on a previous connector are removed first, so a second Initialize call does
            // not leave two connectors feeding this view model.
            if (deviceConnector != null)
            {
                deviceConnector.EvtDeviceArrival -= OnDeviceArrival;
                deviceConnector.EvtDisconnectSelectedDevice -= OnDeviceDisconnect;
            }

            deviceConnector = connector;
            deviceConnector.EvtDeviceArrival += OnDeviceArrival;
            deviceConnector.EvtDisconnectSelectedDevice += OnDeviceDisconnect;

            CanDisconnect = false;
            CanPerformFirmwareUpdate = false;

            AvailableDevices.Clear();
            foreach (var device in deviceConnector.AvailableDevices)
            {
                AvailableDevices.Add(device);
            }

            // With an empty list no connect is tried and the starting simulator is disconnected
            // before the notification.
            ConnectToFirstAvailableDevice();
            CallOnChangedDevice();
        }

        private void ConnectToFirstAvailableDevice()
        {
            // Each assignment runs a connect through the SelectedDevice setter, and the loop stops
            // at the first entry that gives a connected real device. With entries A and B where A
            // fails, A leaves a simulator in place, then B is selected and connected.
            foreach (var namedDevice in AvailableDevices)
            {
                SelectedDevice = namedDevice;
                if (IsValidDevice)
                {
                    break;
                }
            }

            // When no entry worked, the selection is cleared and the current device is
            // disconnected.
            if (!IsValidDevice)
            {
                SelectedDevice = null;
                Device?.Disconnect();
            }
        }

        private void OnDeviceArrival(object sender, DeviceArrivalRemovalEventArgs e)
        {
            // While connecting, the arrival of the device being connected is ignored; other
            // arrivals still refresh the list.
            if (connectInProgress && e.Device.SerialNumberDevice == SelectedDevice.SerialNumberDevice)
            {
                return;
            }

            // A firmware update also suppresses arrival handling, so the list stays unchanged
            // until a later event.
            if (device != null && device.FirmwareUpdateInProgress)
            {
                return;
            }

            AvailableDevices.Clear();
            foreach (var device in deviceConnector.AvailableDevices)
            {
                AvailableDevices.Add(device);
            }

            // The connector's sender and arguments are passed through unchanged.
            EvtDeviceArrival?.Invoke(sender, e);
            CallOnChangedDevice();
        }
    }
}
