using System;
using Branelor.ValveControl.Utilities;

namespace Branelor.ValveControl.Models
{
	/// <summary>
	/// One step of a protocol: how long it lasts and the state of each valve during it.
	/// </summary>
	public class ProtocolEntry
	{
		/// <summary>
		/// Duration of the step.
		/// </summary>
		public Time Duration { get; set; }

		/// <summary>
		/// State of each valve, indexed by valve; all start Closed.
		/// </summary>
		public enValveState[] ValveStates { get; }

		/// <summary>
		/// Initializes an entry of zero duration with every valve closed.
		/// </summary>
		public ProtocolEntry(int numValves)
		{
			Duration = Time.Zero;
			ValveStates = new enValveState[numValves];
			Array.Fill(ValveStates, enValveState.Closed);
		}
	}
}
