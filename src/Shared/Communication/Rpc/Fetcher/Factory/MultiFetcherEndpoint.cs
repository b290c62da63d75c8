/*
 * Builds a RestFetcher for a controller URL from a new JSON connection factory that uses this
 * endpoint's connection timeout, the URL's SPA config, and the given CA certificate and accept
 * header.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rest.Factory;
using Shared.Http;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public class MultiFetcherEndpoint
    {
        private readonly int _connectionTimeout;

        public MultiFetcherEndpoint(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
        }

        public RestFetcher GetFetcher(ControllerUrl url, string caCertificate, HttpAcceptHeader acceptHeader)
        {
            return new RestFetcher(new JsonRestConnectionFactory(url.Url, _connectionTimeout), caCertificate, url.Spa, acceptHeader);
        }
    }
}
