/*
 * Exposes the JSON-RPC methods the remote side calls on this client and forwards each notification
 * to an IControlChannelRemedyEvents receiver. Each handler converts its JSON payload to a contract
 * through ConvertToContract and drops the call with a warning when that yields null. Otherwise it
 * logs the call, builds a domain object and hands it to the matching receiver method. Remedy
 * notifications take their display name from ParseRemedyName. App updates skip the contract step
 * and are read directly as a dictionary of apps.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }

        /// <summary>
        /// The string in each JsonRpcMethod attribute is the method name the remote peer invokes,
        /// so renaming the C# method does not change it.
        /// </summary>
        [JsonRpcMethod("display-message")]
        public void DisplayMessage(JToken token)
        {
            if (!ConvertToContract(token, out DisplayMessageContract remedyContract))
            {
                return;
            }

            Log.Debug($"Display Message '{remedyContract.Message}'");

            _receiver.HandleDisplayMessage(new RemedyDisplayMessage(remedyContract.Message, remedyContract.ActionIdentifier));
        }


        [JsonRpcMethod("otp-authentication")]
        public void OtpAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out OtpContract remedyContract))
            {
                return;
            }

            Log.Debug($"On Otp '{remedyContract.ProviderId}'");

            // ProviderId goes through the Guid constructor, which throws on a malformed value,
            // whereas the password handler passes ProviderId unchanged.
            _receiver.HandleOtp(new RemedyOtp(remedyContract.Message,
                new RemedyProperties(remedyContract.ClaimSuffix, new Guid(remedyContract.ProviderId), ParseRemedyName(remedyContract)), remedyContract.ActionIdentifier));
        }


        [JsonRpcMethod("password-authentication")]
        public void PasswordAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out PasswordAuthenticationContract passwordAuthenticationContract))
            {
                return;
            }

            Log.Debug($"On EnterPassword '{passwordAuthenticationContract.Message}'");

            _receiver.HandleEnterPassword(new RemedyEnterPassword(passwordAuthenticationContract.Message,
                new RemedyProperties(passwordAuthenticationContract.ClaimSuffix, passwordAuthenticationContract.ProviderId, ParseRemedyName(passwordAuthenticationContract)), passwordAuthenticationContract.ActionIdentifier));
        }

        [JsonRpcMethod("reason")]
        public void Reason(JToken token)
        {
            if (!ConvertToContract(token, out ReasonContract reasonContract))
            {
                return;
            }

            Log.Debug($"On Reason '{reasonContract.Message}'");

            // Passes Guid.Empty for the provider id, unlike the OTP and password handlers.
            _receiver.HandleReason(new RemedyReason(reasonContract.Message,
                new RemedyProperties(reasonContract.ClaimSuffix, Guid.Empty, ParseRemedyName(reasonContract)), reasonContract.ActionIdentifier));
        }

        [JsonRpcMethod("token-renewal-notification")]
        public void TokenRenewalNotification(JToken token)
        {
            if (!ConvertToContract(token, out TokenRenewalNotificationContract tokenRenewalNotificationContract))
            {
                return;
            }

            Log.Debug($"On Token renewal notification '{tokenRenewalNotificationContract.Id}'");

            _receiver.HandleTokenRenewal(new TokenRenewal(tokenRenewalNotificationContract.Id, tokenRenewalNotificationContract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation")]
        public void TokenRevocation(JToken token)
        {
            if (!ConvertToContract(token, out TokenRevocationContract tokenRevocationContract))
            {
                return;
            }

            Log.Debug($"On Token revocation notification '{tokenRevocationContract.Id}'");

            _receiver.HandleTokenRevocation(new TokenRevocation(tokenRevocationContract.Id, tokenRevocationContract.Reason, tokenRevocationContract.TimeLeft));
        }

        [JsonRpcMethod("session-removed")]
        public void SessionRemoved(JToken token)
        {
            if (!ConvertToContract(token, out SessionRemovedContract sessionRemovedContract))
            {
                return;
            }

            Log.Debug($"On Session removed notification '{sessionRemovedContract.Reason}'");

            _receiver.HandleSessionRemoved(new SessionRemoved(sessionRemovedContract.Reason));
        }

        /// <summary>
        /// Takes a JObject and converts it here rather than through ConvertToContract. Each
        /// property name becomes a key of the Apps dictionary, and its value becomes an
        /// AppContract.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(JObject apps)
        {
            // The payload is serialized only for debug logging, which avoids that cost when debug
            // is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
            }
            Dictionary<string, AppContract> appsContractDictionary = apps.ToObject<Dictionary<string, AppContract>>();
            _receiver.HandleAppUpdate(new AppsContract { Apps = appsContractDictionary });
        }

        /// <summary>
        /// Name wins unless it is null or empty; for example, an empty Name with DisplayName
        /// "Token" gives "Token".
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract)
        {
            return string.IsNullOrEmpty(contract.Name) ? contract.DisplayName : contract.Name;
        }

        /// <summary>
        /// A JSON null token gives null and so false. A value-type T always passes, since boxing
        /// never gives null.
        /// </summary>
        private static bool ConvertToContract<T>(JToken token, out T convertedContract)
        {
            convertedContract = token.ToObject<T>();
            if (!ReferenceEquals(convertedContract, null))
            {
                return true;
            }

            Log.Warn("Failed to convert remedy contract.");
            return false;
        }
    }
}
