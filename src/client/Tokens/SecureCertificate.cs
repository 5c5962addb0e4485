using System;
using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// A certificate of the user (certificate store or smart card) that can authenticate at the controller.
    /// </summary>
    public class SecureCertificate
    {
        // PINs are cached per certificate for the lifetime of the process; the certificate list is re-read often.
        private static readonly ConcurrentDictionary<string, SecureString> CachedPins = new();

        public SecureCertificate()
        {
        }

        public SecureCertificate(X509Certificate2 certificate,
            SecureCertificatePurpose purpose = SecureCertificatePurpose.Certificate)
        {
            Certificate = certificate;
            Purpose = purpose;
            Id = certificate.Thumbprint;
            Name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            Issuer = certificate.Issuer;
            SubjectAlternativeName = certificate.Extensions["2.5.29.17"]?.Format(false) ?? string.Empty;
            ValidFrom = certificate.NotBefore;
            ValidTo = certificate.NotAfter;
        }

        /// <summary>
        /// The thumbprint of the certificate.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        public string Issuer { get; set; }

        public string SubjectAlternativeName { get; set; }

        public DateTime ValidFrom { get; set; }

        public DateTime ValidTo { get; set; }

        public bool HasPriority { get; set; }

        public SecureCertificatePurpose Purpose { get; set; }

        /// <summary>
        /// The certificate itself (with access to its private key), used to sign the authentication data.
        /// </summary>
        [JsonIgnore]
        public X509Certificate2? Certificate { get; set; }

        /// <summary>
        /// The password-protected PKCS#12 of a <see cref="SecureCertificatePurpose.SmartCardReader"/> certificate:
        /// the PIN opens it.
        /// </summary>
        [JsonIgnore]
        public byte[]? Pkcs12 { get; set; }

        public SecureString? FetchCertificatePin()
        {
            // Under the lock that disposes a replaced or removed PIN, so that none is copied while it is disposed.
            lock (CachedPins)
            {
                return Id != null && CachedPins.TryGetValue(Id, out var pin) ? pin.Copy() : null;
            }
        }

        public void StoreCertificatePin(SecureString pin)
        {
            var copy = pin.Copy();
            copy.MakeReadOnly();
            lock (CachedPins)
            {
                CachedPins.AddOrUpdate(Id, copy, (_, old) =>
                {
                    old.Dispose();
                    return copy;
                });
            }
        }

        public void RemoveCertificatePin()
        {
            lock (CachedPins)
            {
                if (Id != null && CachedPins.TryRemove(Id, out var pin))
                {
                    pin.Dispose();
                }
            }
        }
    }
}
