/*
 * Holds the password warning, if any, from the post-authentication step.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PostAuthenticationResponse
    {
        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
