/*
 * Extends the device claims token consumer with adding a reason claim, starting an async claims
 * update, and CleanUp. The update takes on-demand claims, script checksums and a function that
 * maps strings to device script file contracts.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IDeviceClaimsHandler : IDeviceClaimsTokenConsumer
{
    void AddReasonClaim(string claimSuffix, string value);

    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

    void CleanUp();
}
