/*
 * Keeps a ModelData snapshot of app state and pushes it out as a SetModelContract whenever
 * EmpowerActionCenter raises an update event. Each handler stores its piece of state in _appModel
 * and calls SendModel. SendModel rereads the current view and view action, builds the contract
 * through CreateAppModel and ViewContractParser, and sends it only if its JSON differs from the
 * last one sent. The constructor subscribes to the events and Dispose unsubscribes them, so an
 * undisposed instance keeps sending.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Utility.Json;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing
{
	public class EmpowerOutgoingContractLogic : IDisposable
	{
		private readonly EmpowerActionCenter _empowerActionCenter;
		private readonly EmpowerContractSender _contractSender;
		private readonly ViewContractParser _viewContractParser;

		/// <summary>
		/// Guards _lastSetModelContract so that, if SendModel runs on several threads, the compare
		/// and the send happen together for one caller at a time.
		/// </summary>
		private readonly object _modelLock = new object();
		private ModelData _appModel;
		private SetModelContract _lastSetModelContract;

		public EmpowerOutgoingContractLogic(EmpowerActionCenter empowerActionCenter, EmpowerContractSender contractSender)
		{
			_appModel = new ModelData(empowerActionCenter.AppSettings);
			_empowerActionCenter = empowerActionCenter;
			_contractSender = contractSender;

			_viewContractParser = new ViewContractParser(_empowerActionCenter);

			_empowerActionCenter.OnUserActionsUpdated += HandleUpdatedUserActions;
			_empowerActionCenter.OnCurrentViewUpdated += HandleUpdatedView;
			_empowerActionCenter.OnViewActionUpdated += HandleUpdatedViewAction;
			_empowerActionCenter.OnSitesUpdated += HandleUpdatedSites;
			_empowerActionCenter.OnAppShortcutsUpdated += HandleUpdatedAppShortcuts;
			_empowerActionCenter.OnAppSettingsUpdated += HandleUpdatedAppSettings;
			_empowerActionCenter.OnSessionDetailsUpdated += HandleUpdatedSessionDetails;
			_empowerActionCenter.OnSendCurrentState += HandleSendState;
			_empowerActionCenter.OnEntitlementListUpdated += HandleEntitlementUpdate;
		}

		public void Dispose()
		{
			_empowerActionCenter.OnUserActionsUpdated -= HandleUpdatedUserActions;
			_empowerActionCenter.OnCurrentViewUpdated -= HandleUpdatedView;
			_empowerActionCenter.OnViewActionUpdated -= HandleUpdatedViewAction;
			_empowerActionCenter.OnSitesUpdated -= HandleUpdatedSites;
			_empowerActionCenter.OnAppShortcutsUpdated -= HandleUpdatedAppShortcuts;
			_empowerActionCenter.OnAppSettingsUpdated -= HandleUpdatedAppSettings;
			_empowerActionCenter.OnSessionDetailsUpdated -= HandleUpdatedSessionDetails;
			_empowerActionCenter.OnSendCurrentState -= HandleSendState;
			_empowerActionCenter.OnEntitlementListUpdated -= HandleEntitlementUpdate;
		}

		/// <summary>
		/// Replaces the whole model rather than one field; later partial updates then change this
		/// new model.
		/// </summary>
		private void HandleSendState(ModelData model)
		{
			_appModel = model;
			SendModel();
		}

		private void HandleEntitlementUpdate(List<Tokens.SiteEntitlements> siteEntitlements)
		{
			_appModel.SiteEntitlements = siteEntitlements;
			SendModel();
		}

		private void HandleUpdatedView(ModelViewType view)
		{
			_appModel.View = view;
			SendModel();
		}

		/// <summary>
		/// Only an OnBoardingOtpAction causes a resend here; other view actions are ignored. The
		/// action is not stored, because SendModel reads ViewAction from the action center.
		/// </summary>
		private void HandleUpdatedViewAction(IViewAction viewAction)
		{
			if (viewAction is OnBoardingOtpAction)
			{
				SendModel();
			}
		}

		private void HandleUpdatedUserActions(List<IUserAction> userActions)
		{
			_appModel.UserActions = userActions;
			SendModel();
		}

		private void HandleUpdatedSites(List<Vpn.Site> sites)
		{
			_appModel.Sites = sites;
			SendModel();
		}

		private void HandleUpdatedAppShortcuts(List<Types.AppShortcut> appShortcuts)
		{
			_appModel.AppShortcuts = appShortcuts;
			SendModel();
		}

		/// <summary>
		/// Copies only AutoStart; the other settings in _appModel, such as AutoSaml, keep their
		/// current values.
		/// </summary>
		private void HandleUpdatedAppSettings(AppSettings appSettings)
		{
			_appModel.AppSettings.AutoStart = appSettings.AutoStart;
			SendModel();
		}

		private void HandleUpdatedSessionDetails(SessionDetailsContract sessionDetails)
		{
			_appModel.SessionDetails = sessionDetails;
			SendModel();
		}

		private void SendModel()
		{
			// The view is taken from CurrentView on every send, replacing whatever a handler
			// stored.
			_appModel.View = _empowerActionCenter.CurrentView;

			var action = _empowerActionCenter.ViewAction;
			// Nothing is sent while the Login view has no view action; other views are sent even
			// when the action is null.
			if (_appModel.View == ModelViewType.Login && action == null)
			{
				return;
			}

			var modelContract = CreateAppModel(action, _appModel);
			lock (_modelLock)
			{
				// Unchanged state produces no send. On the first call _lastSetModelContract is
				// null, so the comparison returns false and the contract is sent.
				if (CompareJson(modelContract, _lastSetModelContract))
				{
					return;
				}

				_lastSetModelContract = modelContract;
				_contractSender.SendSetModel(modelContract);
			}
		}

		/// <summary>
		/// Equal references, including both null, match and a single null does not. Otherwise the
		/// two contracts are compared by their serialized JSON, so equality depends on content, not
		/// on reference.
		/// </summary>
		private static bool CompareJson(SetModelContract contract, SetModelContract otherContract)
		{
			if (contract == otherContract)
			{
				return true;
			}

			if (contract == null || otherContract == null)
			{
				return false;
			}

			var json = Serializer.ToJson(contract);
			var lastJson = Serializer.ToJson(otherContract);
			return json == lastJson;
		}

		private SetModelContract CreateAppModel(IViewAction viewAction, ModelData model)
		{
			// RingfenceEnabled is true when at least one ringfence rule exists, and
			// SelectedProfile is null when no profile is selected.
			var appSettingsContract = new AppSettingsDataContract
			{
				AutoStart = model.AppSettings.AutoStart,
				AutoSaml = model.AppSettings.AutoSaml,
				ClientType = model.AppSettings.ClientType.ToString(),
				RingfenceEnabled = _empowerActionCenter.RingfenceRules.Count != 0,
				Profiles = model.AppSettings.Setup.ProfileIds,
				SelectedProfile = model.AppSettings.Setup.SelectedProfile?.ExtractedId
			};

			// View is sent as the lower-case enum name, so ModelViewType.Login becomes "login". An
			// undefined enum value gives null.
			return new SetModelContract
			{
				View = Enum.GetName(typeof(ModelViewType), model.View)?.ToLower(),
				AppSettings = appSettingsContract,
				SessionDetails = model.SessionDetails,
				ViewData = _viewContractParser.GetViewData(viewAction, model)
			};
		}

		/// <summary>
		/// Use this when sending the current setup as properties for other models.
		/// </summary>
		public static SetupContract CreateSetupContract(EmpowerActionCenter empowerActionCenter)
		{
			// Reads setup directly from the action center's AppSettings, not from _appModel. The
			// profile contract stays null when no profile is selected.
			var setup = empowerActionCenter.AppSettings.Setup;
			var selectedProfile = setup.SelectedProfile;
			var profileContract = selectedProfile?.CreateOutgoingContract();

			return new SetupContract()
			{
				UserApproval = setup.UserApproval,
				IsCreated = setup.Created,
				DisplayName = setup.DisplayName,
				SelectedProfile = profileContract
			};
		}
	}
}
