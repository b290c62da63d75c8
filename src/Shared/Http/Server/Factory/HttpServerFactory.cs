/*
 * Creates an HttpServer that listens on the given TCP port and hands requests to the executor.
 */
using Shared.Http.Server.Interfaces;
using Shared.Openssl.Server;

namespace Shared.Http.Server.Factory
{
    public static class HttpServerFactory
    {
        public static HttpServer CreateServer(int port, IHttpExecutor executor, string name = "HttpServer")
        {
            return new HttpServer(new TcpSocketListener(port, name, false), executor);
        }
    }
}
