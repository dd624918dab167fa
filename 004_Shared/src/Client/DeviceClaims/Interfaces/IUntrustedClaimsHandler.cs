/*
 * Handles untrusted device claims and consumes their token. It adds reason claims and runs an
 * update from on-demand claims and script checksums, with a callback that downloads the listed
 * scripts. It also starts the scheduled update and cleans up.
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
        void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);
        void StartScheduledDeviceClaimUpdate();
        void CleanUp();
    }
}
