/*
 * Builds and maintains the untrusted claims. By extending IUntrustedClaimsTokenConsumer, it also
 * exposes the current token and its update event.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IUntrustedClaimsHandler : IUntrustedClaimsTokenConsumer
    {
        void AddReasonClaim(string claimSuffix, string value);

        /// <summary>
        /// The caller supplies the download function, which takes script names and returns their
        /// file contracts. This is the shape of IControllerFetcher.DownloadScripts once the claims
        /// token is bound.
        /// </summary>
        void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

        void StartScheduledDeviceClaimUpdate();

        void CleanUp();
    }
}
