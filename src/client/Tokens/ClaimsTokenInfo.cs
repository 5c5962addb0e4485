using System;

namespace Shared.Client.Tokens
{
    public class ClaimsTokenInfo
    {
        public string TokenId { get; init; }

        public string Username { get; init; }

        public string DistinguishedName { get; init; }

        public DateTime ExpirationTime { get; init; }

        public override string ToString()
        {
            return $"Id: '{TokenId}', Username: '{Username}', DN: '{DistinguishedName}', Expires: '{ExpirationTime}'";
        }
    }
}
