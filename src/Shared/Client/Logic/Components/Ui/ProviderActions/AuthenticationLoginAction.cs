namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Adds remember-me and stored-credential flags to LoginAction for authentication logins.
    /// </summary>
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction, ILoginAction
    {
        public bool RememberMe { get; set; }

        public bool UseStoredCredentials { get; set; }
    }
}
