using System;

namespace Shared.Client.Tokens
{
    public struct EntitlementTokenInfo
    {
        public string TokenId { get; init; }

        /// <summary>
        /// Local time.
        /// </summary>
        public DateTime ExpirationTime { get; init; }

        public string AllocatedIpv4 { get; init; }

        public string AllocatedIpv6 { get; init; }
    }
}
