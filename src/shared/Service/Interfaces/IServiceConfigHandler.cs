using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Interfaces;

/// <summary>
/// What the configurator service needs from the running client: suspension state, reload and status.
/// </summary>
public interface IServiceConfigHandler
{
    bool Suspended { get; }

    void Reload();

    StatusResponseContract GetStatus(StatusContract? statusContract);
}
