using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Service;

/// <summary>
/// The configurator's socket: <c>service.sock</c> in the working directory.
/// </summary>
public class UnixSocketServerFactory : IServiceServerCommunicationFactory
{
    public ICommunicationServer Create(string? workingDirectory, bool quitOnConnectionLost) =>
        new UnixSocketListener(Path.Combine(workingDirectory ?? Directory.GetCurrentDirectory(), "service.sock"), "Configurator", quitOnConnectionLost);
}
