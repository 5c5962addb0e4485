using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The claims the client collects about the device ("untrusted claims"), sent to the controller and the gateways
    /// as an unsigned JWT (see <see cref="TokenParser.CreateDeviceClaimsToken"/>).
    /// </summary>
    public class DeviceClaimsToken
    {
        private const string ReasonClaim = "reason";

        public ComparableDictionary Plain { get; } = new(new Dictionary<string, object>());

        public void AddClaim(string name, object value)
        {
            Plain[name] = value;
        }

        public void AddClaims(IDictionary<string, object> claims)
        {
            foreach (var claim in claims)
            {
                AddClaim(claim.Key, claim.Value);
            }
        }

        /// <summary>
        /// The reasons the user gave are kept under the claim "reason", as a map claim suffix → reason.
        /// </summary>
        public void AddReasonClaim(string claimSuffix, string value)
        {
            var reasons = Plain.TryGetValue(ReasonClaim, out var existing) && existing is Dictionary<string, object> existingReasons
                ? new ComparableDictionary(existingReasons)
                : new ComparableDictionary(new Dictionary<string, object>());

            reasons[claimSuffix] = value;
            Plain[ReasonClaim] = reasons;
        }

        public override bool Equals(object? obj)
        {
            return obj is DeviceClaimsToken other && Plain.Equals(other.Plain);
        }

        public override int GetHashCode()
        {
            return Plain.Count;
        }
    }
}
