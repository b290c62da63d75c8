// Stands in for the VPN driver daemon: the driver link (newline-delimited JSON-RPC 2.0 on
// 127.0.0.1:<driver port>, one client at a time). A deploy runs each site with the project's own VpnSite into a
// stand-in TUN device that drops IP packets, reports site status and relays the control channel to the client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens.Contracts;
using Shared.Debug;
using Shared.Openssl;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Hosts
{
    public sealed class VpnDriverDaemon : IDisposable
    {
        public const int DefaultPort = 27102;
        public const int ApiVersion = 1;

        private readonly object _lock = new object();
        private readonly TcpListener _listener;
        private JsonRpc _rpc;
        private TunDevice _deployed;

        /// <param name="port">0: a free port, see <see cref="Port"/></param>
        public VpnDriverDaemon(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "driver" }.Start();
        }

        public int Port { get; }

        /// <summary>Whether a client asked for FIPS mode (enable-fips).</summary>
        public bool FipsEnabled { get; private set; }

        /// <summary>Names of the sites of the current deployment.</summary>
        public List<string> DeployedSites
        {
            get
            {
                lock (_lock)
                {
                    return _deployed?.Deployment.Sites.Select(site => site.Name).ToList() ?? new List<string>();
                }
            }
        }

        /// <summary>Sends `pause` to the client; false when none is connected.</summary>
        public bool Pause()
        {
            return Notify("pause", null);
        }

        /// <summary>Sends `resume` to the client; false when none is connected.</summary>
        public bool Resume()
        {
            return Notify("resume", null);
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_lock)
            {
                Stop(false);
                _rpc?.Dispose();
                _rpc = null;
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                try
                {
                    OnConnectionOpen(new SocketCommunication(_listener.AcceptSocket(), "driver"));
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
            }
        }

        private void OnConnectionOpen(ICommunication communication)
        {
            var stream = new TextLineStreamToMessageCommunication(communication).AsStream("DriverRpc");
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()), new DriverRpcService(this));
            JsonRpc replaced;
            lock (_lock)
            {
                Stop(false);
                replaced = _rpc;
                _rpc = rpc;
            }
            replaced?.Dispose();
            Log.Info(replaced == null ? "driver: client connected." : "driver: a new client replaces the connected one.");
            rpc.Disconnected += (sender, e) =>
            {
                Log.Info($"driver: client disconnected ({e.Description}).");
                _ = Task.Run(() =>
                {
                    lock (_lock)
                    {
                        if (_rpc == rpc)
                        {
                            _rpc = null;
                            Stop(false);
                        }
                    }
                    rpc.Dispose();
                });
            };
            rpc.StartListening();
        }

        internal bool Deploy(JToken siteConfig)
        {
            var deployment = Serializer.ToObject<VpnDeployment>(siteConfig.ToString(Formatting.None));
            var p12 = (string)siteConfig["clientp12"] ?? "";
            var ca = (string)siteConfig["cacert"] ?? "";
            lock (_lock)
            {
                if (_deployed != null && _deployed.P12 == p12 && _deployed.Ca == ca && _deployed.Deployment.Equals(deployment))
                {
                    Log.Info("driver: deploy unchanged.");
                    return true;
                }
                Stop(_deployed != null);
                _deployed = new TunDevice(this, deployment, p12, ca);
                Log.Info($"driver: deploying {string.Join(", ", deployment.Sites.Select(site => site.Name))}.");
                foreach (var site in deployment.Sites)
                {
                    if (site.Gateways == null || site.Gateways.Count == 0)
                    {
                        Log.Warn($"driver: site {site.Name} has no gateways; not connected.");
                        continue;
                    }
                    site.RunConnection(p12, ca, _deployed);
                }
            }
            return true;
        }

        internal bool Undeploy()
        {
            lock (_lock)
            {
                Log.Info("driver: undeploy.");
                Stop(true);
            }
            return true;
        }

        internal void FromClient(string siteName, JToken message)
        {
            var json = message?.Type == JTokenType.String ? (string)message : message?.ToString(Formatting.None);
            VpnSite site;
            lock (_lock)
            {
                site = _deployed?.Deployment.Sites.FirstOrDefault(deployed => deployed.Name == siteName);
            }
            var sent = false;
            try
            {
                sent = site != null && json != null && site.SendTo(json);
            }
            catch (Exception e)
            {
                Log.Warn($"driver: control channel message to {siteName} failed: {e.Message}");
            }
            if (!sent)
            {
                Log.Info($"driver: control channel message to {siteName} not sent.");
                Notify("control-channel-error", new JObject { ["site-id"] = siteName });
            }
        }

        /// <summary>Logs the deployed sites out and closes their tunnels; report = send them as "down".</summary>
        private void Stop(bool report)
        {
            var device = _deployed;
            if (device == null)
            {
                return;
            }
            _deployed = null;
            foreach (var site in device.Deployment.Sites)
            {
                site.Logout();
                site.CloseTunnel(false);
            }
            if (report)
            {
                device.Deployment.Sites.ForEach(site => device.Down(site.Name));
                SendStatus(device);
            }
        }

        private void SendStatus(TunDevice device)
        {
            var sites = new JObject();
            foreach (var status in device.Statuses)
            {
                sites[status.Key] = JObject.Parse(Json.Write(status.Value));
            }
            var first = device.Deployment.Sites.FirstOrDefault();
            var parameters = new JObject { ["id"] = "staticid" };
            if (first?.Ip4 != null)
            {
                parameters["ip4"] = first.Ip4;
            }
            if (first?.Ip6 != null)
            {
                parameters["ip6"] = first.Ip6;
            }
            parameters["sites"] = sites;
            Notify("status", parameters);
        }

        private bool Notify(string method, JObject parameters)
        {
            var rpc = _rpc;
            if (rpc == null)
            {
                return false;
            }
            try
            {
                (parameters == null ? rpc.NotifyAsync(method) : rpc.NotifyWithParameterObjectAsync(method, parameters)).Wait();
                return true;
            }
            catch (Exception e) when (e is AggregateException || e is ObjectDisposedException || e is ConnectionLostException)
            {
                Log.Debug($"driver: {method} not sent: {e.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>The stand-in TUN device of one deployment: drops IP packets, reports status and relays the control
        /// channel while its deployment is the current one.</summary>
        private sealed class TunDevice : IVpnDevice
        {
            private readonly VpnDriverDaemon _daemon;

            public TunDevice(VpnDriverDaemon daemon, VpnDeployment deployment, string p12, string ca)
            {
                _daemon = daemon;
                Deployment = deployment;
                P12 = p12;
                Ca = ca;
                deployment.Sites.ForEach(site => Down(site.Name));
            }

            public VpnDeployment Deployment { get; }

            public string P12 { get; }

            public string Ca { get; }

            /// <summary>Site name → last status, in deployment order.</summary>
            public Dictionary<string, SiteStatus> Statuses { get; } = new Dictionary<string, SiteStatus>();

            public void Down(string site)
            {
                Statuses[site] = SiteConfigToDeploy.ConvertToSiteStatus(site, null, null, null, VpnSiteStatus.Down, SslErrorCode.NO_ERROR, 0)[site];
            }

            public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status,
                SslErrorCode error, int protocolVersion = 0)
            {
                lock (_daemon._lock)
                {
                    if (_daemon._deployed != this)
                    {
                        // A site of a replaced deployment that was still connecting: log it out now.
                        var stale = Deployment.Sites.FirstOrDefault(deployed => deployed.Name == site);
                        if (status == VpnSiteStatus.Connected && stale != null)
                        {
                            stale.Logout();
                            stale.CloseTunnel(false);
                        }
                        return;
                    }
                    Log.Info($"driver: site {site} {status.ToString().ToLowerInvariant()}" +
                             (gatewayId == null ? "" : $" via {gatewayId}") + (error == SslErrorCode.NO_ERROR ? "" : $" ({error})"));
                    Statuses[site] = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, error, protocolVersion)[site];
                    _daemon.SendStatus(this);
                }
            }

            public bool WritePacket(byte[] packet, int len)
            {
                return true;
            }

            public void SendTo(string site, string message)
            {
                JToken parsed;
                try
                {
                    parsed = JToken.Parse(message);
                }
                catch (JsonException e)
                {
                    Log.Warn($"driver: control channel message from {site} is not JSON ({e.Message}); dropped.");
                    return;
                }
                if (_daemon._deployed == this)
                {
                    _daemon.Notify("control-channel", new JObject { ["site-id"] = site, ["message"] = parsed });
                }
            }

            public void Restart()
            {
                lock (_daemon._lock)
                {
                    if (_daemon._deployed != this)
                    {
                        return;
                    }
                    Log.Info("driver: restarting the sites.");
                    foreach (var site in Deployment.Sites)
                    {
                        site.CloseTunnel(false);
                        Down(site.Name);
                    }
                    _daemon.SendStatus(this);
                }
            }
        }

        /// <summary>The driver link methods the client calls.</summary>
        private sealed class DriverRpcService
        {
            private readonly VpnDriverDaemon _daemon;

            public DriverRpcService(VpnDriverDaemon daemon)
            {
                _daemon = daemon;
            }

            [JsonRpcMethod("version")]
            public VersionContract Version(JToken parameters)
            {
                Log.Info($"driver: client speaks driver API version {parameters?["version"]}; this driver {ApiVersion}.");
                return new VersionContract { Version = ApiVersion };
            }

            [JsonRpcMethod("deploy")]
            public bool Deploy(JToken siteConfig)
            {
                return _daemon.Deploy(siteConfig);
            }

            [JsonRpcMethod("undeploy")]
            public bool Undeploy()
            {
                return _daemon.Undeploy();
            }

            [JsonRpcMethod("set-log-level")]
            public bool SetLogLevel(JToken parameters)
            {
                if (!Enum.TryParse((string)parameters?["level"], true, out LogLevel level))
                {
                    Log.Warn($"driver: unknown log level {parameters?["level"]}.");
                    return false;
                }
                Log.SetLevel(level);
                Log.Info($"driver: log level {level}.");
                return true;
            }

            [JsonRpcMethod("enable-fips")]
            public bool EnableFips()
            {
                Log.Info("driver: FIPS mode requested.");
                _daemon.FipsEnabled = true;
                return true;
            }

            [JsonRpcMethod("gateway-disconnected")]
            public bool GatewayDisconnected(JToken parameters)
            {
                var gateways = parameters?["gateways"] as JArray ?? new JArray();
                Log.Info($"driver: the client reports disconnected gateways: " +
                         string.Join(", ", gateways.Select(gateway => $"{gateway["site-id"]}/{gateway["gw-id"]}")));
                return true;
            }

            [JsonRpcMethod("control-channel")]
            public void ControlChannel(JToken parameters)
            {
                _daemon.FromClient((string)parameters?["site-id"], parameters?["message"]);
            }
        }
    }
}
