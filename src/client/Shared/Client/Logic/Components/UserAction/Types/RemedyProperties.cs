/*
 * Data types for remedy requests. RemedyProperties names the claim suffix, provider and display
 * name that a remedy targets. EnterPasswordInfo pairs those properties with one kind of credential
 * for each factory method. OtpRequestInformation bundles an OTP code with RADIUS state, a timeout
 * and the push, FIDO2 and send-password flags used for validation.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }

        public string Password { get; set; }

        public string SamlToken { get; set; }

        public string IdToken { get; set; }

        public string AccessToken { get; set; }

        public SignedData SignedData { get; set; }

        /// <summary>
        /// Each factory fills only its own credential field and leaves the others null; AccessToken
        /// has no factory and can be set only through its property.
        /// </summary>
        public static EnterPasswordInfo Credentials(RemedyProperties remedyProperties, string password)
        {
            return new EnterPasswordInfo {Password = password, RemedyProperties = remedyProperties};
        }

        public static EnterPasswordInfo Saml(RemedyProperties remedyProperties, string samlToken)
        {
            return new EnterPasswordInfo {SamlToken = samlToken, RemedyProperties = remedyProperties};
        }

        public static EnterPasswordInfo Certificate(RemedyProperties remedyProperties, SignedData signedData)
        {
            return new EnterPasswordInfo {SignedData = signedData, RemedyProperties = remedyProperties};
        }

        public static EnterPasswordInfo Oidc(RemedyProperties remedyProperties, string idToken)
        {
            return new EnterPasswordInfo {IdToken = idToken, RemedyProperties = remedyProperties};
        }

        /// <summary>
        /// Prints only the remedy properties, so passwords and tokens never appear in the string.
        /// </summary>
        public override string ToString()
        {
            return $"[ClaimSuffix: '{RemedyProperties}']";
        }
    }

    public class RemedyProperties
    {
        public RemedyProperties(string claimSuffix, Guid providerId, string displayName = null)
        {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId;
            DisplayName = displayName;
        }

        /// <summary>
        /// A null providerId maps to Guid.Empty, which CreateProviderHandler(Guid) treats as the
        /// logic's own identity provider. Any other string must parse as a Guid, or the Guid
        /// constructor throws a FormatException.
        /// </summary>
        public RemedyProperties(string claimsSuffix, string providerId, string displayName = null)
        {
            ClaimSuffix = claimsSuffix;
            ProviderId = providerId == null ? Guid.Empty : new Guid(providerId);
            DisplayName = displayName;
        }

        public string ClaimSuffix { get; }

        public Guid ProviderId { get; }

        public string DisplayName { get; }

        public override string ToString()
        {
            return $"ClaimSuffix {ClaimSuffix}, ProviderId {ProviderId}, EntitlementName {DisplayName}";
        }
    }
}

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// As a struct it is copied on assignment, so setting Otp on a copy leaves the original
    /// unchanged; all other properties are fixed at construction.
    /// </summary>
    public struct OtpRequestInformation
    {
        public OtpRequestInformation(RemedyProperties remedyProperties, string otpCode, string radiusState, int timeout,
            bool usePush, bool useFido, bool sendPassword = false)
        {
            RemedyProperties = remedyProperties;
            Otp = otpCode;
            State = radiusState;
            Timeout = timeout;
            Push = usePush;
            FIDO2 = useFido;
            SendPassword = sendPassword;
        }

        public readonly RemedyProperties RemedyProperties { get; }

        public string Otp { get; set; }

        public readonly string State { get; }

        public readonly int Timeout { get; }

        public readonly bool Push { get; }

        public readonly bool FIDO2 { get; }

        public readonly bool SendPassword { get; }

        /// <summary>
        /// Leaves out the OTP code and the push, FIDO2 and send-password flags.
        /// </summary>
        public override string ToString()
        {
            return $"RemedyProperties: '{RemedyProperties}', State: '{State}', Timeout: '{Timeout}'";
        }
    }
}
