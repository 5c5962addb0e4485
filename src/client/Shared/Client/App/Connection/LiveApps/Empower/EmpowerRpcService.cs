/*
 * Serves the UI's JSON-RPC requests and passes each one on to the client's login, profile and app
 * logic. Almost every method follows the same path: log the call, reject it if the caller is a web
 * client and the action is blocked there, put the arguments into a contract object, wrap that in
 * the matching contract-logic object, and hand it to the shared incoming contract logic, whose
 * result becomes the reply. A few calls skip contracts and go straight to the inherited
 * StatusProvider or to lifecycle methods such as Logout, SuspendAsync, Resume and Shutdown. The
 * web flag and the live app instance are fixed when the service is built, and every later call
 * reads them.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using StreamJsonRpc;
using Shared.Client.DeviceClaims;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerRpcService : EmpowerRpcServiceHandshake
{
    /// <summary>
    /// Target of almost every RPC call; its ContractResponse runs the given logic object and
    /// produces the value returned to the UI.
    /// </summary>
    private EmpowerIncomingContractLogic _incomingContractLogic;
    /// <summary>
    /// Read only by NotAllowedOnWeb; when true, the guarded calls throw instead of dispatching.
    /// </summary>
    private bool _isWeb;
    /// <summary>
    /// Sent in the SAML login contracts, both the normal login and the switch-user call.
    /// </summary>
    private Guid _liveAppInstance;

    /// <summary>
    /// The status provider goes to the base handshake class, and these methods reach it through the
    /// inherited StatusProvider property.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance)
        : base(statusProvider)
    {
        _incomingContractLogic = incomingContractLogic;
        _isWeb = isWeb;
        _liveAppInstance = liveAppInstance;
    }

    /// <summary>
    /// Returns nothing because the Ready API has no action response, so any follow-up work has to
    /// happen here rather than in a reply.
    /// </summary>
    public void ready(bool autoLogin = true, string storedSettingsBlob = null)
    {
        // Calls Ready before clearing a login error, so a web client's error is removed after the
        // ready state is set.
        StatusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });

        // Web clients receive an AccessLoginError when the login token seed changes.
        // Web client should respond to the error by clearing it.
        // There is no other place to do this since we don't have an action response for the Ready API.
        if (StatusProvider.AppSettings.ClientType == ClientType.Web)
        {
            // This check reads the client type from AppSettings, not the _isWeb field used by
            // NotAllowedOnWeb. The value ContractResponse returns is thrown away because ready has
            // no reply to send.
            _incomingContractLogic.ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }
    }

    public object setProfile(string profile)
    {
        Log.Debug("setProfile to '" + profile + "'");
        // Profile selection has no web guard, so web clients may switch profiles.
        return _incomingContractLogic.ContractResponse<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract { Profile = profile }));
    }

    public object removeProfile(string profile)
    {
        Log.Debug("removeProfile '" + profile + "'");

        // The guard comes after the log line, so blocked web calls still show up in the debug log
        // before the exception is thrown.
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract { Profile = profile }));
    }

    public object setAutoStart(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");

        // Auto start is a desktop-only setting. On web this throws before any contract logic runs,
        // so no state changes.
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart }));
    }

    public object setAutoSaml(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");

        return _incomingContractLogic.ContractResponse<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml }));
    }

    public object setKeepCredentials(bool enabled)
    {
        Log.Debug($"SetKeepCredentials to '{enabled}'");

        return _incomingContractLogic.ContractResponse<SetKeepCredentialsContract>(new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract { KeepCredentials = enabled }));
    }

    public object setPinCaching(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        
        // Web clients are also blocked from changing PIN caching, the same way as auto start.
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching }));
    }
    
    /// <summary>
    /// The optional ignored parameter lets the UI call with one throwaway argument or with none.
    /// The same pattern is used by every other method that takes "_".
    /// </summary>
    public object verifyUserApproval(string _ = null)
    {
        Log.Debug("VerifyUserApproval");
        return _incomingContractLogic.ContractResponse<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
    }
    
    public object setProvidedUrl(string url)
    {
        Log.Debug("SetProvidedUrl with '" + url + "'");
        // All three URL methods below are desktop-only and share UrlContract.
        NotAllowedOnWeb();

        // This uses the same SetMimeUrlContractLogic as setMimeUrl but leaves AutoLogin at its
        // default of false. For example, setProvidedUrl("x") acts like setMimeUrl("x", false).
        return _incomingContractLogic.ContractResponse<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url }));
    }

    public object validateUrl(string url)
    {
        Log.Debug("ValidateUrl with '" + url + "'");
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<UrlContract>(new ValidateUrlContractLogic(new UrlContract { Url = url }));
    }

    public object setMimeUrl(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin }));
    }

    public object setLocale(string locale)
    {
        Log.Debug("setLocale to '" + locale + "'");
        return _incomingContractLogic.ContractResponse<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract { Locale = locale }));
    }

    public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        // Only the username is logged, never the password.
        Log.Debug("LoginCredentials with username '" + username + "'");
        return _incomingContractLogic.ContractResponse<LoginCredentialsContract>(new LoginCredentialsContractLogic(new LoginCredentialsContract
        {
            Username = username,
            Password = password,
            RememberMe = rememberMe,
            UseStoredCredentials = useStoredCredentials
        }, StatusProvider.AppSettings.CryptoKey));
    }

    public object loginSaml(string _ = null)
    {
        Log.Debug("LoginSaml");
        return _incomingContractLogic.ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract
        {
            LiveAppInstance = _liveAppInstance
        }));
    }
    
    public object switchUserExternal(string _ = null)
    {
        Log.Debug("SwitchUserExternal");
        // This runs the same logic as loginSaml. The only difference is SwitchUser = true, which
        // tells the logic to start an external login for a different user.
        return _incomingContractLogic.ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract
        {
            SwitchUser = true,
            LiveAppInstance = _liveAppInstance
        }));
    }

    public object loginCertificate(string thumbprint)
    {
        Log.Debug("LoginCertificate");
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));
    }

    public object loginCertificatePin(string pin)
    {
        Log.Debug("LoginCertificatePin");
        // Entering and cancelling a PIN share one logic class. Here Pin is set and CancelPin stays
        // false.
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = pin }));
    }

    public object loginCertificatePinCancel(string _ = null)
    {
        Log.Debug("LoginCertificatePinCancel");
        // The cancel form sends CancelPin = true with no Pin, so the logic must look at the flag
        // rather than an empty PIN.
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract { CancelPin = true }));
    }

    public object loginCertificateRefresh(string _ = null)
    {
        Log.Debug("loginCertificateRefresh");
        // Refresh uses its own logic class but the same contract type, with only Refresh set.
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true }));
    }

    public object loginMfaCode(string pin)
    {
        Log.Debug("LoginMfaCode");
        return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = pin }));
    }

    public object loginMfaFido2(string _ = null)
    {
        Log.Debug("LoginMfaFido2");
        return _incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract()));
    }

    public object loginMfaFido2Pin(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        // The FIDO2 PIN reuses the MFA code contract and puts the PIN in its Pin field.
        return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract { Pin = pin }));
    }

    public object loginMfaPush(string _ = null)
    {
        Log.Debug("LoginMfaPush");
        return _incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract()));
    }

    public object removeLoginError(string _ = null)
    {
        Log.Debug("removeLoginError");
        // This is the same dispatch that ready sends for web clients, here exposed so any client
        // can clear the error on request.
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
    }

    public object abortProfileSelection(string _ = null)
    {
        Log.Debug("AbortProfileSelection");
        return _incomingContractLogic.ContractResponse<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract()));
    }

    public object cancelAutoLogin(string _ = null)
    {
        Log.Debug("CancelAutoLogin");
        return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract()));
    }

    public object cancelLogin(string _ = null)
    {
        Log.Debug("CancelLogin");
        return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelLoginContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Lifecycle calls return no contract result. The RPC reply only tells the caller that the call
    /// finished.
    /// </summary>
    public void logout(string _ = null)
    {
        Log.Debug("Logout");
        _incomingContractLogic.Logout();
    }

    /// <summary>
    /// Because the method is async, the NotAllowedOnWeb exception comes back as a faulted Task, not
    /// a synchronous throw. A desktop caller's reply waits until SuspendAsync completes.
    /// </summary>
    public async Task suspendAsync(string _ = null)
    {
        Log.Debug("Suspend");
        NotAllowedOnWeb();
        await _incomingContractLogic.SuspendAsync();
    }

    public void resume(string _ = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb();
        _incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logged at Info rather than Debug so that UI-requested shutdowns show up in normal logs. Web
    /// clients cannot shut the client down.
    /// </summary>
    public void quit(string _ = null)
    {
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();
        _incomingContractLogic.Shutdown();
    }
    
    public object respondMotd(string id, bool hideMessage = false)
    {
        Log.Debug("respondMotd with id: " + id);
        // HideMessage defaults to false, so a call with only an id acknowledges the message
        // without hiding it.
        return _incomingContractLogic.ContractResponse<MessageOfTheDayContract>(new RespondMotdContractLogic(new MessageOfTheDayContract { Id = id, HideMessage = hideMessage }));
    }

    public object respondUnsupportedShortcut(string id)
    {
        Log.Debug("respondUnsupportedShortcut with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract { Id = id }));
    }

    public object activateUserAction(string id)
    {
        Log.Debug("activateUserAction with id: " + id);
        // Activate and deactivate share UserActionContract and differ only in the logic class that
        // handles the id.
        return _incomingContractLogic.ContractResponse<UserActionContract>(new ActivateActionContractLogic(new UserActionContract { Id = id }));
    }

    public object deactivateUserAction(string id)
    {
        Log.Debug("deactivateUserAction with id: " + id);
        return _incomingContractLogic.ContractResponse<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract { Id = id }));
    }
    
    public object respondMessage(string id)
    {
        Log.Debug("RespondMessage with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract { Id = id }));
    }

    public object respondReason(string id, string reason)
    {
        Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
        return _incomingContractLogic.ContractResponse<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract { Id = id, Reason = reason }));
    }

    public object respondRenewCredentials(string id, string password)
    {
        Log.Debug("RespondRenewCredentials with id: " + id);
        // The password goes into the contract but is left out of the log line.
        return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract { Id = id, Password = password }));
    }

    public object respondRenewCertificate(string id)
    {
        Log.Debug("RespondRenewCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id }));
    }
    
    public object respondRenewCertificatePin(string id, string pin)
    {
        Log.Debug("RespondRenewCertificatePin with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin }));
    }

    public object respondRenewExternal(string id)
    {
        Log.Debug("RespondRenewExternal with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id }));
    }

    public object respondMfaCode(string id, string pin)
    {
        Log.Debug("RespondMfaCode with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin }));
    }
    public object respondMfaFido2(string id)
    {
        Log.Debug("RespondMfaFido2 with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = id }));
    }

    public object respondMfaFido2Pin(string id, string pin)
    {
        Log.Debug("RespondMfaFido2Pin with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = id, Pin = pin }));
    }

    public object respondMfaPush(string id)
    {
        Log.Debug("RespondMfaPush with id: " + id);
        // Unlike the other respondMfa calls, push uses UserActionContract rather than
        // RespondGenericContract or RespondMfaContract.
        return _incomingContractLogic.ContractResponse<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract { Id = id }));
    }
    
    public object respondEnterPassword(string id, string password)
    {
        Log.Debug("respondEnterPassword with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = id, Password = password }));
    }

    public object respondEnterPasswordCertificate(string id)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract { Id = id }));
    }

    /// <summary>
    /// This overload differs from the previous one only by the pin parameter. One argument routes
    /// to the certificate logic; two arguments route to the certificate PIN logic with
    /// RespondCertificatePinContract.
    /// </summary>
    public object respondEnterPasswordCertificate(string id, string pin)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin }));
    }

    public object respondEnterPasswordExternal(string id)
    {
        Log.Debug("respondEnterPasswordExternal with id:" + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract { Id = id }));
    }

    public object respondReconnectFallbackProfile(string id)
    {
        Log.Debug("respondReconnectFallbackProfile with id: " + id);
        // Reconnecting to the fallback profile and cancelling it take the same contract shape and
        // differ only in the logic class.
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondReconnectFallbackProfile(new RespondGenericContract { Id = id }));
    }

    public object respondCancelReconnectFallbackProfile(string id)
    {
        Log.Debug("respondCancelReconnectFallbackProfile with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondCancelReconnectFallbackProfile(new RespondGenericContract { Id = id }));
    }

    public object respondClientUpdate(string id)
    {
        Log.Debug("respondClientUpdate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondClientUpdateContractLogic(new RespondGenericContract { Id = id }));
    }

    public object respondProfileConfigurationUpdate(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = id }));
    }

    public object triggerUserActionBack(string id)
    {
        // The log text says respondUserActionBack, so search the logs by that name rather than by
        // the method name.
        Log.Debug("respondUserActionBack");
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondUserActionBackLogic(new RespondGenericContract { Id = id }));
    }

    /// <summary>
    /// Publishes an app as triggered or enables additional endpoints
    /// </summary>
    /// <returns>list of endpoints or publish result</returns>
    public object appTriggered(string id)
    {
        Log.Debug("appTriggered with id: " + id);
        return _incomingContractLogic.ContractResponse<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract { Id = id }));
    }

    /// <summary>
    /// The id is optional, so a call with no arguments sends a contract with a null Id.
    /// </summary>
    public object appCancelled(string id = null)
    {
        Log.Debug("respondAppCancelled with id: " + id);
        return _incomingContractLogic.ContractResponse<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract { Id = id }));
    }

    public string saveLogs(string _ = null)
    {
        Log.Debug("saveLogs");
        // Returns the provider's string directly, without any contract dispatch.
        return StatusProvider.SaveLogs();
    }

    public object getEntitlements(string _ = null)
    {
        Log.Debug("getEntitlements");
        return _incomingContractLogic.ContractResponse<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract()));
    }

    public object systemInformation(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        // Browser and host go into the contract but are not logged.
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return _incomingContractLogic.ContractResponse<SetSystemInformationContract>(new SetSystemInformationContractLogic(new SetSystemInformationContract { Locale = locale, Os = os, DeviceId = deviceId, Browser = browser, Host = host }));
    }
    
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        // This and setNoIntroMessage return nothing and only update the status provider.
        StatusProvider.PortalIntroductionShown();
    }

    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        // Always passes true. No RPC call here sets the flag back to false.
        StatusProvider.SetNoIntroMessage(true);
    }

    public void reloadWebProfiles()
    {
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    private void NotAllowedOnWeb()
    {
        // Non-web clients return at once, so the guard costs nothing on desktop.
        if (!_isWeb) return;
        Log.Warn("Web Client attempted an API that is not allowed.");

        // LocalRpcException is the StreamJsonRpc exception whose ErrorCode is sent to the caller
        // in the error response. Throwing it here keeps the rest of the calling method from
        // running.
        throw new LocalRpcException("Not allowed") { ErrorCode = EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode };
    }
}
