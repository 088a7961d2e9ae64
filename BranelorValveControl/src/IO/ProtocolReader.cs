/*
 * Reads a protocol text file in the layout ProtocolWriter produces. The whole file is read, the
 * separator is chosen, and the header is parsed into a Protocol holding the valve count, label and
 * valve names. Every remaining line is then parsed into one entry. Failures come back as a
 * ResultTuple with a message and a null protocol instead of being thrown, and a shared line
 * counter carries the position from the header parse to the entry parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Branelor.Tools;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using Microsoft.VisualBasic.FileIO;

namespace Branelor.ValveControl.IO
{
	/// <summary>
	/// Provides methods to read protocols.
	/// </summary>
	internal static class ProtocolReader
	{
		/// <summary>
		/// Highest accepted format version; the version number must lie in 0..maximumVersion, so 0
		/// and 1 pass and 2 fails.
		/// </summary>
		private const int maximumVersion = 1;

		/// <summary>
		/// Reads a protocol
		/// </summary>
		/// <param name="fileName">Full path to file.</param>
		/// <returns>The protocol or if failed it returns null and an information why it failed.</returns>
		public static (ResultTuple, Protocol) ReadFromFile(string fileName)
		{
			if (!File.Exists(fileName))
			{
				return (ResultTuple.CreateFailTuple("File not found!"), null);
			}

			try
			{
				int lineCount = 0;

				string[] lines = File.ReadAllLines(fileName);
				// The separator must be known first, because header trimming and the splitting of
				// the valve-name line depend on it.
				var (separator, firstLineIsSeparator) = GuessSeparator(lines);
				var (result, protocol) = ReadHeader(lines, ref lineCount, separator, firstLineIsSeparator);

				if (!result.IsOK())
					return (result, null);

				// ReadHeader stops with lineCount at the zero-based index of the "Duration" line,
				// so entries begin on the line after it.
				result = ReadProtocolEntries(lines, protocol, lineCount + 1, separator);
				return (result, protocol);
			}
			catch (Exception ex)
			{
				// Any exception from reading or parsing becomes a fail tuple carrying its message,
				// so callers only need to check the result.
				return (ResultTuple.CreateFailTuple(ex.Message), null);
			}
		}

		private static (char, bool) GuessSeparator(string[] lines)
		{
			if (lines.Length == 0)
				return (',', false);

			// A leading "sep=X" line, as ProtocolWriter writes, names the separator directly and
			// shifts every fixed header position down by one.
			if (lines[0].StartsWith("sep="))
				return (lines[0][4], true);

			// Otherwise the last non-empty line is counted. For example, "500;1;0" has two
			// semicolons and no commas or tabs, so ';' is chosen. A character must strictly beat
			// both others, so ties fall back to comma.
			var lastLine = lines.LastOrDefault(x => x.Length > 0);
			if (!string.IsNullOrEmpty(lastLine))
			{
				int commaCount = lastLine.Count(x => x == ',');
				int semicolonCount = lastLine.Count(x => x == ';');
				int tabCount = lastLine.Count(x => x == '\t');
				if (semicolonCount > commaCount && semicolonCount > tabCount)
					return (';', false);

				if (tabCount > commaCount && tabCount > semicolonCount)
					return ('\t', false);
			}

			// in doubt return comma as separator
			return (',', false);
		}

		private static (ResultTuple, Protocol) ReadHeader(IEnumerable<string> lines, ref int lineCount, char separator, bool firstLineIsSeparator)
		{
			bool validFirstLine = false;
			bool versionFound = false;
			bool valvesFound = false;
			bool protocolNameFound = false;
			bool entriesHeaderFound = false;

			// Zero-valve placeholder, replaced once the Valves line is parsed.
			Protocol protocol = new Protocol(0);

			foreach (string line in lines)
			{
				if (lineCount == (firstLineIsSeparator ? 1 : 0))
				{
					// Trailing separators are stripped, so "Valve Control Protocol,,," still
					// matches.
					if (TrimHeaderLine(line, separator) != ProtocolWriter.HeaderString)
					{
						return CreateReadFail("Not a valid Valve Control Protocol", lineCount);
					}
					validFirstLine = true;
				}

				if (lineCount == (firstLineIsSeparator ? 2 : 1))
				{
					var match = Regex.Match(line, @"Version: (\d+)");
					if (match.Success && match.Groups.Count > 1)
					{
						if (!int.TryParse(match.Groups[1].Value.Trim(), out int version))
						{
							return CreateReadFail("Invalid version line", lineCount);
						}

						if (version < 0 || version > maximumVersion)
						{
							return CreateReadFail("Invalid version number", lineCount);
						}

						versionFound = true;
					}
					else
					{
						return CreateReadFail("Invalid version line", lineCount);
					}
				}

				if (lineCount > 1 && line.StartsWith("Valves"))
				{
					var match = Regex.Match(line, @"Valves: (\d+)");
					if (match.Success && match.Groups.Count > 1)
					{
						if (!int.TryParse(match.Groups[1].Value.Trim(), out int valveCount))
						{
							return CreateReadFail("Invalid valve line", lineCount);
						}

						if (valveCount <= 0)
						{
							return CreateReadFail("Invalid valve count", lineCount);
						}

						protocol = new Protocol(valveCount);
						valvesFound = true;
					}
					else
					{
						return CreateReadFail("Invalid valve line", lineCount);
					}
				}

				// The name and Duration lines are only accepted after a Valves line has been read.
				if (lineCount > 1 && line.StartsWith("Protocol Name") && valvesFound)
				{
					var match = Regex.Match(line, @"Protocol Name: (.+)");
					if (match.Success && match.Groups.Count > 1)
					{
						protocol.Label = TrimHeaderLine(match.Groups[1].Value, separator);
						protocolNameFound = true;
					}
					else
					{
						return CreateReadFail("Invalid protocol name line", lineCount);
					}
				}

				if (lineCount > 1 && line.StartsWith("Duration") && valvesFound && protocolNameFound)
				{
					// Quoted names may hold the separator, as ProtocolWriter writes them.
					string[] parts;
					using (var parser = new TextFieldParser(new StringReader(line)) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false })
					{
						parser.SetDelimiters(separator.ToString());
						parts = parser.ReadFields();
					}
					// One field for "Duration [ms]" plus one per valve is required, so 3 valves
					// need 4 fields.
					if (parts.Length != protocol.ValveCount + 1)
					{
						return CreateReadFail("Valve count does not match valve line", lineCount);
					}

					protocol.ValveNames.Clear();

					for (int i = 1; i < parts.Length; i++)
						protocol.ValveNames.Add(parts[i]);

					entriesHeaderFound = true;

					// Breaking here leaves lineCount on the Duration line without incrementing it.
					break;
				}

				lineCount++;
			}

			// Checks run in order and only the first missing line is reported; no line number is
			// given because the line is absent.
			if (!validFirstLine) { return (ResultTuple.CreateFailTuple("Header line is missing"), null); }
			if (!versionFound) { return (ResultTuple.CreateFailTuple("Version line is missing"), null); }
			if (!valvesFound) { return (ResultTuple.CreateFailTuple("Valves line is missing"), null); }
			if (!protocolNameFound) { return (ResultTuple.CreateFailTuple("Protocol name line is missing"), null); }
			if (!entriesHeaderFound) { return (ResultTuple.CreateFailTuple("Header line for protocol entries is missing"), null); }

			return (ResultTuple.CreateOkTuple(), protocol);
		}

		private static string TrimHeaderLine(string line, char separator)
		{
			return line.Trim().TrimEnd(separator);
		}

		private static (ResultTuple, Protocol) CreateReadFail(string message, int lineCount)
		{
			// lineCount is zero-based, so adding 1 gives the line number a user sees.
			return (ResultTuple.CreateFailTuple($"{message} (line {lineCount + 1})"), null);
		}

		private static ResultTuple ReadProtocolEntries(IEnumerable<string> lines, Protocol protocol, int lineCount, char separator)
		{
			// Example: 2 valves with ',' gives "(\d+),([0-1]),([0-1])". Match is not anchored, so
			// extra trailing text is allowed. Blank lines fail. The separator goes in escaped.
			string regex = @"(\d+)";
			for (int i = 0; i < protocol.ValveCount; i++)
				regex += $"{Regex.Escape(separator.ToString())}([0-1])";

			foreach (string line in lines.Skip(lineCount))
			{
				lineCount++;

				var match = Regex.Match(line, regex);
				// Group 0 is the whole match, so a full match has ValveCount + 2 groups.
				if (!match.Success || match.Groups.Count != protocol.ValveCount + 2)
				{
					return ResultTuple.CreateFailTuple($"Error reading line {lineCount}");
				}

				ProtocolEntry entry = protocol.CreateAndAppendEntry();
				// The duration digits are taken as milliseconds, matching what ProtocolWriter
				// writes.
				entry.Duration = new Time(match.Groups[1].Value + " ms");

				for (int i = 0; i < protocol.ValveCount; i++)
				{
					// Only "1" sets Open; "0" leaves the state the new entry was created with.
					if (match.Groups[i + 2].Value == "1")
					{
						entry.ValveStates[i] = enValveState.Open;
					}
				}
			}

			return ResultTuple.CreateOkTuple();
		}
	}
}
