using ConnectionStatus = Shared.Client.Logic.Components.Ui.ConnectionStatus;

namespace Shared.Client.Logic.Components.Session;

public abstract class SessionLogicState : InternalState<SessionLogic>
{
    protected SessionLogicState(SessionLogic logic) : base(logic)
    {
    }

    public virtual ConnectionStatus ConnectionStatus { get; set; }
}
