/*
 * Builds the login data contract for the live app from the current login action and the setup.
 * GetContract joins three parts: the shared setup section, a login view section and an MFA
 * section. The view type comes from the concrete type of the action, and when no known action type
 * matches, from the identity provider of the selected profile. Each field helper checks whether
 * the action is of a particular type or interface and returns false, null or empty values
 * otherwise, so one action object fills the whole contract.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data;

public class LoginView(Setup setup)
{
    private readonly Setup _setup = setup;

    private LoginViewContract CreateLoginContract(ILoginAction loginAction)
    {
        var type = ViewFromAction(loginAction).Value;
        return new LoginViewContract
        {
            RememberMe = GetRememberMe(loginAction),
            Type = type,
            CertificateLogin = GetCertificateLogin(loginAction),
            ExternalProcessing = GetExternalProcessing(loginAction),
            ExternalError = GetExternalError(loginAction),
            LogoutMessage = GetLogoutMessage(loginAction),
            UseStoredCredentials = GetUseStoredCredentials(loginAction),
            Provider = GetProviderName(loginAction),
            Username = GetUsername(loginAction),
            AutoLoginOngoing = GetAutoLoginOngoing(loginAction)
        };
    }

    private static bool GetRememberMe(ILoginAction loginAction)
    {
        // True only when the action is an authentication action and its RememberMe value is
        // present and true; a null value counts as false.
        return loginAction is IAuthenticationsAction { RememberMe: { } remember } && remember;
    }

    private static string? GetLogoutMessage(ILoginAction loginAction)
    {
        return loginAction.LogoutErrorMessage?.Message;
    }

    private static bool GetUseStoredCredentials(ILoginAction loginAction)
    {
        // False for any action that is not a credentials login.
        return loginAction is CredentialsLoginAction credentialsLoginAction && credentialsLoginAction.UseStoredCredentials;
    }

    private static string? GetUsername(ILoginAction loginAction)
    {
        // Only credentials and external logins carry a username; any other action gives null.
        return loginAction switch
        {
            CredentialsLoginAction credentialsLoginAction => credentialsLoginAction.Username,
            ExternalLoginAction externalLoginAction => externalLoginAction.Username,
            _ => null
        };
    }

    private static string? GetProviderName(ILoginAction loginAction)
    {
        return loginAction is ExternalLoginAction externalLoginAction ? externalLoginAction.Provider : null;
    }

    private static bool GetExternalProcessing(ILoginAction loginAction)
    {
        // As with RememberMe, a missing Processing value counts as false.
        return loginAction is IProcessingAction { Processing: { } processing } && processing;
    }

    private static ErrorContract? GetExternalError(ILoginAction loginAction)
    {
        // Copies the code and message of the action's error, or returns null when there is none.
        return loginAction.ErrorMessage is not { } errorMessage ? null : new ErrorContract
        {
            Code = errorMessage.Code,
            Message = errorMessage.Message
        };
    }

    private static bool GetAutoLoginOngoing(ILoginAction loginAction)
    {
        // True only for an authentication login action whose AutoLoginOngoing value is present and
        // true.
        return loginAction is AuthenticationLoginAction { AutoLoginOngoing: { } autoLoginOngoing } && autoLoginOngoing;
    }

    /// <summary>
    /// Order matters because the first matching case wins: an OTP action with FIDO2 and a required
    /// PIN gives mfaFido2Pin, FIDO2 without a PIN gives mfaFido2, and any other OTP action gives
    /// mfaPush or mfaCode depending on Push.
    /// </summary>
    private ViewType ViewFromAction(ILoginAction loginAction)
    {
        switch (loginAction)
        {
            case ExternalLoginAction:
                return ViewType.Saml;
            case CredentialsLoginAction:
                return ViewType.Credentials;
            case CertificateLoginAction:
                return ViewType.Certificate;
            case OnBoardingOtpAction { FIDO2: true, FIDO2PinRequired: true }:
                return ViewType.MfaFido2Pin;
            case OnBoardingOtpAction { FIDO2: true }:
                return ViewType.MfaFido2;
            case OnBoardingOtpAction otpAction:
                return otpAction.Push ? ViewType.MfaPush : ViewType.MfaCode;
            default:
                // For an action of no listed type, the view follows the selected profile's
                // identity provider.
                var provider = _setup.SelectedProfile?.IdentityProvider;
                return ViewFromStoredConfig(provider);
        }
    }

    private ViewType ViewFromStoredConfig(IdentityProvider? provider)
    {
        // A missing profile, a missing provider or an unknown provider type all give the setup
        // view.
        return provider switch
        {
            CredentialProvider => ViewType.Credentials,
            CertificateProvider => ViewType.Certificate,
            SamlProvider => ViewType.Saml,
            _ => ViewType.Setup
        };
    }

    /// <summary>
    /// Returns a contract only for certificate logins; the certificate list stays null when the
    /// action has none.
    /// </summary>
    private static CertificateLoginContract? GetCertificateLogin(ILoginAction loginAction)
    {
        if (loginAction is CertificateLoginAction certLoginAction)
        {
            return new CertificateLoginContract
            {
                Certificates = certLoginAction.Certificates?.Select(ConvertCertToContract).ToList(),
                SelectedCertificate = certLoginAction.SelectedCertificate != null ? ConvertCertToContract(certLoginAction.SelectedCertificate) : null,
                RequirePin = certLoginAction.ShowPinUi,
                Pin = certLoginAction.Pin?.ToSystemString()
            };
        }

        return null;
    }

    /// <summary>
    /// The thumbprint is taken from the certificate Id; validity dates are formatted in the current
    /// culture, so their text depends on the machine's locale.
    /// </summary>
    private static CertificateContract ConvertCertToContract(Tokens.SecureCertificate certificate)
    {
        return new CertificateContract
        {
            Name = certificate.Name,
            Thumbprint = certificate.Id,
            Issuer = certificate.Issuer,
            SubjectAlternativeName = certificate.SubjectAlternativeName,
            ValidFrom = certificate.ValidFrom.ToString(System.Globalization.CultureInfo.CurrentCulture),
            ValidTo = certificate.ValidTo.ToString(System.Globalization.CultureInfo.CurrentCulture),
            HasPriority = certificate.HasPriority
        };
    }

    private static MfaContract CreateMfaContract(ILoginAction loginAction)
    {
        // Non-OTP actions produce an MFA contract of empty strings with NotSupported false, not a
        // null contract.
        string? mfaMessage = "";
        string? mfaBarcode = "";
        string? mfaSecret = "";
        string? mfaAuthUrl = "";
        string? inputType = "";
        bool notSupported = false;
        if (loginAction is OnBoardingOtpAction)
        {
            var onBoardingOtpAction = loginAction as OnBoardingOtpAction;
            mfaMessage = onBoardingOtpAction!.Message;
            mfaBarcode = onBoardingOtpAction.Barcode;
            mfaSecret = onBoardingOtpAction.Secret;
            mfaAuthUrl = onBoardingOtpAction.OtpAuthUrl;
            inputType = onBoardingOtpAction.InputType;
            notSupported = onBoardingOtpAction.NotSupported;
        }

        return new MfaContract
        {
            OtpBarcode = mfaBarcode, OtpMessage = mfaMessage, OtpSecret = mfaSecret, OtpAuthUrl = mfaAuthUrl, InputType = inputType,
            NotSupported = notSupported
        };
    }

    /// <summary>
    /// Called with a non-null login action; the model is used only for its profile selection flag
    /// in the setup section.
    /// </summary>
    public LoginDataContract GetContract(Types.ModelData model, ILoginAction loginAction)
    {
        return new LoginDataContract
        {
            Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_setup, model),
            LoginView = CreateLoginContract(loginAction),
            Mfa = CreateMfaContract(loginAction)
        };
    }

    /// <summary>
    /// String-valued view type with a private constructor, so only the eight listed values exist;
    /// each property access creates a new instance, and callers read only Value.
    /// </summary>
    public class ViewType
    {
        private ViewType(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static ViewType Setup => new("setup");
        public static ViewType Credentials => new("credentials");
        public static ViewType Saml => new("saml");
        public static ViewType Certificate => new("certificate");
        public static ViewType MfaFido2 => new("mfaFido2");
        public static ViewType MfaFido2Pin => new("mfaFido2Pin");
        public static ViewType MfaPush => new("mfaPush");
        public static ViewType MfaCode => new("mfaCode");
    }
}
