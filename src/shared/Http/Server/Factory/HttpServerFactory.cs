/*
 * Creates an HttpServer that listens on the given TCP port through a TcpSocketListener, which
 * receives the name, and sends requests to the executor.
 */
using Shared.Http.Server.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Http.Server.Factory
{
    public static class HttpServerFactory
    {
        public static HttpServer CreateServer(int port, IHttpExecutor executor, string name = "HttpServer")
        {
            var listener = new TcpSocketListener(port, name, false);
            return new HttpServer(listener, executor);
        }
    }
}
