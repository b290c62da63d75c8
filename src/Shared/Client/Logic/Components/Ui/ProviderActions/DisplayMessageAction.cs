namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A user action that only carries a message to show, of type "displayMessage".
    /// </summary>
    public class DisplayMessageAction : UserAction
    {
        public DisplayMessageAction(string id, string message) : base(id, message)
        {
        }

        public override string ToString()
        {
            return $"Message: {Message}";
        }

        public override string Type => "displayMessage";
    }
}
