using System;

namespace Branelor.ValveControl.Models
{
	/// <summary>
	/// An error with a short message and its details.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		public string Message { get; }
		public string Details { get; }

		public ErrorEventArgs(string message, string details)
		{
			Message = message;
			Details = details;
		}
	}

	/// <summary>
	/// A message for the user, optionally with an action offered beside it.
	/// </summary>
	public class MessageEventArgs : EventArgs
	{
		public string Message { get; }
		public string ActionLabel { get; }
		public Action Action { get; }
		public bool HasAction => Action != null;

		public MessageEventArgs(string message)
			: this(message, null, null)
		{
		}

		public MessageEventArgs(string message, string actionLabel, Action action)
		{
			Message = message;
			ActionLabel = actionLabel;
			Action = action;
		}
	}

	/// <summary>
	/// Tells whether a protocol ran to its end (true) or was stopped (false).
	/// </summary>
	public class ProtocolFinishedEventArgs : EventArgs
	{
		public bool HasFinished { get; }

		public ProtocolFinishedEventArgs(bool hasFinished)
		{
			HasFinished = hasFinished;
		}
	}

	/// <summary>
	/// State of a protocol stored on the device, reported as the valves' ActiveValue in protocol mode.
	/// </summary>
	public enum enValveProtocolState
	{
		Idle = 0,
		Running = 1,
		Finished = 2,
		Paused = 3
	}
}
