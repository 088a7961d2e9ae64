/*
 * Declares the contract between a connected valve controller and the view layer, so views depend
 * only on this interface. A device reports disconnection, errors and initialization through
 * events, exposes its valves, stored protocols and firmware entries as observable collections, and
 * addresses stored protocols by memory index. Saving, starting and deleting report success or
 * failure through a ResultTuple.
 */
using System;
using System.Collections.ObjectModel;

using Branelor.Tools;
using Branelor.Usb;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;

namespace Branelor.ValveControl.Device
{
    /// <summary>   Selection mode for valves. </summary>

    public enum enManualSelectionMode
    {
        /// <summary>
        /// Single and Multi are the only choices for ManualSelectionMode; no values are assigned,
        /// so Single is 0.
        /// </summary>
        Single,
        Multi
    }

    /// <summary>   Interface for the connection to the WPF view layer.
    ///             In this way you prefer seperation of concerns. </summary>

    public interface IValveControlDevice
    {
        event EventHandler<DeviceArrivalRemovalEventArgs> EvtDisconnect;
        event EventHandler<ErrorEventArgs> EvtDeviceError;
        event EventHandler<InitializationEventArgs> EvtInitialization;

        NamedDevice DeviceName { get; }
        ObservableCollection<Valve> Valves { get; }
        ObservableCollection<ProtocolOnDevice> ProtocolsOnDevice { get; }
        bool IsConnected { get; }
        Voltage CurrentAnalogVoltage { get; }
        /// <summary>
        /// The only settable property here; every other member state is read-only to callers.
        /// </summary>
        enManualSelectionMode ManualSelectionMode { get; set; }
        DeviceInfo Info { get; }
        ObservableCollection<FirmwareInfo> FirmwareInfos { get; }
        bool FirmwareUpdateInProgress { get; }

        void Disconnect();
        void SetDeviceMode(WvcValveModeEnumNet mode, bool active);
        void ReadProtocolsOnDevice();
        ResultTuple SaveProtocolToDevice(Protocol protocol, int memoryIndex, bool activate);
        ProtocolOnDevice LoadProtocolFromDevice(int memoryIndex);
        ResultTuple StartProtocolOnDevice(int memoryIndex);
        ResultTuple DeleteProtocolOnDevice(int memoryIndex);
        ResultTuple Initialize();
        void SetPCMode();
        void SetWorkMode();
        bool IsFirmwareUpdateAvailable();
    }
}
