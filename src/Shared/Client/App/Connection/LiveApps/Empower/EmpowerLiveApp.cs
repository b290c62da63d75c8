/*
 * Wires up one UI connection. The communication's EmpowerRpc stream is framed as newline-delimited
 * JSON and served by an EmpowerRpcService, while the outgoing contract logic sends contracts back
 * through the same JsonRpc. Callers construct it, call Start to begin listening, block in
 * WaitDisconnect until the JsonRpc disconnects, and then Dispose it. The main-connection flag is
 * passed on to the RPC service.
 */
using System;
using System.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Base.Stream;
using StreamJsonRpc;
using Shared.Base.Stream.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerLiveApp : IDisposable
    {
        public bool IsMainConnection { get; }
        public object JsonRpcService { get; }
        
        private readonly StreamJsonRpc.JsonRpc _jsonRpc;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;
        private readonly EmpowerActionCenter _empowerActionCenter;

        /// <summary>
        /// Set by the JsonRpc Disconnected event; because it is an auto-reset event, each Set
        /// releases one waiter.
        /// </summary>
        private readonly AutoResetEvent _disconnectEvent = new AutoResetEvent(false);

        public EmpowerLiveApp(ITextMessageCommunication communication, IActionCenterConsumer actionCenter, bool isMainConnection)
        {
            IsMainConnection = isMainConnection;
            _empowerActionCenter = new EmpowerActionCenter(actionCenter);
            _incomingContractLogic = new EmpowerIncomingContractLogic(_empowerActionCenter);

            JsonRpcService = new  EmpowerRpcService(_empowerActionCenter, _incomingContractLogic, isMainConnection);
            
            var rpcStream = communication.AsStream("EmpowerRpc");
            var handler = new NewLineDelimitedMessageHandler(rpcStream, rpcStream, new JsonMessageFormatter());
            _jsonRpc = new StreamJsonRpc.JsonRpc(handler, JsonRpcService);
            // Subscribed before Start is called, so a disconnect occurring once listening begins
            // still reaches WaitDisconnect.
            _jsonRpc.Disconnected += JsonRpcOnDisconnected;

            EmpowerContractSender sender = new EmpowerContractSender(_jsonRpc);
            _outgoingContractLogic = new EmpowerOutgoingContractLogic(_empowerActionCenter, sender);
        }

        private void JsonRpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
        {
            _disconnectEvent.Set();
        }

        public void Start()
        {
            _jsonRpc.StartListening();
        }

        public void WaitDisconnect()
        {
            _disconnectEvent.WaitOne();
        }

        public void Shutdown()
        {
            _empowerActionCenter.ShutdownClient();
        }

        /// <summary>
        /// The action-center adapter is disposed first, which removes its consumer event handlers
        /// before the contract logics and the JsonRpc are disposed.
        /// </summary>
        public void Dispose()
        {
            _empowerActionCenter.Dispose();
            _incomingContractLogic.Dispose();
            _outgoingContractLogic.Dispose();
            _jsonRpc.Dispose();
        }
    }
}
