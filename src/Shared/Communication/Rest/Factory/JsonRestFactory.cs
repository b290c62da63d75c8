/*
 * Creates REST connections to one controller URI and tries its resolved addresses one at a time.
 * Callers run ResolveIps, then call CreateRest while HasMoreIps is true, calling NextIp after each
 * failed attempt; the address array and position are state shared across these calls.
 * JsonRestFactory chooses a plain socket or an OpenSSL socket by scheme and wraps it in an HTTP
 * connection.
 */
using System;
using Shared.Http;
using Shared.Openssl;
using Shared.Client.Spa;

namespace Shared.Communication.Rest.Factory
{
    public class JsonRestConnectionFactory
    {
        private readonly Uri _uri;
        private readonly int? _connectionTimeout;
        private System.Net.IPAddress[] _lookUpIPs;
        private int _ipPos;

        public JsonRestConnectionFactory(Uri uri, int? connectionTimeout = null)
        {
            _uri = uri;
            _connectionTimeout = connectionTimeout;
        }

        /// <returns><c>false</c> if the lookup fails</returns>
        public bool ResolveIps()
        {
            // Keeps the first address of the previous lookup so that a re-resolve tries it first
            // again.
            System.Net.IPAddress preferred = null;
            if (_lookUpIPs != null)
            {
                preferred = _lookUpIPs[0];
            }

            _ipPos = 0;
            Utility.Url.UrlLookup.Lookup(_uri, out _lookUpIPs);
            if (_lookUpIPs == null)
            {
                return false;
            }
            Utility.Randomizer.Randomize(_lookUpIPs);
            PrioritizePreferredIp(preferred, _lookUpIPs);
            return true;
        }
        
        /// <summary>
        /// Moves the matching address to index 0 and shifts the ones before it right by one, so [A,
        /// C, B, D] with B preferred becomes [B, A, C, D]. Nothing changes when there is no
        /// previous address, when it is absent or when it is already first.
        /// </summary>
        public static void PrioritizePreferredIp(System.Net.IPAddress previousIP, System.Net.IPAddress[] lookUpIPs)
        {
            if (previousIP != null)
            {
                var idx = Array.FindIndex(lookUpIPs, ip => ip.Equals(previousIP));
                if (idx == -1 || lookUpIPs[0].Equals(previousIP))
                {
                    return;
                }
                for (; idx > 0; idx--)
                {
                    lookUpIPs[idx] = lookUpIPs[idx - 1];
                }

                lookUpIPs[0] = previousIP;
            }
        }

        public bool HasMoreIps()
        {
            // Returns false before any successful lookup, since a comparison with a null length is
            // false.
            return _ipPos < _lookUpIPs?.Length;
        }
        public void NextIp()
        {
            _ipPos++;
        }

        public RestBase CreateRest(string validationCertificate, SpaConfig spa)
        {
            // With no lookup the address is null; after a lookup, _ipPos must still be below the
            // array length.
            var ipAddress = _lookUpIPs?[_ipPos].ToString();

            return JsonRestFactory.CreateJsonRest(_uri, validationCertificate, spa, _connectionTimeout, ipAddress);
        }
    }

    public static class JsonRestFactory
    {
        public static RestBase CreateJsonRest(Uri url, string validationCertificate, SpaConfig spa, int? connectionTimeout = null, string ipAddress = null)
        {
            try
            {
                Base.Stream.Interfaces.ICommunication stream;
                // Only plain "http" uses an unencrypted socket; every other scheme gets OpenSSL
                // with the validation certificate and SPA settings.
                if (url.Scheme == "http")
                {
                    stream = new SocketCommunication(url, connectionTimeout, "REST");
                }
                else
                {
                    stream = new OpenSslSocket(url, validationCertificate, spa, connectionTimeout, "REST");
                }

                stream.Connect(ipAddress);

                // Must have same host name as the client connected to 
                var hostName = new HttpHostname(url.Host);

                HttpConnection connection = new HttpConnection(stream, hostName);
                
                return new RestBase(connection);
            }
            catch (InvalidOperationException ex)
            {
                // Rethrown as an IOException with the original as the inner exception, so callers
                // handle it as an I/O error.
                throw new System.IO.IOException(ex.Message, ex);
            }
        }
    }
}
