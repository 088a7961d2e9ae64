namespace Branelor.ValveControl.Device
{
    /// <summary>
    /// Represents a named valve controller device.
    /// </summary>
    public class NamedDevice
    {
        /// <summary>
        /// The name of the device.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// The serial number of the device.
        /// </summary>
        public string SerialNumberDevice { get; }
        /// <summary>
        /// The serial number of the valve board.
        /// </summary>
        public string SerialNumberValves { get; }

        /// <summary>
        /// Initializes a new NamedDevice instance.
        /// </summary>
        /// <param name="name">Defines Name.</param>
        /// <param name="serialNumberDevice">Defines SerialNumberDevice.</param>
        /// <param name="serialNumberValves">Defines SerialNumberValves.</param>
        public NamedDevice(string name, string serialNumberDevice, string serialNumberValves)
        {
            Name = name;
            SerialNumberDevice = serialNumberDevice;
            SerialNumberValves = serialNumberValves;
        }

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        /// <returns>Format: "Name (SerialNumberDevice)""</returns>
        public override string ToString()
        {
            // Example: Name "Ctrl" with serial "123" gives "Ctrl (123)". The valve board serial is
            // left out.
            return $"{Name} ({SerialNumberDevice})";
        }
    }
}
