// Stands in for a Gateway of a site: a TLS listener on 127.0.0.1 that requires a client certificate issued by the
// stand-in CA, speaks the tunnel framing (IP packets dropped, PING answered, READY and RULES_IN_PLACE
// after the first login) and the control channel (JSON-RPC 2.0 in control packets of subtype 7, in FRAGMENT packets when
// too long for one): it checks the tokens of `login` and `update-tokens` against those the controller minted and pushes
// the notifications it is asked for.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Debug;

namespace Hosts
{
    /// <summary>A login or update-tokens request a gateway received.</summary>
    public sealed class ControlRequest
    {
        public string Site { get; internal set; }

        public string Gateway { get; internal set; }

        public string Method { get; internal set; }

        /// <summary>The named params as sent.</summary>
        public JObject Params { get; internal set; }

        /// <summary>The ControlChannelErrorCodes value answered; null when answered true.</summary>
        public int? ErrorCode { get; internal set; }

        public override string ToString()
        {
            return $"{Gateway} {Method} -> {(ErrorCode == null ? "true" : "error " + ErrorCode)}";
        }
    }

    internal sealed class Gateway : IDisposable
    {
        // ControlChannelErrorCodes (ControlChannelClient.cs), in its enum order.
        private const int NoSession = 0;
        private const int ClaimsTokenInvalid = 3;
        private const int EntitlementTokenInvalid = 4;
        private const int ClaimsTokenExpired = 5;
        private const int EntitlementTokenExpired = 6;
        private const int EntitlementTokenRevoked = 7;
        private const int ClaimsTokenRevoked = 8;

        private const byte Control = 0xFA;
        private const byte Ready = 0;
        private const byte Ping = 2;
        private const byte Pong = 3;
        private const byte RulesInPlace = 4;
        private const byte JsonRpc = 7;
        private const byte Fragment = 8;
        private const int FragmentDataLength = 0xFFFF - 6;

        private readonly GatewayEntry _entry;
        private readonly X509Certificate2 _certificate;
        private readonly CertificateAuthority _ca;
        private readonly TokenRegistry _tokens;
        private readonly Action<ControlRequest> _received;
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<Session, bool> _sessions = new ConcurrentDictionary<Session, bool>();

        public Gateway(string site, GatewayEntry entry, X509Certificate2 certificate, CertificateAuthority ca,
            TokenRegistry tokens, Action<ControlRequest> received)
        {
            Site = site;
            _entry = entry;
            _certificate = certificate;
            _ca = ca;
            _tokens = tokens;
            _received = received;
            _listener = new TcpListener(IPAddress.Loopback, entry.Port);
            _listener.Start();
            entry.Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = entry.Name }.Start();
        }

        public string Site { get; }

        public string Name => _entry.Name;

        /// <summary>Sends a notification to every logged-in session; token notifications without an id get the
        /// session's claims token id. Returns the users reached.</summary>
        public List<string> Notify(string method, JObject parameters)
        {
            var reached = new List<string>();
            foreach (var session in _sessions.Keys.Where(session => session.LoggedIn))
            {
                var sent = (JObject)parameters.DeepClone();
                if (method.StartsWith("token-", StringComparison.Ordinal) && sent["id"] == null)
                {
                    sent["id"] = session.ClaimsTokenId;
                }
                if (method == "session-removed")
                {
                    session.LoggedIn = false;
                }
                if (Send(session, new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = sent }))
                {
                    reached.Add($"{session.Username}@{Name}");
                }
            }
            return reached;
        }

        public void Dispose()
        {
            _listener.Stop();
            foreach (var session in _sessions.Keys)
            {
                session.Tcp.Close();
            }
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
                new Thread(() => Serve(new Session { Tcp = client })) { IsBackground = true, Name = Name + " tunnel" }.Start();
            }
        }

        private void Serve(Session session)
        {
            _sessions[session] = true;
            try
            {
                var tls = new SslStream(session.Tcp.GetStream(), false);
                tls.AuthenticateAsServer(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _certificate,
                    ClientCertificateRequired = true,
                    RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => IssuedByCa(certificate)
                });
                session.Stream = tls;
                Log.Info($"{Name}: tunnel from {tls.RemoteCertificate?.Subject}.");
                var header = new byte[6];
                while (true)
                {
                    tls.ReadExactly(header, 0, 4);
                    if (header[0] == Control)
                    {
                        var payload = new byte[(header[2] << 8) | header[3]];
                        tls.ReadExactly(payload, 0, payload.Length);
                        Handle(session, header, payload);
                    }
                    else if (header[0] >> 4 == 4 && ((header[2] << 8) | header[3]) >= 20)
                    {
                        tls.ReadExactly(new byte[((header[2] << 8) | header[3]) - 4]);
                    }
                    else if (header[0] >> 4 == 6)
                    {
                        tls.ReadExactly(header, 4, 2);
                        tls.ReadExactly(new byte[34 + ((header[4] << 8) | header[5])]);
                    }
                    else
                    {
                        Log.Warn($"{Name}: not a tunnel unit (first byte {header[0]:X2}); closing the tunnel.");
                        return;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException ||
                                      e is SocketException || e is InvalidOperationException)
            {
                Log.Info($"{Name}: tunnel of {session.Username ?? "a client"} ended: {e.Message}");
            }
            finally
            {
                _sessions.TryRemove(session, out _);
                session.Tcp.Close();
            }
        }

        private bool IssuedByCa(X509Certificate certificate)
        {
            if (certificate == null)
            {
                Log.Info($"{Name}: client sent no certificate.");
                return false;
            }
            using var client = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            var issued = _ca.Issued(client);
            if (!issued)
            {
                Log.Info($"{Name}: client certificate {client.Subject} is not issued by the stand-in CA.");
            }
            return issued;
        }

        private void Handle(Session session, byte[] header, byte[] payload)
        {
            switch (header[1])
            {
                case Ping:
                    var pong = header.Take(4).Concat(payload).ToArray();
                    pong[1] = Pong;
                    Write(session, pong);
                    break;
                case JsonRpc when payload.Length > 1:
                    string json;
                    if (payload[0] == 2)
                    {
                        using var inflated = new MemoryStream();
                        using (var zlib = new ZLibStream(new MemoryStream(payload, 1, payload.Length - 1), CompressionMode.Decompress))
                        {
                            zlib.CopyTo(inflated);
                        }
                        json = Encoding.UTF8.GetString(inflated.ToArray());
                    }
                    else
                    {
                        json = Encoding.UTF8.GetString(payload, 1, payload.Length - 1);
                    }
                    HandleJsonRpc(session, json);
                    break;
                case JsonRpc:
                case Pong:
                    break;
                default:
                    Log.Debug($"{Name}: control packet of subtype {header[1]} ignored.");
                    break;
            }
        }

        private void HandleJsonRpc(Session session, string json)
        {
            JObject message;
            try
            {
                message = JObject.Parse(json);
            }
            catch (JsonException e)
            {
                Log.Warn($"{Name}: control channel message is not JSON ({e.Message}): {json}");
                return;
            }
            var method = (string)message["method"];
            var id = message["id"];
            if (method == null || id == null)
            {
                Log.Debug($"{Name}: control channel message without a reply ignored: {message.ToString(Formatting.None)}");
                return;
            }
            var reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
            if (method == "login" || method == "update-tokens")
            {
                var parameters = message["params"] as JObject ?? new JObject();
                var error = CheckTokens(session, method == "login", parameters, out var outcome);
                var wasReady = session.Ready;
                _received(new ControlRequest { Site = Site, Gateway = Name, Method = method, Params = parameters, ErrorCode = error });
                Log.Info($"{Name}: {method} (id {id}) of {session.Username ?? "unknown user"}: {outcome}");
                if (error == null)
                {
                    reply["result"] = true;
                    session.Ready = true;
                }
                else
                {
                    reply["error"] = new JObject { ["code"] = error, ["message"] = outcome };
                }
                Send(session, reply);
                if (!wasReady && session.Ready)
                {
                    Write(session, new byte[] { Control, Ready, 0, 0 });
                    Write(session, new byte[] { Control, RulesInPlace, 0, 0 });
                }
                return;
            }
            reply["error"] = new JObject { ["code"] = -32601, ["message"] = $"Method '{method}' not found." };
            Send(session, reply);
        }

        /// <summary>Checks the tokens of a login (all needed) or update-tokens (those sent, the session's for the rest);
        /// null when they are valid (the session then takes them), else the error code.</summary>
        private int? CheckTokens(Session session, bool login, JObject parameters, out string outcome)
        {
            if (!login && !session.LoggedIn)
            {
                outcome = "no session; log in first";
                return NoSession;
            }
            var claimsToken = (string)parameters["claimsToken"] ?? (login ? null : session.ClaimsToken);
            var entitlementToken = (string)parameters["entitlementToken"] ?? (login ? null : session.EntitlementToken);
            var untrusted = (string)parameters["untrustedClaimsToken"];
            if (login && (claimsToken == null || entitlementToken == null))
            {
                outcome = "the claims or entitlement token is missing";
                return claimsToken == null ? ClaimsTokenInvalid : EntitlementTokenInvalid;
            }
            var claims = _tokens.Find(claimsToken);
            var entitlement = _tokens.Find(entitlementToken);
            switch (_tokens.CheckClaimsToken(claimsToken))
            {
                case TokenStatus.Unknown:
                    outcome = "the claims token is not one the controller minted";
                    return ClaimsTokenInvalid;
                case TokenStatus.Expired:
                    outcome = "the claims token has expired";
                    return ClaimsTokenExpired;
                case TokenStatus.Revoked:
                    outcome = "the claims token has been revoked";
                    return ClaimsTokenRevoked;
            }
            switch (_tokens.CheckEntitlementToken(entitlementToken, Site))
            {
                case TokenStatus.Unknown:
                    outcome = $"the entitlement token is not one the controller minted for site {Site}";
                    return EntitlementTokenInvalid;
                case TokenStatus.Expired:
                    outcome = "the entitlement token has expired";
                    return EntitlementTokenExpired;
                case TokenStatus.Revoked:
                    outcome = "the entitlement token has been revoked";
                    return EntitlementTokenRevoked;
            }
            if (!string.Equals(claims.Username, entitlement.Username, StringComparison.OrdinalIgnoreCase))
            {
                outcome = $"the entitlement token is {entitlement.Username}'s, the claims token {claims.Username}'s";
                return EntitlementTokenInvalid;
            }
            if (untrusted != null || login)
            {
                TokenRegistry.LogUntrustedClaims($"{Name} {(login ? "login" : "update-tokens")} of {claims.Username}", untrusted);
            }
            session.ClaimsToken = claimsToken;
            session.EntitlementToken = entitlementToken;
            session.ClaimsTokenId = claims.Id;
            session.Username = claims.Username;
            session.LoggedIn = true;
            outcome = $"tokens valid (claims token {claims.Id}, version {parameters["version"]?.ToString() ?? "none"})";
            return null;
        }

        private bool Send(Session session, JObject message)
        {
            var json = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            if (json.Length + 1 > 0xFFFF)
            {
                return SendFragments(session, json);
            }
            var packet = new byte[5 + json.Length];
            packet[0] = Control;
            packet[1] = JsonRpc;
            packet[2] = (byte)((json.Length + 1) >> 8);
            packet[3] = (byte)(json.Length + 1);
            json.CopyTo(packet, 5);
            return Write(session, packet);
        }

        /// <summary>Sends an uncompressed message too long for one control packet in FRAGMENT packets:
        /// [0xFA, 8, length of the rest][subtype 7][compression 0][u32 bytes left after this one][up to 65529 bytes].</summary>
        private bool SendFragments(Session session, byte[] json)
        {
            lock (session)
            {
                for (var sent = 0; sent < json.Length;)
                {
                    var length = Math.Min(json.Length - sent, FragmentDataLength);
                    var left = json.Length - sent - length;
                    var packet = new byte[10 + length];
                    packet[0] = Control;
                    packet[1] = Fragment;
                    packet[2] = (byte)((6 + length) >> 8);
                    packet[3] = (byte)(6 + length);
                    packet[4] = JsonRpc;
                    packet[6] = (byte)(left >> 24);
                    packet[7] = (byte)(left >> 16);
                    packet[8] = (byte)(left >> 8);
                    packet[9] = (byte)left;
                    Array.Copy(json, sent, packet, 10, length);
                    if (!Write(session, packet))
                    {
                        return false;
                    }
                    sent += length;
                }
                return true;
            }
        }

        private bool Write(Session session, byte[] packet)
        {
            lock (session)
            {
                try
                {
                    session.Stream.Write(packet);
                    session.Stream.Flush();
                    return true;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Log.Debug($"{Name}: write to the tunnel failed: {e.Message}");
                    return false;
                }
            }
        }

        /// <summary>One tunnel: the tokens of its last good login or update-tokens.</summary>
        private sealed class Session
        {
            public TcpClient Tcp;
            public SslStream Stream;
            public bool Ready;
            public volatile bool LoggedIn;
            public string ClaimsToken;
            public string EntitlementToken;
            public string ClaimsTokenId;
            public string Username;
        }
    }
}
