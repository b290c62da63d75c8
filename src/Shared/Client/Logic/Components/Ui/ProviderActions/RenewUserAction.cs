/*
 * Defines the re-authentication actions. An abstract base gives each one a fresh Guid id, the
 * ReauthenticateTitle text as its message, and Prioritized set to true. Three subclasses differ
 * only in Type and data: a password, a SAML name, or nothing. The interface adds no members to
 * IUserAction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using System;
    using Resources;

    public interface IRenewUserAction : IUserAction
    {
    }

    /// <summary>
    /// The user signs in again because the claims token can only be renewed with the user's input.
    /// </summary>
    public abstract class RenewUserAction : UserAction, IRenewUserAction
    {
        protected RenewUserAction() : base(Guid.NewGuid().ToString(), NotificationMessages.ReauthenticateTitle)
        {
        }

        public override bool Prioritized => true;
    }

    public class RenewCredentialsAction : RenewUserAction
    {
        public string Password { get; set; }

        public override string Type => "renewCredentials";
    }

    public class RenewSamlTokenAction : RenewUserAction
    {
        public string Name { get; }

        public RenewSamlTokenAction(string name)
        {
            Name = name;
        }

        public override string Type => "renewSaml";
    }

    public class RenewCertificateAction : RenewUserAction
    {
        public override string Type => "renewCertificate";
    }
}
