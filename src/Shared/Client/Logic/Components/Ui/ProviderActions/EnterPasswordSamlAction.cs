namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using Shared.Client.Logic.Components.UserAction.Types;

    /// <summary>
    /// A SAML remedy prompt identified by a name in addition to its remedy properties.
    /// </summary>
    public class EnterPasswordSamlAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }

        public string Name { get; }

        /// <summary>
        /// name comes before message in this constructor's parameters, unlike the base constructor.
        /// </summary>
        public EnterPasswordSamlAction(string id, string name, string message, RemedyProperties remedyProperties) : base(id, message, remedyProperties.DisplayName)
        {
            Name = name;
            RemedyProperties = remedyProperties;
        }

        public override string Type => "enterPasswordSaml";
    }
}
