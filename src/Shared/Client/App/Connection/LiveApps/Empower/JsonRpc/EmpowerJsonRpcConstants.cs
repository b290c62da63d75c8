/*
 * Timeout constants for JSON-RPC calls and for waiting on actions.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public static class EmpowerJsonRpcConstants
    {
        public const int JsonRpcTimeout = 30_000;
        /// <summary>
        /// A third of the JSON-RPC timeout: 30_000 / 3 = 10_000.
        /// </summary>
        public const int WaitActionTimeout = JsonRpcTimeout / 3;
    }
}
