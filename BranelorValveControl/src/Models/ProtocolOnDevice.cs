using System;
using System.Windows.Input;
using WpfTools.MVVM;

namespace Branelor.ValveControl.Models
{
	/// <summary>
	/// A protocol held in one memory slot of the device. Its commands only raise events; the
	/// protocol view model does the work.
	/// </summary>
	public class ProtocolOnDevice
	{
		/// <summary>
		/// Names the memory slot an action is meant for.
		/// </summary>
		public class ProtocolOnDeviceActionEventArgs : EventArgs
		{
			public int MemoryIndex { get; }

			public ProtocolOnDeviceActionEventArgs(int memoryIndex)
			{
				MemoryIndex = memoryIndex;
			}
		}

		public Protocol Protocol { get; }
		public int MemoryIndex { get; }

		public event EventHandler<ProtocolOnDeviceActionEventArgs> EvtLoad;
		public event EventHandler<ProtocolOnDeviceActionEventArgs> EvtStore;
		public event EventHandler<ProtocolOnDeviceActionEventArgs> EvtDelete;
		public event EventHandler<ProtocolOnDeviceActionEventArgs> EvtPlay;

		public ICommand CmdLoad { get; set; }
		public ICommand CmdStore { get; set; }
		public ICommand CmdDelete { get; set; }
		public ICommand CmdPlay { get; set; }

		public ProtocolOnDevice(Protocol protocol, int memoryIndex)
		{
			Protocol = protocol;
			MemoryIndex = memoryIndex;
			CmdLoad = new ActionCommand(obj => EvtLoad?.Invoke(this, new ProtocolOnDeviceActionEventArgs(MemoryIndex)), null);
			CmdStore = new ActionCommand(obj => EvtStore?.Invoke(this, new ProtocolOnDeviceActionEventArgs(MemoryIndex)), null);
			CmdDelete = new ActionCommand(obj => EvtDelete?.Invoke(this, new ProtocolOnDeviceActionEventArgs(MemoryIndex)), null);
			CmdPlay = new ActionCommand(obj => EvtPlay?.Invoke(this, new ProtocolOnDeviceActionEventArgs(MemoryIndex)), null);
		}
	}
}
