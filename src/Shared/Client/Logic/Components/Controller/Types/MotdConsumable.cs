/*
 * IConsumable carrying a message of the day and a flag for full-screen display.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Only this class can reach the private setter, so this factory is the one way to get
        /// ShowFullscreen true; the constructor leaves it false.
        /// </summary>
        public static MotdConsumable GetFullScreen(string message)
        {
            return new MotdConsumable(message) { ShowFullscreen = true };
        }

        public string Message { get; }
        public bool ShowFullscreen { get; private set; }
    }
}
