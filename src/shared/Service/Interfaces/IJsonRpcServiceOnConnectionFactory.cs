namespace Shared.Service.Interfaces;

/// <summary>
/// Creates the JSON-RPC target object for each new configurator connection.
/// </summary>
public interface IJsonRpcServiceOnConnectionFactory
{
    object CreateService();
}
