/*
 * A test fixture that builds an ActionCenter over a user-approved setup with a stored profile. It
 * links the outgoing Empower contract logic to an in-memory JSON-RPC pair, whose UI end registers
 * SetModel so each setModel replaces Model. Tests request actions on ActionCenter and then poll
 * WaitForModel. Dispose stops the logic, then both RPC ends, then removes the temp folder.
 */
using System;
using System.IO;
using System.Reflection;
using Nerdbank.Streams;
using Newtonsoft.Json.Linq;
using Security.Tests.EndToEnd;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using StreamJsonRpc;

namespace Security.Tests.Ui
{
    /// <summary>
    /// The Empower side of the UI link as EmpowerLiveApp joins it (EmpowerActionCenter over an ActionCenter, the outgoing
    /// contract logic sending setModel over JSON-RPC), with an approved setup whose profile is stored in a temp folder.
    /// Model is the last setModel the UI side received.
    /// </summary>
    public sealed class EmpowerModel : IDisposable
    {
        /// <summary>
        /// A GUID per instance keeps parallel tests from sharing settings or secure storage.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "security-ui-" + Guid.NewGuid().ToString("N"));
        private readonly JsonRpc _programRpc;
        private readonly JsonRpc _uiRpc;
        private readonly EmpowerOutgoingContractLogic _outgoing;

        public ActionCenter ActionCenter { get; }
        public EmpowerActionCenter Empower { get; }
        public JObject Model { get; private set; } = new JObject();

        public EmpowerModel()
        {
            var setup = new Setup(new FileSettingsManager(_folder), new FileSecureStorage(_folder));
            // Approval plus a stored profile lets the login view test expect setup.isCreated to be
            // true.
            setup.AcceptUserApproval();
            setup.StoreProfile("office", new ControllerUrl(new Uri("https://127.0.0.1:8443")),
                new CredentialProvider("local", "Local", false, new Credentials()), null);
            ActionCenter = new ActionCenter(new OpenUrlShortcutHandler(), ClientType.Full)
            {
                AppSettings = new AppSettings(setup) { ClientType = ClientType.Full }
            };
            Empower = new EmpowerActionCenter(ActionCenter);

            // Whatever one end writes, the other end reads. The program end sends and the UI end
            // receives.
            var (program, ui) = FullDuplexStream.CreatePair();
            _programRpc = new JsonRpc(program);
            _uiRpc = new JsonRpc(ui);
            // SetModel is private, so it is looked up with NonPublic | Instance. Single-object
            // deserialization passes the whole params object as one JObject.
            _uiRpc.AddLocalRpcMethod(typeof(EmpowerModel).GetMethod(nameof(SetModel), BindingFlags.NonPublic | BindingFlags.Instance), this,
                new JsonRpcMethodAttribute("setModel") { UseSingleObjectParameterDeserialization = true });
            // Both ends listen before the outgoing logic is created and can start sending
            // setModel.
            _programRpc.StartListening();
            _uiRpc.StartListening();
            _outgoing = new EmpowerOutgoingContractLogic(Empower, new EmpowerContractSender(_programRpc));
        }

        /// <summary>
        /// Called from the RPC side. The whole model is replaced, and WaitForModel reads it from
        /// the test thread.
        /// </summary>
        private void SetModel(JObject model)
        {
            Model = model;
        }

        public JObject WaitForModel(Func<JObject, bool> condition)
        {
            // Re-evaluates the condition against the latest Model until it holds or the limit
            // passes.
            TestClient.WaitFor(() => condition(Model), 60);
            return Model;
        }

        public void Dispose()
        {
            // The outgoing logic is disposed before the RPC connection it sends through.
            _outgoing.Dispose();
            Empower.Dispose();
            _programRpc.Dispose();
            _uiRpc.Dispose();
            // IO errors while deleting the folder are ignored, so cleanup never fails a test.
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
