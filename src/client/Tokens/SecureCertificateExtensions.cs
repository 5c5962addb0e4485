using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public static class SecureCertificateExtensions
    {
        private const string IssuerPriority = "Issuer";
        private const string SubjectPriority = "Subject";

        /// <summary>
        /// Marks the certificates that match one of the controller's priorities and puts them first,
        /// in the order of the priorities. The others keep their order.
        /// </summary>
        public static List<SecureCertificate> SortCertificates(this IEnumerable<SecureCertificate> certificates,
            List<CertificatePrioritiesContract>? priorities)
        {
            var list = certificates.ToList();
            list.ForEach(certificate => certificate.HasPriority = GetPriorityIndex(certificate, priorities) >= 0);
            return list
                .OrderBy(certificate => certificate.HasPriority ? GetPriorityIndex(certificate, priorities) : int.MaxValue)
                .ToList();
        }

        public static SecureCertificate? GetFirstPrioritizedCertificate(this List<SecureCertificate> certificates,
            List<CertificatePrioritiesContract>? priorities)
        {
            return certificates
                .Select(certificate => (certificate, index: GetPriorityIndex(certificate, priorities)))
                .Where(pair => pair.index >= 0)
                .OrderBy(pair => pair.index)
                .Select(pair => pair.certificate)
                .FirstOrDefault();
        }

        private static int GetPriorityIndex(SecureCertificate certificate, List<CertificatePrioritiesContract>? priorities)
        {
            return priorities?.FindIndex(priority => Matches(certificate, priority)) ?? -1;
        }

        private static bool Matches(SecureCertificate certificate, CertificatePrioritiesContract priority)
        {
            if (string.IsNullOrEmpty(priority.Value))
            {
                return false;
            }

            var value = priority.Type switch
            {
                IssuerPriority => certificate.Issuer,
                SubjectPriority => certificate.Certificate?.Subject ?? certificate.Name,
                _ => null
            };

            return value != null && value.Contains(priority.Value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
