/*
 * Asks the user for a reason: Reason receives the input, while the id, claims suffix, message and
 * display name are fixed at construction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ReasonAction : UserAction
    {
        public string Reason { get; set; }

        public string ClaimsSuffix { get; }

        public ReasonAction(string id, string claimsSuffix, string message, string displayName) : base(id, message, displayName)
        {
            ClaimsSuffix = claimsSuffix;
        }

        public override string Type => "reason";
    }
}
