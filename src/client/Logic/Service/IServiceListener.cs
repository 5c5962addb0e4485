/*
 * Disposable listener with Start, an async ping bounded in milliseconds, a shutdown event, and a
 * Dispose overload that chooses whether to kill connections.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Client.Service
{
    public delegate Task AuthCodeReceived(string code);

    public delegate void SamlTokenReceived(SamlTokenContract token);

    public interface IServiceListener : IDisposable
    {
        void Start();

        void Dispose(bool killConnections);

        Task<bool> PingAsync(int timeoutMilliseconds);

        event Action OnShutdown;
    }
}
