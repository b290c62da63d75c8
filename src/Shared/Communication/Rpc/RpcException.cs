/*
 * An RPC error code and message, and an exception carrying one that uses the error's message as
 * its own. A null RpcError throws while the base argument is read.
 */
using System;

namespace Shared.Communication.Rpc
{
    public class RpcError
    {
        public int Code { get; }
        public string Message { get; }

        public RpcError(int code, string message)
        {
            Code = code;
            Message = message;
        }
    }

    public class RpcException : Exception
    {
        public RpcError RpcError { get; }

        public RpcException(RpcError rpcError) : base(rpcError.Message)
        {
            RpcError = rpcError;
        }
    }
}
