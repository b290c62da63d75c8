/*
 * Control channel action of type SessionRemoved that keeps the raw text it was built from.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class SessionRemoved : IControlChannelAction
    {
        public string Raw { get; }
        public ControlChannelType Type => ControlChannelType.SessionRemoved;

        public SessionRemoved(string raw)
        {
            Raw = raw;
        }

        public override string ToString()
        {
            // The raw text is printed here with the label "Token".
            return $"[SessionRemoved: Token '{Raw}']";
        }
    }
}
