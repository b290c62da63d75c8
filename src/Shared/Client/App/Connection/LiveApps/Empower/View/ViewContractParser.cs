/*
 * Chooses which of three view builders produces the data for the model's current view and returns
 * that builder's contract.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
	public class ViewContractParser
	{
		private readonly SetupView _setupView;
		private readonly LoginView _loginView;
		private readonly ConnectedView _connectedView;

		/// <summary>
		/// Each view builder is created once here, and all three share the same action center.
		/// </summary>
		public ViewContractParser(EmpowerActionCenter empowerActionCenter)
		{
			_setupView = new SetupView(empowerActionCenter);
			_loginView = new LoginView(empowerActionCenter);
			_connectedView = new ConnectedView(empowerActionCenter);
		}

		public object GetViewData(IViewAction viewAction, ModelData model)
		{
			switch (model.View)
			{
				// The connecting and connected states all go to ConnectedView, which receives the
				// whole model.
				case ModelViewType.Connecting:
				case ModelViewType.Connected:
				case ModelViewType.NoneConnected:
				case ModelViewType.PartiallyConnected:
					return _connectedView.GetContract(model);
				case ModelViewType.Login:
					return _loginView.GetContract(viewAction);
				// Setup and any view not listed above, Disconnecting included, go to SetupView.
				case ModelViewType.Setup:
				default:
					return _setupView.GetContract();
			}
		}
	}
}
