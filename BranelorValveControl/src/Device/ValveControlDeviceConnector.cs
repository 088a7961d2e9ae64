/*
 * Tracks the valve controllers attached over USB and connects one of them on request. The USB
 * list's arrival and removal callbacks rebuild AvailableDevices and raise this class's own events.
 * A removal raises EvtDisconnectSelectedDevice only when it matches the device currently
 * connected. Connect finds the device by serial number, opens the one shared native device object
 * and, if a firmware update is offered, runs it and reconnects once. Dispose disconnects that
 * device and releases both native objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.Tools;
using Branelor.Usb;

namespace Branelor.ValveControl.Device
{
    /// <summary>   The device connector is used for receiving information about all kind of devices
    ///             that are connected to the PC.
    ///             It gets device information and registers events, if a device was added or removed. 
    ///             Furthermore the connection and disconnection of the device can be managed by the user. </summary>

    internal sealed class ValveControlDeviceConnector : IDeviceConnector, IDisposable
    {
        /// <summary>
        /// Created for one device kind and walked by RefreshDeviceList; its callbacks are
        /// subscribed in the constructor.
        /// </summary>
        private readonly CBranelorUsbListNet usbDeviceList = new CBranelorUsbListNet(DeviceEnumNet.WvcValveController);
        /// <summary>
        /// One native device object serves every Connect call and is matched against removals by
        /// serial number.
        /// </summary>
        private CWarnerValveControllerDeviceNet device = new CWarnerValveControllerDeviceNet();
        /// <summary>
        /// Read back from the native device after each connection attempt and cleared when that
        /// device is removed; it gates the removal event.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// Non-null only while Connect runs a firmware update; arrivals with this entry's serial
        /// number are ignored during that time.
        /// </summary>
        private CBranelorUsbListEntryNet entryPerformingFirmwareUpdate;
        
        public ValveControlDeviceConnector()
        {
            usbDeviceList.DeviceArrival += OnDeviceArrival;
            usbDeviceList.DeviceRemoval += OnDeviceRemoval;
            AvailableDevices = new List<NamedDevice>();
            // Fills the list at once so devices already plugged in are visible before any arrival
            // event.
            RefreshDeviceList();
        }

        public List<NamedDevice> AvailableDevices { get; }

        public event EventHandler<DeviceArrivalRemovalEventArgs> EvtDeviceArrival;
        public event EventHandler<DeviceArrivalRemovalEventArgs> EvtDisconnectSelectedDevice;

        private void RefreshDeviceList()
        {
            // Rebuilt from scratch so removed devices drop out; each entry costs a short
            // connection to read its valve serial number.
            AvailableDevices.Clear();
            for (uint i = 0; i < usbDeviceList.Count; i++)
            {
                var entry = usbDeviceList.GetUsbListEntry(i);
                var valveSerialNumber = ReadValveSerialNumber(entry);
                AvailableDevices.Add(new NamedDevice(entry.DeviceName, entry.SerialNumber, valveSerialNumber));
            }
        }

        private string ReadValveSerialNumber(CBranelorUsbListEntryNet entry)
        {
            try
            {
                var usbFactory = new CBranelorUsbFactoryNet();
                // Opens a temporary connection just long enough to query the serial number of the
                // Wvc destination.
                usbFactory.Connect(entry, 2);
                var serialNumber = usbFactory.GetDestinationSerialNumber(CFirmwareDestinationNet.Wvc);
                usbFactory.Disconnect();
                return serialNumber;
            }
            catch (Exception)
            {
                // Any failure yields the literal "N/A", so the device still gets a list entry.
                return "N/A";
            }
        }

        private void OnDeviceArrival(CBranelorUsbListEntryNet entry)
        {
            // Re-enumeration during a firmware update would otherwise announce the device being
            // flashed as a new arrival.
            if (entryPerformingFirmwareUpdate != null && entryPerformingFirmwareUpdate.SerialNumber == entry.SerialNumber)
                return;

            RefreshDeviceList();
            var valveSerialNumber = ReadValveSerialNumber(entry);
            // Arrival events carry true, removal events false, each with a freshly built
            // NamedDevice.
            EvtDeviceArrival?.Invoke(this, new DeviceArrivalRemovalEventArgs(true, new NamedDevice(entry.DeviceName, entry.SerialNumber, valveSerialNumber)));
        }

        private void OnDeviceRemoval(CBranelorUsbListEntryNet entry)
        {
            RefreshDeviceList();
            // Removals of devices other than the connected one only refresh the list.
            if (isConnected && entry.SerialNumber == device.SerialNumber)
            {
                var valveSerialNumber = ReadValveSerialNumber(entry);
                EvtDisconnectSelectedDevice?.Invoke(this, new DeviceArrivalRemovalEventArgs(false, new NamedDevice(entry.DeviceName, entry.SerialNumber, valveSerialNumber)));
                isConnected = false;
            }
        }

        public (ResultTuple, IValveControlDevice) Connect(NamedDevice deviceToConnect)
        {
            // Matches on the device serial number, not the name; the first matching entry wins.
            var dev = usbDeviceList.GetUsbListEntries().FirstOrDefault(x => x.SerialNumber == deviceToConnect.SerialNumberDevice);

            if (dev != null)
            {
                var reason = device.Connect(dev, 1);
                // Success is taken from the device's own state, not from the returned code.
                isConnected = device.IsConnected();

                if (isConnected)
                {
                    var valveControlDevice = new ValveControlDevice(device, deviceToConnect);

                    // After an update the method calls itself once; the entry stays marked during
                    // that call, so a device that still reports an update is not flashed again.
                    if (entryPerformingFirmwareUpdate == null && valveControlDevice.IsFirmwareUpdateAvailable())
                    {
                        // Marked before the update starts so the arrival handler ignores this
                        // entry while it is flashed.
                        entryPerformingFirmwareUpdate = dev;
                        try
                        {
                            valveControlDevice.PerformFirmwareUpdate();

                            // connect again after the update, ignore potential returned error
                            return Connect(deviceToConnect);
                        }
                        finally
                        {
                            // Cleared even when the update or the nested Connect throws, so a
                            // later Connect can offer an update again.
                            entryPerformingFirmwareUpdate = null;
                        }
                    }

                    return (ResultTuple.CreateOkTuple(), valveControlDevice);
                }

                // This one return code gets its own message; any other failure reports the code as
                // a number.
                if (reason == 0xE01F0010)
                {
                    return (ResultTuple.CreateFailTuple("Device is connected to a different Valve Control software instance"), null);
                }

                return (ResultTuple.CreateFailTuple("Connection failed with code: " + reason), null);
            }
            else
            {
                // An unknown serial number fails without touching the native device.
                return (ResultTuple.CreateFailTuple("No device with serial number " + deviceToConnect.SerialNumberDevice + " found"), null);
            }
        }

        public void Dispose()
        {
            // Disconnect only when still connected, then dispose the device before the USB list.
            if (device.IsConnected())
            {
                device.Disconnect();
            }

            device.Dispose();
            usbDeviceList.Dispose();
        }
    }
}
