/*
 * Checks the client's JSON-RPC link to the VPN driver over loopback TCP. The first test serves one
 * connection whose only handler reports a version one above the client's ApiVersion, and expects
 * Connect to refuse it and stay disconnected. The second builds the driver through LogicFactory's
 * private factory method against a test daemon, and checks that the daemon's pause and resume
 * reach the platform tools' Pause setter.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Hosts;
using Newtonsoft.Json.Linq;
using Security.Tests.EndToEnd;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests.VpnDriver
{
    public class VpnDriverLinkTests
    {
        [Fact]
        public async Task ADriverOfAnotherVersionIsRefused()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = Task.Run(() =>
            {
                var stream = listener.AcceptTcpClient().GetStream();
                // The one network stream serves as both reader and writer, and each message is a
                // single newline-delimited JSON line.
                var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()), new OtherVersionDriver());
                rpc.StartListening();
                return rpc;
            });
            var communication = new VpnDriverCommunication(new TcpTextCommunicationFactory(((IPEndPoint) listener.LocalEndpoint).Port));

            Assert.Throws<ApiVersionIncompatibleException>(communication.Connect);
            Assert.False(communication.Connected);
            (await server).Dispose();
            listener.Stop();
        }

        [Fact]
        public void PauseAndResumeOfTheDriverReachThePlatformTools()
        {
            using var daemon = new VpnDriverDaemon(TestClient.FreePort());
            var tools = new RecordingPlatformTools();
            // The driver the public LogicFactory constructor builds over the daemon link, with the app's platform tools.
            var driver = (IVpnDriver) typeof(LogicFactory).GetMethod("CreateDefaultVpnDriver", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new TcpTextCommunicationFactory(daemon.Port), tools });
            using (driver)
            {
                driver.Connect();
                Assert.False(tools.Paused);

                Assert.True(daemon.Pause());
                // The pause reaches the tools asynchronously, so the test polls instead of
                // asserting at once.
                TestClient.WaitFor(() => tools.Paused == true);
                Assert.True(daemon.Resume());
                TestClient.WaitFor(() => tools.Paused == false);
            }
        }

        private sealed class OtherVersionDriver
        {
            [JsonRpcMethod("version")]
            public JObject Version(JToken parameters) => new JObject { ["version"] = VpnDriverCommunication.ApiVersion + 1 };
        }

        private sealed class RecordingPlatformTools : IPlatformTools
        {
            /// <summary>
            /// Nullable, so a value of null shows the setter has not been called yet.
            /// </summary>
            public bool? Paused { get; private set; }

            public bool ShouldIBeRunning => true;

            public bool Pause
            {
                set => Paused = value;
            }
        }
    }
}
