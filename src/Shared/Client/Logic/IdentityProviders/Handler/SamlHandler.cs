/*
 * Obtains a SAML response for a provider by starting a local form-post server on the port of the
 * provider's redirect URL and then opening the identity provider page. When the local SamlService
 * reports a response, the handler stores it as the provider's token and invokes the callback saved
 * by the last RenewToken call. The server is built at most once until CleanUp disposes it, and
 * Retry uses that to force a fresh server with the same callback.
 */
using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;
using Shared.Utility;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Gets a SAML response: serves the assertion consumer URL of the provider locally and opens the identity
    /// provider page the controller redirected to.
    /// </summary>
    public class SamlHandler : ProviderHandler
    {
        private readonly SamlProvider _provider;
        private readonly bool _autoSaml;
        private HttpServer _server;
        private Action _onTokenReceived;

        public SamlHandler(SamlProvider provider, bool autoSaml)
        {
            Provider = _provider = provider;
            _autoSaml = autoSaml;
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewSamlTokenAction(_provider.DisplayName);
        }

        public override IUserAction CreateEnterPasswordAction(string actionIdentifier, string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordSamlAction(actionIdentifier, _provider.DisplayName, message, remedyProperties);
        }

        public override void RenewToken(Action onTokenReceived)
        {
            _onTokenReceived = onTokenReceived;
            // Both URLs are needed: the redirect URL supplies the listening port and the identity
            // provider URL is the page to open. If either is missing, this throws before any
            // server is started.
            if (string.IsNullOrEmpty(_provider.IdentityProviderUrl) || string.IsNullOrEmpty(_provider.RedirectUrl))
            {
                Log.Warn($"No identity provider page known for '{_provider.Name}'.");
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            // The server is started before the page is opened, so a response posted back from the
            // page has a listener waiting.
            StartServer();
            Log.Info($"Opening the identity provider page of '{_provider.Name}'.");
            try
            {
                ProcessExecution.OpenUrl(_provider.IdentityProviderUrl);
            }
            catch (ErrorMessageException)
            {
                // the local consumer still takes the response of a page opened by other means
                Log.Warn($"No browser could be started; open '{_provider.IdentityProviderUrl}' to sign in.");
            }
        }

        public void Retry(SamlProvider provider)
        {
            // Disposing first clears _server, so StartServer builds a new server instead of
            // returning early on the old one.
            CleanUp();
            RenewToken(_onTokenReceived);
        }

        public override void CleanUp()
        {
            _server?.Dispose();
            _server = null;
        }

        private void StartServer()
        {
            // Repeated RenewToken calls reuse the running server. Only _onTokenReceived is
            // replaced, and the event handler reads that field when it fires, so it calls the
            // latest callback.
            if (_server != null)
            {
                return;
            }

            var service = new SamlService(_autoSaml);
            service.OnSamlTokenReceived += contract =>
            {
                Log.Info($"SAML response received for '{_provider.Name}'.");
                _provider.Token = contract.SAMLResponse;
                _onTokenReceived?.Invoke();
            };
            // The listening port comes from the redirect URL, and Uri.Port falls back to the
            // scheme's default port when none is written. A malformed redirect URL makes the Uri
            // constructor throw here.
            _server = RestServerFactory.CreateWwwFormRestServer(new Uri(_provider.RedirectUrl).Port, service);
            _server.Start();
        }
    }
}
