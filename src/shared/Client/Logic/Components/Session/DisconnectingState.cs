using System.Threading.Tasks;
using Shared.Base.Types;
using ConnectionStatus = Shared.Client.Logic.Components.Ui.ConnectionStatus;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session logs out; it then logs in anew.
/// </summary>
public class DisconnectingState : SessionLogicState
{
    public DisconnectingState(SessionLogic logic) : base(logic)
    {
    }

    public override ConnectionStatus ConnectionStatus
    {
        get => ConnectionStatus.Disconnecting;
        set { }
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggingInState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessDisconnectingAsync();
    }

    public override string ToString()
    {
        return "disconnecting";
    }
}
