using System.Collections.ObjectModel;
using Branelor.ValveControl.Device;

namespace Branelor.ValveControl.Models
{
	/// <summary>
	/// The digital ports of a device, one <see cref="DigitalPortConfig"/> per port.
	/// </summary>
	public class DigitalPortSettings
	{
		/// <summary>
		/// All ports, at the position of their index.
		/// </summary>
		public ObservableCollection<DigitalPortConfig> AllDigitalPorts { get; }

		/// <summary>
		/// Creates one port config for each of the device's DigitalPortCount ports.
		/// </summary>
		public DigitalPortSettings(IValveControlDevice device)
		{
			AllDigitalPorts = new ObservableCollection<DigitalPortConfig>();
			for (int index = 0; index < device.Info.DigitalPortCount; index++)
				AllDigitalPorts.Add(new DigitalPortConfig(index));
		}
	}
}
