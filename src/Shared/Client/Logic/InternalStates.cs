/*
 * Provides the base state and the idle and setup states of the BusinessLogic state machine. Each
 * state reports a ConnectionStatus, lists the states it may move to, and does its per-pass work by
 * calling back into BusinessLogic.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal abstract class InternalState : IInternalState
    {
        protected readonly BusinessLogic BusinessLogic;
        public ConnectionStatus ConnectionStatus { get; protected set; }

        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            ConnectionStatus = status;
            BusinessLogic = businessLogic;
        }

        /// <summary>
        /// A rejected target changes nothing. An accepted one tears down this state and prepares
        /// the new one, and the caller then makes it current.
        /// </summary>
        public bool DoTransition(IInternalState newState)
        {
            if (!IsValidTransition(newState))
            {
                return false;
            }
            BusinessLogic.DiscardState(this);
            BusinessLogic.PrepareState(newState);

            return true;
        }

        protected abstract bool IsValidTransition(IInternalState newState);
        public abstract void Process(Time currentTime);
    }

    internal class IdleState : InternalState
    {
        public IdleState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle) { }

        /// <summary>
        /// Rejects another IdleState, which keeps the constructor's initial transition a no-op when
        /// waiting for Ready.
        /// </summary>
        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState || newState is LoggedInState || newState is LoggingInState;
        }

        /// <summary>
        /// Idle waits for the Ready event to queue SetupState.
        /// </summary>
        public override void Process(Time currentTime) { }

        public override string ToString()
        {
            return "idle";
        }
    }

    internal class SetupState : InternalState
    {
        public SetupState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle) { }

        /// <summary>
        /// Setup can only continue to logging in.
        /// </summary>
        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggingInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSetup(currentTime);
        }

        public override string ToString()
        {
            return "setup";
        }
    }
}
