/*
 * Declares how a protocol is run over time: a handler starts a Protocol, may pause it in one of
 * two modes, resume, skip between entries or stop. Progress, state changes, start and finish are
 * announced through events.
 */
using System;
using Branelor.ValveControl.Utilities;

namespace Branelor.ValveControl.Models
{
    /// <summary>   Pausing mode for protocol handling. </summary>

    public enum enProtocolPauseMode
    {
        /// <summary>
        /// KeepState and CloseAll are the two choices passed to PauseProtocol and reported back
        /// through PauseMode.
        /// </summary>
        KeepState,
        CloseAll
    }

    /// <summary>   State of the valves. </summary>

    public enum enValveState
    {
        Open,
        Closed
    }

    /// <summary>   Interface to a protocol handler. </summary>

    internal interface IProtocolHandler
    {
        event EventHandler<ProtocolFinishedEventArgs> EvtProtocolFinished;
        event EventHandler EvtProtocolStateChanged;
        event EventHandler EvtProtocolStarted;
        event EventHandler EvtTick;

        /// <summary>
        /// These flags tell callers whether SkipToNextEntry and SkipToPreviousEntry may be called
        /// at the current position.
        /// </summary>
        bool CanSkipToNextEntry { get; }
        bool CanSkipToPreviousEntry { get; }
        int CurrentIndex { get; }
        Time CurrentTime { get; }
        bool IsPaused { get; }
        bool IsRunning { get; }
        Time TotalTime { get; }
        enProtocolPauseMode PauseMode { get; }

        void PauseProtocol(enProtocolPauseMode pauseMode);
        void ResumeProtocol();
        void RunProtocol(Protocol protocol);
        void SkipToNextEntry();
        void SkipToPreviousEntry();
        void StopProtocol();
    }
}
