/*
 * Base class for actions shown to the user. It holds an id, a message and an optional source, plus
 * flags for success feedback and fullscreen display. Each subclass must supply Type, and
 * Prioritized is false unless a subclass overrides it.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class UserAction : ProcessingAction, IUserAction
    {
        public virtual bool Prioritized => false;

        public abstract string Type { get; }

        public string Id { get; set; }

        public bool ShowSuccessfulCheck { get; set; }

        /// <summary>
        /// Only subclasses can change the message after construction.
        /// </summary>
        public string Message { get; protected set; }

        public string Source { get; set; }

        public bool ShowFullscreen { get; set; }

        protected UserAction(string id, string message, string source = null)
        {
            Id = id;
            Message = message;
            Source = source;
        }

        /// <summary>
        /// Used for logging; Source and the display flags are left out.
        /// </summary>
        public override string ToString()
        {
            return $"Id: {Id}, Type: {Type}, Message: {Message}";
        }
    }
}
