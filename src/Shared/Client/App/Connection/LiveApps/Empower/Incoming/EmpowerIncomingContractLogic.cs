/*
 * Routes incoming requests to the action center. It forwards logout, shutdown and disconnect
 * requests, and it runs contract logic objects, turning their outcome into either a plain return
 * value or a thrown LocalRpcException.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
	public class EmpowerIncomingContractLogic : IDisposable
	{
		#region Properties

		/// <summary>
		/// Read again on every access, so each contract run sees the view action the action center
		/// holds at that moment.
		/// </summary>
		private IViewAction ViewAction => _empowerActionCenter.ViewAction;

		private readonly EmpowerActionCenter _empowerActionCenter;

		public EmpowerIncomingContractLogic(EmpowerActionCenter empowerActionCenter)
		{
			_empowerActionCenter = empowerActionCenter;
		}

		public void Dispose()
		{}

		/// <summary>
		/// Passing true shuts the client down through the action center; the default false performs
		/// a normal logout instead.
		/// </summary>
		public void Logout(bool shutdown = false)
		{
			if (shutdown)
			{
				_empowerActionCenter.ShutdownClient();
			}
			else
			{
				_empowerActionCenter.Logout();
			}
		}

		public void Disconnect()
		{
			_empowerActionCenter.Disconnect();
		}

		/// <summary>
		/// Returns the success value, or throws a LocalRpcException carrying the error code and
		/// message, so a failure reaches the JSON-RPC caller as an error response.
		/// </summary>
		public object ContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
		{
			return RunContractResponse(contractLogic).GetResultObject();
		}

		#endregion

		#region Methods

		private EmpowerJsonRpcResult RunContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
		{
			try
			{
				return contractLogic.Process(ViewAction, _empowerActionCenter);
			}
			catch (Exception e)
			{
				// Any exception from the contract logic is logged and replaced by the shared
				// InternalError result (code -2), so the caller gets an error response instead of
				// the raw exception.
				Shared.Debug.Log.Warn($"Contract could not be validated $'{e.Message}'");
				return EmpowerJsonRpcReturnCodes.InternalError;
			}
		}

		#endregion
	}
}
