/*
 * Runs the sites on a ProxyVpnDevice. Device site-status and control-channel events are re-raised
 * as the driver's own events, and control messages go straight to the device.
 * SynchronizeSiteConfig deploys a changed, non-empty configuration as JSON on a pool thread and
 * undeploys an empty one. Deploy and Logout share one lock, so they never run on the device at the
 * same time.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Proxy
{
  /// <summary>
  /// The VPN driver of the Lite mode: the sites run in-process as proxy sites of a ProxyVpnDevice.
  /// </summary>
  public class ProxyVpnDriver : IVpnDriver
  {
    private readonly ProxyVpnDevice _device;
    private readonly object _deployLock = new object();
    private SiteConfig _siteConfig;
    private SiteConfig _deployedSiteConfig;

    public event OnSiteStatusChangedDelegate OnSiteStatusChanged;
    public event OnErrorDelegate OnError;
    public event OnConnectionChangedDelegate OnConnectionChanged;
    public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    public ProxyVpnDriver(ProxyVpnDevice device)
    {
      _device = device;
      // The lambdas read the driver's events at the moment the device raises, so subscribers added
      // later are reached too.
      _device.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
      _device.OnControlChannelMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
      _device.OnControlChannelErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public bool OutOfSync => _siteConfig != _deployedSiteConfig;

    public string DriverName => "VPN Proxy";

    public bool Connected => true;

    public void Connect()
    {
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
      _siteConfig = siteConfig;
      // Returns when this object is the one last deployed, so repeated calls with it deploy only
      // once.
      if (!OutOfSync)
        return;

      // Marked as deployed before the background deploy even starts.
      _deployedSiteConfig = siteConfig;
      if (siteConfig.Sites.Count == 0)
      {
        UnDeploy();
        // UnDeploy nulled both fields. Restoring them keeps the next call with this same empty
        // configuration from undeploying again.
        _siteConfig = _deployedSiteConfig = siteConfig;
        return;
      }

      // Deploying waits until a site is connected, so it runs beside the logic loop.
      var deploymentJson = Serializer.ToJson(siteConfig);
      Task.Run(() =>
      {
        lock (_deployLock)
          _device.Deploy(deploymentJson, siteConfig.ClientCertificateP12, siteConfig.CaCert);
      });
    }

    public void UnDeploy()
    {
      _siteConfig = null;
      _deployedSiteConfig = null;
      // From here on, any non-null configuration is out of sync and will deploy. The logout itself
      // runs later on a pool thread.
      Task.Run(() =>
      {
        lock (_deployLock)
          _device.Logout();
      });
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
    {
      _device.SendToServer(contract);
    }

    public void SetLogLevel(LogLevel logLevel)
    {
      // The argument is ignored.
      Log.Debug($"Proxy log level stays at '{Log.Level}'.");
    }

    public void EnableFIPSMode()
    {
      Log.Info("FIPS mode is not available in the proxy.");
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
    {
      Log.Debug($"{disconnectedSites.Count} gateways reported disconnected.");
    }

    public void Dispose()
    {
      UnDeploy();
    }
  }
}
