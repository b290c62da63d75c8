/*
 * Holds either a success value or an error code with a message for a JSON-RPC reply, and can only
 * be built through the static factories. GetResultObject turns it into what a StreamJsonRpc method
 * hands back: the value itself, or a thrown LocalRpcException that StreamJsonRpc reports as an
 * error with that code.
 */
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
	public class EmpowerJsonRpcResult
	{
		private readonly JsonRpcResult _jsonResult;
		private readonly RemoteInvocationException _jsonError;
		/// <summary>
		/// Decides which of the two fields holds data; the other one stays null.
		/// </summary>
		private readonly bool _success;

		private EmpowerJsonRpcResult(JsonRpcResult jsonResult)
		{
			_success = true;
			_jsonResult = jsonResult;
		}

		public object GetResultObject()
		{
			if (_success)
			{
				return _jsonResult.Result;
			}
			throw new LocalRpcException(_jsonError.Message) { ErrorCode = _jsonError.ErrorCode };
		}

		private EmpowerJsonRpcResult(RemoteInvocationException error)
		{
			_success = false;
			_jsonError = error;
		}

		public static EmpowerJsonRpcResult CreateResult(object result)
		{
			return new EmpowerJsonRpcResult(new JsonRpcResult(){Result = result});
		}

		public static EmpowerJsonRpcResult CreateError(int code, string error)
		{
			// The RemoteInvocationException here only stores the message and code; it is never
			// thrown.
			return new EmpowerJsonRpcResult(new RemoteInvocationException(error, code, (object) null));
		}

		public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(string error)
		{
			// Always uses FunctionErrorReturnCode (-10), so only the message varies between these
			// errors.
			return new EmpowerJsonRpcResult(new RemoteInvocationException(error, EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode, (object) null));
		}
	}
}
