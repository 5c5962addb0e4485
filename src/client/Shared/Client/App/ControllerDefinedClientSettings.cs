
/*
 * Carries client UI options set by the controller as show/hide flags, toggles and an attention
 * level, and renders all ten of them in ToString for logging. Every property except
 * NewUserOnboarding is init-only, so only that one can change after the object is created.
 */
namespace Shared.Client.App;

public class ControllerDefinedClientSettings
{
    public ShowOrHide ListEntitlements { get; init; }
    
    public AttentionLevelSetting AttentionLevel { get; init; }
    public Toggle AutoStart { get; init; }
    public ShowOrHide ShowAddAndRemoveProfiles { get; init; }
    public Toggle SamlAutoSignIn { get; init; }
    public Toggle KeepMeSignedIn { get; init; }
    public ShowOrHide Quit { get; init; }
    public ShowOrHide SignOut { get; init; }
    public ShowOrHide SuspendAndResume { get; init; }
    public ShowOrHide NewUserOnboarding { get; set; }
    
    public override string ToString()
    {
        return $"{nameof(ListEntitlements)}: {ListEntitlements}, {nameof(AttentionLevel)}: {AttentionLevel}, {nameof(AutoStart)}: {AutoStart}, {nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, " +
               $"{nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, {nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, {nameof(Quit)}: {Quit}, " +
               $"{nameof(SignOut)}: {SignOut}, {nameof(SuspendAndResume)}: {SuspendAndResume}, {nameof(NewUserOnboarding)}: {NewUserOnboarding}";
    }
}
