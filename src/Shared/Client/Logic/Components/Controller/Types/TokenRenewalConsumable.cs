/*
 * IConsumable for token renewal, carrying a Done callback that this type never invokes itself.
 */
using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class TokenRenewalConsumable : IConsumable
    {
        public Action Done { get; }
        public TokenRenewalConsumable(Action done)
        {
            Done = done;
        }
    }
}
