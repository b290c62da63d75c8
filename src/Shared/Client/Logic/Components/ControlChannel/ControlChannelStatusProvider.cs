/*
 * Connects one site's gateway logic to VPN daemon connection events and to the closing of its
 * control channel. When the site disconnects, the gateway is forced to reconnect. When the site
 * reconnects, the gateway's timeout behavior is set to Inactive. When the channel closes, the
 * gateway timeout is adjusted and the gateway may be reported as disconnected, depending on the
 * reason. Site events for other site ids are ignored. Dispose removes all three subscriptions.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelStatusProvider : IDisposable
    {
        private readonly IGatewayLogic _gatewayLogic;
        private readonly IControlChannelEvents _controlChannelEvents;
        private readonly string _siteId;
        private readonly string _gatewayId;
        private readonly string _debugName;
        private readonly ISiteStatusProvider _siteStatusProvider;
        /// <summary>
        /// Buffer added to the gateway timeout after an internal server error or a normal client
        /// disconnect.
        /// </summary>
        private const int TimeoutOnError = 30;

        public ControlChannelStatusProvider(string siteId, string gatewayId, string debugName, IGatewayLogic gatewayLogic, IControlChannelEvents controlChannelEvents, ISiteStatusProvider siteStatusProvider)
        {
            _siteId = siteId;
            _gatewayId = gatewayId;
            _debugName = debugName;
            _gatewayLogic = gatewayLogic;
            _controlChannelEvents = controlChannelEvents;
            _siteStatusProvider = siteStatusProvider;
            _siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
            _siteStatusProvider.OnVpndConnected += HandleSiteConnected;
            controlChannelEvents.OnControlChannelClosed += HandleControlChannelDisconnected;
        }

        public void Dispose()
        {
            _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
            _siteStatusProvider.OnVpndConnected -= HandleSiteConnected;
            _controlChannelEvents.OnControlChannelClosed -= HandleControlChannelDisconnected;
        }

        private void HandleSiteDisconnected(string siteId)
        {
            // The status provider reports events for every site, so events for other ids are
            // filtered out here.
            if (_siteId != siteId)
                return;
            Log.Info(_debugName.CreateCallerLog("Site connection lost"));
            _gatewayLogic.ForceReconnect();
        }

        private void HandleSiteConnected(string siteId)
        {
            if (_siteId != siteId)
                return;
            Log.Info(_debugName.CreateCallerLog("Site connection recovered."));
            _gatewayLogic.ChangeTimeoutBehavior(Timeout.Behavior.Inactive);
        }

        private void HandleControlChannelDisconnected(DisconnectReason reason)
        {
            // These three checks are independent. InternalServerError adds the buffer and reports
            // the gateway as disconnected. ApiIncompatible sets ForceNeverTimeout and reports the
            // gateway as disconnected. NormalClientDisconnect only adds the buffer. Any other
            // reason changes nothing.
            if (reason == DisconnectReason.InternalServerError || reason == DisconnectReason.NormalClientDisconnect)
            {
                _gatewayLogic.AddTimeoutBuffer(TimeoutOnError);
            }

            if (reason == DisconnectReason.ApiIncompatible)
            {
                _gatewayLogic.ChangeTimeoutBehavior(Timeout.Behavior.ForceNeverTimeout);
            }

            if (reason == DisconnectReason.ApiIncompatible || reason == DisconnectReason.InternalServerError)
            {
                // The report uses the site id and gateway id that this instance was built with.
                _siteStatusProvider.AddDisconnectedSites(new DisconnectedGateway(_siteId, _gatewayId));
            }
        }
    }
}
