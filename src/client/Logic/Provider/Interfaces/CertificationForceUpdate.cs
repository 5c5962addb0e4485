/*
 * Which certificate update to force: NoUpdate is the default 0, followed by NextCaCert and
 * VpnCert.
 */
namespace Shared.Client.Logic.Provider.Interfaces
{
    public enum CertificationForceUpdate
    {
        NoUpdate,
        NextCaCert,
        VpnCert
    }
}
