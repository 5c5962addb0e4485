using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// Creates the listening socket of the headless service's configurator.
/// </summary>
public interface IServiceServerCommunicationFactory
{
    ICommunicationServer Create(string? workingDirectory, bool quitOnConnectionLost);
}
