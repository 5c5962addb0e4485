using System;
using System.Threading.Tasks;

namespace Shared.Service.Interfaces;

/// <summary>
/// A client run by the host as a service.
/// </summary>
public interface ISystemService : IDisposable
{
    Task StartService(bool blocking = false);
}
