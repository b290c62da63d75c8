/*
 * RestFetcher keeps at most one open RestBase, created lazily and shared by all Get and Post
 * calls. Connect resolves the host and asks the factory for a connection on each resolved address
 * in turn. Each request adds an Accept header and, when a token is given, a bearer Authorization
 * header. When a reused connection fails, Request reconnects and retries once.
 */
using System;
using System.IO;
using Shared.Client.Spa;
using Shared.Communication.Rest;
using Shared.Communication.Rest.Factory;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Openssl.Exceptions;

namespace Shared.Communication.Rpc.Fetcher
{
    /// <summary>
    /// A JSON REST endpoint reached on the first of its resolved addresses that answers.
    /// </summary>
    public class RestFetcher : IDisposable
    {
        private readonly JsonRestConnectionFactory _connectionFactory;
        private readonly string _caCertificate;
        private readonly SpaConfig _spa;
        private readonly HttpAcceptHeader _acceptHeader;
        private RestBase _rest;

        public RestFetcher(JsonRestConnectionFactory connectionFactory, string caCertificate, SpaConfig spa, HttpAcceptHeader acceptHeader)
        {
            _connectionFactory = connectionFactory;
            _caCertificate = caCertificate;
            _spa = spa;
            _acceptHeader = acceptHeader;
        }

        public void Connect()
        {
            // Drops any current connection first, so each Connect starts over.
            Dispose();
            if (!_connectionFactory.ResolveIps())
            {
                throw new IOException("Failed to resolve the host name.");
            }

            IOException lastError = null;
            // The factory holds the address cursor; the loop ends at the first address where
            // CreateRest succeeds.
            for (; _connectionFactory.HasMoreIps(); _connectionFactory.NextIp())
            {
                try
                {
                    // Certificate errors fall outside the catch filter below, so they leave at
                    // once instead of moving on to the next address; any other IOException tries
                    // the next address.
                    _rest = _connectionFactory.CreateRest(_caCertificate, _spa);
                    return;
                }
                catch (IOException e) when (!(e is CertificateInvalidException || e is CertificateHostnameNotMatchedException))
                {
                    Log.Debug($"Connection failed, trying the next address. {e.Message}");
                    lastError = e;
                }
            }

            // If both of two addresses refuse, the second address's error is thrown; if there are
            // no addresses, a generic IOException is thrown.
            throw lastError ?? new IOException("No address to connect to.");
        }

        public T Get<T>(string path, string bearerToken = null)
        {
            return Request<T>(HttpMethod.Get, path, null, bearerToken);
        }

        public T Post<T>(string path, object contract, string bearerToken = null, int extraTimeout = 0)
        {
            return Request<T>(HttpMethod.Post, path, contract, bearerToken, extraTimeout);
        }

        private T Request<T>(HttpMethod method, string path, object contract, string bearerToken, int extraTimeout = 0)
        {
            // Only a request on an existing connection gets the retry below; a request on a
            // connection opened just now passes its error straight to the caller.
            var reused = _rest != null;
            if (!reused)
            {
                Connect();
            }

            var headers = new HttpHeaderDictionary();
            headers.Add("Accept", _acceptHeader.Accept);
            if (bearerToken != null)
            {
                headers.Add("Authorization", "Bearer " + bearerToken);
            }

            try
            {
                return _rest.Request<T>(method, path, contract, headers, extraTimeout);
            }
            catch (IOException e) when (reused)
            {
                // the kept-alive connection has been closed by the other end: once more on a new one
                Log.Info($"Connecting again: {e.Message}");
                Connect();
                return _rest.Request<T>(method, path, contract, headers, extraTimeout);
            }
        }

        public void Dispose()
        {
            _rest?.Dispose();
            _rest = null;
        }
    }
}
