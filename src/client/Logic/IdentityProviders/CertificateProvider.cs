using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Certificate or smart card: the login carries data signed with the selected certificate's private key.
    /// </summary>
    public class CertificateProvider : IdentityProvider
    {
        public const string ProviderType = "Certificate";

        [JsonIgnore]
        public override string Type => ProviderType;

        /// <summary>
        /// The selected certificate; the login handler matches it by its Id against the available ones.
        /// </summary>
        [JsonPropertyName("secureCertificate")]
        public SecureCertificate? SecureCertificate { get; set; }

        /// <summary>
        /// The controller's rules to order the certificates; fetched again when missing.
        /// </summary>
        [JsonIgnore]
        public List<CertificatePrioritiesContract>? CertificatePriorities { get; set; }

        [JsonIgnore]
        public SignedData? SignedData { get; set; }

        /// <summary>
        /// The PIN given for the renewal of the claims token.
        /// </summary>
        [JsonIgnore]
        public SecureString? RenewalPin { get; set; }

        /// <summary>
        /// Without a selected certificate, or with a PIN that is not given for the renewal, the user has to act.
        /// </summary>
        [JsonIgnore]
        public override bool RequireUiAction =>
            SecureCertificate?.Certificate == null || GetSmartCardProperties().PinRequired && RenewalPin == null;

        /// <exception cref="CryptographicException">No certificate is selected.</exception>
        public SmartCardProperties GetSmartCardProperties()
        {
            if (SecureCertificate?.Certificate == null)
            {
                throw new CryptographicException(DisplayMessages.CertificateNotFound);
            }

            return new SmartCardProperties
            {
                PinRequired = SecureCertificate.Purpose == SecureCertificatePurpose.SmartCardReader,
                HardwarePin = false
            };
        }

        /// <summary>
        /// Signs the current time (ISO 8601, UTC) with the certificate's private key using SHA-256 (RSA PKCS#1 v1.5
        /// or ECDSA) and sets <see cref="SignedData"/>. Leaves it null when a PIN is required but none is given.
        /// </summary>
        /// <exception cref="CryptographicException">No certificate, no private key, or signing failed.</exception>
        public void CreateSignedData(SecureString? pin)
        {
            if (GetSmartCardProperties().PinRequired && pin == null)
            {
                return;
            }

            using var unlocked = SecureCertificate!.Pkcs12 is { } pkcs12 ? Unlock(pkcs12, pin) : null;
            var certificate = unlocked ?? SecureCertificate.Certificate!;
            var data = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

            byte[] signature;
            using (var rsa = certificate.GetRSAPrivateKey())
            using (var ecdsa = rsa == null ? certificate.GetECDsaPrivateKey() : null)
            {
                if (rsa != null)
                {
                    signature = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                else if (ecdsa != null)
                {
                    signature = ecdsa.SignData(data, HashAlgorithmName.SHA256);
                }
                else
                {
                    throw new CryptographicException(DisplayMessages.CertificateSignError);
                }
            }

            SignedData = new SignedData
            {
                Data = Convert.ToBase64String(data),
                Signature = Convert.ToBase64String(signature),
                Certificate = Convert.ToBase64String(certificate.RawData)
            };
        }

        /// <exception cref="CryptographicException">The PIN does not open the PKCS#12.</exception>
        private static X509Certificate2 Unlock(byte[] pkcs12, SecureString? pin)
        {
            try
            {
                return X509CertificateLoader.LoadPkcs12(pkcs12, pin.ToSystemString());
            }
            catch (CryptographicException e)
            {
                throw new CryptographicException(DisplayMessages.CertificatePinNotValid, e);
            }
        }

        public override void DiscardToken(bool all = true)
        {
            SignedData = null;
            RenewalPin?.Dispose();
            RenewalPin = null;
        }

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCertificateLoginHandler(actionCenter, appSettings, loginApi, this, settingsManager,
                secureStorage, loginData, this);
        }
    }
}
