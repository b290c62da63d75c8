/*
 * UI action interfaces in two namespaces. IViewAction supplies one error message, and IUserAction
 * extends IAction with display and identity properties. ILoginAction combines IViewAction and
 * IAction with login navigation and configurator responses, and IAuthenticationsAction adds
 * RememberMe.
 */
using System;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.ProviderActions.Types
{
    public interface IViewAction
    {
        ErrorMessage GetErrorMessage();
    }
}

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface IUserAction : IAction
    {
        bool Prioritized { get; }
        string Type { get; }
        string Id { get; set; }
        /// <summary>
        /// Processing is settable here, while IProcessingAction exposes only a getter.
        /// </summary>
        bool Processing { get; set; }
        bool ShowSuccessfulCheck { get; set; }
        string Message { get; }
        string Source { get; set; }
        bool ShowFullscreen { get; set; }
    }

    public interface ILoginAction : Types.IViewAction, IAction
    {
        bool Authenticating { get; set; }
        bool GoToSetup { get; }
        bool GoToLogin { get; }
        /// <summary>
        /// PlapResponse and ServiceResponse both receive an IConfiguratorManager.
        /// </summary>
        void PlapResponse(App.Interfaces.IConfiguratorManager configurationManager);
        void ServiceResponse(App.Interfaces.IConfiguratorManager configurationManager);
        /// <summary>
        /// goToLogin is optional and defaults to false.
        /// </summary>
        void SubmitWithLinks(bool goToSetup, bool goToLogin = false);
    }

    public interface IAuthenticationsAction : ILoginAction
    {
        /// <summary>
        /// Read-only here, while IRememberMe only sets RememberMe.
        /// </summary>
        bool RememberMe { get; }
    }
}
