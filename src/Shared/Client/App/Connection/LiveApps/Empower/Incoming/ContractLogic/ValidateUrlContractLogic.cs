/*
 * Validates a controller URL and reports whether a profile for it already exists. A matching
 * profile yields its name, a valid URL with no match yields true, and a UrlException yields its
 * user-friendly message as an error.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract>
    {
        public ValidateUrlContractLogic(UrlContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(UrlContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            try
            {
                var uri = UrlFormatter.ValidateControllerUrl(contract.Url, out var configurationContract);

                // The lookup uses both the validated URI and the identity provider name parsed
                // from the URL. A null result fails the type pattern and falls through to the true
                // result.
                if (empowerActionCenter.SetupLogic.FindProfile(uri, configurationContract.IdentityProviderName) is Profile profile)
                    return EmpowerJsonRpcResult.CreateResult(new ExistingProfileResultContract { Name = profile.Name });
            }
            catch (UrlException e)
            {
                Debug.Log.Warn("Requested URL is invalid");
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.UserFriendlyError);
            }

            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
