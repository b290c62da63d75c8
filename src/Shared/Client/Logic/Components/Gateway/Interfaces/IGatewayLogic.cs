/*
 * Per-gateway logic driven by Process with the current time. It exposes connection state and name,
 * and lets callers add a timeout buffer, change timeout behavior or force a reconnect.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogic : IDisposable
    {
        bool IsConnected { get; }
        string GatewayName { get;  }

        void Process(Time currentTime);
        void AddTimeoutBuffer(int timeout);
        void ChangeTimeoutBehavior(Timeout.Behavior behavior);
        void ForceReconnect();
    }
}
