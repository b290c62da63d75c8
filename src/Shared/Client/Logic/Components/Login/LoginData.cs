/*
 * Holds the mutable state for one login, shared by LoginLogic and the handlers: controller
 * address, identity provider, consumables, the on-boarding OTP seed and message that handlers
 * write on an OTP response, and whether stored credentials may be used.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginData
    {
        public ControllerUrl ControllerUrl { get; set; }

        public IdentityProvider IdentityProvider { get; set; }
        
        public List<IConsumable> Consumables { get; set; } = new List<IConsumable>();

        public IOtpSeed OnBoardingOtpSeed { get; set; }

        public string OnBoardingOtpMessage { get; set; }

        public bool UseStoredCredentials { get; set; }
    }
}
