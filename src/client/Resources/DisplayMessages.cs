/*
 * Maps each user-facing error and status message to a key in the locale bundles and fetches its
 * text through I18NHelper.Localize. Every property is computed on each read, not stored, so text
 * read after SetLanguageFromLocale comes in the new language. A key absent from the current
 * language's bundle yields an empty string rather than an exception. Public members can be read
 * from outside the assembly; the internal ones only from within it.
 */
namespace Shared.Client.Resources
{
    public static class DisplayMessages
    {
        /// <summary>
        /// The first four keys are named after the AuthenticationDisplayMessages classes and their
        /// AuthenticationFailed property, not the DisplayMessages prefix, so the entries in the
        /// locale files carry those class-based names.
        /// </summary>
        internal static string CredentialsFailed => I18NHelper.Localize(
            "AuthenticationDisplayMessages.AuthenticationFailed");

        internal static string CertificateFailed => I18NHelper.Localize(
            "CertificateAuthenticationDisplayMessages.AuthenticationFailed");

        internal static string SamlFailed => I18NHelper.Localize("SamlAuthenticationDisplayMessages.AuthenticationFailed");

        internal static string OidcFailed => I18NHelper.Localize(
            "OidcAuthenticationDisplayMessages.AuthenticationFailed");





        /// <summary>
        /// Keys from here on mostly take the form DisplayMessages.&lt;property name&gt;. The
        /// string, not the property name, must match the bundle entry, so renaming a property
        /// leaves its lookup unchanged.
        /// </summary>
        internal static string ApiIncompatibleError => I18NHelper.Localize("DisplayMessages.ApiIncompatibleError");

        internal static string ControllerConnectionError => I18NHelper.Localize("DisplayMessages.ControllerConnectionError");

        internal static string CouldNotEstablishConnection => I18NHelper.Localize("DisplayMessages.CouldNotEstablishConnection");

        internal static string InternalError => I18NHelper.Localize("DisplayMessages.InternalError");

        /// <summary>
        /// Public where most neighbors are internal, so it is readable from outside this assembly
        /// as well.
        /// </summary>
        public static string InvalidCertificateError => I18NHelper.Localize(
            "DisplayMessages.InvalidCertificateError");

        public static string InvalidCertificatePinError => I18NHelper.Localize(
            "DisplayMessages.InvalidCertificatePinError");

        internal static string InvalidIdentityProvider => I18NHelper.Localize("DisplayMessages.InvalidIdentityProvider");

        internal static string InvalidControllerUrl => I18NHelper.Localize("DisplayMessages.InvalidControllerUrl");

        internal static string InvalidConfigurationUpdate => I18NHelper.Localize("DisplayMessages.InvalidConfigurationUpdate");

        /// <summary>
        /// Looked up under its own key, separate from InvalidConfigurationUpdate, so each needs its
        /// own entry in the locale files.
        /// </summary>
        internal static string InvalidConfigurationUpdateContactAdmin => I18NHelper.Localize(
            "DisplayMessages.InvalidConfigurationUpdateContactAdmin");

        internal static string NotAController => I18NHelper.Localize("DisplayMessages.NotAController");

        internal static string LicenseError => I18NHelper.Localize("DisplayMessages.LicenseError");

        internal static string OnBoardingFailedError => I18NHelper.Localize("DisplayMessages.OnBoardingFailedError");

        internal static string NoEntitlementToken => I18NHelper.Localize("DisplayMessages.NoEntitlementToken");

        internal static string InvalidClaimsToken => I18NHelper.Localize("DisplayMessages.InvalidClaimsToken");

        internal static string LoginFailed => I18NHelper.Localize("DisplayMessages.LoginFailed");



        /// <summary>
        /// Of the certificate messages, the first three are internal; those from
        /// CertificatePinNotValid onward are public.
        /// </summary>
        internal static string CertificateSignError => I18NHelper.Localize("DisplayMessages.CertificateSignError");

        internal static string CertificateNotFound => I18NHelper.Localize("DisplayMessages.CertificateNotFound");

        internal static string CertificateNotSupported => I18NHelper.Localize("DisplayMessages.CertificateNotSupported");

        public static string CertificatePinNotValid => I18NHelper.Localize("DisplayMessages.CertificatePinNotValid");

        public static string CertificateGeneralError => I18NHelper.Localize("DisplayMessages.CertificateGeneralError");

        public static string CertificateCancelled => I18NHelper.Localize("DisplayMessages.CertificateCancelled");

        public static string CertificateReaderNotSupported => I18NHelper.Localize(
            "DisplayMessages.CertificateReaderNotSupported");

        public static string CertificateLibraryError => I18NHelper.Localize("DisplayMessages.CertificateLibraryError");






        /// <summary>
        /// These keys share the DisplayMessages prefix, so each needs an entry of exactly that
        /// name; a typo returns an empty string instead of failing.
        /// </summary>
        internal static string RadiusReEnter => I18NHelper.Localize("DisplayMessages.RadiusReEnter");

        internal static string InvalidOtp => I18NHelper.Localize("DisplayMessages.InvalidOtp");

        internal static string AdditionalAuthenticationFailed => I18NHelper.Localize(
            "DisplayMessages.AdditionalAuthenticationFailed");

        internal static string InvalidPassword => I18NHelper.Localize("DisplayMessages.InvalidPassword");






        /// <summary>
        /// The SAML response texts use a SamlResponse prefix rather than DisplayMessages, so they
        /// sit under their own keys in the locale files.
        /// </summary>
        internal static string SamlHttpResponseTitle => I18NHelper.Localize("SamlResponse.Title");

        internal static string SamlHttpResponseSuccessfullyAuthenticated => I18NHelper.Localize(
            "SamlResponse.SuccessfullyAuthenticated");

        internal static string SamlHttpResponseCloseWindow => I18NHelper.Localize("SamlResponse.CloseWindow");

        internal static string SamlHttpResponseClose => I18NHelper.Localize("SamlResponse.Close");






        /// <summary>
        /// Of the onboarding prompts, only the push variant and OnBoardingLoginFailed are public;
        /// the plain OTP default is internal.
        /// </summary>
        internal static string DefaultOnBoardingOtpMessage => I18NHelper.Localize(
            "DisplayMessages.DefaultOnBoardingOtpMessage");

        public static string DefaultOnBoardingOtpPushMessage => I18NHelper.Localize(
            "DisplayMessages.DefaultOnBoardingOtpPushMessage");

        public static string OnBoardingLoginFailed => I18NHelper.Localize("DisplayMessages.OnBoardingLoginFailed");

        internal static string PleaseContactYourAdministrator => I18NHelper.Localize(
            "DisplayMessages.PleaseContactYourAdministrator");

        public static string ClientUpdateStartError => I18NHelper.Localize("DisplayMessages.ClientUpdateStartError");

        public static string ClientUpdateServiceError => I18NHelper.Localize("DisplayMessages.ClientUpdateServiceError");

        /// <summary>
        /// Property and key names differ here: FIDO2IncorrectKeyError and FIDO2InvalidPinError look
        /// up FIDO2IncorrectKey and FIDO2InvalidPin, without the Error suffix. When editing locale
        /// files, search for the key string, not the property name.
        /// </summary>
        internal static string FIDO2IncorrectKeyError => I18NHelper.Localize("DisplayMessages.FIDO2IncorrectKey");

        internal static string FIDO2UnsupportedPlatform => I18NHelper.Localize("DisplayMessages.FIDO2UnsupportedPlatform");

        internal static string FIDO2InvalidPinError => I18NHelper.Localize("DisplayMessages.FIDO2InvalidPin");

        internal static string FIDO2PinBlocked => I18NHelper.Localize("DisplayMessages.FIDO2PinBlocked");

        internal static string FIDO2InternalError => I18NHelper.Localize("DisplayMessages.FIDO2InternalError");

        internal static string FIDO2UserCancelled => I18NHelper.Localize("DisplayMessages.FIDO2UserCancelled");

        /// <summary>
        /// Public, like the two client update messages above it, unlike the internal FIDO2 group
        /// before it.
        /// </summary>
        public static string ProcessFailedToStart => I18NHelper.Localize("DisplayMessages.ProcessFailedToStart");







        /// <summary>
        /// From here the keys follow a lowercase errorMessage.&lt;area&gt;.&lt;name&gt; scheme
        /// instead of DisplayMessages.&lt;name&gt;, and the property names do not track them.
        /// LoginValidationFailed, for example, reads a key ending in validationFailed.
        /// </summary>
        internal static string LoginValidationFailed => I18NHelper.Localize(
            "errorMessage.empowerLogin.validationFailed");

        internal static string UnsupportedUrl => I18NHelper.Localize("errorMessage.empowerLogin.unsupportedUrl");

        internal static string ProfilesControlledByAdmin => I18NHelper.Localize(
            "errorMessage.empowerLogin.profilesControlledByAdmin");

        internal static string LoginCertNotTrusted => I18NHelper.Localize(
            "errorMessage.empowerLogin.certNotTrusted");

        /// <summary>
        /// The JSON-RPC error texts all sit under the errorMessage.jsonRpc prefix. An entry missing
        /// from the current language bundle yields an empty string for that text only.
        /// </summary>
        internal static string JsonRpcErrorRequestFailed => I18NHelper.Localize(
            "errorMessage.jsonRpc.requestFailed");

        internal static string JsonRpcErrorInternalError => I18NHelper.Localize(
            "errorMessage.jsonRpc.internalError");

        internal static string JsonRpcErrorNotImplemented => I18NHelper.Localize(
            "errorMessage.jsonRpc.notImplemented");

        internal static string JsonRpcErrorTimeout => I18NHelper.Localize(
            "errorMessage.jsonRpc.timeout");

        internal static string JsonRpcFullUrlInvalid => I18NHelper.Localize(
            "errorMessage.jsonRpc.fullUrlInvalid");

        internal static string JsonRpcBadUriFormat => I18NHelper.Localize(
            "errorMessage.jsonRpc.badUriFormat");

        internal static string JsonRpcSamlStopServer => I18NHelper.Localize(
            "errorMessage.jsonRpc.samlStopServer");

        internal static string JsonRpcUaRequestNotFound => I18NHelper.Localize(
            "errorMessage.jsonRpc.uaRequestNotFound");

        internal static string JsonRpcLoginStateInvalid => I18NHelper.Localize(
            "errorMessage.jsonRpc.loginStateInvalid");
    }
}
