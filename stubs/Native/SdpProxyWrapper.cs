// Stand-in for the native SDP proxy engine of the Lite mode (sdp_proxy_*). It keeps the gateways, routes and DNS
// settings it is given and serves, on 127.0.0.1 at the first free port of the PAC port range, a PAC script (any GET
// path) that sends the routes' and DNS search domains' traffic to the proxy listen host:port and everything else to
// the former PAC script, the default proxy or DIRECT (its first line, a comment, lists the DNS servers and search
// domains); the PAC URL, http://<PAC listen host>:<port>/proxy.pac, is reported through the PAC callback whenever a
// gateway is added. It reads each added gateway's tunnel (an OpenSslWrapper handle) with shim_read_packet, hands each
// control packet to the gateway's VpnCtrlCallback in unmanaged memory of the packet's exact length, and calls its
// VpnCloseCallback when the tunnel ends unless the gateway was deleted. It carries no application traffic: IP
// packets read from a tunnel are dropped, nothing is written into a tunnel, and nothing listens on the proxy port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Shared.Debug;
using Shared.Openssl;

#pragma warning disable VSTHRD002 // the shim API is synchronous

namespace Shared.Proxy
{
    public static class SdpProxyWrapper
    {
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

        public delegate void VpnCloseCallback(long id, IntPtr param);

        public delegate void ProxyLogCallback(string message, int level);

        public delegate void ProxyErrorCallback(string message, IntPtr param);

        public delegate void ProxyPacCallback(string pacUrl);

        public static IntPtr sdp_proxy_new()
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new ProxyEngine()));
        }

        public static void sdp_proxy_free(IntPtr p)
        {
            Engine(p).Stop();
            GCHandle.FromIntPtr(p).Free();
        }

        public static int sdp_proxy_run(IntPtr p)
        {
            return Engine(p).Run();
        }

        public static void sdp_proxy_stop(IntPtr p)
        {
            Engine(p).Stop();
        }

        public static void sdp_proxy_reset(IntPtr p)
        {
            Engine(p).Reset();
        }

        public static void sdp_proxy_set_listen_host(IntPtr p, string host)
        {
            Engine(p).ListenHost = host;
        }

        public static void sdp_proxy_set_pac_listen_host(IntPtr p, string host)
        {
            Engine(p).PacListenHost = host;
        }

        public static void sdp_proxy_set_listen_port_range(IntPtr p, ushort port, sbyte count)
        {
            Engine(p).ListenPort = port;
        }

        public static void sdp_proxy_set_pac_listen_port_range(IntPtr p, ushort port, sbyte count)
        {
            var engine = Engine(p);
            engine.PacListenPort = port;
            engine.PacListenPortCount = Math.Max((int) count, 1);
        }

        public static void sdp_proxy_set_logcallback(IntPtr p, ProxyLogCallback cb, int level)
        {
            var engine = Engine(p);
            engine.LogCallback = cb;
            engine.LogLevel = level;
        }

        public static void sdp_proxy_set_errorcallback(IntPtr p, ProxyErrorCallback cb, IntPtr param)
        {
            var engine = Engine(p);
            engine.ErrorCallback = cb;
            engine.ErrorParam = param;
        }

        public static void sdp_proxy_set_paccallback(IntPtr p, ProxyPacCallback cb)
        {
            Engine(p).PacCallback = cb;
        }

        public static void sdp_proxy_set_current_pac_script(IntPtr p, string script)
        {
            Engine(p).CurrentPacScript = script;
        }

        public static void sdp_proxy_set_default_proxy(IntPtr p, string hostPort)
        {
            Engine(p).DefaultProxy = hostPort;
        }

        public static long sdp_proxy_add_gateway(IntPtr p, string name, string ip4, string ip6, IntPtr tunnelCtx,
            VpnCtrlCallback ctrlCb, IntPtr ctrlParam, VpnCloseCallback closeCb, IntPtr closeParam)
        {
            return Engine(p).AddGateway(new ProxyGateway
            {
                Name = name, Ip4 = ip4, Ip6 = ip6, Tunnel = tunnelCtx,
                CtrlCallback = ctrlCb, CtrlParam = ctrlParam, CloseCallback = closeCb, CloseParam = closeParam
            });
        }

        public static void sdp_proxy_del_gateway(IntPtr p, long siteId)
        {
            Engine(p).DeleteGateway(siteId);
        }

        public static void sdp_proxy_add_route(IntPtr p, string ip, string prefix, long siteId)
        {
            Engine(p).AddRoute(new ProxyRoute { Ip = ip, Prefix = int.Parse(prefix), SiteId = siteId });
        }

        public static void sdp_proxy_add_excluded_route(IntPtr p, string ip, string prefix, long siteId)
        {
            Engine(p).AddRoute(new ProxyRoute { Ip = ip, Prefix = int.Parse(prefix), SiteId = siteId, Excluded = true });
        }

        public static void sdp_proxy_del_route(IntPtr p, string ip, string prefix, long siteId)
        {
            Engine(p).DeleteRoute(ip, int.Parse(prefix), siteId);
        }

        public static void sdp_proxy_add_dns_server(IntPtr p, string server)
        {
            Engine(p).AddDns(server, null);
        }

        public static void sdp_proxy_add_dns_search_domain(IntPtr p, string domain)
        {
            Engine(p).AddDns(null, domain);
        }

        public static void sdp_proxy_setup_dns_rewriter(IntPtr p, string dnsServers, string searchDomains)
        {
            Engine(p).SetupDnsRewriter(dnsServers, searchDomains);
        }

        private static ProxyEngine Engine(IntPtr p)
        {
            return (ProxyEngine) GCHandle.FromIntPtr(p).Target;
        }

        private class ProxyGateway
        {
            public long Id;
            public string Name;
            public string Ip4;
            public string Ip6;
            public IntPtr Tunnel;
            public VpnCtrlCallback CtrlCallback;
            public IntPtr CtrlParam;
            public VpnCloseCallback CloseCallback;
            public IntPtr CloseParam;
            public Thread Reader;
            public volatile bool Deleted;
        }

        private class ProxyRoute
        {
            public string Ip;
            public int Prefix;
            public long SiteId;
            public bool Excluded;
        }

        private class ProxyEngine
        {
            private const int MaxUnitSize = 40 + 65535;

            public string ListenHost = "localhost";
            public ushort ListenPort = 3128;
            public string PacListenHost = "localhost";
            public ushort PacListenPort = 3198;
            public int PacListenPortCount = 10;
            public ProxyLogCallback LogCallback;
            public int LogLevel;
            public ProxyErrorCallback ErrorCallback;
            public IntPtr ErrorParam;
            public ProxyPacCallback PacCallback;
            public string CurrentPacScript;
            public string DefaultProxy;

            private readonly object _lock = new object();
            private readonly Dictionary<long, ProxyGateway> _gateways = new Dictionary<long, ProxyGateway>();
            private readonly List<ProxyRoute> _routes = new List<ProxyRoute>();
            private readonly List<string> _dnsServers = new List<string>();
            private readonly List<string> _searchDomains = new List<string>();
            private readonly CancellationTokenSource _stop = new CancellationTokenSource();
            private long _lastId;
            private TcpListener _pacListener;
            private string _pacUrl;

            public int Run()
            {
                var listener = EnsurePacListener();
                if (listener == null)
                {
                    _stop.Token.WaitHandle.WaitOne();
                    return 0;
                }
                while (!_stop.IsCancellationRequested)
                {
                    try
                    {
                        var client = listener.AcceptTcpClientAsync(_stop.Token).AsTask().GetAwaiter().GetResult();
                        ThreadPool.QueueUserWorkItem(_ => ServePac(client));
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (SocketException e)
                    {
                        Error("PAC listener failed: " + e.Message);
                    }
                }
                lock (_lock)
                {
                    listener.Stop();
                    _pacListener = null;
                    _pacUrl = null;
                }
                return 0;
            }

            public void Stop()
            {
                _stop.Cancel();
                lock (_lock)
                {
                    foreach (var gateway in _gateways.Values)
                    {
                        gateway.Deleted = true;
                    }
                }
            }

            public void Reset()
            {
                List<ProxyGateway> removed;
                lock (_lock)
                {
                    removed = _gateways.Values.ToList();
                    _gateways.Clear();
                    _routes.Clear();
                    _dnsServers.Clear();
                    _searchDomains.Clear();
                }
                removed.ForEach(StopReader);
                Write(Debug.LogLevel.Info, "Reset: all gateways, routes and DNS settings removed");
            }

            public long AddGateway(ProxyGateway gateway)
            {
                string pacUrl;
                lock (_lock)
                {
                    gateway.Id = ++_lastId;
                    _gateways[gateway.Id] = gateway;
                    gateway.Reader = new Thread(() => ReadTunnel(gateway)) { IsBackground = true, Name = "SdpProxy " + gateway.Name };
                    gateway.Reader.Start();
                    EnsurePacListener();
                    pacUrl = _pacUrl;
                }
                Write(Debug.LogLevel.Info, $"Gateway '{gateway.Name}' added as {gateway.Id} (ip4 '{gateway.Ip4}', ip6 '{gateway.Ip6}')");
                if (pacUrl != null)
                {
                    PacCallback?.Invoke(pacUrl);
                }
                return gateway.Id;
            }

            public void DeleteGateway(long id)
            {
                ProxyGateway gateway;
                lock (_lock)
                {
                    if (!_gateways.Remove(id, out gateway))
                    {
                        return;
                    }
                    _routes.RemoveAll(r => r.SiteId == id);
                }
                StopReader(gateway);
                Write(Debug.LogLevel.Info, $"Gateway '{gateway.Name}' ({id}) deleted");
            }

            public void AddRoute(ProxyRoute route)
            {
                lock (_lock)
                {
                    _routes.Add(route);
                }
                Write(Debug.LogLevel.Debug, $"{(route.Excluded ? "Excluded route" : "Route")} {route.Ip}/{route.Prefix} of {route.SiteId} added");
            }

            public void DeleteRoute(string ip, int prefix, long siteId)
            {
                lock (_lock)
                {
                    _routes.RemoveAll(r => r.Ip == ip && r.Prefix == prefix && r.SiteId == siteId);
                }
                Write(Debug.LogLevel.Debug, $"Route {ip}/{prefix} of {siteId} deleted");
            }

            public void AddDns(string server, string domain)
            {
                lock (_lock)
                {
                    if (server != null && !_dnsServers.Contains(server))
                    {
                        _dnsServers.Add(server);
                    }
                    if (domain != null && !_searchDomains.Contains(domain))
                    {
                        _searchDomains.Add(domain);
                    }
                }
            }

            public void SetupDnsRewriter(string dnsServers, string searchDomains)
            {
                Write(Debug.LogLevel.Info, $"DNS rewriter: servers '{dnsServers}', search domains '{searchDomains}'");
            }

            /// <summary>
            /// Listens on 127.0.0.1 at the first free port of the PAC port range (once); null when none is free.
            /// </summary>
            private TcpListener EnsurePacListener()
            {
                lock (_lock)
                {
                    for (var port = PacListenPort; _pacListener == null && port < PacListenPort + PacListenPortCount && !_stop.IsCancellationRequested; port++)
                    {
                        var listener = new TcpListener(IPAddress.Loopback, port);
                        try
                        {
                            listener.Start();
                        }
                        catch (SocketException)
                        {
                            continue;
                        }
                        _pacListener = listener;
                        _pacUrl = $"http://{PacListenHost}:{port}/proxy.pac";
                        Write(Debug.LogLevel.Info, "PAC script served at " + _pacUrl);
                    }
                    if (_pacListener == null && !_stop.IsCancellationRequested)
                    {
                        Error($"No free PAC port in {PacListenPort}..{PacListenPort + PacListenPortCount - 1}");
                    }
                    return _pacListener;
                }
            }

            private void ServePac(TcpClient client)
            {
                using (client)
                {
                    try
                    {
                        client.ReceiveTimeout = 5000;
                        var stream = client.GetStream();
                        var head = new StringBuilder();
                        var buffer = new byte[4096];
                        while (!head.ToString().Contains("\r\n\r\n") && head.Length < 65536)
                        {
                            var read = stream.Read(buffer, 0, buffer.Length);
                            if (read <= 0)
                            {
                                break;
                            }
                            head.Append(Encoding.ASCII.GetString(buffer, 0, read));
                        }
                        var isGet = head.ToString().StartsWith("GET ");
                        var body = Encoding.UTF8.GetBytes(isGet ? PacScript() : "");
                        var header = (isGet ? "HTTP/1.1 200 OK\r\n" : "HTTP/1.1 405 Method Not Allowed\r\n")
                                     + "Content-Type: application/x-ns-proxy-autoconfig\r\n"
                                     + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                        stream.Write(Encoding.ASCII.GetBytes(header));
                        stream.Write(body);
                    }
                    catch (Exception e) when (e is System.IO.IOException || e is SocketException)
                    {
                        Write(Debug.LogLevel.Debug, "PAC request failed: " + e.Message);
                    }
                }
            }

            private string PacScript()
            {
                var script = new StringBuilder();
                lock (_lock)
                {
                    script.Append($"// SDP proxy: DNS servers {string.Join(",", _dnsServers)}; search domains {string.Join(",", _searchDomains)}\n");
                    string fallback;
                    if (!string.IsNullOrEmpty(CurrentPacScript))
                    {
                        script.Append(CurrentPacScript.Replace("FindProxyForURL(", "FormerFindProxyForURL(")).Append('\n');
                        fallback = "FormerFindProxyForURL(url, host)";
                    }
                    else
                    {
                        fallback = string.IsNullOrEmpty(DefaultProxy) ? "\"DIRECT\"" : $"\"PROXY {DefaultProxy}\"";
                    }
                    script.Append("function FindProxyForURL(url, host) {\n");
                    script.Append($"    var proxy = \"PROXY {ListenHost}:{ListenPort}\";\n");
                    foreach (var domain in _searchDomains)
                    {
                        script.Append($"    if (host == \"{domain}\" || dnsDomainIs(host, \".{domain}\")) return proxy;\n");
                    }
                    script.Append($"    var ip = dnsResolve(host);\n    if (!ip) return {fallback};\n");
                    foreach (var route in _routes.OrderByDescending(r => r.Excluded))
                    {
                        script.Append($"    if ({RouteTest(route)}) return {(route.Excluded ? fallback : "proxy")};\n");
                    }
                    script.Append($"    return {fallback};\n}}\n");
                }
                return script.ToString();
            }

            private static string RouteTest(ProxyRoute route)
            {
                if (route.Ip.Contains(":"))
                {
                    return $"typeof isInNetEx == \"function\" && isInNetEx(host, \"{route.Ip}/{route.Prefix}\")";
                }
                var mask = route.Prefix == 0 ? 0u : uint.MaxValue << (32 - route.Prefix);
                return $"isInNet(ip, \"{route.Ip}\", \"{mask >> 24}.{(mask >> 16) & 255}.{(mask >> 8) & 255}.{mask & 255}\")";
            }

            private void ReadTunnel(ProxyGateway gateway)
            {
                var buffer = new byte[MaxUnitSize];
                while (!gateway.Deleted)
                {
                    var length = OpenSslWrapper.shim_read_packet(gateway.Tunnel, buffer, buffer.Length, 1);
                    if (length == -2)
                    {
                        continue;
                    }
                    if (length < 0)
                    {
                        if (!gateway.Deleted)
                        {
                            Write(Debug.LogLevel.Info, $"Tunnel of gateway '{gateway.Name}' ({gateway.Id}) ended");
                            gateway.CloseCallback?.Invoke(gateway.Id, gateway.CloseParam);
                        }
                        return;
                    }
                    if (buffer[0] != 0xFA)
                    {
                        Write(Debug.LogLevel.Trace, $"IP packet of {length} bytes from '{gateway.Name}' dropped");
                        continue;
                    }
                    var packet = Marshal.AllocHGlobal(length);
                    try
                    {
                        Marshal.Copy(buffer, 0, packet, length);
                        gateway.CtrlCallback?.Invoke(gateway.Id, packet, length, gateway.CtrlParam);
                    }
                    catch (Exception e)
                    {
                        Error($"Control packet of '{gateway.Name}' not handled: {e.Message}");
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(packet);
                    }
                }
            }

            /// <summary>
            /// Marks the gateway deleted and waits for its reader (at most one read timeout) unless called from it.
            /// </summary>
            private static void StopReader(ProxyGateway gateway)
            {
                gateway.Deleted = true;
                if (gateway.Reader != Thread.CurrentThread)
                {
                    gateway.Reader.Join(3000);
                }
            }

            private void Write(Debug.LogLevel level, string message)
            {
                if ((int) level <= LogLevel)
                {
                    LogCallback?.Invoke(message, (int) level);
                }
            }

            private void Error(string message)
            {
                ErrorCallback?.Invoke(message, ErrorParam);
            }
        }
    }
}
