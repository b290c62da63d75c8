/*
 * One handler per message arriving over the control channel: display message, OTP, reason,
 * password entry, token revocation, token renewal, session removal and app update. Each handler
 * takes the typed message, and the delegates in this namespace carry the same types.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelRemedyEvents
    {
        void HandleDisplayMessage(RemedyDisplayMessage displayMessage);
        void HandleOtp(RemedyOtp otp);
        void HandleReason(RemedyReason reason);
        void HandleEnterPassword(RemedyEnterPassword enterPassword);
        void HandleTokenRevocation(TokenRevocation tokenRevocation);
        void HandleTokenRenewal(TokenRenewal tokenRenewal);
        void HandleSessionRemoved(SessionRemoved reason);
        void HandleAppUpdate(AppsContract appsContract);
    }
}
