/*
 * A blocking JSON-RPC client for the VPN driver daemon, with newline-delimited JSON messages over
 * a stream from the factory. Connect opens the link and checks the API version before publishing
 * it. Request and Notify use whichever link is current and turn lost-link errors into IOException.
 * The nested Receiver turns the daemon's notifications into this class's events. A lock orders
 * Connect against disconnect handling, so a stale link never clears a newer one.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens.Contracts;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// True asks to pause, false to resume.
    /// </summary>
    public delegate void OnPauseOrResumeReceivedDelegate(bool pause);

    /// <summary>
    /// The JSON-RPC link to the VPN driver daemon: requests to it, and the notifications it sends as events.
    /// </summary>
    public class VpnDriverCommunication : IDisposable
    {
        /// <summary>
        /// The daemon must answer the version call with exactly this value.
        /// </summary>
        public const int ApiVersion = 1;

        private readonly ITextCommunicationFactory _communicationFactory;
        /// <summary>
        /// Serializes Connect against HandleDisconnected when the current link is replaced or
        /// cleared.
        /// </summary>
        private readonly object _connectLock = new object();
        private JsonRpc _rpc;

        public event OnPauseOrResumeReceivedDelegate OnPauseOrResumeReceived;
        public event OnCommunicationStatusChangedDelegate OnStatusChanged;
        public event OnSiteStatusChangedDelegate OnSiteStatusReceived;
        public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public event OnErrorDelegate OnErrorReceived;

        /// <summary>
        /// _rpc is set only after the version check passes, so a half-set-up link never counts as
        /// connected.
        /// </summary>
        public bool Connected => _rpc != null;

        public VpnDriverCommunication(ITextCommunicationFactory communicationFactory)
        {
            _communicationFactory = communicationFactory;
        }

        /// <summary>
        /// Connects to the daemon and checks that it speaks our version; throws IOException or ApiVersionIncompatibleException.
        /// </summary>
        public void Connect()
        {
            lock (_connectLock)
            {
                // A second Connect while connected returns without raising OnStatusChanged.
                if (_rpc != null)
                {
                    return;
                }

                var stream = _communicationFactory.Create().AsStream("VpnDriverRpc");
                var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()), new Receiver(this));
                // Listening must start before the version call, because the reply arrives through
                // the listener.
                rpc.StartListening();

                VersionContract version;
                try
                {
                    version = rpc.InvokeWithParameterObjectAsync<VersionContract>("version", new VersionContract { Version = ApiVersion })
                        .GetAwaiter().GetResult();
                }
                catch (Exception e) when (!(e is IOException))
                {
                    rpc.Dispose();
                    throw new IOException(e.Message, e);
                }

                // A null reply also fails. For example, a daemon answering 2 gives "VPN driver
                // version '2' is not '1'."
                if (version?.Version != ApiVersion)
                {
                    rpc.Dispose();
                    throw new ApiVersionIncompatibleException($"VPN driver version '{version?.Version}' is not '{ApiVersion}'.", null);
                }

                Log.Info("Connected to the VPN driver.");
                // The handler captures this link, so a disconnect from an older link can be
                // recognized and ignored.
                rpc.Disconnected += (sender, e) => HandleDisconnected(rpc, e.Description);
                _rpc = rpc;
            }
            // Raised outside the lock, only after a new link was published.
            OnStatusChanged?.Invoke(VpnDriverCommunicationStatus.Connected);
        }

        public bool Request(string method, object parameters = null)
        {
            // The link is read once, so a disconnect during the call cannot swap it out under the
            // call.
            var rpc = _rpc ?? throw new IOException("VPN driver is not connected.");
            try
            {
                // With no parameters the method is called without arguments; otherwise the
                // object's properties are sent as named parameters. The call blocks for the
                // daemon's bool reply.
                return parameters == null
                    ? rpc.InvokeAsync<bool>(method).GetAwaiter().GetResult()
                    : rpc.InvokeWithParameterObjectAsync<bool>(method, parameters).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is ConnectionLostException || e is ObjectDisposedException)
            {
                throw new IOException(e.Message, e);
            }
        }

        public void Notify(string method, object parameters)
        {
            var rpc = _rpc ?? throw new IOException("VPN driver is not connected.");
            try
            {
                rpc.NotifyWithParameterObjectAsync(method, parameters).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is ConnectionLostException || e is ObjectDisposedException)
            {
                throw new IOException(e.Message, e);
            }
        }

        public void Dispose()
        {
            // The field is cleared before disposing, so Connected reads false at once. A
            // Disconnected raised for this link then finds it no longer current.
            var rpc = _rpc;
            _rpc = null;
            rpc?.Dispose();
        }

        private void HandleDisconnected(JsonRpc rpc, string reason)
        {
            lock (_connectLock)
            {
                // Ignores the disconnect of a link that has already been replaced or cleared.
                if (_rpc != rpc)
                {
                    return;
                }
                _rpc = null;
            }
            // Logging, disposing and the status event happen outside the lock.
            Log.Warn($"Connection to the VPN driver lost. {reason}");
            rpc.Dispose();
            OnStatusChanged?.Invoke(VpnDriverCommunicationStatus.Disconnected);
        }

        /// <summary>
        /// The notifications the daemon sends.
        /// </summary>
        internal sealed class Receiver
        {
            private readonly VpnDriverCommunication _communication;

            public Receiver(VpnDriverCommunication communication)
            {
                _communication = communication;
            }

            [JsonRpcMethod("status")]
            public void Status(JToken status)
            {
                // A missing "sites" entry gives an empty site set. Missing "ip4" or "ip6" entries
                // pass as null.
                var sites = status["sites"]?.ToObject<System.Collections.Generic.Dictionary<string, SiteStatus>>();
                _communication.OnSiteStatusReceived?.Invoke(new Sites.Types.Sites(sites ?? new System.Collections.Generic.Dictionary<string, SiteStatus>()),
                    (string) status["ip4"], (string) status["ip6"]);
            }

            [JsonRpcMethod("control-channel")]
            public void ControlChannel(JToken message)
            {
                // The message is passed on as a JSON token, not as text.
                _communication.OnControlChannelMessageReceived?.Invoke((string) message["site-id"], message["message"]);
            }

            [JsonRpcMethod("control-channel-error")]
            public void ControlChannelError(JToken error)
            {
                _communication.OnControlChannelErrorReceived?.Invoke((string) error["site-id"]);
            }

            [JsonRpcMethod("error")]
            public void Error(JToken error)
            {
                // The numeric code is cast straight to VpnDriverError.
                _communication.OnErrorReceived?.Invoke((VpnDriverError) (int) error["code"], (string) error["message"]);
            }

            [JsonRpcMethod("pause")]
            public void Pause()
            {
                _communication.OnPauseOrResumeReceived?.Invoke(true);
            }

            [JsonRpcMethod("resume")]
            public void Resume()
            {
                _communication.OnPauseOrResumeReceived?.Invoke(false);
            }
        }
    }
}
