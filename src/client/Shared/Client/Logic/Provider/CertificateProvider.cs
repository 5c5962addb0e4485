/*
 * Holds the CA certificate and the client VPN certificate for a controller connection, and raises
 * an update event each time either value is assigned. A CA certificate is read from secure storage
 * first and is asked from the controller fetcher only when storage has none and the caller allows
 * it. A next CA certificate, when the controller reports one, is stored under the controller host.
 * The VPN certificate comes from storage unless a forced update is set; otherwise a new key pair
 * is generated, its public key is signed by the fetcher, and the combined certificate is stored
 * under the given storage name.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Provider.RsaProvider;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;
        private string _caCertificate;
        private string _vpnCertificate;

        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        public CertificateProvider(
            ISecureStorage secureStorage,
            ITokenProvider tokenProvider,
            ISslProvider sslProvider
        )
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        public string CaCertificate
        {
            get { return _caCertificate; }
            set
            {
                _caCertificate = value;
                // The event fires on every assignment, even when the value is unchanged or null.
                OnCaCertificateUpdated?.Invoke();
            }
        }

        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        public string VpnCertificate
        {
            get { return _vpnCertificate; }
            // Only this class can assign the VPN certificate, and every assignment raises
            // OnVpnCertificateUpdated, including the null set by CleanLoginTokens.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Uses a new SslProvider for key generation and certificate assembly.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new SslProvider()) { }

        /// <summary>
        /// Caches the certificate found in storage and returns null in that case.
        /// Otherwise retrieves it from the controller and returns it.
        /// </summary>
        /// <param name="fetcher">Controller certificate interface to get certificate from the controller.</param>
        /// <returns>The certificate retrieved from the controller, or null if it was found in storage.</returns>
        public string RetrieveCaCertificate(
            ControllerUrl controllerUrl,
            ICaCertificateFetcher fetcher,
            ISecureStorage storage,
            bool throwIfNotStoredInSystem
        )
        {
            // Storage is looked up by controller host only, and the throw flag is passed through
            // so storage can act on it as well.
            var certificate = storage.FetchCaCertificate(
                controllerUrl.Url.Host,
                throwIfNotStoredInSystem
            );

            if (!string.IsNullOrEmpty(certificate))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = certificate;
                // A null result tells the caller that the certificate came from storage; a
                // non-null result is a certificate that was just fetched from the controller.
                return null;
            }

            if (throwIfNotStoredInSystem)
            {
                Log.Warn(
                    "No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection."
                );
                // With the flag set and storage empty, the controller is never contacted.
                throw new CertificateInvalidException(usedChainedValidation: false);
            }

            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            // Whatever the fetcher returns is assigned and returned, including null or empty, and
            // it raises the update event.
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            return CaCertificate;
        }

        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
        {
            try
            {
                Log.Info("Checking next CA certificate.");
                var nextCaCertificate = fetcher.GetNextCaCertificate();
                Log.Info("Received a next CA certificate. Storing it.");
                // This writes through the injected _secureStorage, not through a storage passed to
                // RetrieveCaCertificate.
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
            }
            catch (HttpNotFoundException)
            {
                // Only a not-found response is treated as "no next certificate"; any other
                // exception reaches the caller.
                Log.Info("No next CA certificate in the system.");
            }
        }

        public void CleanLoginTokens()
        {
            // Clears only the in-memory VPN certificate; the copy in secure storage is left in
            // place.
            VpnCertificate = null;
        }

        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            var spaConfig = new SpaConfig();

            // Without a SPA key, the config is returned with Name and Key left at their defaults.
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                // When no key name is given, the site Id is used as the name.
                spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spaConfig;
        }

        public bool RetrieveVpnCertificate(
            IVpnCertificateFetcher fetcher,
            ISecureStorage storage,
            string storageName
        )
        {
            // ClaimsToken must be set before this call, because its distinguished name is read
            // without a null check.
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;

            var storedCertificate = storage.FetchClientCertificate(storageName);

            // A stored certificate is reused unless the force flag equals VpnCert; for example, a
            // non-empty stored value with NoUpdate returns true without contacting the controller.
            if (
                !string.IsNullOrEmpty(storedCertificate)
                && CertificationForceUpdate != CertificationForceUpdate.VpnCert
            )
            {
                VpnCertificate = storedCertificate;

                Log.Info(
                    $"VPN certificate found in secure storage for '{distinguishedName}'."
                );

                return true;
            }

            // The message depends on the in-memory certificate, not on the storage result.
            Log.Info(
                VpnCertificate == null
                    ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
                    : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair."
            );

            var keyPair = _sslProvider.GenerateKeyPair();

            Log.Info(
                "A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it."
            );

            if (!SignVpnCertificate(keyPair.PublicKey, out var vpnCertificate, fetcher))
            {
                Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
                // On failure the previous stored value, which may be null or empty, is restored,
                // nothing is written to storage, and false is returned.
                VpnCertificate = storedCertificate;
                return false;
            }

            Log.Info(
                $"New VPN certificate for '{distinguishedName}' is retrieved from controller."
            );
            Log.Debug(vpnCertificate);

            // The force flag is cleared only after signing succeeds, so a failed attempt is
            // retried on the next call.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

            Log.Info($"VPN certificate retrieved for {distinguishedName}.");

            VpnCertificate = _sslProvider.CreateCertificate(keyPair, vpnCertificate);

            // This writes through _secureStorage, while the read went through the storage
            // parameter; both use the same storage name.
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
            return true;
        }

        private static bool SignVpnCertificate(
            string rsaPublicKey,
            out string vpnCertificate,
            IVpnCertificateFetcher fetcher
        )
        {
            vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
            // Only null counts as failure; an empty string is treated as a signed certificate.
            return vpnCertificate != null;
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // Without a claims token there is no distinguished name to build the storage name
            // from, so nothing is removed.
            if (_tokenProvider.ClaimsToken == null)
                return;

            var certificateStorageName = ControllerCertificate.CreateCertificateStorageName(
                controllerUrl,
                _tokenProvider.ClaimsToken.Info.DistinguishedName
            );
            _secureStorage.RemoveClientCertificate(certificateStorageName);
        }
    }
}
