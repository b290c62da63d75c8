/*
 * Internal logic state. Each state handles Process and reports a ConnectionStatus, and
 * DoTransition returns a bool for a move to another state.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal interface IInternalState
    {
        bool DoTransition(IInternalState newState);
        void Process(Time currentTime);
        ConnectionStatus ConnectionStatus { get; }
    }
}
