/*
 * Token action of type Renewal that carries a token id and an integer time left.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class TokenRenewal : ITokenAction
    {
        public TokenRenewal(string tokenId, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }
        public int TimeLeft { get; }
        public ControlChannelType Type => ControlChannelType.Renewal;

        public override string ToString()
        {
            // The string shows the token id and the type, but not TimeLeft.
            return $"TokenId: {TokenId}, Type: {Type}";
        }
    }
}
