/*
 * Defines the error code for function-specific failures, plus ready-made result instances for
 * common outcomes, each pairing a fixed code with a display message. These instances are shared
 * across calls; for example, InternalError is returned whenever contract logic throws.
 */
using Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
	public static class EmpowerJsonRpcReturnCodes
	{
		/// <summary>
		/// Used by CreateErrorWithCustomMessage, so every custom-message error reports code -10.
		/// </summary>
		public const int FunctionErrorReturnCode = -10;

		/// <summary>
		/// Static readonly fields are built once, when the class is first used, so each message
		/// text is read from DisplayMessages at that time and never again.
		/// </summary>
		public static readonly EmpowerJsonRpcResult GeneralSuccess = EmpowerJsonRpcResult.CreateResult(true);
		/// <summary>
		/// Every code here lies outside the range -32768 to -32000 that JSON-RPC 2.0 reserves for
		/// protocol-defined errors.
		/// </summary>
		public static readonly EmpowerJsonRpcResult GeneralError = EmpowerJsonRpcResult.CreateError(-1, DisplayMessages.JsonRpcErrorRequestFailed);
		public static readonly EmpowerJsonRpcResult InternalError = EmpowerJsonRpcResult.CreateError(-2, DisplayMessages.JsonRpcErrorInternalError);
		public static readonly EmpowerJsonRpcResult NotImplementedError = EmpowerJsonRpcResult.CreateError(-3, DisplayMessages.JsonRpcErrorNotImplemented);
		public static readonly EmpowerJsonRpcResult TimeoutError = EmpowerJsonRpcResult.CreateError(-4, DisplayMessages.JsonRpcErrorTimeout);
			
		public static readonly EmpowerJsonRpcResult LoginStateInvalid = EmpowerJsonRpcResult.CreateError(-101, DisplayMessages.JsonRpcLoginStateInvalid);
		public static readonly EmpowerJsonRpcResult MimeStateInvalid = EmpowerJsonRpcResult.CreateError(-102, DisplayMessages.JsonRpcMimeStateInvalid);
		public static readonly EmpowerJsonRpcResult BadUriFormatError = EmpowerJsonRpcResult.CreateError(-200, DisplayMessages.JsonRpcBadUriFormat);
			
		public static readonly EmpowerJsonRpcResult UaRequestNotFoundError = EmpowerJsonRpcResult.CreateError(-2001, DisplayMessages.JsonRpcUaRequestNotFound);
	}
}
