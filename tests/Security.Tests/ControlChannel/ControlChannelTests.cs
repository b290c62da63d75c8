/*
 * These tests check the gateway logic and the control channel client against a fake gateway.
 * HoldingGateway gives each client a JsonRpc end that is joined over an in-memory full-duplex pipe
 * to a gateway-side JsonRpc. That gateway side sends "login" and "update-tokens" calls to one
 * shared HeldRequests. HeldRequests counts every such call and never answers it. A test can
 * therefore check whether any request was sent at all, or that the client gives up on a request
 * nobody answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nerdbank.Streams;
using Newtonsoft.Json.Linq;
using Security.Tests.EndToEnd;
using Shared.Client;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Communication;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests.ControlChannel
{
    /// <summary>The gateway logic and its control channel client, with a gateway on an in-memory stream that holds
    /// every login and update-tokens request until the client cancels it.</summary>
    public class ControlChannelTests
    {
        [Fact]
        public void NoLoginIsSentAndTheGatewayIsNotConnectedWithoutAClaimsToken()
        {
            using var gateway = new HoldingGateway();
            // Only authorization data with empty lists is set here; no claims token is given to
            // the provider.
            var tokens = new TokenProvider
            {
                AuthorizationData = new AuthorizationData(new List<EntitlementToken>(), new List<SiteEntitlements>(),
                    new List<RingfenceRuleContract>(), false, null, null)
            };
            // The fake gateway is passed in two of its roles, and its UntrustedClaimsToken is
            // null.
            var logic = new GatewayLogic("office", "office-gw1", "office-gw1", gateway, tokens, gateway,
                new ClientAppSource("office"), TimeoutSettings.CreateBackoffTimeout());

            // Process is called at seconds 0, 10 and 20, three ticks that could each try to
            // connect.
            for (var second = 0; second <= 20; second += 10)
            {
                logic.Process(second);
            }

            Assert.False(logic.IsConnected);
            // A count of zero shows that no login or update-tokens call ever reached the held
            // handler.
            Assert.Equal(0, gateway.Requests);
        }

        [Fact]
        public void ARequestTheGatewayHoldsIsCanceledAtTheRpcTimeout()
        {
            using var gateway = new HoldingGateway();
            // Null arguments are enough, because HoldingGateway ignores the gateway logic and the
            // held handler never reads the request.
            var handler = gateway.CreateControlChannelClient(null).BeginUpdateTokens(null, null, null);

            // The wait allows 15 seconds of slack beyond the RPC timeout; with a 30 second timeout
            // it waits up to 45 seconds.
            TestClient.WaitFor(handler.ResultCollected, (int) CommunicationHelper.RpcTimeout.TotalSeconds + 15);
            // The gateway never answers, so the only way the result can arrive is the client's own
            // timeout, which surfaces here as an IOException.
            Assert.Throws<IOException>(() => handler.GetResult());
        }

        private sealed class HoldingGateway : IControlChannelFactory, IUntrustedClaimsTokenConsumer, IControlChannelAppUpdate, IDisposable
        {
            /// <summary>
            /// Both JsonRpc ends of every link made so far, disposed together.
            /// </summary>
            private readonly List<IDisposable> _links = new List<IDisposable>();
            private readonly HeldRequests _held = new HeldRequests();

            public int Requests => _held.Count;
            /// <summary>
            /// The channel itself is built in memory by CreateControlChannelClient.
            /// </summary>
            public Uri ControlChannelUrl => new Uri("tcp://127.0.0.1:1");
            public UntrustedClaimsToken UntrustedClaimsToken => null;

            /// <summary>
            /// Empty accessors keep no handlers, so these events are never raised.
            /// </summary>
            public event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated { add { } remove { } }
            public event AppUpdateDelegate OnAppUpdate { add { } remove { } }

            public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
            {
                // Bytes written to one stream of the pair are read from the other.
                var (clientSide, gatewaySide) = FullDuplexStream.CreatePair();
                // Every link targets the same HeldRequests, so Requests counts calls across all
                // clients made by this gateway.
                var gateway = new JsonRpc(new NewLineDelimitedMessageHandler(gatewaySide, gatewaySide, new JsonMessageFormatter()), _held);
                gateway.StartListening();
                var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(clientSide, clientSide, new JsonMessageFormatter()));
                rpc.StartListening();
                _links.Add(gateway);
                _links.Add(rpc);
                // The client receives only its own end of the pipe, passed with the values 1 and
                // "office-gw1" as they stand.
                return new ControlChannelClient(rpc, this, 1, "office-gw1");
            }

            public void CleanUp()
            {
            }

            public void Dispose()
            {
                _links.ForEach(link => link.Dispose());
            }
        }

        private sealed class HeldRequests
        {
            /// <summary>
            /// The count is changed with Interlocked because RPC calls may be dispatched on
            /// different threads.
            /// </summary>
            private int _count;

            public int Count => _count;

            /// <summary>
            /// UseSingleObjectParameterDeserialization delivers the whole params object as one
            /// JObject.
            /// </summary>
            [JsonRpcMethod("login", UseSingleObjectParameterDeserialization = true)]
            public Task<bool> Login(JObject request, CancellationToken cancellation) => Hold(cancellation);

            [JsonRpcMethod("update-tokens", UseSingleObjectParameterDeserialization = true)]
            public Task<bool> UpdateTokens(JObject request, CancellationToken cancellation) => Hold(cancellation);

            private async Task<bool> Hold(CancellationToken cancellation)
            {
                Interlocked.Increment(ref _count);
                // An infinite delay ends only through cancellation, which throws, so the return
                // below is never reached.
                await Task.Delay(System.Threading.Timeout.Infinite, cancellation);
                return true;
            }
        }
    }
}
