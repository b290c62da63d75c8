/*
 * Runs a local proxy behind a native handle as a VPN device, turning a deployment JSON plus
 * certificate material into one tunnel per site and registering each tunnel with the proxy as a
 * gateway with its routes, DNS servers and search domains. The constructor sets the listen hosts
 * and ports and installs static callbacks. It also saves the current OS proxy settings and starts
 * a background thread that runs the proxy loop. Deploy and Restart raise the redeploying flag
 * under _redeployLock and call Redeploy, which builds sites and passes each to ReconnectSite; that
 * starts a thread running ConnectSite's retry loop. Native callbacks carry GCHandles back to a
 * site or to the device, so control packets reach their site, and a closed tunnel is reconnected
 * unless a redeploy is in progress. Site status is kept in _sites and published through
 * OnSiteStatusChanged, while Logout restores the saved OS proxy settings and tears every site
 * down.
 */
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl;
using Shared.Utility.Json;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Shared.Proxy
{
  /// <summary>
  /// Packets never pass through this device: traffic flows through the proxy's gateways, so
  /// WritePacket only logs and reports success.
  /// </summary>
  public class ProxyVpnDevice : IVpnDevice
  {
    /// <summary>
    /// The delegates are kept in static readonly fields so they stay reachable as long as native
    /// code may call them; a delegate created inline for the call could be garbage collected while
    /// its function pointer is still in use.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = new SdpProxyWrapper.VpnCtrlCallback(ProxyVpnDevice.VpnProxySiteHandlerControlPacket);
    private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = new SdpProxyWrapper.VpnCloseCallback(ProxyVpnDevice.VpnProxySiteClose);
    private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = new SdpProxyWrapper.ProxyLogCallback(ProxyVpnDevice.ProxyLog);
    private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = new SdpProxyWrapper.ProxyErrorCallback(ProxyVpnDevice.ProxyError);
    private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = new SdpProxyWrapper.ProxyPacCallback(ProxyVpnDevice.ProxyPacUpdated);
    private readonly Sites _sites = new Sites();
    /// <summary>
    /// Maps site name to a site whose ConnectSite succeeded, and is locked on itself; Redeploy's
    /// wait loop reads an empty map with pending connections as still connecting.
    /// </summary>
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
    /// <summary>
    /// Guards reads and writes of _redeploying so Restart's check-and-set cannot race another
    /// redeploy.
    /// </summary>
    private readonly object _redeployLock = new object();
    private readonly IntPtr _proxyPtr;
    private readonly Thread _sdpProxyThread;
    /// <summary>
    /// Both fields are static because the static ProxyPacUpdated callback has no instance;
    /// constructing another device overwrites them.
    /// </summary>
    private static IProxyAutoConfig _proxyAutoConfig;
    /// <summary>
    /// The OS proxy configuration captured at construction, which Logout writes back when
    /// undeploying.
    /// </summary>
    private static OsProxyConfig _currentOsProxyConfig;
    private VpnDeployment _vpnDeployment;
    private string _jsonDeployment;
    private string _p12;
    private string _ca;
    private string _ip4;
    private string _ip6;
    private bool _redeploying;
    private bool _proxyRunning;
    /// <summary>
    /// Set to false by Logout, which ends ConnectSite retry loops and makes ReconnectSite a no-op
    /// until Redeploy sets it again.
    /// </summary>
    private bool _keepConnecting = true;
    /// <summary>
    /// Number of ReconnectSite threads still inside ConnectSite, changed only through Interlocked.
    /// </summary>
    private int _connectingSites;
    private const string _debugName = "VPN Proxy";

    public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    /// <summary>
    /// listenPort and listenPacScriptPort are each passed, together with maxListenPorts, to the
    /// native port-range setters for the proxy and PAC listeners.
    /// </summary>
    public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
    {
      // The error callback gets a handle to this device as its parameter, though ProxyError does
      // not read it.
      GCHandle gcHandle = GCHandle.Alloc(this);
      _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
      SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
      SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
      SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
      SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
      // The current Log.Level goes to native code as an int, and ProxyLog casts levels coming back
      // to LogLevel.
      SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, ProxyVpnDevice.proxyLogCallback, (int)Log.Level);
      SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, ProxyVpnDevice.proxyErrorCallback, GCHandle.ToIntPtr(gcHandle));
      SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, ProxyVpnDevice.proxyPacCallback);
      _proxyRunning = false;

      _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();

      _currentOsProxyConfig = _proxyAutoConfig!.GetOsProxyConfig();
      if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":" + listenPacScriptPort + "/"))
      {
        _currentOsProxyConfig.AutoConfigUrl = "";
        _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
      }

      // The PAC script from the saved OS settings is handed to the proxy, and when exactly one
      // proxy is configured and it is an enabled HTTP proxy, it becomes the default upstream as
      // "server:port".
      SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentOsProxyConfig.GetProxyAutoConfigScript());
      if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
        SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, $"{_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");

      Log.Info("Running EvsaTix Sdp Proxy");

      // Marked as a background thread, so the blocking proxy loop does not keep the process alive
      // on exit.
      _sdpProxyThread = new Thread(SdpProxyLoop);
      _sdpProxyThread.IsBackground = true;
      _sdpProxyThread.Start();
    }

    /// <summary>
    /// Stops the native loop, waits for its thread and frees the handle, but only while
    /// SdpProxyLoop reports the loop as running.
    /// </summary>
    ~ProxyVpnDevice()
    {
      if (_proxyRunning && _proxyPtr != IntPtr.Zero)
      {
        Log.Info("Stopping SdpProxy Loop Thread.");
        SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
        Log.Info("Waiting for SdpProxy loop thread to stop.");
        _sdpProxyThread.Join();
        SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
        Log.Info("SdpProxy loop thread stopped.");
      }
    }

    public string Ip6 => _ip6;

    public string Ip4 => _ip4;

    public bool IsRedeploying => _redeploying;

    /// <summary>
    /// param is the GCHandle to the site allocated in ConnectSite. The len bytes are copied out of
    /// native memory into a managed array before the site handles them.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
    {
      GCHandle gcHandle = GCHandle.FromIntPtr(param);
      VpnProxySite target = (VpnProxySite) gcHandle.Target;
      Log.Debug($"Vpn Control Packet Received on site: '{target.Name}' ControlPacketLen: {len}");
      var controlPacket = new byte[len];
      Marshal.Copy(buf, controlPacket, 0, len);
      target.HandleControlPacket(controlPacket, len, true);
    }

    /// <summary>
    /// param is the device handle allocated in ConnectSite. A close is ignored during a redeploy or
    /// when the id no longer matches a connected site, so only an unexpected drop of a live site
    /// triggers ReconnectSite.
    /// </summary>
    protected static void VpnProxySiteClose(long id, IntPtr param)
    {
      if (param == IntPtr.Zero)
        return;

      GCHandle gcHandle = GCHandle.FromIntPtr(param);
      var proxyVpnDevice = (ProxyVpnDevice) gcHandle.Target;
      VpnProxySite proxySiteByVpnId = proxyVpnDevice.GetProxySiteByVpnId(id);
      if (proxyVpnDevice.IsRedeploying || proxySiteByVpnId == null)
        return;

      Log.Info("Vpn Site '" + proxySiteByVpnId.Name + "' closed. Reconnecting.");
      proxyVpnDevice.ReconnectSite(proxySiteByVpnId);
    }

    protected static void ProxyError(string message, IntPtr param) =>
      Log.Error(_debugName.CreateCallerLog($"Error: {message}"));

    /// <summary>
    /// Translates the native level back to LogLevel and prefixes each line through CreateCallerLog;
    /// a null message becomes empty, and an unknown level is logged as a warning that includes the
    /// message.
    /// </summary>
    protected static void ProxyLog(string message, int level)
    {
      switch ((LogLevel) level)
      {
        case LogLevel.Debug:
          Log.Debug(_debugName.CreateCallerLog(message ?? ""));
          break;
        case LogLevel.Dump:
          Log.Dump(_debugName.CreateCallerLog(message ?? ""));
          break;
        case LogLevel.Error:
          Log.Error(_debugName.CreateCallerLog(message ?? ""));
          break;
        case LogLevel.Fatal:
          Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
          break;
        case LogLevel.Info:
          Log.Info(_debugName.CreateCallerLog(message ?? ""));
          break;
        case LogLevel.Trace:
          Log.Trace(_debugName.CreateCallerLog(message ?? ""));
          break;
        case LogLevel.Warn:
          Log.Warn(_debugName.CreateCallerLog(message ?? ""));
          break;
        default:
          Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
          break;
      }
    }

    /// <summary>
    /// Called when the proxy publishes its PAC URL; writes a fresh OsProxyConfig with only that URL
    /// set and enabled. A null or empty URL changes nothing.
    /// </summary>
    protected static void ProxyPacUpdated(string pacurl)
    {
      if (string.IsNullOrEmpty(pacurl))
        return;

      var osProxyConfig = new OsProxyConfig()
      {
        AutoConfigUrl = pacurl,
        IsAutoConfigUrlEnabled = true
      };

      _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
    }

    /// <summary>
    /// Linear scan under the map lock, returning null when no connected site has that proxy id.
    /// </summary>
    public VpnProxySite GetProxySiteByVpnId(long id)
    {
      lock (_vpnProxySites)
      {
        foreach (KeyValuePair<string, VpnProxySite> vpnProxySite in _vpnProxySites)
        {
          if (vpnProxySite.Value.ProxySiteId == id)
            return vpnProxySite.Value;
        }
      }

      return null;
    }

    public bool WritePacket(byte[] pkt, int len)
    {
      Log.Info("WritePacket: Do Nothing");
      return true;
    }


    /// <summary>
    /// Ignored when no deployment is active. ConvertToSiteStatus may yield several entries, and
    /// each overwrites any status with the same key before the event fires while still holding the
    /// lock.
    /// </summary>
    public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, SslErrorCode error, int protocolVersion = 0)
    {
      if (_vpnDeployment == null)
        return;

      Log.Info($"Update Site Status '{site}' - Status: {status}");
      lock (_sites)
      {
        foreach (var siteStatus in
                 Vpn.SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, error, protocolVersion))
        {
          _sites.Statuses[siteStatus.Key] = siteStatus.Value;
        }

        OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
      }
    }

    /// <summary>
    /// Returns early on missing inputs, on inputs identical to the current ones, or when the parsed
    /// deployment equals the current one. Otherwise it redeploys synchronously on the caller's
    /// thread, which can block while sites connect.
    /// </summary>
    public void Deploy(string deploymentJson, string p12, string ca)
    {
      if (deploymentJson == null || p12 == null || ca == null)
      {
        Log.Warn($"Got bad deployment: deployment {deploymentJson != null}, p12 {p12 != null}, ca {ca != null}");
        return;
      }

      if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
        return;

      VpnDeployment newVpnDeployment = Utility.Json.Serializer.ToObject<VpnDeployment>(deploymentJson);
      if (newVpnDeployment.Equals(_vpnDeployment))
        return;

      // While the flag is set, VpnProxySiteClose skips reconnecting sites being torn down; the
      // finally block clears it even if Redeploy throws.
      lock (_redeployLock)
        _redeploying = true;

      try
      {
        _p12 = p12;
        _ca = ca;
        _jsonDeployment = deploymentJson;
        _vpnDeployment = newVpnDeployment;
        Redeploy();
      }
      finally
      {
        lock (_redeployLock)
          _redeploying = false;
      }
    }

    /// <summary>
    /// Masks token values before logging, so "claimsToken":"abc" is logged as "claimsToken":"*".
    /// Only contract.Message is sent. An unknown SiteId or a failed send raises
    /// OnControlChannelErrorReceived.
    /// </summary>
    public void SendToServer(VpnDriverControlChannelMessageContract contract)
    {
      var logMessage = Regex.Replace(
          Utility.Json.Serializer.ToJson(contract),
          @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""",
          @"""${1}"":""*""");
      var res = false;
      lock (_vpnProxySites)
      {
        if (_vpnProxySites.TryGetValue(contract.SiteId, out var proxySite))
        {
          Log.Debug("SendToServer / " + proxySite.Name + " : " + logMessage);
          res = proxySite.SendTo(Utility.Json.Serializer.ToJson(contract.Message), true);
        }
      }

      if (!res)
        OnControlChannelErrorReceived?.Invoke(contract.SiteId);
    }

    /// <summary>
    /// Parses the reply into an untyped JSON object and passes it to subscribers under the given
    /// site name.
    /// </summary>
    public void SendTo(string site, string msg)
    {
      Log.Debug("SendTo reply " + msg);
      object message = JsonConvert.DeserializeObject(msg);
      OnControlChannelMessageReceived?.Invoke(site, message);
    }

    /// <summary>
    /// The check-and-set under the lock makes a second Restart during any redeploy return at once.
    /// </summary>
    public void Restart()
    {
      Log.Info("Restarting connection with all sites");
      lock (_redeployLock)
      {
        if (_redeploying)
          return;
        _redeploying = true;
      }

      var thread = new Thread(() =>
      {
        try
        {
          // With undeploy false, Logout only logs, so the work here is the one-second pause and
          // Redeploy(false). Redeploy resets the proxy, reconnects every site and keeps the
          // existing status entries.
          Logout(false);
          Thread.Sleep(1000);
          Redeploy(false);
        }
        finally
        {
          lock (_redeployLock)
            _redeploying = false;
        }
      });
      thread.Start();
    }

    /// <summary>
    /// Does nothing but log unless undeploy is true and a deployment is active. Clearing
    /// _keepConnecting before removing sites stops retry loops and keeps ReconnectSite from
    /// starting new connections.
    /// </summary>
    public void Logout(bool undeploy = true)
    {
      Log.Info($"Logout undeploy={undeploy}");
      if (undeploy && _vpnDeployment != null)
      {
        Log.Info("Restoring OS Proxy Settings: Proxy Auto Config Url: '" + _currentOsProxyConfig.AutoConfigUrl + "'");
        _proxyAutoConfig!.SetOsProxyConfig(_currentOsProxyConfig);
        // The deployment is copied to a local before the field is nulled, so ConnectSite threads
        // that check _vpnDeployment abort while this loop still knows which sites to remove.
        VpnDeployment vpnDeployment = _vpnDeployment;
        _vpnDeployment = null;
        _p12 = null;
        _ca = null;
        _jsonDeployment = null;
        _ip4 = null;
        _ip6 = null;
        _keepConnecting = false;
        lock (_vpnProxySites)
        {
          Log.Debug("Sites Logout");
          foreach (var site in (vpnDeployment?.Sites ?? new List<VpnSite>()))
          {
            // Only sites that finished connecting are in the map, so sites still retrying are
            // skipped here and end through _keepConnecting.
            if (!_vpnProxySites.ContainsKey(site.Name))
              continue;

            VpnProxySite vpnProxySite = _vpnProxySites[site.Name];
            if (vpnProxySite == null)
              continue;

            Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnProxySite.ProxySiteId);
            Thread.Sleep(500);
            vpnProxySite.Logout();
            vpnProxySite.CloseTunnel(true);
          }
        }

        // Subscribers receive every site as disconnected before the status table is emptied.
        MarkAllSitesDown();
        lock (_sites)
        {
          _sites.Statuses.Clear();
          lock (_vpnProxySites)
            _vpnProxySites.Clear();
        }
      }

      Log.Info("Logout finished");
    }

    /// <summary>
    /// Keeps each status entry but clears its host, IP and error code and sets the status to
    /// "disconnected", then publishes the table once.
    /// </summary>
    private void MarkAllSitesDown()
    {
      lock (_sites)
      {
        foreach (KeyValuePair<string, SiteStatus> status in _sites.Statuses)
        {
          status.Value.Host = null;
          status.Value.Ip = null;
          status.Value.Status = "disconnected";
          status.Value.ErrorCode = 0;
        }

        OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
      }
    }

    /// <summary>
    /// newSites true rebuilds the status table with one empty entry per deployed site, and false
    /// keeps the current entries.
    /// </summary>
    private void Redeploy(bool newSites = true)
    {
      if (_vpnDeployment == null)
      {
        Log.Warn("Deploy nothing");
        return;
      }

      lock (_sites)
      {
        if (newSites)
        {
          _sites.Statuses.Clear();
          foreach (VpnSite site in _vpnDeployment.Sites)
            _sites.Statuses[site.Name] = new SiteStatus();
        }
      }

      Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

      string siteIp4 = null;
      string siteIp6 = null;
      _keepConnecting = true;
      // The native proxy is reset only when sites are registered, and the map is cleared with it.
      if (_vpnProxySites.Count > 0)
      {
        SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
        lock (_vpnProxySites)
          _vpnProxySites.Clear();
      }

      foreach (VpnSite vpnSite in _vpnDeployment.Sites)
      {
        // Ip4 and Ip6 each come from the first site that has one: if the first site has only IPv6
        // and the second has IPv4, Ip6 comes from the first and Ip4 from the second.
        if (siteIp4 == null)
          siteIp4 = vpnSite.Ip4;

        if (siteIp6 == null)
          siteIp6 = vpnSite.Ip6;

        Log.Info($"Site '{vpnSite.Name}' Dynamic routes: {vpnSite.EntitlementBasedRouting}");
        var proxySite = new VpnProxySite(vpnSite, this);
        ReconnectSite(proxySite);
        _ip4 = siteIp4;
        _ip6 = siteIp6;
      }

      Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);
      // Waits at least 500 ms, and keeps waiting while no site has registered and some connection
      // thread is still running; it ends once one site registers or every thread has given up.
      bool stillConnecting;
      do
      {
        lock (_vpnProxySites)
          stillConnecting = _vpnProxySites.Count == 0 && _connectingSites > 0;
        Thread.Sleep(500);
      } while (stillConnecting);

      // Servers containing ':' are treated as IPv6 and skipped, and every server is skipped when
      // no site supplied an IPv4 address.
      bool hasDnsServer = false;
      foreach (var dnsServer in _vpnDeployment.DnsServers ?? new List<string>())
      {
        // Only use IPV4 name servers
        if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
        {
          SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
          Log.Info("DNS Server: " + dnsServer);
          hasDnsServer = true;
        }
      }

      if (hasDnsServer)
      {
        var isCustomDnsRewrite = false;
        foreach (var searchDomainEntry in _vpnDeployment.SearchDomains ?? new List<string>())
        {
          var searchDomain = searchDomainEntry;
          // Entries starting with "dns.server." name a server and a domain. Without a ':', the
          // server ends at the fourth dot after the prefix: "dns.server.w.x.y.z.corp.lan" gives
          // server "w.x.y.z" and search domain "corp.lan".
          if (searchDomainEntry.StartsWith("dns.server."))
          {
            isCustomDnsRewrite = true;
            var searchDomainNameStartIdx = "dns.server.".Length;
            if (searchDomainEntry.IndexOf(':', searchDomainNameStartIdx) == -1)
            {
              var dotCount = 0;
              var searchDomainNameEndIdx = searchDomainNameStartIdx;
              while (dotCount < 4 &&
                     (searchDomainNameEndIdx = searchDomainEntry.IndexOf('.', searchDomainNameEndIdx + 1)) != -1)
              {
                ++dotCount;
              }

              searchDomain = searchDomainEntry.Substring(searchDomainNameEndIdx + 1);
              Log.Info("DNS Server: " + searchDomainEntry.Substring(searchDomainNameStartIdx, searchDomainNameEndIdx - searchDomainNameStartIdx) +
                       " will be used for DNS Search Domain: " + searchDomain);
            }
            else
            {
              // With a ':', the server ends at the first dot after the prefix:
              // "dns.server.a::1.corp.lan" gives server "a::1" and search domain "corp.lan".
              var idx = searchDomainEntry.IndexOf('.', searchDomainNameStartIdx);
              if (idx != -1)
              {
                searchDomain = searchDomainEntry.Substring(idx + 1);
                Log.Info("DNS Server: " + searchDomainEntry.Substring(searchDomainNameStartIdx, idx - searchDomainNameStartIdx) +
                         " will be used for DNS Search Domain: " + searchDomain);
              }
              else
              {
                // An entry with no dot after the prefix becomes empty, so no search domain is
                // added for it.
                searchDomain = string.Empty;
                Log.Warn("Invalid DNS Search Domain: " + searchDomainEntry);
              }
            }
          }

          if (searchDomain != string.Empty)
          {
            SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, searchDomain);
            Log.Info("DNS domain: " + searchDomain);
          }
        }

        string dnsServers = string.Join(",", _vpnDeployment.DnsServers ?? new List<string>());
        string searchDomains = string.Join(",", _vpnDeployment.SearchDomains ?? new List<string>());

        // The rewriter is set up only when at least one "dns.server." entry was seen, and it gets
        // the full comma-joined lists, including IPv6 servers and entries with the prefix still in
        // place.
        if (isCustomDnsRewrite)
          SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServers, searchDomains);
      }
    }

    /// <summary>
    /// A site already registered (ProxySiteId not -1) first has its gateway removed and its tunnel
    /// closed. The counter is raised before the thread starts, so Redeploy's wait loop sees the
    /// pending connection.
    /// </summary>
    public void ReconnectSite(VpnProxySite site)
    {
      if (!_keepConnecting)
        return;

      if (site.ProxySiteId != -1L)
      {
        SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
        Thread.Sleep(500);
        site.ProxySiteId = -1L;
        site.CloseTunnel(true);
        Log.Info("Reconnecting to Site: '" + site.Name + "'");
      }

      Interlocked.Increment(ref _connectingSites);
      var thread = new Thread(() =>
      {
        ConnectSite(site);
        Interlocked.Decrement(ref _connectingSites);
      })
      {
        IsBackground = true
      };
      thread.Start();
      Thread.Sleep(50);
    }

    /// <summary>
    /// Retries every two seconds until the site connects, until a client certificate, CA
    /// certificate or name error makes retrying pointless, or until Logout clears _keepConnecting.
    /// </summary>
    private void ConnectSite(VpnProxySite site)
    {
      if (_vpnDeployment == null)
      {
        Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
        return;
      }

      while (_keepConnecting)
      {
        var err = site.Connect(_p12, _ca);
        if (err == SslErrorCode.OK)
        {
          Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
          // The site handle comes back as the control callback parameter and the device handle as
          // the close callback parameter, letting the static callbacks find their targets.
          var siteHandle = GCHandle.Alloc(site);
          var deviceHandle = GCHandle.Alloc(this);
          site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
              _proxyPtr,
              site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "",
              site.TunnelContext,
              vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
              vpnCloseCallback, GCHandle.ToIntPtr(deviceHandle));
          Log.Info("Site '" + site.Name + "' registered in SdpProxy");
          lock (_vpnProxySites)
            _vpnProxySites[site.Name] = site;
          Log.Info("Registering routes for '" + site.Name + "'");
          foreach (var route in site.Routes)
          {
            var routeParts = route.Split('/');
            // A route whose address part contains ':' counts as IPv6 and is added only when the
            // site has Ip6. Any other route counts as IPv4 and needs Ip4. Excluded and dynamic
            // routes use the same test.
            if (routeParts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                routeParts[0].IndexOf(':') != -1 && site.Ip6 != null)
            {
              AddSiteRoute(site.ProxySiteId, route);
              Log.Debug("Site '" + site.Name + "' Static route: " + route);
            }
          }

          foreach (var excludedRoute in site.ExcludedRoutes)
          {
            var routeParts = excludedRoute.Split('/');
            if (routeParts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                routeParts[0].IndexOf(':') != -1 && site.Ip6 != null)
            {
              AddSiteExcludedRoute(site.ProxySiteId, excludedRoute);
              Log.Debug("Site '" + site.Name + "' Excluded route: " + excludedRoute);
            }
          }

          foreach (var dynamicRoute in site.DynamicRoutes)
          {
            var routeParts = dynamicRoute.Split('/');
            if (routeParts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                routeParts[0].IndexOf(':') != -1 && site.Ip6 != null)
            {
              // Dynamic routes are registered like static routes, through AddSiteRoute.
              AddSiteRoute(site.ProxySiteId, dynamicRoute);
              Log.Debug("Site '" + site.Name + "' Dynamic route: " + dynamicRoute);
            }
          }

          break;
        }

        if (err is SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR or SslErrorCode.ERR_CONNECT_CA_CERT_ERROR or SslErrorCode.ERR_CONNECT_NAME_ERROR)
        {
          Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
          break;
        }

        Thread.Sleep(2000);
      }
    }

    /// <summary>
    /// The route must have the form "address/prefix". The two parts go to the proxy separately, and
    /// a route without '/' throws when routeParts[1] is read.
    /// </summary>
    public void AddSiteRoute(long siteId, string route)
    {
      if (_proxyPtr == IntPtr.Zero)
        return;

      var routeParts = route.Split('/');
      Log.Debug($"Adding route {route} through site {siteId}");
      SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
    }

    public void AddSiteExcludedRoute(long siteId, string route)
    {
      if (_proxyPtr == IntPtr.Zero)
        return;

      var routeParts = route.Split('/');
      Log.Debug($"Adding Excluded route {route} through site {siteId}");
      SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
    }

    /// <summary>
    /// Uses the same "address/prefix" split as AddSiteRoute, removing the route from the given
    /// site's gateway.
    /// </summary>
    public void RemoveSiteRoute(long siteId, string route)
    {
      if (_proxyPtr == IntPtr.Zero)
        return;

      var routeParts = route.Split('/');
      Log.Debug($"Removing route {route} from site {siteId}");
      SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
    }

    /// <summary>
    /// _proxyRunning is true while sdp_proxy_run executes on this thread. The finalizer reads it to
    /// decide whether to stop and join the loop.
    /// </summary>
    private void SdpProxyLoop()
    {
      _proxyRunning = true;
      if (_proxyPtr != IntPtr.Zero)
      {
        if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
          throw new ApplicationException("SdpProxy Aborted!");
      }

      _proxyRunning = false;
    }
  }
}
