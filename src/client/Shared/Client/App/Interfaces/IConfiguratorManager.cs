/*
 * Contract for a configuration store holding the controller URL, credentials and certificates,
 * with a reload operation.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface IConfiguratorManager
    {
        void ReloadConfiguration();
        Uri ControllerUrl { get; set; }
        string PreferredAuthenticationCertificateName { get; set; }
        void RemoveControllerUrl();
        void RemoveProfilesControlledByAdminCollectives();
        void RemoveCredentials();
        void RemoveCaCert(string hostname);
        void RemoveAuthenticationCertificateName();
        void StoreCredentials(Credentials credentials);
        string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);
        Credentials GetCredentials();
        SecureCertificate GetAuthenticationCert();
        /// <summary>
        /// The default setter body discards the value, so implementers that don't override it
        /// ignore assignments.
        /// </summary>
        bool UseLocalComputerCertificateStore { set { } }

        /// <summary>
        /// The default returns a new empty list for implementers that don't override it.
        /// </summary>
        List<SecureCertificate> GetLocalComputerCertificates()
        {
            return new List<SecureCertificate>();
        }
    }
}
