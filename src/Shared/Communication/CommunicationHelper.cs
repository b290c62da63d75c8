/*
 * Holds the 30-second RPC timeout; each call returns a new token source whose cancellation
 * countdown starts at creation.
 */
using System;
using System.Threading;

namespace Shared.Communication
{
    public static class CommunicationHelper
    {
        public static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(30);

        public static CancellationTokenSource GetTimeoutTokenSource()
        {
            return new CancellationTokenSource(RpcTimeout);
        }
    }
}
