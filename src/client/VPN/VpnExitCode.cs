using Shared.Vpn;

namespace Shared.Client.Vpn
{
    public static class VpnExitCode
    {
        /// <summary>
        /// The driver gave no reason for a site being down.
        /// </summary>
        public const VpnErrorCode NullOrEmpty = VpnErrorCode.None;
    }
}
