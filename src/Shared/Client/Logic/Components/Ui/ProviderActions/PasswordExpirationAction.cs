/*
 * A password-expiry notice with a message, the expiry timestamp kept as the given text, and a
 * fresh Guid id for each instance.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using System;

    public class PasswordExpirationAction : UserAction
    {
        public string ExpirationTimestamp { get; }

        public PasswordExpirationAction(string message, string expirationTimestamp) : base(Guid.NewGuid().ToString(), message)
        {
            ExpirationTimestamp = expirationTimestamp;
        }

        public override string Type => "passwordExpiration";
    }
}
