/*
 * Defines the action objects the UI receives for logins, password remedies, messages, client
 * updates and onboarding. Login actions derive from LoginAction, which maps Authenticating onto
 * the processing flag and routes PlapResponse to ServiceResponse. Each login type either throws
 * there or fills itself in and submits. Certificate logins track the chosen certificate and pin
 * state, credential logins can be filled from the configurator manager, and onboarding OTP actions
 * carry push, FIDO2 and error details. The UserAction-derived types each report a fixed Type
 * string.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Flags shared by the certificate, credential and external login types.
    /// </summary>
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
    {
        public bool RememberMe { get; set; }
        public bool UseStoredCredentials { get; set; }
        public bool AutoLoginOngoing { get; set; }
    }

    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<Tokens.SecureCertificate> Certificates { get; set; }

        public Tokens.SecureCertificate SelectedCertificate { get; set; }

        public bool UsePinCaching { get; set; }
        public SecureString Pin { get; set; }

        public bool ShowPinUi { get; set; }
        public bool CancelPinUi { get; set; }
        
        public bool CleanPin { get; set; }

        public bool Refresh { get; set; }

        /// <summary>
        /// Looks the certificate up by Id, and a thumbprint that matches nothing clears
        /// SelectedCertificate. CleanPin is set whenever the selected Id changes, for example from
        /// A to B or from A to none. It is never reset to false here, so selecting A again keeps an
        /// earlier true value.
        /// </summary>
        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            var prevCertId = SelectedCertificate?.Id;

            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);

            if (prevCertId != SelectedCertificate?.Id)
            {
                CleanPin = true;
            }
        }

        /// <summary>
        /// Clears the pin and raises CancelPinUi together.
        /// </summary>
        public void SetCancelPin()
        {
            Pin = null;
            CancelPinUi = true;
        }

        /// <summary>
        /// Certificate login needs nothing from the configurator manager and simply submits.
        /// </summary>
        public override void ServiceResponse(App.Interfaces.IConfiguratorManager configurationManager)
        {
            Submit();
        }
    }

    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string Username { get; set; }
        public Cryptography.SecureBytes Password { get; set; }

        public override void ServiceResponse(App.Interfaces.IConfiguratorManager configurationManager)
        {
            // Missing credentials leave Username and Password null rather than throwing. The
            // action then submits with RememberMe on and stored credentials off.
            var credentials = configurationManager.GetCredentials();
            Username = credentials?.Username;
            Password = credentials?.SecurePassword?.Clone();

            RememberMe = true;
            UseStoredCredentials = false;
            Submit();
        }
    }

    public class DisplayMessageAction : UserAction
    {
        /// <summary>
        /// Passes false as the last base argument, as MessageOfTheDayAction does, while the
        /// password actions below use the shorter base constructor.
        /// </summary>
        public DisplayMessageAction(string id, string message, string? groupId)
            : base(id, message, null, groupId, false)
        {
            
        }
        
        public override string ToString() => $"Message: {Message}";

        public override string Type => "displayMessage";
    }

    public class EnterPasswordCertificateAction : UserAction
    {
        /// <summary>
        /// remedyProperties must be non-null, since its DisplayName is read while the base
        /// constructor is called; the same holds for the other password actions below.
        /// </summary>
        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties,
            string groupId, Func<Controller.Contracts.SignedData> createSignedDataFunction)
            : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public RemedyProperties RemedyProperties { get; }
        public Func<Controller.Contracts.SignedData> CreateSignedDataFunction { get; }
        public override string Type => "enterPasswordCertificate";
    }

    public class EnterPasswordCertificatePinAction : UserAction
    {
        /// <summary>
        /// Unlike the certificate action above, the signed-data function takes a string argument,
        /// and this action also stores a Pin.
        /// </summary>
        public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties,
            string groupId, Func<string, Controller.Contracts.SignedData> createSignedDataFunction)
            : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public RemedyProperties RemedyProperties { get; }
        public Func<string, Controller.Contracts.SignedData> CreateSignedDataFunction { get; }
        public string Pin { get; set; }
        public override string Type => "enterPasswordCertificatePin";
    }

    public class EnterPasswordCredentialsAction : UserAction
    {
        public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties,
            string groupId)
            : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
        }

        public RemedyProperties RemedyProperties { get; }

        public string Password { get; set; }

        public override string ToString()
        {
            // The Password property is left out of the string form.
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}";
        }

        public override string Type => "enterPasswordCredentials";
    }

    public class EnterPasswordExternalAction : UserAction
    {
        public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties,
            string groupId, string name)
            : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
            Name = name;
        }

        public RemedyProperties RemedyProperties { get; }

        public string Name { get; }
        
        public override string Type => "enterPasswordExternal";
    }

    public class ExternalLoginAction : AuthenticationLoginAction
    {
        public bool LoginInProgress { get; set; }
        public string Username { get; set; }
        public string Provider { get; set; }
        public bool SwitchUser { get; set; }
        public Guid? LiveAppInstance { get; set; }
    }

    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        /// <summary>
        /// Set only through SubmitWithLinks, and false unless the caller asks to go to login.
        /// </summary>
        public bool GoToLogin { get; private set; }

        public bool Authenticating
        {
            // Another name for ProcessingAction's Processing flag, so setting either one changes
            // both.
            get => Processing;
            set => Processing = value;
        }

        /// <summary>
        /// Records GoToLogin before submitting, so whatever handles the submit can read it.
        /// </summary>
        public void SubmitWithLinks(bool goToLogin = false)
        {
            GoToLogin = goToLogin;
            SubmitWithProcessing();
        }

        /// <summary>
        /// Forwards to ServiceResponse, which throws ProviderNotSupportedException unless a
        /// subclass overrides it.
        /// </summary>
        public void PlapResponse(App.Interfaces.IConfiguratorManager configurationManager)
        {
            ServiceResponse(configurationManager);
        }

        public virtual void ServiceResponse(App.Interfaces.IConfiguratorManager configurationManager)
        {
            throw new Shared.Service.Exceptions.ProviderNotSupportedException("Identity provider is not supported");
        }
    }

    public class MessageOfTheDayAction : UserAction
    {
        /// <summary>
        /// Every message of the day shares this Id.
        /// </summary>
        private const string FixedId = "message-of-the-day";
        public readonly string Collective;

        public MessageOfTheDayAction(string collective, string message)
            : base(FixedId, message, null, null, false)
        {
            Collective = collective;
        }
        
        public override string ToString() => $"Message: {Message}";

        public override string Type => "messageOfTheDay";
    }

    public class NewClientUpdateAction : UserAction
    {
        /// <summary>
        /// Every client-update action shares this Id.
        /// </summary>
        private const string FixedId = "new-client-update";

        public NewClientUpdateAction()
            : base(FixedId, null, null)
        {
        }

        public string UpdateLink { get; set; }
        public bool IsDownloading { get; set; }
        public bool IsInformed { get; set; }
        public bool IsUpgradableGnomeSoftware { get; set; }

        public override string Type => "clientNewUpdate";
    }

    public abstract class OnboardingLoginAction : LoginAction
    {
        /// <summary>
        /// Onboarding logins reject this path with their own exception type instead of
        /// LoginAction's default.
        /// </summary>
        public override void ServiceResponse(App.Interfaces.IConfiguratorManager configurationManager)
        {
            throw new Shared.Service.Exceptions.OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
        }
    }

    public class OnBoardingOtpAction : OnboardingLoginAction
    {
        public string Message { get; set; }
        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpAuthUrl { get; set; }
        public string InputType { get; set; }
        public bool Push { get; set; }
        public bool FIDO2 { get; set; }
        public bool FIDO2PinRequired { get; set; }
        public bool NotSupported { get; set; }
        public bool WaitingPush { get; set; }
        public Types.ErrorMessage ExtraErrorMessage { get; set; }

        public string Otp { get; set; }
        public string Fido2Pin { get; set; }

        /// <summary>
        /// When NotSupported is set, both the base error and ExtraErrorMessage are kept; otherwise
        /// both are cleared.
        /// </summary>
        public override void RemoveErrorMessage()
        {
            if (NotSupported)
            {
                return;
            }

            base.RemoveErrorMessage();
            ExtraErrorMessage = null;
        }
    }
}
