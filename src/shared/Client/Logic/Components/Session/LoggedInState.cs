using System.Threading.Tasks;
using Shared.Base.Types;
using ConnectionStatus = Shared.Client.Logic.Components.Ui.ConnectionStatus;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session is logged in and connects its sites. It shows 'connecting' until all sites are connected, or
/// until the connecting time is over since the login or the last resume.
/// </summary>
public class LoggedInState : SessionLogicState
{
    private readonly int _connectingStatusTimeoutSeconds;
    private ConnectionStatus _connectionStatus;
    private Time _connectingSince;

    public LoggedInState(SessionLogic logic, int connectingStatusTimeoutSeconds) : base(logic)
    {
        _connectingStatusTimeoutSeconds = connectingStatusTimeoutSeconds;
        ConnectionStatus = ConnectionStatus.Connecting;
    }

    public override ConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            if (value == ConnectionStatus.Connecting)
            {
                _connectingSince = Time.GetTimeInSecondsSinceStart();
            }

            _connectionStatus = value;
        }
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is DisconnectingState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime);

        var connectedSites = Logic.GetConnectedSites();
        ConnectionStatus newStatus;
        if (connectedSites == SessionLogic.ConnectedSitesStatus.All)
        {
            newStatus = ConnectionStatus.Connected;
        }
        else if (currentTime - _connectingSince <= _connectingStatusTimeoutSeconds)
        {
            newStatus = ConnectionStatus.Connecting;
        }
        else
        {
            newStatus = connectedSites == SessionLogic.ConnectedSitesStatus.Partially
                ? ConnectionStatus.PartiallyConnected
                : ConnectionStatus.NoneConnected;
        }

        if (newStatus == _connectionStatus)
        {
            return;
        }

        // Assigned directly: staying in 'connecting' must not restart the connecting time.
        _connectionStatus = newStatus;
        Logic.HandleConnectionStatusChanged();
    }

    public override string ToString()
    {
        return "loggedIn";
    }
}
