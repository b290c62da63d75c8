/*
 * Remedy steps: validate a password entry, validate an OTP, initialize an OTP seed, and look up an
 * identity provider by id. IRemedyConsumer takes consumables one at a time.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public interface IRemedyActionHandler
    {
        /// <summary>
        /// errorMessage is an out parameter, so every return path of an implementation must assign
        /// it.
        /// </summary>
        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
        /// <summary>
        /// canceled is by ref, so the method can read and change the caller's flag.
        /// </summary>
        void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled);
        bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);
        IdentityProvider FetchIdentityProviderById(Guid id);
    }

    public interface IRemedyConsumer
    {
        void Consume(IConsumable consumable);
    }
}
