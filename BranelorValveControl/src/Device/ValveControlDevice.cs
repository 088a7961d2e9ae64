/*
 * Wraps one USB valve controller and mirrors its state into observable valve, digital port,
 * stored-protocol and firmware-version models for a WPF view. Initialize must run first: it builds
 * the valve list and device info, creates the port settings, subscribes to the device's callbacks
 * and reads the current settings. Model changes flow to the device through property-change
 * handlers that read the device value and write only when it differs. Device callbacks are queued
 * onto the WPF dispatcher and update the models with isUserAction cleared, so those updates are
 * not written back. Protocol, firmware and mode operations call the device directly and report
 * failures through EvtDeviceError.
 */
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using Branelor.Tools;
using Branelor.Usb;
using Branelor.UsbUpdateNetDll;

namespace Branelor.ValveControl.Device
{
    /// <summary>
    /// Interface to the valve controller implementing convenience methods.
    /// </summary>
    /// <remarks>
    /// Because all callbacks from USB library methods with return values are offloaded to background threads,
    /// the class provides some methods that are running the operation synchronously in the callers thread.
    /// </remarks>
    internal class ValveControlDevice : WpfTools.MVVM.ViewModelBase, IValveControlDevice
    {
        /// <summary>
        /// Identity passed in by the creator; it is only reused as the payload of EvtDisconnect.
        /// </summary>
        private readonly NamedDevice deviceName;
        /// <summary>
        /// Library handle for the controller; every hardware read and write goes through it.
        /// IsDeviceConnected tolerates it being null, and the public IsConnected uses a
        /// null-conditional call.
        /// </summary>
        private readonly CWarnerValveControllerDeviceNet device;
        /// <summary>
        /// Filled once by InitializeValves with Valve(0) to Valve(ValveCount - 1) in order, so a
        /// valve's list position equals its Index; GetValve depends on that to map device callback
        /// indexes to models.
        /// </summary>
        private readonly ObservableCollection<Models.Valve> valves;
        /// <summary>
        /// Cleared and refilled by ReadProtocolsOnDevice, with one entry per device memory table.
        /// </summary>
        private readonly ObservableCollection<Models.ProtocolOnDevice> protocolsOnDevice;
        /// <summary>
        /// Cleared and refilled by ReadFirmwareVersions; it holds only control, display and valve
        /// board entries.
        /// </summary>
        private readonly ObservableCollection<FirmwareInfo> firmwareInfos;
        /// <summary>
        /// Folder searched for firmware images. It is set once in the constructor and checked for
        /// existence before each update check or update.
        /// </summary>
        private string firmwarePath;
        private Voltage currentAnalogVoltage;
        private enManualSelectionMode manualSelectionMode;
        /// <summary>
        /// Cleared by each dispatcher-queued callback while it copies a device value into a model,
        /// then set back right after. Handlers raised synchronously by that copy see
        /// CanExecuteUserAction return false and skip their device write, which keeps device
        /// reports from being echoed back to the device.
        /// </summary>
        private bool isUserAction = true;
        /// <summary>
        /// Computed once at construction from the application base directory and passed to the
        /// update handler with each firmware check.
        /// </summary>
        private string iniFilePath = GetIniFilePath();
        /// <summary>
        /// Null until InitializeValves reads it. Valve count, off indexes, entry limits and table
        /// count used later all come from here.
        /// </summary>
        private DeviceInfo info;

        /// <summary>
        /// Unique device Name (serial number)
        /// </summary>
        public NamedDevice DeviceName => deviceName;

        /// <summary>
        /// Current output voltage of the analog input
        /// </summary>
        public Voltage CurrentAnalogVoltage
        {
            get => currentAnalogVoltage;
            // Written by the constructor, InitializeValves, ReadOutValveSettings and the analog
            // voltage callback; nothing writes this value to the device.
            private set
            {
                currentAnalogVoltage = value;
                OnChanged("CurrentAnalogVoltage");
            }
        }

        /// <summary>
        /// Device information
        /// </summary>
        public DeviceInfo Info
        {
            get => info;
            // Only InitializeValves assigns it, so Info is null before Initialize, and code using
            // ValveOffIndex, MaxProtocolEntries or MemoryTableCount needs initialization to have
            // run.
            private set
            {
                info = value;
                OnChanged("Info");
            }
        }

        /// <summary>
        /// List of <see cref="Models.Valve"/> instances.
        /// </summary>
        public ObservableCollection<Models.Valve> Valves => valves;

        /// <summary>
        /// Digital Port settings of the stimulus controller
        /// </summary>
        public DigitalPortSettings DigitalPortSettings { get; private set; }

        /// <summary>
        /// List of <see cref="Models.ProtocolOnDevice"/> instances.
        /// </summary>
        public ObservableCollection<ProtocolOnDevice> ProtocolsOnDevice => protocolsOnDevice;

        /// <summary>
        /// List of <see cref="FirmwareInfo"/> instances.
        /// </summary>
        public ObservableCollection<FirmwareInfo> FirmwareInfos => firmwareInfos;

        /// <summary>
        /// Raised only by Disconnect, after device.Disconnect returns without throwing, with false
        /// as its first argument.
        /// </summary>
        public event EventHandler<DeviceArrivalRemovalEventArgs> EvtDisconnect;
        /// <summary>
        /// Carries a message and the stack trace of each caught exception. It is raised on the
        /// thread that hit the error; for the board revision and manual group callbacks, that is
        /// whatever thread the library calls them on.
        /// </summary>
        public event EventHandler<Models.ErrorEventArgs> EvtDeviceError;
        /// <summary>
        /// Reports progress from Initialize at 0, 20, 40, 60, 70, 80 and 100 percent, each with a
        /// status text.
        /// </summary>
        public event EventHandler<InitializationEventArgs> EvtInitialization;

        /// <summary>
        /// True if device is connected to USB and ready to receive commands.
        /// </summary>
        public bool IsConnected => device?.IsConnected() ?? false;

        /// <summary>
        /// If true, user actions will be executed even if this would actually be considered a recursive callback
        /// </summary>
        public bool ForceUserAction { get; set; }

        /// <summary>
        /// Switches manual selection between multi and single selection mode
        /// </summary>
        public enManualSelectionMode ManualSelectionMode
        {
            get => manualSelectionMode;
            set
            {
                // The device is written first. SetManualSelectionMode writes nothing when
                // disconnected or when the device already reports the requested mode, as when
                // InitializeValves or OnGetValveManualGroupEvent assign a value read from the
                // device. The field is stored and the change raised even when the write was
                // skipped or failed.
                SetManualSelectionMode(value);
                manualSelectionMode = value;
                OnChanged("ManualSelectionMode");
            }
        }

        /// <summary>
        /// True if firmware update is in progress. Allows to detect disconnect during update and to act acccordingly.
        /// </summary>
        public bool FirmwareUpdateInProgress { get; private set; }

        /// <summary>
        /// Main class connected to a specific valve controller device.
        /// </summary>
        public ValveControlDevice(CWarnerValveControllerDeviceNet device, NamedDevice deviceName)
        {
            // Construction does no device I/O; the collections stay empty and Info stays null
            // until Initialize runs.
            valves = new ObservableCollection<Models.Valve>();
            protocolsOnDevice = new ObservableCollection<Models.ProtocolOnDevice>();
            firmwareInfos = new ObservableCollection<FirmwareInfo>();
            this.device = device;
            this.deviceName = deviceName;
            // Assigned through the property setter, so a change notification is already raised
            // during construction.
            CurrentAnalogVoltage = Voltage.Zero;

            // GetDirectoryName on a base directory ending in a separator only drops that
            // separator, so this is the Firmware folder beside the application files.
            firmwarePath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "Firmware");
        }

        /// <summary>
        /// Initialize the connected device
        /// </summary>
        public ResultTuple Initialize()
        {
            // The steps run in a fixed order because later ones need earlier results. The port and
            // settings reads use the valve list and Info, and the valve settings read resolves
            // digital in ports through DigitalPortSettings.
            EvtInitialization?.Invoke(this, new InitializationEventArgs(0, "Initializing Valves..."));
            var r = InitializeValves();
            if (!r.IsOK())
            {
                // A failure stops initialization; the error is raised as an event and also
                // returned.
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Error initializing valves", r.Message));
                return r;
            }

            EvtInitialization?.Invoke(this, new InitializationEventArgs(20, "Initializing Digital Ports..."));
            // InitializeDigitalPorts has no try block, so an exception from the
            // DigitalPortSettings constructor leaves Initialize by throwing rather than as a fail
            // result.
            r = InitializeDigitalPorts();
            if (!r.IsOK())
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Error initializing digital ports", r.Message));
                return r;
            }

            EvtInitialization?.Invoke(this, new InitializationEventArgs(40, "Read Digital Port Settings..."));
            // Callbacks are subscribed before the reads below. ReadOutDigitalPortSettings only
            // queues its work on the dispatcher, so port settings may still be unread when
            // Initialize reports Done, for instance when Initialize itself runs on the dispatcher
            // thread.
            InitializeEvents();
            ReadOutDigitalPortSettings();

            EvtInitialization?.Invoke(this, new InitializationEventArgs(60, "Read Valve Settings..."));
            r = ReadOutValveSettings();
            if (!r.IsOK())
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Error reading valve settings", r.Message));
                return r;
            }
            EvtInitialization?.Invoke(this, new InitializationEventArgs(70, "Read Protocols..."));
            // The protocol and firmware reads report their errors through EvtDeviceError
            // themselves and never fail initialization.
            ReadProtocolsOnDevice();
            EvtInitialization?.Invoke(this, new InitializationEventArgs(80, "Read Firmware..."));
            ReadFirmwareVersions();

            EvtInitialization?.Invoke(this, new InitializationEventArgs(100, "Done!"));

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Retrieve and set up the valves
        /// </summary>
        private ResultTuple InitializeValves()
        {
            try
            {
                // If DeviceInfo construction throws, Info is not assigned and the catch returns a
                // fail result.
                Info = new DeviceInfo(device);

                // Zero valves counts as a failure, which stops Initialize before the ports are set
                // up.
                if (Info.ValveCount == 0)
                {
                    return ResultTuple.CreateFailTuple("No valves detected!");
                }

                // The list is appended to without being cleared first. Indexes start at 0, so each
                // list position matches its valve index.
                for (int index = 0; index < Info.ValveCount; index++)
                {
                    var valve = new Models.Valve(index);
                    valves.Add(valve);
                }

                // read analog voltage
                CurrentAnalogVoltage = InternalUnitToVoltage(device.GetAnalogVoltage());
                // This needs the valves just added, since the mode is derived from their manual
                // groups. Assigning through the property calls SetManualSelectionMode, which finds
                // the device already in this mode and writes nothing.
                ManualSelectionMode = GetManualSelectionMode();
            }
            catch (Exception ex)
            {
                // The returned message includes the stack trace, and Initialize forwards it as the
                // detail of EvtDeviceError.
                return ResultTuple.CreateFailTuple("Error initializing valves: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Read out valve settings
        /// </summary>
        private ResultTuple ReadOutValveSettings()
        {
            try
            {
                // Model values are assigned before OnValvePropertyChanged is attached, so none of
                // these reads is written back to the device.
                foreach (Models.Valve valve in valves)
                {
                    ushort index = GetInternalValveIndex(valve);

                    valve.ValveMode = device.GetValveMode(index);
                    valve.ActiveValue = device.GetValveActive(index);
                    valve.AnalogInLowerThreshold = InternalUnitToVoltage(device.GetAnalogThresholdLow(index));
                    valve.AnalogInUpperThreshold = InternalUnitToVoltage(device.GetAnalogThresholdHigh(index));
                    valve.DigInInverted = device.IsValveDigitalInInverted(index);
                    // GetPortForIndex returns null when no configured port has the reported index,
                    // and null is stored as no port. SetValveDigInPort later treats null as
                    // unassigned.
                    valve.DigitalInPort = GetPortForIndex(device.GetValveDigitalInPort(index));
                    valve.State = device.IsValveOpen(index) ? enValveState.Open : enValveState.Closed;
                    valve.StateInAnalogMode = device.IsValveOpenInAnalogMode(index) ? enValveState.Open : enValveState.Closed;
                    valve.StateInDigitalMode = device.IsValveOpenInDigitalMode(index) ? enValveState.Open : enValveState.Closed;

                    // Attached once per valve here; the handler forwards later model edits to the
                    // device.
                    valve.PropertyChanged += OnValvePropertyChanged;
                }
                // read analog voltage
                CurrentAnalogVoltage = InternalUnitToVoltage(device.GetAnalogVoltage());
            }
            catch (Exception ex)
            {
                return ResultTuple.CreateFailTuple("Error initializing valves: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Retrieve and set up the digital ports
        /// </summary>
        private ResultTuple InitializeDigitalPorts()
        {
            // DigitalPortSettings receives this instance. The port events are attached only after
            // it is built, so nothing done during its construction reaches the handlers below.
            DigitalPortSettings = new DigitalPortSettings(this);

            // Every port shares the same three handlers, which find the port again through the
            // sender.
            foreach (DigitalPortConfig p in DigitalPortSettings.AllDigitalPorts)
            {
                p.EvtIsInPortChanged += OnIsInPortChanged;
                p.EvtIsInvertedChanged += OnIsInvertedChanged;
                p.EvtValveChanged += OnPortValveChanged;
            }
            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Most handlers queue their model update on the dispatcher. The board revision and manual
        /// group handlers instead query the device directly on the thread that calls them.
        /// </summary>
        private void InitializeEvents()
        {
            device.IsValveOpenEvent += OnIsValveOpen;
            device.GetAnalogThresholdHighEvent += OnGetAnalogThresholdHigh;
            device.GetAnalogThresholdLowEvent += OnGetAnalogThresholdLow;
            device.GetAnalogVoltageEvent += OnGetAnalogVoltage;
            device.GetValveModeEvent += OnGetValveMode;
            device.GetValveActiveEvent += OnGetValveActive;
            device.IsValveOpenInAnalogModeEvent += OnIsValveOpenInAnalogMode;
            device.IsValveOpenInDigitalModeEvent += OnIsValveOpenInDigitalMode;
            device.GetDigitalOutPortValveEvent += OnGetDigitalOutPortValve;
            device.GetDigitalPortDirectionEvent += OnGetDigitalPortDirection;
            device.GetValveDigitalInPortEvent += OnGetValveDigitalInPort;
            device.IsDigitalOutPortInvertedEvent += OnIsDigitalOutPortInverted;
            device.IsValveDigitalInInvertedEvent += OnIsValveDigitalInInverted;
            device.GetValveManualStateEvent += OnGetValveManualStateEvent;
            device.GetValveBoardRevisionEvent += OnGetValveBoardRevisionEvent;
            device.GetValveManualGroupEvent += OnGetValveManualGroupEvent;
        }

        /// <summary>
        /// Applies a port's input/output choice to the device. The direction is changed only when
        /// the device disagrees with IsInPort: an output port marked as input becomes input, and
        /// vice versa. A match writes nothing.
        /// </summary>
        private void OnIsInPortChanged(object sender, EventArgs e)
        {
            var portConfig = sender as DigitalPortConfig;
            if (portConfig == null || !CanExecuteUserAction())
            {
                return;
            }
            try
            {
                ushort index = GetInternalPortIndex(portConfig);

                if (device.GetDigitalPortDirection(index) == PortDirectionEnumNet.Port_Out && portConfig.IsInPort)
                {
                    device.SetDigitalPortDirection(index, PortDirectionEnumNet.Port_In);
                }
                else if (device.GetDigitalPortDirection(index) == PortDirectionEnumNet.Port_In && !portConfig.IsInPort)
                {
                    device.SetDigitalPortDirection(index, PortDirectionEnumNet.Port_Out);
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Reading out digital port direction failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        /// <summary>
        /// Applies a port's assigned valve to the device; input ports are ignored. A null Valve
        /// unassigns: the device gets ValveOffIndex with inversion off, but only when it currently
        /// reports a real valve below that index. Otherwise the valve index is written when it
        /// differs. Example: if the device reports 2 and the model valve is 5, 5 is written; if the
        /// model is null, ValveOffIndex is written and inversion cleared.
        /// </summary>
        private void OnPortValveChanged(object sender, EventArgs e)
        {
            var portConfig = sender as DigitalPortConfig;
            if (portConfig == null || !CanExecuteUserAction())
            {
                return;
            }

            try
            {
                ushort digitalOutPort = GetInternalPortIndex(portConfig);

                if (device.GetDigitalPortDirection(digitalOutPort) != PortDirectionEnumNet.Port_Out)
                {
                    return;
                }

                uint valveIndex = device.GetDigitalOutPortValve(digitalOutPort);
                if (portConfig.Valve == null && valveIndex < Info.ValveOffIndex)
                {
                    device.SetDigitalOutPortValve(digitalOutPort, (uint)Info.ValveOffIndex);
                    device.SetDigitalOutPortInvert(digitalOutPort, false);
                }
                else if (portConfig.Valve != null && valveIndex != portConfig.Valve.Index)
                {
                    device.SetDigitalOutPortValve(digitalOutPort, (uint)portConfig.Valve.Index);
                }

            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Reading out digital out port failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        /// <summary>
        /// Writes the port's inversion flag only for output ports, and only when the device value
        /// differs.
        /// </summary>
        private void OnIsInvertedChanged(object sender, EventArgs e)
        {
            var portConfig = sender as DigitalPortConfig;
            if (portConfig == null || !CanExecuteUserAction())
            {
                return;
            }

            try
            {
                ushort digitalOutPort = GetInternalPortIndex(portConfig);

                if (device.GetDigitalPortDirection(digitalOutPort) != PortDirectionEnumNet.Port_Out)
                {
                    return;
                }

                if (device.IsDigitalOutPortInverted(digitalOutPort) != portConfig.IsInverted)
                {
                    device.SetDigitalOutPortInvert(digitalOutPort, portConfig.IsInverted);
                }

            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Reading out digital out port inverted failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        /// <summary>
        /// Asynchronously reads the current port direction and the valves assigned to the outputs
        /// </summary>
        private void ReadOutDigitalPortSettings()
        {
            // The whole read runs later on the dispatcher, so port models change on the UI thread.
            // isUserAction stays set here, but the port handlers compare with the device before
            // writing, so values read from it normally cause no write.
            SendToDispatcher(() =>
            {
                try
                {
                    if (IsDeviceConnected())
                    {
                        foreach (DigitalPortConfig port in DigitalPortSettings.AllDigitalPorts)
                        {
                            ushort index = GetInternalPortIndex(port);
                            // Output ports get their valve and inversion. For input ports only the
                            // direction is stored, and their valve and inversion stay as they
                            // were.
                            if (device.GetDigitalPortDirection(index) == PortDirectionEnumNet.Port_Out)
                            {
                                uint valveIndex = device.GetDigitalOutPortValve(index);
                                var invert = device.IsDigitalOutPortInverted(index);

                                port.IsInPort = false;
                                // A valve index outside the valve list yields null, meaning no
                                // valve.
                                port.Valve = GetValve(valveIndex);
                                port.IsInverted = invert;
                            }
                            else
                            {
                                port.IsInPort = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                        string.Format("Reading digital port settings failed: {0}", ex.Message),
                        ex.StackTrace)
                    );
                }
            }
            );
        }

        /// <summary>
        /// Routes a valve model change to the setter for that property name, so the names must
        /// match the Valve property names exactly. StateInAnalogMode, StateInDigitalMode and any
        /// other names are ignored, and nothing is sent while disconnected.
        /// </summary>
        private void OnValvePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var valve = sender as Models.Valve;
            if (valve == null || !IsDeviceConnected())
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "ValveMode":
                    SetValveMode(valve);
                    break;
                case "State":
                    SetValveState(valve);
                    break;
                case "DigitalInPort":
                    SetValveDigInPort(valve);
                    break;
                case "DigInInverted":
                    SetValveDigInInverted(valve);
                    break;
                case "AnalogInLowerThreshold":
                    SetValveAnalogLowerThreshold(valve);
                    break;
                case "AnalogInUpperThreshold":
                    SetValveAnalogUpperThreshold(valve);
                    break;
                case "ActiveValue":
                    SetValveActiveValue(valve);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each setter below first checks CanExecuteUserAction, so values copied in by device
        /// callbacks are not sent back. It then reads the device and writes only on a difference.
        /// </summary>
        private void SetValveActiveValue(Models.Valve valve)
        {
            if (!CanExecuteUserAction())
            {
                return;
            }
            try
            {
                ushort index = GetInternalValveIndex(valve);
                if (device.GetValveActive(index) != valve.ActiveValue)
                {
                    device.SetValveActive(index, valve.ActiveValue);
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting valve active failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        private void SetValveAnalogLowerThreshold(Models.Valve valve)
        {
            if (!CanExecuteUserAction())
            {
                return;
            }

            try
            {
                // Thresholds are sent only while the model valve is in analog mode; edits made in
                // other modes stay in the model.
                if (valve.ValveMode == WvcValveModeEnumNet.WvcValveMode_Analog)
                {
                    ushort index = GetInternalValveIndex(valve);

                    // Both sides are compared in device millivolts: 2.5 V becomes 2500.
                    var threshold = VoltageToInternalUnit(valve.AnalogInLowerThreshold);
                    var internalThreshold = device.GetAnalogThresholdLow(index);
                    if (threshold != internalThreshold)
                    {
                        device.SetAnalogThresholdLow(index, threshold);
                    }
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting valve lower analog threshold failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        private void SetValveAnalogUpperThreshold(Models.Valve valve)
        {
            if (!CanExecuteUserAction())
            {
                return;
            }

            try
            {
                // Same rule as the lower threshold, applied to the high threshold.
                if (valve.ValveMode == WvcValveModeEnumNet.WvcValveMode_Analog)
                {
                    ushort index = GetInternalValveIndex(valve);

                    var threshold = VoltageToInternalUnit(valve.AnalogInUpperThreshold);
                    var internalThreshold = device.GetAnalogThresholdHigh(index);
                    if (threshold != internalThreshold)
                    {
                        device.SetAnalogThresholdHigh(index, threshold);
                    }
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting valve upper analog threshold failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        private void SetValveDigInInverted(Models.Valve valve)
        {
            if (!CanExecuteUserAction())
            {
                return;
            }

            try
            {
                // Inversion of the digital input is sent only in digital mode.
                if (valve.ValveMode == WvcValveModeEnumNet.WvcValveMode_Digital)
                {
                    ushort index = GetInternalValveIndex(valve);

                    if (valve.DigInInverted != device.IsValveDigitalInInverted(index))
                    {
                        device.SetValveDigitalInInvert(index, valve.DigInInverted);
                    }
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting valve Dig-In inverted failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        private void SetValveDigInPort(Models.Valve valve)
        {
            if (!CanExecuteUserAction())
            {
                return;
            }

            try
            {
                // The digital in port is sent only in digital mode.
                if (valve.ValveMode == WvcValveModeEnumNet.WvcValveMode_Digital)
                {
                    ushort index = GetInternalValveIndex(valve);

                    var currentPort = device.GetValveDigitalInPort(index);
                    // A null port means unassigned. The device gets DigitalPortOffIndex with
                    // inversion cleared, unless it already reports an index at or above the off
                    // index.
                    if (valve.DigitalInPort == null)
                    {
                        if (currentPort < Info.DigitalPortOffIndex)
                        {
                            device.SetValveDigitalInPort(index, (uint)Info.DigitalPortOffIndex);
                            device.SetValveDigitalInInvert(index, false);
                        }
                    }
                    else
                    {
                        uint digPort = (uint)valve.DigitalInPort.Index;
                        if (digPort != currentPort)
                        {
                            device.SetValveDigitalInPort(index, digPort);
                            // Choosing the off port itself also clears inversion, as in the null
                            // case.
                            if (digPort == Info.DigitalPortOffIndex)
                            {
                                device.SetValveDigitalInInvert(index, false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting valve Dig-In port failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        /// <summary>
        /// Writes the valve mode when it differs from the device. SetDeviceMode relies on this to
        /// apply a mode to every valve.
        /// </summary>
        private void SetValveMode(Models.Valve valve)
        {
            if (!CanExecuteUserAction())
            {
                return;
            }
            try
            {
                ushort index = GetInternalValveIndex(valve);
                if (device.GetValveMode(index) != valve.ValveMode)
                {
                    device.SetValveMode(index, valve.ValveMode);
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting valve mode failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        private void SetValveState(Models.Valve valve)
        {
            if (!CanExecuteUserAction())
            {
                return;
            }

            try
            {
                // Open/closed is sent only in manual mode; in other modes the model edit is not
                // applied to the device.
                if (valve.ValveMode == WvcValveModeEnumNet.WvcValveMode_Manual)
                {
                    int newManualState = valve.State == enValveState.Open ? 1 : 0;

                    ushort index = GetInternalValveIndex(valve);

                    // Set the active state to 1 to avoid re-setting valve-mode in the firmware, but only if 
                    // active was false before.

                    int manualState = device.GetValveManualState(index);
                    // active is read once before any write, so the closing check below uses the
                    // value from before this call. Closing a valve that is already inactive only
                    // writes the manual state.
                    int active = device.GetValveActive(index);

                    if (newManualState == 1 && active == 0)
                    {
                        device.SetValveActive(index, newManualState);
                    }

                    if (newManualState != manualState)
                    {
                        device.SetValveManualState(index, newManualState);
                    }

                    // When the valve is closed while it was active and the device is not in PC mode,
                    // reset the active state as well.
                    if (newManualState == 0 && active == 1 && device.GetDisplayMode() != WvcDisplayModeEnumNet.WvcDisplayMode_PC)
                    {
                        device.SetValveActive(index, newManualState);
                    }
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting valve state failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        /// <summary>
        /// Each device callback below queues its update on the dispatcher. GetValve returns null
        /// for indexes beyond the valve list, and those reports are dropped. The model is assigned
        /// with isUserAction cleared, so the PropertyChanged it raises reaches
        /// SetValveDigInInverted while CanExecuteUserAction is false, and nothing is written back
        /// unless ForceUserAction is set.
        /// </summary>
        private void OnIsValveDigitalInInverted(ushort index, bool isInverted)
        {
            SendToDispatcher(() =>
            {
                Models.Valve valve = GetValve(index);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.DigInInverted = isInverted;
                    isUserAction = true;
                }
            }
            );
        }

        /// <summary>
        /// Reports for unknown ports or for ports modelled as inputs are ignored.
        /// </summary>
        private void OnIsDigitalOutPortInverted(ushort digitalOutPort, bool isInverted)
        {
            SendToDispatcher(() =>
            {
                DigitalPortConfig portConfig = GetPortForIndex(digitalOutPort);
                if (portConfig != null && !portConfig.IsInPort)
                {
                    isUserAction = false;
                    portConfig.IsInverted = isInverted;
                    isUserAction = true;
                }
            }
            );
        }

        /// <summary>
        /// The port resolves to null when no configured port has the reported index, and the valve
        /// then ends up with no digital in port.
        /// </summary>
        private void OnGetValveDigitalInPort(ushort index, uint digitalInPort)
        {
            SendToDispatcher(() =>
            {
                Models.Valve valve = GetValve(index);
                DigitalPortConfig port = GetPortForIndex(digitalInPort);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.DigitalInPort = port;
                    isUserAction = true;
                }
            }
            );
        }

        /// <summary>
        /// Any direction report triggers a full re-read of every port rather than an update of only
        /// the reported one.
        /// </summary>
        private void OnGetDigitalPortDirection(ushort port, PortDirectionEnumNet direction)
        {
            ReadOutDigitalPortSettings();
        }

        /// <summary>
        /// Updates only ports currently modelled as outputs; a valve index outside the list sets
        /// Valve to null.
        /// </summary>
        private void OnGetDigitalOutPortValve(ushort digitalOutPort, uint value)
        {
            SendToDispatcher(() =>
            {
                DigitalPortConfig port = GetPortForIndex(digitalOutPort);
                if (port != null && !port.IsInPort)
                {
                    Models.Valve valve = GetValve(value);
                    isUserAction = false;
                    port.Valve = valve;
                    isUserAction = true;
                }
            }
            );
        }

        private void OnGetValveManualStateEvent(ushort index, int valveManualState)
        {
        }

        /// <summary>
        /// OnValvePropertyChanged does not forward this flag or its analog counterpart, so the
        /// model only mirrors the device here.
        /// </summary>
        private void OnIsValveOpenInDigitalMode(ushort index, bool valveOpen)
        {
            SendToDispatcher(
                () =>
            {
                Models.Valve valve = GetValve(index);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.StateInDigitalMode = (valveOpen ? enValveState.Open : enValveState.Closed);
                    isUserAction = true;
                }
            }
            );
        }

        private void OnIsValveOpenInAnalogMode(ushort index, bool valveOpen)
        {
            SendToDispatcher(
                () =>
            {
                Models.Valve valve = GetValve(index);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.StateInAnalogMode = (valveOpen ? enValveState.Open : enValveState.Closed);
                    isUserAction = true;
                }
            }
            );
        }

        /// <summary>
        /// Suppression keeps SetValveActiveValue from writing the reported value back.
        /// </summary>
        private void OnGetValveActive(ushort index, int valveActive)
        {
            SendToDispatcher(
                () =>
            {
                Models.Valve valve = GetValve(index);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.ActiveValue = valveActive;
                    isUserAction = true;
                }
            }
            );
        }

        /// <summary>
        /// Suppression keeps SetValveMode from writing the reported mode back.
        /// </summary>
        private void OnGetValveMode(ushort index, WvcValveModeEnumNet valveMode)
        {
            SendToDispatcher(
                () =>
            {
                Models.Valve valve = GetValve(index);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.ValveMode = valveMode;
                    isUserAction = true;
                }
            }
            );
        }

        /// <summary>
        /// No suppression is needed because CurrentAnalogVoltage has no device write path.
        /// </summary>
        private void OnGetAnalogVoltage(int voltage)
        {
            SendToDispatcher(
                () =>
            {
                CurrentAnalogVoltage = InternalUnitToVoltage(voltage);
            }
            );
        }

        /// <summary>
        /// The device millivolt value is converted before storing, for example 1200 becomes 1.2 V.
        /// </summary>
        private void OnGetAnalogThresholdLow(ushort index, int threshold)
        {
            SendToDispatcher(
                () =>
            {
                Models.Valve valve = GetValve(index);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.AnalogInLowerThreshold = InternalUnitToVoltage(threshold);
                    isUserAction = true;
                }
            }
            );
        }

        private void OnGetAnalogThresholdHigh(ushort index, int threshold)
        {
            SendToDispatcher(
                () =>
            {
                Models.Valve valve = GetValve(index);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.AnalogInUpperThreshold = InternalUnitToVoltage(threshold);
                    isUserAction = true;
                }
            }
            );
        }

        /// <summary>
        /// Suppression keeps SetValveState from re-driving the manual state and active flag with
        /// the state the device just reported.
        /// </summary>
        private void OnIsValveOpen(ushort index, bool valveOpen)
        {
            SendToDispatcher(
                () =>
            {
                Models.Valve valve = GetValve(index);
                if (valve != null)
                {
                    isUserAction = false;
                    valve.State = valveOpen ? enValveState.Open : enValveState.Closed;
                    isUserAction = true;
                }
            }
            );
        }

        /// <summary>
        /// Runs on the callback thread. The revision argument is not used; instead, the board
        /// description string is read and compared with Info.ValveType. A string containing No
        /// Valves connected queues Disconnect on the dispatcher and raises the error immediately,
        /// so the event comes before the disconnect. Any other difference is only reported.
        /// </summary>
        private void OnGetValveBoardRevisionEvent(uint revision)
        {
            try
            {
                string valveType = device.GetValveBoardRevisionString();
                if (valveType != Info.ValveType)
                {
                    if (valveType.Contains("No Valves connected"))
                    {
                        SendToDispatcher(Disconnect);
                        EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Valve board disconnected!", ""));
                    }
                    else
                    {
                        EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Valve board revision changed: " + valveType, ""));
                    }
                }

            }
            catch (Exception e)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Reading board revision failed: " + e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Runs on the callback thread and re-derives the mode from all valves' groups instead of
        /// using the arguments. Only a changed mode is queued. The property setter then calls
        /// SetManualSelectionMode, which sees the device already in that mode and writes nothing.
        /// </summary>
        private void OnGetValveManualGroupEvent(ushort valve, int valveManualGroup)
        {
            enManualSelectionMode mode;
            try
            {
                mode = GetManualSelectionMode();
                if (mode != manualSelectionMode)
                {
                    SendToDispatcher(() =>
                    {
                        ManualSelectionMode = mode;
                    });
                }
            }
            catch (Exception e)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Reading manual valve group failed: " + e.Message, e.StackTrace));
            }
        }

        private static string GetIniFilePath()
        {
            // the ini file is located in the Firmware directory beside the executable assembly
            return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + @"\Firmware\BranelorUsbUpdate.ini";
        }

        /// <summary>
        /// A new update handler is created and disposed for each check. The path is set and the ini
        /// file loaded before asking whether an update is needed. A false result means no update, a
        /// missing folder or a failure; only the last two raise EvtDeviceError.
        /// </summary>
        public bool IsFirmwareUpdateAvailable()
        {
            if (!Directory.Exists(firmwarePath))
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs($"Firmware update check failed: Firmware directory {firmwarePath} not found!", ""));
                return false;
            }
            try
            {
                using (var updateHandler = new CheckForFirmwareUpdate(device))
                {
                    updateHandler.SetFirmwarePath(firmwarePath);
                    updateHandler.GetNewFirmwareFromIniFile(iniFilePath);
                    return updateHandler.CheckFirmwareUpdateNeeded();
                }
            }
            catch (Exception e)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Firmware update check failed: " + e.Message, e.StackTrace));
            }

            return false;
        }

        /// <summary>
        /// Returns false when no update is needed, the folder is missing or an exception occurs;
        /// otherwise it returns DoFirmwareUpdate's result. Only the missing folder and the
        /// exception raise EvtDeviceError.
        /// </summary>
        public bool PerformFirmwareUpdate()
        {
            if (!Directory.Exists(firmwarePath))
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs($"Firmware update failed: Firmware directory {firmwarePath} not found!", ""));
                return false;
            }
            try
            {

                using (var updateHandler = new CheckForFirmwareUpdate(device))
                {
                    updateHandler.SetFirmwarePath(firmwarePath);
                    updateHandler.GetNewFirmwareFromIniFile(iniFilePath);

                    if (updateHandler.CheckFirmwareUpdateNeeded())
                    {
                        // Set while the update runs, so a USB disconnect caused by the device
                        // restarting can be recognized as expected. If DoFirmwareUpdate throws,
                        // the catch clears the flag.
                        FirmwareUpdateInProgress = true;
                        var result = updateHandler.DoFirmwareUpdate(true);
                        FirmwareUpdateInProgress = false;

                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                FirmwareUpdateInProgress = false;
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Firmware update failed: " + e.Message, e.StackTrace));
            }

            return false;
        }

        /// <summary>
        /// The list is cleared first, so a failed or disconnected read leaves it empty or holding
        /// only the entries read before the error.
        /// </summary>
        private void ReadFirmwareVersions()
        {
            firmwareInfos.Clear();
            try
            {
                if (IsDeviceConnected())
                {
                    uint numVersions = device.GetVersion().GetNumEntries();
                    for (uint index = 0; index < numVersions; index++)
                    {
                        // Destination codes other than control, display and valve board firmware
                        // are skipped.
                        switch (device.GetVersion().GetDestinationCode(index))
                        {
                            case CFirmwareDestinationNet.ControlFirmware:
                                firmwareInfos.Add(new FirmwareInfo("Control", device.GetVersion().GetVersionString(index)));
                                break;
                            case CFirmwareDestinationNet.DisplayFirmware:
                                firmwareInfos.Add(new FirmwareInfo("Display", device.GetVersion().GetVersionString(index)));
                                break;
                            case CFirmwareDestinationNet.ValveBoardFirmware:
                                firmwareInfos.Add(new FirmwareInfo("Valves", device.GetVersion().GetVersionString(index)));
                                break;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Reading Firmware versions failed: " + e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Writes a protocol into one device memory table in this order: select the edit table,
        /// clear its name and every valve's table, write the entries, set the name, store, then
        /// optionally make it the running table. When disconnected, it returns a fail result
        /// without raising EvtDeviceError.
        /// </summary>
        public ResultTuple SaveProtocolToDevice(Protocol protocol, int memoryIndex, bool activate)
        {
            if (!IsDeviceConnected())
            {
                return ResultTuple.CreateFailTuple("Device not connected");
            }

            try
            {
                ushort internalMemoryIndex = GetInternalMemoryIndex(memoryIndex);

                device.SetCurrentEditTableNumber(internalMemoryIndex);
                device.ClearTableName();
                for (ushort valveIndex = 0; valveIndex < device.GetCurrentNumberOfValves(); valveIndex++)
                {
                    device.ClearValveTable(valveIndex);
                }

                // Entries past MaxProtocolEntries are dropped: with a limit of 50, a 60-entry
                // protocol stores entries 0 to 49.
                for (int entryIndex = 0; entryIndex < Math.Min(protocol.Entries.Count, Info.MaxProtocolEntries); entryIndex++)
                {
                    ProtocolEntry entry = protocol.Entries[entryIndex];
                    uint duration = (uint)entry.Duration.AsMilliseconds();
                    // Every valve gets the same duration for the entry. ValveStates is indexed up
                    // to the device's valve count, so a shorter state list throws and ends in the
                    // catch.
                    for (ushort valveIndex = 0; valveIndex < device.GetCurrentNumberOfValves(); valveIndex++)
                    {
                        bool open = entry.ValveStates[valveIndex] == enValveState.Open;
                        device.SetValveTableEntry(valveIndex, (ushort)entryIndex, duration, open);
                    }
                }

                string label = protocol.Label;
                // The name is cut to 32 characters, so a 40-character label keeps its first 32.
                if (label.Length > 32)
                {
                    label = label.Substring(0, 32);
                }
                device.SetTableName(label);
                device.StoreValveTable();

                if (activate)
                {
                    device.SetActiveRunningTableNumber(internalMemoryIndex);
                }
            }
            catch (Exception e)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Saving protocol to device failed: " + e.Message, e.StackTrace));
                return ResultTuple.CreateFailTuple("Saving protocol to device failed: " + e.Message);
            }

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Selects the running table, then switches all valves to table mode and activates them.
        /// SetDeviceMode catches and reports its own errors, so a failure there still returns OK
        /// here.
        /// </summary>
        public ResultTuple StartProtocolOnDevice(int memoryIndex)
        {
            if (!IsDeviceConnected())
            {
                return ResultTuple.CreateFailTuple("Starting protocol on device failed: Device not connected");
            }

            try
            {
                ushort internalMemoryIndex = GetInternalMemoryIndex(memoryIndex);

                device.SetActiveRunningTableNumber(internalMemoryIndex);
                SetDeviceMode(WvcValveModeEnumNet.WvcValveMode_Table, true);
            }
            catch (Exception e)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Starting protocol on device failed: " + e.Message, e.StackTrace));
                return ResultTuple.CreateFailTuple("Starting protocol on device failed: " + e.Message);
            }

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Table selection and clearing match SaveProtocolToDevice, but valve tables are cleared
        /// per model valve, and no entries or name are written.
        /// </summary>
        public ResultTuple DeleteProtocolOnDevice(int memoryIndex)
        {
            if (!IsDeviceConnected())
            {
                return ResultTuple.CreateFailTuple("Deleting protocol on device failed: Device not connected");
            }

            try
            {
                ushort internalMemoryIndex = GetInternalMemoryIndex(memoryIndex);

                device.SetCurrentEditTableNumber(internalMemoryIndex);
                device.ClearTableName();
                // Valve tables and the name are cleared, then stored as on saving.
                foreach (Models.Valve valve in valves)
                {
                    device.ClearValveTable(GetInternalValveIndex(valve));
                }
                device.StoreValveTable();


            }

            catch (Exception e)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Deleting protocol on device failed: " + e.Message, e.StackTrace));
                return ResultTuple.CreateFailTuple("Deleting protocol on device failed: " + e.Message);
            }

            return ResultTuple.CreateOkTuple();
        }

        /// <summary>
        /// Reads one memory table back into a Protocol sized by Info.ValveCount. No connection
        /// check is made. On an exception the error is raised and the entries read so far are
        /// returned. Selecting the edit table changes the same device selection that save and
        /// delete use.
        /// </summary>
        public ProtocolOnDevice LoadProtocolFromDevice(int memoryIndex)
        {
            Protocol protocolOnDevice = new Protocol(Info.ValveCount);
            try
            {
                ushort internalMemoryIndex = GetInternalMemoryIndex(memoryIndex);

                device.SetCurrentEditTableNumber(internalMemoryIndex);
                var label = device.GetTableName();
                protocolOnDevice.Label = label;

                ushort entryIndex = 0;
                bool moreData = true;
                // Reused as ref targets for every GetValveTableEntry call.
                uint duration = 0;
                bool open = false;
                while (moreData)
                {
                    ProtocolEntry entry = protocolOnDevice.CreateEntry();
                    Time entryTime = Time.Zero;

                    for (ushort valveIndex = 0; valveIndex < device.GetCurrentNumberOfValves(); valveIndex++)
                    {
                        device.GetValveTableEntry(valveIndex, entryIndex, ref duration, ref open);
                        // The device duration in milliseconds becomes a Time through its text
                        // form; for example, 250 becomes 250 ms.
                        Time entryDuration = new Time(duration + " ms");

                        // An entry's duration is the first non-zero duration among its valves; if
                        // every valve reports zero, it stays zero.
                        if (entryTime == Time.Zero)
                        {
                            entryTime = entryDuration;
                        }

                        entry.ValveStates[valveIndex] = open ? enValveState.Open : enValveState.Closed;
                    }

                    entry.Duration = entryTime;
                    entryIndex++;

                    // Reading stops at the first entry with zero duration, or once entryIndex,
                    // already incremented, passes MaxProtocolEntries; the stopping entry is
                    // discarded. With a limit of 3, entries 0 to 2 are kept and the fourth read
                    // ends the loop.
                    if (entryTime > Time.Zero && entryIndex <= Info.MaxProtocolEntries)
                    {
                        protocolOnDevice.Entries.Add(entry);
                    }
                    else
                    {
                        moreData = false;
                    }
                }
            }
            catch (Exception e)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs("Loading protocol from device failed: " + e.Message, e.StackTrace));
            }

            return new ProtocolOnDevice(protocolOnDevice, memoryIndex);
        }

        /// <summary>
        /// Rebuilds the list in table order, with one entry per memory table. A table that fails to
        /// load still adds a ProtocolOnDevice holding what was read. Nothing is cleared when
        /// disconnected.
        /// </summary>
        public void ReadProtocolsOnDevice()
        {
            if (!IsDeviceConnected())
            {
                return;
            }

            protocolsOnDevice.Clear();
            for (int memoryIndex = 0; memoryIndex < Info.MemoryTableCount; memoryIndex++)
            {
                ProtocolOnDevice protocol = LoadProtocolFromDevice(memoryIndex);
                protocolsOnDevice.Add(protocol);
            }
        }

        public void SetDeviceMode(WvcValveModeEnumNet mode, bool active)
        {
            if (!IsDeviceConnected())
            {
                return;
            }
            try
            {
                // Valve 0 stands for all valves. If the valves differ, the mode is changed only
                // when valve 0 differs.
                bool changeMode = device.GetValveMode(0) != mode;
                // The mode change goes through each model valve's ValveMode. The device write
                // therefore happens in OnValvePropertyChanged and SetValveMode, and is skipped
                // when CanExecuteUserAction is false.
                if (changeMode)
                {
                    foreach (Models.Valve valve in valves)
                    {
                        valve.ValveMode = mode;
                    }
                }

                foreach (Models.Valve valve in valves)
                {
                    int activeValue = device.GetValveActive(GetInternalValveIndex(valve));
                    // Any active value above 0 counts as active. With active true, a valve
                    // reporting 0 is set to 1 and one reporting 2 is left alone.
                    bool changeActiveStatus = active != (activeValue > 0);
                    if (changeActiveStatus)
                    {
                        device.SetValveActive(GetInternalValveIndex(valve), active ? 1 : 0);
                    }
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting valve mode failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        public void SetPCMode()
        {
            if (!IsDeviceConnected())
            {
                return;
            }
            try
            {
                // SetValveState checks for PC display mode to decide whether closing a manual
                // valve also clears its active flag.
                device.SetDisplayMode(WvcDisplayModeEnumNet.WvcDisplayMode_PC, 2000);
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting display mode failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        public void SetWorkMode()
        {
            if (!IsDeviceConnected())
            {
                return;
            }

            try
            {
                // Outside PC display mode, closing a manual valve in SetValveState also clears its
                // active flag.
                device.SetDisplayMode(WvcDisplayModeEnumNet.WvcDisplayMode_Standard, 0);
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting display mode failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        /// <summary>
        /// Single mode puts every valve in group 0; multi mode gives each valve its own index as
        /// its group. Writes happen only when the mode derived from the device differs. With one
        /// valve both settings give group 0, so it always reads back as Single.
        /// </summary>
        private void SetManualSelectionMode(enManualSelectionMode mode)
        {
            if (!IsDeviceConnected())
            {
                return;
            }
            try
            {
                enManualSelectionMode previousMode = GetManualSelectionMode();
                if (mode != previousMode)
                {
                    foreach (Models.Valve valve in valves)
                    {
                        device.SetValveManualGroup(
                            GetInternalValveIndex(valve),
                            mode == enManualSelectionMode.Single ? 0 : GetInternalValveIndex(valve));
                    }
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Setting manual single selection mode failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }

        }

        /// <summary>
        /// The result is Single when every valve reports the same group, whatever its value: groups
        /// 0,0,0 give Single, while 0,1,2 give Multi. With no valves the set is empty and the
        /// result is Multi.
        /// </summary>
        private enManualSelectionMode GetManualSelectionMode()
        {
            HashSet<int> valveGroups = new HashSet<int>();
            foreach (Models.Valve valve in valves)
            {
                valveGroups.Add(device.GetValveManualGroup(GetInternalValveIndex(valve)));
            }

            if (valveGroups.Count == 1)
            {
                return enManualSelectionMode.Single;
            }

            return enManualSelectionMode.Multi;
        }

        /// <summary>
        /// Does nothing when already disconnected, and in that case EvtDisconnect is not raised.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (IsDeviceConnected())
                {
                    device.Disconnect();
                    EvtDisconnect?.Invoke(this, new DeviceArrivalRemovalEventArgs(false, deviceName));
                }
            }
            catch (Exception ex)
            {
                EvtDeviceError?.Invoke(this, new Models.ErrorEventArgs(
                    string.Format("Disconnecting device failed: {0}", ex.Message),
                    ex.StackTrace)
                );
            }
        }

        /// <summary>
        /// A null handle or an exception from the library counts as disconnected.
        /// </summary>
        private bool IsDeviceConnected()
        {
            if (device == null)
            {
                return false;
            }
            try
            {
                return device.IsConnected();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// BeginInvoke queues the action and returns at once, so callers continue before it runs.
        /// Without a current Application or dispatcher, the action is dropped.
        /// </summary>
        private void SendToDispatcher(Action action)
        {
            Application.Current?.Dispatcher?.BeginInvoke(action);
        }

        /// <summary>
        /// Gates every model-to-device write: the device must be connected, and the change must be
        /// a real user change or ForceUserAction must be set.
        /// </summary>
        private bool CanExecuteUserAction()
        {
            return IsDeviceConnected() && (ForceUserAction || isUserAction);
        }

        private ushort GetInternalValveIndex(Models.Valve valve)
        {
            return (ushort)valve.Index;
        }

        /// <summary>
        /// Position lookup that relies on valves being stored in index order; out-of-range indexes
        /// give null.
        /// </summary>
        private Models.Valve GetValve(ushort index)
        {
            return valves.Count > index ? valves[index] : null;
        }

        private Models.Valve GetValve(uint index)
        {
            return GetValve((ushort)index);
        }

        /// <summary>
        /// Linear search over the configured ports by Index, returning null when none matches. It
        /// needs DigitalPortSettings, so it works only after InitializeDigitalPorts.
        /// </summary>
        private DigitalPortConfig GetPortForIndex(ushort port)
        {
            return DigitalPortSettings.AllDigitalPorts.FirstOrDefault(x => x.Index == port);
        }

        private DigitalPortConfig GetPortForIndex(uint port)
        {
            return DigitalPortSettings.AllDigitalPorts.FirstOrDefault(x => x.Index == port);
        }

        /// <summary>
        /// Converts to the device unit, millivolts: 2.5 V gives 2500.
        /// </summary>
        private int VoltageToInternalUnit(Voltage voltage)
        {
            return voltage.AsMilliVolts();
        }

        /// <summary>
        /// Device values are millivolts: 1500 becomes 1,500,000,000 with exponent -9, which is 1.5
        /// V, the inverse of AsMilliVolts above. The product is computed as a long, so no int input
        /// overflows.
        /// </summary>
        private Voltage InternalUnitToVoltage(int internalUnit)
        {
            return new Voltage(internalUnit * 1000000L, -9);
        }

        /// <summary>
        /// Memory indexes pass through unchanged as the device table number, with no range check.
        /// </summary>
        private ushort GetInternalMemoryIndex(int memoryIndex)
        {
            return (ushort)memoryIndex;
        }

        private ushort GetInternalPortIndex(DigitalPortConfig port)
        {
            return (ushort)port.Index;
        }
    }
}
