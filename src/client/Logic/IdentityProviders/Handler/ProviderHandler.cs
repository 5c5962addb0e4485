using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Communication.Rest.Server.Factory;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Renews the token of an identity provider and creates its user actions. This base handles credentials and
    /// certificates, which need no browser; the external providers override it.
    /// </summary>
    public class ProviderHandler
    {
        /// <summary>
        /// The port of the local listener that receives the answers of external identity providers.
        /// </summary>
        protected const int CallbackPort = 29001;

        private HttpServer? _callbackServer;

        public ProviderHandler(IdentityProvider provider)
        {
            Provider = provider;
        }

        public IdentityProvider Provider { get; }

        /// <summary>
        /// Gets a new token. Returns true when the token is available at once; false when it comes later, through
        /// <paramref name="onTokenReceived"/>.
        /// </summary>
        public virtual bool RenewToken(Action onTokenReceived, Guid? liveAppInstance = null,
            bool isDeviceAuthorization = false, bool autoLogin = false)
        {
            onTokenReceived();
            return true;
        }

        public virtual RenewUserAction CreateRenewAction()
        {
            if (Provider is CertificateProvider certificateProvider)
            {
                var name = certificateProvider.SecureCertificate?.Name;
                return IsPinRequired(certificateProvider)
                    ? new RenewCertificatePinAction(name)
                    : new RenewCertificateAction(name);
            }

            return new RenewCredentialsAction((Provider as CredentialProvider)?.Credentials?.Username);
        }

        public UserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties, string groupId)
        {
            if (Provider is SamlProvider or OidcProvider)
            {
                return new EnterPasswordExternalAction(actionIdentifier, message, remedyProperties, groupId, Provider.Name);
            }

            if (Provider is not CertificateProvider certificateProvider)
            {
                return new EnterPasswordCredentialsAction(actionIdentifier, message, remedyProperties, groupId);
            }

            if (IsPinRequired(certificateProvider))
            {
                return new EnterPasswordCertificatePinAction(actionIdentifier, message, remedyProperties, groupId,
                    pin => Sign(certificateProvider, pin.ToSecureString()));
            }

            return new EnterPasswordCertificateAction(actionIdentifier, message, remedyProperties, groupId,
                () => Sign(certificateProvider, null));
        }

        /// <summary>
        /// Releases what the handler holds, such as the local listener.
        /// </summary>
        public virtual void CleanUp()
        {
            _callbackServer?.Dispose();
            _callbackServer = null;
        }

        /// <summary>
        /// Starts the local listener on 127.0.0.1 for the answer of the identity provider.
        /// </summary>
        /// <exception cref="ErrorMessageException">The port is not available.</exception>
        protected void StartCallbackServer(IRestServerService service)
        {
            _callbackServer?.Dispose();
            _callbackServer = RestServerFactory.CreateWwwFormRestServer(CallbackPort, service);
            try
            {
                _callbackServer.Start();
            }
            catch (IOException e)
            {
                Log.Error($"Could not listen on port {CallbackPort} for the identity provider: {e.Message}");
                _callbackServer.Dispose();
                _callbackServer = null;
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        private static bool IsPinRequired(CertificateProvider provider)
        {
            try
            {
                var properties = provider.GetSmartCardProperties();
                return properties.PinRequired && !properties.HardwarePin;
            }
            catch (CryptographicException)
            {
                // No certificate: signing reports the error.
                return false;
            }
        }

        private static SignedData? Sign(CertificateProvider provider, SecureString? pin)
        {
            provider.CreateSignedData(pin);
            var signedData = provider.SignedData;
            provider.SignedData = null;
            return signedData;
        }
    }
}
