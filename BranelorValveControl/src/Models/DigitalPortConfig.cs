using System;
using WpfTools.MVVM;

namespace Branelor.ValveControl.Models
{
	/// <summary>
	/// Settings of one digital port: its direction and, as an output, the valve it follows and
	/// whether it is inverted. Each setter raises its event so the device can be written.
	/// </summary>
	public class DigitalPortConfig : ViewModelBase, IDigitalPort
	{
		private bool isInPort = true;
		private bool isInverted;
		private Valve valve;

		public int Index { get; }

		public string Label => "Port " + Index;

		/// <summary>
		/// Only an input port can drive a valve's digital input.
		/// </summary>
		public bool IsValid => IsInPort;

		/// <summary>
		/// True for an input port, false for an output port.
		/// </summary>
		public bool IsInPort
		{
			get { return isInPort; }
			set
			{
				isInPort = value;
				OnChanged(nameof(IsInPort));
				OnChanged(nameof(IsValid));
				EvtIsInPortChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Output port only: the output is the inverse of the valve state.
		/// </summary>
		public bool IsInverted
		{
			get { return isInverted; }
			set
			{
				isInverted = value;
				OnChanged(nameof(IsInverted));
				EvtIsInvertedChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Output port only: the valve whose state the port shows, or null for none.
		/// </summary>
		public Valve Valve
		{
			get { return valve; }
			set
			{
				valve = value;
				OnChanged(nameof(Valve));
				EvtValveChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler EvtIsInPortChanged;
		public event EventHandler EvtIsInvertedChanged;
		public event EventHandler EvtValveChanged;

		public DigitalPortConfig(int index)
		{
			Index = index;
		}
	}
}
