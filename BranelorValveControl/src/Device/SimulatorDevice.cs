/*
 * Implements the valve control device interface entirely in memory, with no hardware behind it.
 * The constructor builds the valve list through SetValveCount and then fixes the port, memory and
 * protocol limits. Most commands either do nothing or return an OK result without storing
 * anything, so repeated calls leave the state unchanged. Disconnect is the only member that raises
 * an event.
 */
using Branelor.Tools;
using Branelor.Usb;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using System;
using System.Collections.ObjectModel;

namespace Branelor.ValveControl.Device
{

    public class SimulatorDevice : IValveControlDevice
    {

        #region public events
        public event EventHandler<DeviceArrivalRemovalEventArgs> EvtDisconnect;
        public event EventHandler<ErrorEventArgs> EvtDeviceError;
        public event EventHandler<InitializationEventArgs> EvtInitialization;
        #endregion


        #region public properties
        public NamedDevice DeviceName { get; }

        public Voltage CurrentAnalogVoltage { get; }

        public enManualSelectionMode ManualSelectionMode { get; set; }

        public ObservableCollection<Valve> Valves { get; }

        public ObservableCollection<ProtocolOnDevice> ProtocolsOnDevice { get; }

        public bool IsConnected { get; }

        public DeviceInfo Info
        {
            get
            {
                // A new DeviceInfo is built from this object on every read, so it reflects the
                // current values. LoadProtocolFromDevice relies on it for the valve count.
                return new DeviceInfo(this);
            }
        }

        public int ValveOffIndex { get; set; }
        public int DigitalPortOffIndex { get; set; }
        public int DigitalPortCount { get; set; }
        public int MemoryTableCount { get; }
        public int MaxProtocolEntries { get; set; }
        public DigitalPortSettings DigitalPortSettings { get; private set; }
        public string ValveType { get; set; }
        public ObservableCollection<FirmwareInfo> FirmwareInfos { get; }
        public bool FirmwareUpdateInProgress { get; }
        #endregion


        #region constructor

        public SimulatorDevice(int numberOfValves)
        {
            // Valves must exist before SetValveCount runs, because that method calls Clear on it.
            // Reversing these two lines would throw a NullReferenceException.
            Valves = new ObservableCollection<Valve>();
            SetValveCount(numberOfValves);

            ValveOffIndex = 8;
            DigitalPortOffIndex = 17;
            DigitalPortCount = 17;
            MemoryTableCount = 12;
            MaxProtocolEntries = 256;
            DeviceName = new NamedDevice("Simulator", string.Empty, string.Empty);
            FirmwareInfos = new ObservableCollection<FirmwareInfo>();
            ValveType = "Sim Valve";
            CurrentAnalogVoltage = new Voltage("42 mV", -9);
            ManualSelectionMode = enManualSelectionMode.Multi;
            DigitalPortSettings = new DigitalPortSettings(this);
            ProtocolsOnDevice = new ObservableCollection<ProtocolOnDevice>();
        }

        #endregion

        public void Disconnect()
        {
            // The event carries false and a fixed NamedDevice rather than DeviceName. Nothing
            // happens when there are no subscribers.
            EvtDisconnect?.Invoke(this, new DeviceArrivalRemovalEventArgs(false, new NamedDevice("Simulator", "xxxx", "yyyy")));
        }

        public void SetDeviceMode(WvcValveModeEnumNet mode, bool active)
        {
        }

        public void ReadProtocolsOnDevice()
        {
        }

        public ResultTuple SaveProtocolToDevice(Protocol protocol, int memoryIndex, bool activate)
        {
            // Nothing is stored and ProtocolsOnDevice stays unchanged, so a later load does not
            // return this protocol.
            return ResultTuple.CreateOkTuple();
        }

        public ProtocolOnDevice LoadProtocolFromDevice(int memoryIndex)
        {
            // Whatever memoryIndex is given, this returns a fresh empty Protocol sized by
            // Info.ValveCount.
            return new ProtocolOnDevice(new Protocol(Info.ValveCount), memoryIndex);
        }

        public ResultTuple StartProtocolOnDevice(int memoryIndex)
        {
            return ResultTuple.CreateOkTuple();
        }

        public ResultTuple DeleteProtocolOnDevice(int memoryIndex)
        {
            return ResultTuple.CreateOkTuple();
        }

        public ResultTuple Initialize()
        {
            return ResultTuple.CreateOkTuple();
        }

        public void SetPCMode()
        {
        }

        public void SetWorkMode()
        {
        }

        public bool IsFirmwareUpdateAvailable()
        {
            // Returning false keeps callers from entering any firmware update flow.
            return false;
        }

        /// <summary>
        /// Replaces every valve, and the observers of Valves see one Reset followed by one Add per
        /// valve. For example, 3 yields valves 0, 1 and 2, all set to Internal mode. A value of
        /// zero or below leaves the list empty.
        /// </summary>
        public void SetValveCount(int numberOfValves)
        {
            Valves.Clear();
            for (int i = 0; i < numberOfValves; i++)
            {
                Valve addValve = new Valve(i);
                addValve.ValveMode = WvcValveModeEnumNet.Internal;
                Valves.Add(addValve);
            }
        }
    }
}
