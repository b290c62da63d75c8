using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// What an identity provider needs from the user when its token must be renewed or a password is asked for.
    /// </summary>
    public abstract class ProviderHandler
    {
        public IdentityProvider Provider { get; protected set; }

        /// <summary>
        /// Does nothing by default. Handlers that hold resources while renewing release them here.
        /// </summary>
        public virtual void CleanUp()
        {
        }

        /// <summary>
        /// Gets a new token from the provider; calls back when it is there.
        /// </summary>
        public virtual void RenewToken(Action onTokenReceived)
        {
            // The default has nothing to fetch, so the callback runs synchronously.
            onTokenReceived();
        }

        public abstract RenewUserAction CreateRenewAction();

        public abstract IUserAction CreateEnterPasswordAction(string actionIdentifier, string message, RemedyProperties remedyProperties);
    }
}
