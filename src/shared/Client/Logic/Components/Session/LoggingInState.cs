using System.Threading.Tasks;
using Shared.Base.Types;
using ConnectionStatus = Shared.Client.Logic.Components.Ui.ConnectionStatus;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session logs in; the login logic moves it on to <see cref="LoggedInState"/>.
/// </summary>
public class LoggingInState : SessionLogicState
{
    public LoggingInState(SessionLogic logic) : base(logic)
    {
    }

    public override ConnectionStatus ConnectionStatus
    {
        get => ConnectionStatus.Idle;
        set { }
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        // A logout while logging in is left to the login logic.
        return newState is LoggedInState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessLoggingInAsync(currentTime);
    }

    public override string ToString()
    {
        return "loggingIn";
    }
}
