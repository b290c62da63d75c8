/*
 * Internal state used while logging in. It reports Idle as the connection status, delegates each
 * tick to BusinessLogic.ProcessLoggingIn, and allows transitions only to SetupState or
 * LoggedInState.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState || newState is LoggedInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessLoggingIn(currentTime);
        }

        public override string ToString()
        {
            return "loggingin";
        }
    }
}
