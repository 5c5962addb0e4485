/*
 * Keeps the CA and VPN certificates, raises an event when either is updated, and carries a
 * settable CertificationForceUpdate value. The CA retrieval methods take a controller URL and a
 * fetcher. RetrieveCaCertificate and RetrieveVpnCertificate also take an ISecureStorage, and the
 * VPN variant reports its outcome as a bool. The provider also maps an entitlement token to SPA
 * configuration, cleans login tokens, and removes the client certificate for a controller URL.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void VpnCertificateInfoUpdated();

    public interface ICertificateProvider
    {
        event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        event CaCertificateInfoUpdated OnCaCertificateUpdated;

        string CaCertificate { get; set; }

        string VpnCertificate { get; }

        CertificationForceUpdate CertificationForceUpdate { get; set; }

        SpaConfig GetSpa(EntitlementToken entitlementToken);

        void CleanLoginTokens();

        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher,
                                     ISecureStorage storage, bool throwIfNotStoredInSystem);

        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
