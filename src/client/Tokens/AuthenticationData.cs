using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public class AuthenticationData
    {
        public ClaimsToken ClaimsToken { get; set; }

        public string? OnBoardingCookie { get; set; }

        public PasswordWarningContract? PasswordWarning { get; set; }

        public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();

        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();

        public int InactivityTimeoutMinutes { get; set; }

        public bool NetworkInactivityTimeoutEnabled { get; set; }
    }
}
