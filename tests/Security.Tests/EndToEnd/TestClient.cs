/*
 * Test harness that starts the hosts from stubs/Hosts/hosts.json and the program in a per-instance
 * temporary folder, runs the program on a background thread, and talks to it over the UI websocket
 * and the configurator TCP port. TestClient creates the hosts first because the program options
 * take DriverPort from them, and Dispose tears down the UI link, program, hosts and folder in that
 * order. UiConnection keeps the latest model pushed by setModel and matches responses to pending
 * calls by id. Test parallelization is turned off for the whole assembly, so clients never run
 * side by side.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Hosts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.App;
using Program = Shared.Client.App.Program;
using StreamJsonRpc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests.EndToEnd
{
    /// <summary>
    /// The stand-ins of stubs/Hosts and the program, joined as Main joins them, on free loopback ports.
    /// </summary>
    public sealed class TestClient : IDisposable
    {
        /// <summary>
        /// A fresh folder per instance keeps each client's data and hosts state apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Thread _programThread;
        /// <summary>
        /// Whichever of service or app was created; cleared in Dispose after it is disposed.
        /// </summary>
        private IDisposable _program;

        public StandIns Hosts { get; }
        public ProgramOptions Options { get; }
        public UiConnection Ui { get; private set; }

        public TestClient(string mode = "client")
        {
            // The hosts keep their state under the instance folder, so it is removed with it.
            Hosts = StandIns.Start(Path.Combine(RepositoryRoot(), "stubs", "Hosts", "hosts.json"), Path.Combine(_folder, "state"), true);
            Options = new ProgramOptions
            {
                Mode = mode,
                DataFolder = Path.Combine(_folder, "data"),
                UiPort = FreePort(),
                ConfigPort = FreePort(),
                DriverPort = Hosts.DriverPort
            };
            // "service" and "plap" run the service host; every other mode runs the app.
            if (mode == "service" || mode == "plap")
            {
                var service = Program.CreateService(Options);
                _program = service;
                _programThread = new Thread(() => service.StartService(true)) { IsBackground = true };
            }
            else
            {
                var app = Program.CreateApp(Options);
                _program = app;
                _programThread = new Thread(app.RunUntilExit) { IsBackground = true };
            }
            // Both threads are background threads, so a program that never returns cannot keep the
            // test process alive.
            _programThread.Start();
        }

        public string ProfileUrl(string provider) => Hosts.ProfileUrls[provider];

        /// <summary>
        /// True once the program's run method has returned.
        /// </summary>
        public bool Exited => !_programThread.IsAlive;

        /// <summary>Opens the main UI connection and asks for the state without auto sign-in.</summary>
        public UiConnection ConnectUi(bool autoLogin = false)
        {
            // Each call replaces Ui with a new connection; "ready" asks the program for its state.
            Ui = new UiConnection(Options.UiPort);
            Ui.Call("ready", new { autoLogin });
            return Ui;
        }

        /// <summary>Approves, adds the provider's profile and waits for its login view.</summary>
        public JObject SetUp(string provider, string loginType)
        {
            ConnectUi();
            Ui.Call("verifyUserApproval");
            Ui.Call("setProvidedUrl", new { url = ProfileUrl(provider) });
            // Returns once the model shows the requested login type for the added profile.
            return Ui.WaitForModel(model => LoginType(model) == loginType);
        }

        public JObject SignIn(string provider, string username, string password, bool rememberMe = false)
        {
            SetUp(provider, "credentials");
            Ui.Call("loginCredentials", new { username, password, rememberMe });
            // Returns the first model in the connected view.
            return Ui.WaitForModel(model => (string) model["view"] == "connected");
        }

        /// <summary>A configurator connection: newline-delimited JSON-RPC over TCP.</summary>
        public JsonRpc ConnectConfigurator()
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, Options.ConfigPort);
            var stream = tcp.GetStream();
            // Messages are framed one per line and encoded by JsonMessageFormatter.
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
            rpc.StartListening();
            return rpc;
        }

        public static string LoginType(JObject model) => (string) model.SelectToken("viewData.login.type");

        public static JObject UserAction(JObject model, string type) =>
            model.SelectToken("viewData.userActions")?.Children<JObject>().FirstOrDefault(action => (string) action["type"] == type);

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is checked before the deadline, so a timeout fails the current
                // test with this message.
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for a condition.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // The UI link closes first, then the program, then the hosts it talks to.
            Ui?.Dispose();
            _program?.Dispose();
            _program = null;
            Hosts.Dispose();
            try
            {
                // An IOException is ignored, leaving the folder behind instead of failing the
                // test.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick a free port, which is read and then
            // released for the program to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string RepositoryRoot()
        {
            var folder = AppContext.BaseDirectory;
            // Walks up from the test output directory until a folder contains
            // stubs/Hosts/hosts.json.
            while (!File.Exists(Path.Combine(folder, "stubs", "Hosts", "hosts.json")))
            {
                // At the filesystem root GetDirectoryName returns null, so the search ends with
                // DirectoryNotFoundException.
                folder = Path.GetDirectoryName(folder) ?? throw new DirectoryNotFoundException("stubs/Hosts/hosts.json");
            }
            return folder;
        }
    }

    /// <summary>
    /// The UI side of the UI link: one JSON-RPC message per websocket text frame.
    /// </summary>
    public sealed class UiConnection : IDisposable
    {
        /// <summary>
        /// Not readonly: a failed connect replaces the socket with a new one.
        /// </summary>
        private ClientWebSocket _socket = new ClientWebSocket();
        /// <summary>
        /// Pending calls keyed by request id, removed by the receive loop when their response
        /// arrives.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _calls = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        /// <summary>
        /// ClientWebSocket allows only one send in progress at a time, so sends from different
        /// threads are serialized.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);
        private int _nextId;

        /// <summary>
        /// Replaced whole by each setModel message; starts empty until the first one arrives.
        /// </summary>
        public JObject Model { get; private set; } = new JObject();

        public UiConnection(int port)
        {
            // Retries the connection for up to 30 seconds while the program starts listening.
            var end = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
                    break;
                }
                catch (AggregateException) when (DateTime.UtcNow < end)
                {
                    Thread.Sleep(200);
                    // A ClientWebSocket can be connected only once, so each retry needs a new
                    // instance.
                    _socket = new ClientWebSocket();
                }
            }
            // The receive loop runs unobserved; it ends when the socket closes or a receive fails.
            Task.Run(ReceiveLoop);
        }

        /// <summary>Calls a UI method; returns its result, or throws RemoteInvocationException with the error code.</summary>
        public JToken Call(string method, object parameters = null)
        {
            // Ids start at 1 and stay unique across threads.
            var id = Interlocked.Increment(ref _nextId);
            var response = new TaskCompletionSource<JObject>();
            // Registered before sending so a fast response finds its pending entry.
            _calls[id] = response;
            // Parameters default to an empty object, so every request carries params.
            Send(JsonConvert.SerializeObject(new { jsonrpc = "2.0", id, method, @params = parameters ?? new { } }));
            // Waits at most 60 seconds for the response before failing the test.
            Assert.True(response.Task.Wait(TimeSpan.FromSeconds(60)), $"No answer to '{method}'.");
            var error = response.Task.Result["error"];
            if (error != null)
            {
                // The error's code becomes ErrorCode on the exception, which ErrorCode reads.
                throw new RemoteInvocationException((string) error["message"], (int) error["code"], (object) null);
            }
            return response.Task.Result["result"];
        }

        public int ErrorCode(string method, object parameters = null)
        {
            return Assert.Throws<RemoteInvocationException>(() => Call(method, parameters)).ErrorCode;
        }

        public JObject WaitForModel(Func<JObject, bool> condition, int seconds = 60)
        {
            // The condition is re-evaluated on each poll against the latest pushed model.
            TestClient.WaitFor(() => condition(Model), seconds);
            return Model;
        }

        public void Dispose()
        {
            _socket.Abort();
            _socket.Dispose();
        }

        private void Send(string text)
        {
            _sendLock.Wait();
            try
            {
                _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveLoop()
        {
            // Frames are 64 KiB at most; longer messages are assembled from several frames in
            // message.
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            while (_socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try
                {
                    // Any receive failure, including disposal, ends the loop quietly.
                    result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                }
                catch (Exception)
                {
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                // Cleared after each complete message so the next one starts empty.
                message.SetLength(0);
                if ((string) json["method"] == "setModel")
                {
                    Model = (JObject) json["params"];
                }
                else if (json["id"] != null && _calls.TryRemove((int) json["id"], out var call))
                {
                    call.SetResult(json);
                }
            }
        }
    }
}
