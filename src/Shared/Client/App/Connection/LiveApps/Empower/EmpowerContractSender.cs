/*
 * Pushes SetModel contracts to the connected UI as JSON-RPC notifications over a JsonRpc instance
 * supplied by the caller.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerContractSender
    {
        private readonly StreamJsonRpc.JsonRpc _jsonRpc;
        public EmpowerContractSender(StreamJsonRpc.JsonRpc jsonRpc)
        {
            _jsonRpc = jsonRpc;
        }

        public void SendSetModel(SetModelContract contract)
        {
            SendContract("setModel", contract);
        }

        /// <summary>
        /// The returned task is tied to a cancellation token from a timeout source that
        /// CommunicationHelper creates and the using block disposes. IO, cancellation and aggregate
        /// exceptions thrown here are logged as errors; any other exception reaches the caller.
        /// </summary>
        private void SendContract(string method, SetModelContract contract)
        {
            try
            {
                using (var timeoutSource = CommunicationHelper.GetTimeoutTokenSource())
                { 
                    _jsonRpc.NotifyWithParameterObjectAsync(method, contract)
                        .WithCancellation(timeoutSource.Token);
                }
            }
            catch (Exception e) when (e is IOException || e is TaskCanceledException || e is AggregateException)
            {
                Log.Error("Sending empower contract failed: " + e.Message);
            }
        }
    }
}
