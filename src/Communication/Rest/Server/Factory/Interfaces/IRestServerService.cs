/*
 * Lets a REST server check whether a request path is allowed and run a named method
 * asynchronously, returning an untyped object.
 */
using System.Threading.Tasks;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory.Interfaces
{
    public interface IRestServerService
    {
        bool PathIsAllowed(HttpUri path);

        Task<object> Execute(string methodName, HttpRequest request);
    }
}
