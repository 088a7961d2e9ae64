using Branelor.ValveControl.Models;

namespace Branelor.ValveControl.Utilities
{
    class ProtocolAction : BaseAction
    {
        #region fields

        private readonly Protocol protocolRef;
        
        #endregion

        #region constructors
        /// <summary>
        /// Takes a snapshot of the current protocol for undo. ProtocolAfter starts empty, so the
        /// caller must fill it before executing or the protocol gets overwritten with it.
        /// </summary>
        public ProtocolAction(Protocol protocolBefore)
        {
            protocolRef = protocolBefore;
            ProtocolBefore = new Protocol(protocolBefore.ValveCount);
            ProtocolBefore.Copy(protocolBefore);
            ProtocolAfter = new Protocol(protocolBefore.ValveCount);
        }
        #endregion

        #region public properties
        /// <summary>
        /// Protocol state before
        /// </summary>
        public Protocol ProtocolBefore { get; }

        /// <summary>
        /// (Protocol) state after change
        /// </summary>
        public Protocol ProtocolAfter { get; }
        #endregion

        #region protected overrides
        /// <summary>
        /// Execute change of the protocol
        /// </summary>
        protected override void ExecuteInternal()
        {
            // Copies the contents into the live protocol instead of replacing the reference, so
            // holders of protocolRef see the change.
            protocolRef.Copy(ProtocolAfter);
        }
        /// <summary>
        /// Unexecute the change of the protocol
        /// </summary>
        protected override void UnExecuteInternal()
        {
            protocolRef.Copy(ProtocolBefore);
        }
        #endregion
    }
}
