using Branelor.Usb;

namespace Branelor.ValveControl.Device
{
    /// <summary>
    /// Holds information about the device.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// GetTotalNumberOfValves().
        /// </summary>
        public int ValveOffIndex { get; }
        /// <summary>
        /// GetCurrentNumberOfValves().
        /// </summary>
        public int ValveCount { get; }
        /// <summary>
        /// GetTotalNumberOfDigitalPorts().
        /// </summary>
        public int DigitalPortOffIndex { get; }
        /// <summary>
        /// GetTotalNumberOfDigitalPorts().
        /// </summary>
        public int DigitalPortCount { get; }
        /// <summary>
        /// GetTotalNumberOfTables().
        /// </summary>
        public int MemoryTableCount { get; }
        /// <summary>
        /// GetTotalTableSize().
        /// </summary>
        public int MaxProtocolEntries { get; }
        /// <summary>
        /// GetValveBoardRevisionString().
        /// </summary>
        public string ValveType { get; }

        /// <summary>
        /// Initializes a new DeviceInfo instance.
        /// </summary>
        /// <param name="device">Derived from Branelor.ValveControl.Device.SimulatorDevice.</param>
        public DeviceInfo(SimulatorDevice device)
        {
            // A simulator gives its valve count directly from its Valves list.
            ValveOffIndex = device.ValveOffIndex;
            ValveCount = device.Valves.Count;
            DigitalPortOffIndex = device.DigitalPortOffIndex;
            DigitalPortCount = device.DigitalPortCount;
            MemoryTableCount = device.MemoryTableCount;
            MaxProtocolEntries = device.MaxProtocolEntries;
            ValveType = device.ValveType;
        }

        /// <summary>
        /// Initializes a new DeviceInfo instance.
        /// </summary>
        /// <param name="device">The valve controller device.</param>
        public DeviceInfo(CWarnerValveControllerDeviceNet device)
        {
            // ValveOffIndex holds the total valve count, while ValveCount holds the current count
            // from a separate call.
            ValveOffIndex = device.GetTotalNumberOfValves();
            ValveCount = device.GetCurrentNumberOfValves();
            DigitalPortOffIndex = device.GetTotalNumberOfDigitalPorts();
            // Hardware reports only a total, so the off index and the port count are the same
            // value.
            DigitalPortCount = DigitalPortOffIndex;
            MemoryTableCount = device.GetTotalNumberOfTables();
            MaxProtocolEntries = device.GetTotalTableSize();
            ValveType = device.GetValveBoardRevisionString();
        }
    }
}
