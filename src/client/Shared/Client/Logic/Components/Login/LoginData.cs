using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }
    public IdentityProvider IdentityProvider { get; set; }
    public bool UseStoredCredentials { get; set; }
    public string? OnBoardingOtpMessage { get; set; }
    public IOtpSeed? OnBoardingOtpSeed { get; set; }
    public Toggle? ForceKeepMeSignedIn { get; set; }

    // Messages of the day and password warnings gathered during login, consumed once logged in.
    public List<IConsumable> Consumables { get; } = new();
}
