using System.Buffers.Text;
using System.Text;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders;

namespace Security.Tests.Session;

/// <summary>Settings, secure storage and setup of the client in a temporary folder; no controller.</summary>
public sealed class TempSetup : IDisposable
{
    public readonly DirectoryInfo Dir = Directory.CreateTempSubdirectory();
    public readonly FileSettingsManager Settings;
    public readonly FileSecureStorage Storage;
    public readonly SessionCollection Sessions = new();
    public readonly Setup Setup;

    public TempSetup(bool approved = false)
    {
        Settings = new FileSettingsManager(Dir.FullName) { HasUserApproval = approved };
        Storage = new FileSecureStorage(Path.Combine(Dir.FullName, "secure"));
        Setup = new Setup(Settings, Storage, Sessions);
    }

    public SetupLogic NewSetupLogic() => new(Setup, Settings, () => throw new InvalidOperationException("no controller"));

    public StatusProvider NewStatusProvider() => new(NewSetupLogic(), new LogPackageHandler(Settings, new NullSystemInformationProvider()),
        Settings, Storage, new NullSystemInformationProvider(), new AppSettings(Setup), Sessions);

    public static Profile Profile(string name, string? collective = null) =>
        new(name, new ControllerUrl(new Uri("https://vpn.example.com:8443"), null), collective,
            new CredentialProvider { Name = "corp" }) { ConfiguringCollective = collective };

    public static string Link(string json) =>
        "evsatix://vpn.example.com:8443/" + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    public void Dispose() => Dir.Delete(true);
}
