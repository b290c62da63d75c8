// HTTP/1.1 server of the stand-ins (controller REST over TLS, identity-provider page and downloads in plain HTTP):
// keep-alive connections on 127.0.0.1, requests read with the project's HttpRequestReader, responses with the exact
// status line and Content-Length the client's strict reader needs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Debug;
using Shared.Http.Server;

namespace Hosts
{
    internal static class Json
    {
        private static readonly JsonSerializerSettings Settings =
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy(false, false) }
            };

        /// <summary>Compact JSON without null members (the client replaces defaults with explicit nulls); members
        /// without a DataMember name (classes without [DataContract]) in camelCase.</summary>
        public static string Write(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }
    }

    internal sealed class HttpReply
    {
        public int Code { get; set; } = 200;
        public string ContentType { get; set; } = "application/json";
        public byte[] Body { get; set; } = Array.Empty<byte>();
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public static HttpReply Of(object contract, int code = 200)
        {
            return new HttpReply { Code = code, Body = Encoding.UTF8.GetBytes(Json.Write(contract)) };
        }

        public static HttpReply Error(int code, string id, string message)
        {
            return Of(new RestErrorContract { Id = id, Message = message }, code);
        }

        public static HttpReply Html(string html, int code = 200)
        {
            return new HttpReply { Code = code, ContentType = "text/html; charset=UTF-8", Body = Encoding.UTF8.GetBytes(html) };
        }

        public static HttpReply SeeOther(string location, string message)
        {
            var reply = Error(303, "see_other", message);
            reply.Headers["Location"] = location;
            return reply;
        }
    }

    internal sealed class HttpHost : IDisposable
    {
        private static readonly Dictionary<int, string> Reasons = new Dictionary<int, string>
        {
            [200] = "OK", [303] = "See Other", [400] = "Bad Request", [401] = "Unauthorized", [404] = "Not Found",
            [405] = "Method Not Allowed", [406] = "Not Acceptable", [412] = "Precondition Failed",
            [500] = "Internal Server Error"
        };

        private readonly string _name;
        private readonly TcpListener _listener;
        private readonly X509Certificate2 _certificate;
        private readonly Func<HttpRequest, HttpReply> _handler;
        private readonly ConcurrentDictionary<TcpClient, bool> _clients = new ConcurrentDictionary<TcpClient, bool>();

        /// <param name="certificate">TLS server certificate; null for plain HTTP.</param>
        public HttpHost(string name, int port, X509Certificate2 certificate, Func<HttpRequest, HttpReply> handler)
        {
            _name = name;
            _certificate = certificate;
            _handler = handler;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = name }.Start();
        }

        public int Port { get; }

        /// <summary>Header value by case-insensitive name, or null.</summary>
        public static string Header(HttpRequest request, string name)
        {
            return request.Headers.Headers.FirstOrDefault(pair =>
                string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public void Dispose()
        {
            _listener.Stop();
            DropConnections();
        }

        /// <summary>Closes the open keep-alive connections, as a restarted or idle-timing-out server does.</summary>
        public int DropConnections()
        {
            var clients = _clients.Keys.ToList();
            clients.ForEach(client => client.Close());
            return clients.Count;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _clients[client] = true;
                new Thread(() => Serve(client)) { IsBackground = true, Name = _name + " connection" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                if (_certificate != null)
                {
                    var tls = new SslStream(stream, false);
                    tls.AuthenticateAsServer(_certificate, false, SslProtocols.None, false);
                    stream = tls;
                }
                var reader = new HttpRequestReader();
                var buffer = new byte[16384];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    HttpRequest request;
                    byte[] data = buffer.AsSpan(0, read).ToArray();
                    while ((request = reader.FeedData(data)) != null)
                    {
                        Write(stream, Handle(request));
                        data = Array.Empty<byte>();
                    }
                }
            }
            catch (ArgumentException e)
            {
                Log.Warn($"{_name}: bad request: {e.Message}");
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException ||
                                      e is SocketException || e is InvalidOperationException)
            {
                Log.Debug($"{_name}: connection ended: {e.Message}");
            }
            finally
            {
                _clients.TryRemove(client, out _);
                client.Close();
            }
        }

        private HttpReply Handle(HttpRequest request)
        {
            HttpReply reply;
            try
            {
                reply = _handler(request);
            }
            catch (FormatException e)
            {
                reply = HttpReply.Error(400, "bad_request", e.Message);
            }
            catch (Exception e)
            {
                Log.Error($"{_name}: {request.Method} {request.Path.Uri} failed: {e}");
                reply = HttpReply.Error(500, "internal_error", e.Message);
            }
            Log.Info($"{_name}: {request.Method.ToString().ToUpperInvariant()} {request.Path.Uri} -> {reply.Code}");
            return reply;
        }

        private static void Write(Stream stream, HttpReply reply)
        {
            var head = new StringBuilder();
            head.Append($"HTTP/1.1 {reply.Code} {(Reasons.TryGetValue(reply.Code, out var reason) ? reason : "Error")}\r\n");
            head.Append($"Content-Type: {reply.ContentType}\r\n");
            head.Append($"Content-Length: {reply.Body.Length}\r\n");
            foreach (var header in reply.Headers)
            {
                head.Append($"{header.Key}: {header.Value}\r\n");
            }
            head.Append("Connection: keep-alive\r\n\r\n");
            stream.Write(Encoding.ASCII.GetBytes(head.ToString()));
            stream.Write(reply.Body);
            stream.Flush();
        }
    }
}
