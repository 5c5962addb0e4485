using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class UiControllerSettingsContract
{
    [JsonPropertyName("listEntitlements")]
    public string ListEntitlements { get; set; }

    [JsonPropertyName("attentionLevel")]
    public string AttentionLevel { get; set; }

    [JsonPropertyName("autoStart")]
    public string AutoStart { get; set; }

    [JsonPropertyName("showAddAndRemoveProfiles")]
    public string ShowAddAndRemoveProfiles { get; set; }

    [JsonPropertyName("samlAutoSignIn")]
    public string SamlAutoSignIn { get; set; }

    [JsonPropertyName("keepMeSignedIn")]
    public string KeepMeSignedIn { get; set; }

    [JsonPropertyName("quit")]
    public string Quit { get; set; }

    [JsonPropertyName("signOut")]
    public string SignOut { get; set; }

    [JsonPropertyName("suspendAndResume")]
    public string SuspendAndResume { get; set; }

    [JsonPropertyName("newUserOnboarding")]
    public string NewUserOnboarding { get; set; }

    public static UiControllerSettingsContract? FromControllerSettings(ControllerDefinedClientSettings? settings)
    {
        if (settings == null)
        {
            return null;
        }

        return new UiControllerSettingsContract
        {
            ListEntitlements = settings.ListEntitlements.ToString(),
            AttentionLevel = settings.AttentionLevel.ToString(),
            AutoStart = settings.AutoStart.ToString(),
            ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles.ToString(),
            SamlAutoSignIn = settings.SamlAutoSignIn.ToString(),
            KeepMeSignedIn = settings.KeepMeSignedIn.ToString(),
            Quit = settings.Quit.ToString(),
            SignOut = settings.SignOut.ToString(),
            SuspendAndResume = settings.SuspendAndResume.ToString(),
            NewUserOnboarding = settings.NewUserOnboarding.ToString()
        };
    }
}
