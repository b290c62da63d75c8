// Starts the stand-ins for the client's outside parties (controller, identity-provider page, gateways, VPN driver
// daemon) from hosts.json and a state folder, and runs the console lines that steer them. Used by Program and,
// in-process, by tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Provider.Contracts;

namespace Hosts
{
    public sealed partial class StandIns : IDisposable
    {
        private readonly List<IDisposable> _running = new List<IDisposable>();
        private readonly SortedDictionary<string, (string Usage, Func<string[], string> Run)> _commands =
            new SortedDictionary<string, (string, Func<string[], string>)>();
        private readonly Mfa _mfa;
        private readonly X509Certificate2 _serverCertificate;
        private readonly List<Gateway> _gateways = new List<Gateway>();
        private readonly List<ControlRequest> _received = new List<ControlRequest>();
        private readonly HttpHost _controller;

        private StandIns(string configPath, string stateDir, bool freePorts, int driverPort)
        {
            Config = HostsConfig.Load(configPath);
            StateDir = Path.GetFullPath(stateDir ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath)), "state"));
            if (freePorts)
            {
                Config.ControllerPort = 0;
                Config.HttpPort = 0;
                Config.Sites.SelectMany(site => site.Gateways).ToList().ForEach(gateway => gateway.Port = 0);
                foreach (var provider in Config.IdentityProviders.Where(provider => provider.RedirectUrl != null))
                {
                    provider.RedirectUrl = new UriBuilder(provider.RedirectUrl) { Port = FreePort() }.Uri.AbsoluteUri;
                }
            }
            Ca = CertificateAuthority.LoadOrCreate(StateDir);
            Tokens = new TokenRegistry(TimeSpan.FromMinutes(Config.TokenMinutes));
            _mfa = new Mfa(StateDir, Config.PushTimeoutSeconds);
            _serverCertificate = Ca.IssueServerCertificate();
            foreach (var user in Config.IdentityProviders.Where(provider => provider.IsCertificate)
                         .SelectMany(provider => provider.Users).Select(Config.FindUser).Distinct())
            {
                var path = UserCertificatePath(user.Name);
                if (!File.Exists(path) || !IssuedByCa(path, user.CertificatePassword))
                {
                    Ca.WriteUserCertificate(path, user.Name, user.CertificatePassword);
                }
            }
            var page = new IdentityProviderPage(Config);
            var http = Run(new HttpHost("http", Config.HttpPort, null, page.Handle));
            page.Port = HttpPort = http.Port;
            var controller = new Controller(Config, Ca, Tokens, _mfa, page);
            _controller = Run(new HttpHost("controller", Config.ControllerPort, _serverCertificate, controller.Handle));
            ControllerPort = _controller.Port;
            ProfileUrls = Config.IdentityProviders.ToDictionary(provider => provider.Name, provider => ProfileUrl(provider.Name));
            foreach (var site in Config.Sites)
            {
                _gateways.AddRange(site.Gateways.Select(gateway =>
                    Run(new Gateway(site.Name, gateway, _serverCertificate, Ca, Tokens, Record))));
            }
            Driver = Run(new VpnDriverDaemon(freePorts ? 0 : driverPort));
            AddCommands();
            AddGatewayCommands();
        }

        public HostsConfig Config { get; }

        public string StateDir { get; }

        public CertificateAuthority Ca { get; }

        /// <summary>Every claims and entitlement token the controller minted (the gateways check against it).</summary>
        public TokenRegistry Tokens { get; }

        public int ControllerPort { get; }

        /// <summary>Plain-HTTP port: identity-provider page and downloads.</summary>
        public int HttpPort { get; }

        /// <summary>Identity provider name → profile URL a user pastes into the client.</summary>
        public IReadOnlyDictionary<string, string> ProfileUrls { get; }

        /// <summary>Gateway name → port written into the site infos (the gateway listeners bind it).</summary>
        public IReadOnlyDictionary<string, int> GatewayPorts =>
            Config.Sites.SelectMany(site => site.Gateways).ToDictionary(gateway => gateway.Name, gateway => gateway.Port);

        /// <summary>The VPN driver daemon the client deploys its sites to.</summary>
        public VpnDriverDaemon Driver { get; }

        /// <summary>Port of the driver link (the client's --driver-port).</summary>
        public int DriverPort => Driver.Port;

        /// <summary>Starts everything; freePorts = free loopback ports for every listener, SAML redirect URL, gateway
        /// and the driver daemon (else it listens on driverPort).</summary>
        public static StandIns Start(string configPath, string stateDir = null, bool freePorts = false,
            int driverPort = VpnDriverDaemon.DefaultPort)
        {
            return new StandIns(configPath, stateDir, freePorts, driverPort);
        }

        /// <summary>Sends a control-channel notification (params = the named object) to every logged-in session at the
        /// gateways of a site; token-renewal-notification and token-revocation without an id get the session's claims
        /// token id. Returns the sessions reached as user@gateway.</summary>
        public List<string> Notify(string site, string method, object parameters)
        {
            var named = parameters as JObject ?? JObject.Parse(Json.Write(parameters ?? new object()));
            return _gateways.Where(gateway => gateway.Site == site).SelectMany(gateway => gateway.Notify(method, named)).ToList();
        }

        /// <summary>The login and update-tokens requests the gateways of a site received, oldest first.</summary>
        public List<ControlRequest> Received(string site)
        {
            lock (_received)
            {
                return _received.Where(request => request.Site == site).ToList();
            }
        }

        /// <summary>The .p12 file issued to a user of a certificate provider (password: the user's certificatePassword).</summary>
        public string UserCertificatePath(string username)
        {
            return Path.Combine(StateDir, "certificates", username + ".p12");
        }

        /// <summary>The RADIUS code generated for the user's pending challenge, or null.</summary>
        public string RadiusCode(string username)
        {
            return _mfa.RadiusCode(username);
        }

        /// <summary>Approves or denies the user's pending push; false when none is pending.</summary>
        public bool AnswerPush(string username, bool approve)
        {
            return _mfa.AnswerPush(username, approve);
        }

        /// <summary>Runs one console line and returns what it prints.</summary>
        public string RunCommand(string line)
        {
            var words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0)
            {
                return "";
            }
            if (!_commands.TryGetValue(words[0].ToLowerInvariant(), out var command))
            {
                return $"Unknown line '{words[0]}'; 'help' lists them.\n";
            }
            try
            {
                return command.Run(words.Skip(1).ToArray());
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                return "Usage: " + command.Usage + "\n";
            }
        }

        /// <summary>Adds a console line; usage starts with its name, help follows " — ".</summary>
        internal void AddCommand(string usage, Func<string[], string> run)
        {
            _commands[usage.Split(' ')[0]] = (usage, run);
        }

        /// <summary>Keeps a started listener so Dispose stops it.</summary>
        internal T Run<T>(T running) where T : IDisposable
        {
            _running.Add(running);
            return running;
        }

        public void Dispose()
        {
            Enumerable.Reverse(_running).ToList().ForEach(running => running.Dispose());
            _serverCertificate.Dispose();
        }

        private string ProfileUrl(string providerName)
        {
            var json = Json.Write(new UrlConfigContract { CaFingerprint = Ca.Fingerprint, IdentityProviderName = providerName });
            var config = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return $"evsatix://127.0.0.1:{ControllerPort}/{config}";
        }

        private bool IssuedByCa(string path, string password)
        {
            try
            {
                using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, string.IsNullOrEmpty(password) ? null : password);
                return Ca.Issued(certificate);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void AddCommands()
        {
            AddCommand("help — lists the console lines", _ =>
                string.Concat(_commands.Values.Select(command => "  " + command.Usage + "\n")));
            AddCommand("ports — the listeners and the ports written into tokens", _ =>
            {
                var text = new StringBuilder();
                text.Append($"controller   https://127.0.0.1:{ControllerPort} (CA fingerprint {Ca.Fingerprint}, CA file {Path.Combine(StateDir, "ca.pem")})\n");
                text.Append($"idp/download http://127.0.0.1:{HttpPort}\n");
                foreach (var provider in Config.IdentityProviders.Where(provider => provider.IsSaml))
                {
                    text.Append($"saml acs     {provider.RedirectUrl} (client side, provider {provider.Name})\n");
                }
                foreach (var site in Config.Sites)
                {
                    text.Append(string.Concat(site.Gateways.Select(gateway => $"gateway      127.0.0.1:{gateway.Port} {gateway.Name} (site {site.Name})\n")));
                }
                text.Append($"vpn driver   127.0.0.1:{DriverPort} (the client's --driver-port)\n");
                return text.ToString();
            });
            AddCommand("urls — the profile URL of each identity provider", _ => string.Concat(
                Config.IdentityProviders.Select(provider => $"{provider.Name} ({provider.Type}): {ProfileUrls[provider.Name]}\n")));
            AddCommand("users — users, their identity providers, MFA kind, sites and certificate files", _ => string.Concat(
                Config.Users.Select(user =>
                {
                    var providers = Config.IdentityProviders.Where(provider => provider.Has(user)).ToList();
                    var certificate = providers.Any(provider => provider.IsCertificate)
                        ? $"; certificate {UserCertificatePath(user.Name)}" + (string.IsNullOrEmpty(user.CertificatePassword) ? "" : $" (password {user.CertificatePassword})")
                        : "";
                    var mfa = providers.Any(provider => provider.MfaOnBoarding) ? $"; mfa {user.MfaKind}" : "";
                    return $"{user.Name} / {user.Password}: providers {string.Join(", ", providers.Select(provider => provider.Name))}" +
                           $"; sites {string.Join(", ", user.Sites)}{mfa}{certificate}\n";
                })));
            AddCommand("approve <user> — approves the user's pending push", words =>
                _mfa.AnswerPush(words[0], true) ? $"Push of {words[0]} approved.\n" : $"No push of {words[0]} is pending.\n");
            AddCommand("deny <user> — denies the user's pending push", words =>
                _mfa.AnswerPush(words[0], false) ? $"Push of {words[0]} denied.\n" : $"No push of {words[0]} is pending.\n");
            AddCommand("radius <user> — the code of the user's pending RADIUS challenge", words =>
                (_mfa.RadiusCode(words[0]) ?? "none pending") + "\n");
            AddCommand("tokens [user] — the tokens minted so far", words =>
            {
                var minted = Tokens.Minted(words.FirstOrDefault());
                return minted.Count == 0 ? "No tokens minted.\n" : string.Concat(minted.Select(token => token + "\n"));
            });
            AddCommand("revoke <token id|user> — revokes a token or every token of a user", words =>
                $"{Tokens.Revoke(words[0])} token(s) revoked.\n");
            AddCommand("drop-connections — the controller closes its open connections", _ =>
                $"{_controller.DropConnections()} controller connection(s) closed.\n");
            AddCommand("reset <user> — forgets the user's MFA enrolment and on-boarding cookies", words =>
            {
                _mfa.Reset(words[0]);
                return $"MFA enrolment of {words[0]} forgotten.\n";
            });
        }
    }
}
