using System;
using System.IO;
using System.Text;
using Branelor.Tools;
using Branelor.ValveControl.Models;

namespace Branelor.ValveControl.IO
{
	/// <summary>
	/// Provides methods to write protocols.
	/// </summary>
	internal static class ProtocolWriter
	{
		/// <summary>
		/// Writes a protocol.
		/// </summary>
		/// <param name="fileName">Full path to file.</param>
		/// <param name="protocol">The protocol to write.</param>
		/// <returns>Information about fail or ok.</returns>
		public static ResultTuple WriteToFile(string fileName, Protocol protocol)
		{
			try
			{
				var sb = new StringBuilder();
				CreateHeader(sb, protocol);
				CreateProtocol(sb, protocol);
				File.WriteAllText(fileName, sb.ToString());
			}
			catch (Exception ex)
			{
				return ResultTuple.CreateFailTuple(ex.Message);
			}

			return ResultTuple.CreateOkTuple();
		}

		/// <summary>
		/// ProtocolReader compares the trimmed second line against this text, so changing it makes
		/// older files unreadable.
		/// </summary>
		public static string HeaderString = "Valve Control Protocol";
		private const int version = 1;
		private const char separator = ',';

		private static void CreateHeader(StringBuilder sb, Protocol protocol)
		{
			// The reader sees this "sep=" line and takes its separator from it instead of
			// guessing.
			sb.AppendLine($"sep={separator}");
			sb.AppendLine(HeaderString);
			sb.AppendLine($"Version: {version}");
			sb.AppendLine();

			sb.AppendLine($"Valves: {protocol.ValveCount}");
			sb.AppendLine();

			sb.AppendLine($"Protocol Name: {protocol.Label}");
			sb.AppendLine();

			// The label text is matched by the reader only with StartsWith("Duration").
			sb.Append("Duration [ms]");
			for (int i = 0; i < protocol.ValveCount; i++)
			{
				sb.Append(separator);
				// A name holding the separator or a quote is quoted as in CSV, so the reader keeps it
				// whole.
				string name = protocol.ValveNames[i];
				sb.Append(name.IndexOfAny(new[] { separator, '"' }) < 0 ? name : "\"" + name.Replace("\"", "\"\"") + "\"");
			}

			sb.Append(Environment.NewLine);
		}

		private static void CreateProtocol(StringBuilder sb, Protocol protocol)
		{
			foreach (ProtocolEntry entry in protocol.Entries)
			{
				// Whole milliseconds, because the reader accepts digits only.
				sb.Append(entry.Duration.AsMilliseconds());
				foreach (enValveState state in entry.ValveStates)
				{
					sb.Append(separator);
					sb.Append(state == enValveState.Open ? 1 : 0);
				}

				sb.Append(Environment.NewLine);
			}
		}
	}
}
