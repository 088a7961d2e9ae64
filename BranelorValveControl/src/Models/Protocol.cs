using System;
using System.Collections.Generic;
using Branelor.ValveControl.Utilities;

namespace Branelor.ValveControl.Models
{
	/// <summary>
	/// A protocol: its label, one name per valve and the entries that run one after another.
	/// </summary>
	public class Protocol
	{
		/// <summary>
		/// Name of the protocol.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// Number of valves every entry holds a state for.
		/// </summary>
		public int ValveCount { get; private set; }

		/// <summary>
		/// One name per valve, "Valve 1".."Valve n" until set.
		/// </summary>
		public List<string> ValveNames { get; }

		/// <summary>
		/// Entries in running order.
		/// </summary>
		public List<ProtocolEntry> Entries { get; }

		/// <summary>
		/// Initializes an empty protocol for the given number of valves.
		/// </summary>
		public Protocol(int valveCount)
		{
			Label = "Protocol";
			ValveCount = valveCount;
			ValveNames = new List<string>();
			for (int i = 0; i < valveCount; i++)
				ValveNames.Add("Valve " + (i + 1));
			Entries = new List<ProtocolEntry>();
		}

		/// <summary>
		/// Creates an entry sized to this protocol without appending it.
		/// </summary>
		public ProtocolEntry CreateEntry()
		{
			return new ProtocolEntry(ValveCount);
		}

		/// <summary>
		/// Creates an entry sized to this protocol and appends it.
		/// </summary>
		public ProtocolEntry CreateAndAppendEntry()
		{
			ProtocolEntry entry = CreateEntry();
			Entries.Add(entry);
			return entry;
		}

		/// <summary>
		/// Makes this protocol an independent copy of other, valve count included.
		/// </summary>
		public void Copy(Protocol other)
		{
			Label = other.Label;
			ValveCount = other.ValveCount;
			ValveNames.Clear();
			ValveNames.AddRange(other.ValveNames);
			Entries.Clear();
			foreach (ProtocolEntry entry in other.Entries)
			{
				ProtocolEntry copy = new ProtocolEntry(entry.ValveStates.Length);
				copy.Duration = entry.Duration;
				Array.Copy(entry.ValveStates, copy.ValveStates, entry.ValveStates.Length);
				Entries.Add(copy);
			}
		}

		/// <summary>
		/// A protocol (labelled "Protocol") with one 10 s entry per valve; entry i opens valve i only.
		/// </summary>
		public static Protocol CreateDefaultProtocol(int valveCount)
		{
			Protocol protocol = new Protocol(valveCount);
			for (int i = 0; i < valveCount; i++)
			{
				ProtocolEntry entry = protocol.CreateAndAppendEntry();
				entry.Duration = new Time("10 s");
				entry.ValveStates[i] = enValveState.Open;
			}
			return protocol;
		}
	}
}
