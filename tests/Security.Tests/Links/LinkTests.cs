/*
 * Tests the app's local links and the helpers under them. The UI link is driven as a websocket
 * client against a TestClient; the configurator link is driven as JSON-RPC through
 * WaitForConfigurator and Call. TextLineStreamToMessageCommunication is tested over a raw TCP
 * socket, and MessageQueue is tested for its blocking behaviour. The private helpers TryConnect,
 * Send and Receive wrap the asynchronous ClientWebSocket calls as blocking ones.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Security.Tests.EndToEnd;
using Security.Tests.Service;
using Shared.Base.Stream;
using Shared.Openssl;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests.Links
{
    /// <summary>
    /// The UI link (websocket to EmpowerRpcService) and the configurator link (JSON lines to the headless service).
    /// </summary>
    public class LinkTests
    {
        [Fact]
        public void UiLinkAnswersAFragmentedMultiLineCallAndClosesTheApp()
        {
            using var client = new TestClient();
            ClientWebSocket socket = null;
            // The UI port may not be listening yet when the app starts, so connecting is retried
            // until TryConnect returns a socket.
            TestClient.WaitFor(() => (socket = TryConnect(client.Options.UiPort)) != null);
            // The socket is assigned inside the lambda, so it is put under using only after the
            // wait has ended.
            using var _ = socket;

            // one JSON-RPC message in two masked frames, with a raw line break inside the JSON
            Send(socket, "{\"jsonrpc\":\"2.0\",\"id\":1,\n\"method\":\"ready\",", false);
            // Only this second frame ends the message, so the server must join both frames before
            // parsing.
            Send(socket, "\"params\":{\"autoLogin\":false}}", true);
            JObject answer = null, model = null;
            // The setModel notification and the answer to id 1 may come in either order. Messages
            // matching neither are ignored.
            while (answer == null || model == null)
            {
                var message = Receive(socket);
                if ((string) message["method"] == "setModel")
                {
                    model = (JObject) message["params"];
                }
                else if ((int?) message["id"] == 1)
                {
                    answer = message;
                }
            }
            Assert.Null(answer["error"]);
            Assert.Equal("setup", (string) model["view"]);

            // the server answers the close handshake, and losing the main UI connection quits the app
            socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None).Wait(TimeSpan.FromSeconds(30));
            // The state becomes Closed only once the server has sent its own close frame back.
            Assert.Equal(WebSocketState.Closed, socket.State);
            TestClient.WaitFor(() => client.Exited, 60);
        }

        [Fact]
        public void ConfiguratorLinkAnswersGetConfigOnEveryConnection()
        {
            using var client = new TestClient("service");
            // Two connections are made in turn; the second one checks that the service accepts
            // again after the first was disposed.
            for (var connection = 0; connection < 2; connection++)
            {
                using var configurator = client.WaitForConfigurator();
                var configs = configurator.Call("get-config")["configs"];
                Assert.Equal(new[] { "controllerurl", "identityprovider", "credentials", "authenticationcertificatepath" },
                    configs.Select(config => (string) config["type"]));
                // On a fresh service, the first entry reports that the controller URL is not
                // configured.
                Assert.Equal("Controller URL is not configured", (string) configs[0]["response"]);
                // The failed call faults the task, and Wait wraps that fault in an
                // AggregateException whose inner exception is StreamJsonRpc's method-not-found
                // error.
                var unknown = Assert.Throws<AggregateException>(() => configurator.InvokeAsync("no-such-method").Wait());
                Assert.IsType<RemoteMethodNotFoundException>(unknown.InnerException);
            }
        }

        [Fact]
        public void LineLinkKeepsACharacterSplitAcrossReadsAndFillsTheBufferWhereAsked()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            var server = Task.Run(() =>
            {
                using var socket = listener.AcceptSocket();
                listener.Stop();
                var bytes = Encoding.UTF8.GetBytes("{\"site\":\"Café\"}\n[1,2,3,4,5]\n");
                // The split falls just after 0xC3, the first of é's two UTF-8 bytes, so the first
                // send ends in the middle of a character.
                var split = Array.IndexOf(bytes, (byte) 0xC3) + 1;
                socket.Send(bytes, 0, split, SocketFlags.None);
                Thread.Sleep(100);
                socket.Send(bytes, split, bytes.Length - split, SocketFlags.None);
            });
            var communication = new SocketCommunication(new Uri($"http://127.0.0.1:{port}"), 10, "test");
            communication.Connect();
            var link = new TextLineStreamToMessageCommunication(communication);
            using var stream = link.AsStream();

            // The message is the first line with its line break removed, and é is decoded whole.
            Assert.Equal("{\"site\":\"Café\"}", link.ReadMessage());
            var buffer = Encoding.ASCII.GetBytes("########");
            // This read fills buffer[2..5] with "[1,2" and returns 4, although more bytes are
            // available. The bytes outside the requested range are left untouched.
            Assert.Equal(4, stream.Read(buffer, 2, 4));
            Assert.Equal("##[1,2##", Encoding.ASCII.GetString(buffer));
            // The remaining 8 bytes come through raw, including the trailing line break.
            Assert.Equal(8, stream.Read(buffer, 0, 8));
            Assert.Equal(",3,4,5]\n", Encoding.ASCII.GetString(buffer));
            server.Wait(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void MessageQueueWaitsOnceEmptiedUntilTheNextMessageOrRelease()
        {
            using var queue = new MessageQueue<string>();
            queue.Enqueue("first");
            Assert.Equal("first", queue.Dequeue());

            // After the queue has been emptied, Dequeue blocks, which the failed 300 ms wait
            // shows.
            var next = Task.Run(queue.Dequeue);
            Assert.False(next.Wait(TimeSpan.FromMilliseconds(300)));
            queue.Enqueue("second");
            Assert.Equal("second", next.Result);

            var released = Task.Run(queue.Dequeue);
            // Release wakes the blocked Dequeue, which then returns null instead of a message.
            queue.Release();
            Assert.Null(released.Result);
        }

        /// <summary>
        /// Returns a connected socket, or null when nothing accepts yet. A failed ConnectAsync
        /// surfaces from Wait as an AggregateException, and the unused socket is disposed.
        /// </summary>
        private static ClientWebSocket TryConnect(int port)
        {
            var socket = new ClientWebSocket();
            try
            {
                socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
                return socket;
            }
            catch (AggregateException)
            {
                socket.Dispose();
                return null;
            }
        }

        private static void Send(ClientWebSocket socket, string text, bool endOfMessage)
        {
            // Each call sends one frame; endOfMessage false leaves the message open for the next
            // frame.
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, endOfMessage, CancellationToken.None).Wait();
        }

        private static JObject Receive(ClientWebSocket socket)
        {
            // Frames are appended at count into one 1 MiB buffer until a frame marks the end of
            // the message.
            var buffer = new byte[1 << 20];
            var count = 0;
            WebSocketReceiveResult result;
            do
            {
                var receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                // Each frame is waited for up to 60 s, so a silent server fails the test instead
                // of hanging it.
                Assert.True(receive.Wait(TimeSpan.FromSeconds(60)), "No websocket frame.");
                result = receive.Result;
                count += result.Count;
            }
            while (!result.EndOfMessage);
            Assert.Equal(WebSocketMessageType.Text, result.MessageType);
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count));
        }
    }
}
