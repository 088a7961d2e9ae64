using Branelor.Tools;
using System;
using System.Collections.Generic;

namespace Branelor.ValveControl.Device
{
    /// <summary>   The device connector is used for receiving information about all kind of devices
    ///             that are connected to the PC.
    ///             It gets device information and registers events, if a device was added or removed. 
    ///             Furthermore the connection and disconnection of the device can be managed by the user. </summary>

    internal interface IDeviceConnector
    {
        /// <summary>
        /// Rebuilt on every arrival or removal, so references held elsewhere see the contents
        /// change.
        /// </summary>
        List<NamedDevice> AvailableDevices { get; }

        event EventHandler<DeviceArrivalRemovalEventArgs> EvtDeviceArrival;
        /// <summary>
        /// Raised only for removal of the currently connected device.
        /// </summary>
        event EventHandler<DeviceArrivalRemovalEventArgs> EvtDisconnectSelectedDevice;         

        (ResultTuple, IValveControlDevice) Connect(NamedDevice deviceToConnect);
    }
}
