using System;

namespace Branelor.ValveControl.Device
{
    /// <summary>
    /// Holds information about device arrivals and removals.
    /// </summary>
    public class DeviceArrivalRemovalEventArgs : EventArgs
    {
        /// <summary>
        /// True if device is connected.
        /// </summary>
        public bool Arrival { get; }
        /// <summary>
        /// The device that was changed.
        /// </summary>
        public NamedDevice Device { get; }

        /// <summary>
        /// Initializes a new DeviceArrivalRemovalEventArgs instance.
        /// </summary>
        /// <param name="arrival">Defines Arrival</param>
        /// <param name="device">The added or removed device.</param>
        public DeviceArrivalRemovalEventArgs(bool arrival, NamedDevice device)
        {
            // False means the device was removed. Device then names the device that went away.
            Arrival = arrival;
            Device = device;
        }
    }
}
