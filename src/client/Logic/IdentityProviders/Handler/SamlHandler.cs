using System;
using System.IO;
using System.Text;
using System.Xml;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// SAML through the browser: opens the identity provider's page and receives the SAMLResponse that the browser
    /// posts to http://localhost:29001/saml.
    /// </summary>
    public class SamlHandler : ProviderHandler, IAutoAuth
    {
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly AppSettings _appSettings;
        private SamlService? _service;
        private Action? _onTokenReceived;

        public SamlHandler(SamlProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler,
            AppSettings appSettings)
            : base(provider)
        {
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _appSettings = appSettings;
        }

        public bool AutoAuth => _appSettings.AutoSaml;

        private SamlProvider SamlProvider => (SamlProvider)Provider;

        public override bool RenewToken(Action onTokenReceived, Guid? liveAppInstance = null,
            bool isDeviceAuthorization = false, bool autoLogin = false)
        {
            if (string.IsNullOrEmpty(SamlProvider.RedirectUrl))
            {
                Log.Warn($"No redirect URL for the SAML provider '{Provider.Name}'.");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }

            _onTokenReceived = onTokenReceived;
            _service = new SamlService(AutoAuth);
            _service.OnSamlTokenReceived += HandleSamlTokenReceived;
            StartCallbackServer(_service);

            _externalAuthenticationHandler.Open(SamlProvider.RedirectUrl, liveAppInstance);
            return false;
        }

        public void Retry(SamlProvider provider, Guid? liveAppInstance)
        {
            _externalAuthenticationHandler.Open(provider.RedirectUrl, liveAppInstance);
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewSamlTokenAction(Provider.Name);
        }

        public override void CleanUp()
        {
            if (_service != null)
            {
                _service.OnSamlTokenReceived -= HandleSamlTokenReceived;
                _service = null;
            }

            _onTokenReceived = null;
            base.CleanUp();
        }

        private void HandleSamlTokenReceived(SamlTokenContract token)
        {
            var onTokenReceived = _onTokenReceived;
            _onTokenReceived = null;
            if (onTokenReceived == null)
            {
                return;
            }

            Log.Info("SAML response received.");
            SamlProvider.Token = token.SAMLResponse;
            SamlProvider.Username = ReadNameId(token.SAMLResponse) ?? SamlProvider.Username;
            onTokenReceived();
        }

        /// <summary>
        /// The NameID of the assertion; null when it cannot be read (e.g. an encrypted assertion).
        /// </summary>
        private static string? ReadNameId(string samlResponse)
        {
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using var reader = XmlReader.Create(new StringReader(
                    Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse))), settings);
                var document = new XmlDocument();
                document.Load(reader);
                var nameId = document.GetElementsByTagName("NameID", "urn:oasis:names:tc:SAML:2.0:assertion");
                return nameId.Count > 0 ? nameId[0]?.InnerText.Trim() : null;
            }
            catch (Exception e) when (e is FormatException or XmlException)
            {
                Log.Debug($"Could not read the NameID of the SAML response: {e.Message}");
                return null;
            }
        }
    }
}
