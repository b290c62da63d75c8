/*
 * Base for sign-in actions. It carries the authenticating flag and the two navigation flags that
 * SubmitWithLinks sets before submitting. It also gives the service-response hooks a default that
 * rejects the provider.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using App.Interfaces;
    using Shared.Service.Exceptions;
    using Shared.Client.Logic.Components.Ui.Types;

    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        public bool Authenticating { get; set; }

        public bool GoToSetup { get; private set; }

        public bool GoToLogin { get; private set; }

        public virtual ErrorMessage GetErrorMessage()
        {
            return ErrorMessage;
        }

        public virtual void PlapResponse(IConfiguratorManager configurationManager)
        {
            // Falls through to ServiceResponse unless a subclass overrides it.
            ServiceResponse(configurationManager);
        }

        public virtual void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // The message names the runtime class, e.g. "Sign-in with 'SamlLoginAction' is not
            // supported by the service.", since SamlLoginAction does not override this method.
            throw new ProviderNotSupportedException($"Sign-in with '{GetType().Name}' is not supported by the service.");
        }

        public void SubmitWithLinks(bool goToSetup, bool goToLogin = false)
        {
            // Both flags are set before Submit is called, so they are already in place during that
            // call; goToLogin defaults to false.
            GoToSetup = goToSetup;
            GoToLogin = goToLogin;
            Submit();
        }
    }
}
