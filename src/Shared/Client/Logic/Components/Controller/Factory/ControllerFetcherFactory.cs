/*
 * Builds a controller fetcher for a requested API version. It first makes an Accept header that
 * carries the version, then gets a REST fetcher for the controller URL and CA certificate with the
 * given timeout, and connects it. The fetcher is wrapped in a ControllerFetcher only if the
 * version equals SupportedApi; any other version logs a warning and throws
 * ApiVersionIncompatibleException with no inner exception.
 */
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    public class ControllerFetcherFactory
    {
        /// <summary>
        /// Only version 4 is accepted; for example, a request for version 3 or 5 ends in
        /// ApiVersionIncompatibleException.
        /// </summary>
        public const int SupportedApi = 4;

        public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string caCertificate, int connectionTimeout)
        {
            var httpAcceptHeader = HeaderFactory.CreateAcceptHeaderWithApiVersion(apiVersion);

            var restFetcher =
                new MultiFetcherEndpoint(connectionTimeout)
                    .GetFetcher(controllerUrl, caCertificate, httpAcceptHeader);

            // Connect runs before the version check, so an unsupported version still reaches this
            // connection step before the exception is thrown.
            restFetcher.Connect();

            if (apiVersion == SupportedApi)
                return new ControllerFetcher(restFetcher);

            Log.Warn($"No compatible controller API for '{apiVersion}'");
            throw new ApiVersionIncompatibleException(DisplayMessages.ApiIncompatibleError, null);
        }
    }

    public static class HeaderFactory
    {
        public static HttpAcceptHeader CreateAcceptHeaderWithApiVersion(int version)
        {
            var acceptHeader = CreateAcceptHeaderStringWithApiVersion(version);

            return new HttpAcceptHeader
            {
                Accept = acceptHeader
            };
        }

        public static string CreateAcceptHeaderStringWithApiVersion(int version)
        {
            // Places the version number after -v in a vendor JSON media type; for example, version
            // 4 gives a type ending in client-v4+json.
            return $"application/vnd.torlavio.client-v{version}+json";
        }
    }
}
