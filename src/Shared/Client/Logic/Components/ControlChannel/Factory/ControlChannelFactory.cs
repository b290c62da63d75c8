using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{

    /// <summary>
    /// Builds the JSON-RPC control channel for one site and gateway, and keeps the receiver and
    /// status provider of the last channel it built.
    /// </summary>
    public class ControlChannelFactory : IControlChannelFactory
    {
        /// <summary>
        ///   Version of the incoming API, to warn the controller in case of downgrade.
        /// </summary>
        private readonly int _apiVersion;
        /// <summary>
        ///   Factory to create a client communication with the daemon according to mode.
        /// </summary>
        private readonly ITextMessageCommunicationFactory _communicationFactory;
        /// <summary>
        ///   Consumes all remedy actions to the controller to the current UI and users.
        /// </summary>
        private readonly IRemedyConsumer _remedyConsumer;
        /// <summary>
        ///   Used to subscribe to revoked gateways via control channel request.
        /// </summary>
        private readonly ISiteStatusProvider _statusProvider;
        /// <summary>
        ///   Provides the tokens to the control channel receiver.
        /// </summary>
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        ///   Base name of the controlling client
        /// </summary>
        private readonly string _siteName;
        /// <summary>
        ///   Gateway ID of the controlling client
        /// </summary>
        private readonly string _gatewayName;
        /// <summary>
        ///   Base name of the controlling client
        /// </summary>
        private readonly string _debugName;
        /// <summary>
        ///   Url for the control channel.
        /// </summary>
        public Uri ControlChannelUrl { get; }

        /// <summary>
        /// Stores logic for receiving messages from the control channel (Remedies, revocation, errors, etc)
        /// </summary>
        private ControlChannelReceiver _controlChannelReceiver;
        private ControlChannelStatusProvider _controlChannelStatusProvider;

        public ControlChannelFactory(
            int apiVersion,
            string siteName,
            string gatewayName,
            string debugName,
            ITextMessageCommunicationFactory communicationFactory,
            IRemedyConsumer remedyConsumer,
            ISiteStatusProvider statusProvider,
            ITokenProvider tokenProvider,
            Uri controlChannelUrl)
        {
            _apiVersion = apiVersion;
            _communicationFactory = communicationFactory;
            _remedyConsumer = remedyConsumer;
            _statusProvider = statusProvider;
            _tokenProvider = tokenProvider;
            _siteName = siteName;
            _gatewayName = gatewayName;
            _debugName = debugName;
            ControlChannelUrl = controlChannelUrl;
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            Log.Debug(_debugName.CreateCallerLog($"Create control channel on '{ControlChannelUrl}'"));
            // Each call replaces the stored receiver and status provider. CleanUp disposes only
            // the ones from the latest call.
            _controlChannelReceiver = new ControlChannelReceiver(_gatewayName, _remedyConsumer, _tokenProvider);
            var clientControlChannelRpcService = new ControlChannelClientRpcService(_controlChannelReceiver);

            // The site name is used as the communication ID here and as the site ID in the status
            // provider. This call can throw, for example an IOException from
            // VpnDriverTextCommunicationFactory when the driver is not connected.
            var simpleCommunication = _communicationFactory.CreateTextMessageCommunication(_siteName).AsStream("ControlChannelRpc");
            // The same stream serves for reading and writing, and each JSON-RPC message is one
            // newline-terminated line.
            var jsonRpc = new JsonRpc(new NewLineDelimitedMessageHandler(simpleCommunication, simpleCommunication, new JsonMessageFormatter()), clientControlChannelRpcService);
            var controlChannelClient = new ControlChannelClient(jsonRpc, _controlChannelReceiver, _apiVersion, _debugName);
            // Listening starts only after ControlChannelClient wraps jsonRpc, so no message is
            // read before the client exists.
            jsonRpc.StartListening();

            // The status provider listens for closure on the client returned from this call.
            _controlChannelStatusProvider = new ControlChannelStatusProvider(_siteName, _gatewayName, _debugName, gatewayLogic, controlChannelClient, _statusProvider);
            return controlChannelClient;
        }

        /// <summary>
        /// Must follow CreateControlChannelClient, because both fields are null until it has run.
        /// </summary>
        public void CleanUp()
        {
            _controlChannelReceiver.Dispose();
            _controlChannelStatusProvider.Dispose();
        }
    }
}
