/*
 * Holds the services the shared client works with. The settings manager and secure storage come
 * from the constructor and stay fixed. Every other service starts as a placeholder or default
 * implementation, and platform startup code can replace it by assigning the public field. The
 * device-claims handler is built through a replaceable factory delegate, which receives the setup,
 * this configuration and the client type.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration;

public class AppConfiguration
{
    /// <summary>
    /// Readonly, so these two cannot be swapped after construction, unlike the fields below.
    /// </summary>
    public readonly ISettingsManager SettingsManager;
    public readonly ISecureStorage SecureStorage;

    public ISystemInformationProvider SystemInformationProvider;
    public IOnDemandClaimProvider DemandClaimProvider;
    public IDeviceScriptHandler DeviceScriptHandler;
    public Fido2Handler Fido2Handler;
    public IPlatformTools PlatformTools;
    public IShortcutHandler ShortcutHandler;
    public ExternalAuthenticationHandler ExternalAuthenticationHandler;

    /// <summary>
    /// Factory signature, so a different handler can be plugged in while getting the same inputs.
    /// </summary>
    public delegate DeviceClaimsHandler CreateDeviceClaimsHandlerDelegate(Setup setup, AppConfiguration appConfig, ClientType clientType);

    public CreateDeviceClaimsHandlerDelegate CreateDeviceClaimsHandler;

    public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
    {
        SettingsManager = settingsManager;
        SecureStorage = secureStorage;

        // Defaults ensure none of these fields is null before startup code overrides them.
        SystemInformationProvider = new NullSystemInformationProvider();
        DemandClaimProvider = new DefaultOnDemandClaimProvider();
        DeviceScriptHandler = new NullDeviceScriptHandler();
        Fido2Handler = new Fido2Handler(new Fido2NullCommunication());
        PlatformTools = new NullPlatformTools();
        ShortcutHandler = new DummyShortcutHandler();
        ExternalAuthenticationHandler = new ExternalAuthenticationHandler();
        
        // Points the factory at the default constructor call until it is reassigned.
        CreateDeviceClaimsHandler = CreateDefaultDeviceClaimsHandler;
    }

    // Default creation
    private static DeviceClaimsHandler CreateDefaultDeviceClaimsHandler(Setup setup, AppConfiguration appConfig, ClientType clientType) =>
        new(setup, appConfig, clientType);
}
