using System.Threading.Tasks;
using Shared.Base.Types;
using ConnectionStatus = Shared.Client.Logic.Components.Ui.ConnectionStatus;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session before it starts to log in.
/// </summary>
public class IdleState : SessionLogicState
{
    public IdleState(SessionLogic logic) : base(logic)
    {
    }

    public override ConnectionStatus ConnectionStatus
    {
        get => ConnectionStatus.Idle;
        set { }
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return true;
    }

    public override Task ProcessAsync(Time currentTime)
    {
        return Task.CompletedTask;
    }

    public override string ToString()
    {
        return "idle";
    }
}
