/*
 * IConsumable holding a password warning message and its expiry, which is kept as a string.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PasswordWarningConsumable : IConsumable
    {
        /// <summary>
        /// Note the argument order: the message comes first, then expires.
        /// </summary>
        public PasswordWarningConsumable(string message, string expires)
        {
            this.Expires = expires;
            this.Message = message;
        }

        public string Message { get; }
        public string Expires { get; }
    }
}
