/*
 * Snapshots of a protocol row, a single valve state or a duration, each taken when the object is
 * built so that later edits to the source leave it unchanged.
 */
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;

namespace Branelor.ValveControl.ViewModels
{
    internal class CopyRowInfo : ICopyInfo
    {
        public ProtocolEntryViewModel OriginalEntry { get; }

        public CopyRowInfo(ProtocolEntryViewModel entry)
        {
            // The copy is a fresh view model with the same valve count, so Copy updates its states
            // in place and it shares no ValveState objects with the source.
            OriginalEntry = new ProtocolEntryViewModel(entry.NumValves);
            OriginalEntry.Copy(entry);
        }
    }

    internal class CopyValveCellInfo : ICopyInfo
    {
        public enValveState OriginalState { get; }

        public CopyValveCellInfo(enValveState state)
        {
            OriginalState = state;
        }
    }

    internal class CopyDurationCellInfo : ICopyInfo
    {
        public Time OriginalDuration { get; set;  }

        public CopyDurationCellInfo(Time duration)
        {
            OriginalDuration = new Time(duration.Value);
        }
    }
}
