namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// The message of the day; one at a time.
    /// </summary>
    public class MotdAction : UserAction
    {
        /// <summary>
        /// Every instance gets the same fixed id, "motd".
        /// </summary>
        public MotdAction(string message) : base("motd", message)
        {
        }

        public override string Type => "motd";
    }
}
