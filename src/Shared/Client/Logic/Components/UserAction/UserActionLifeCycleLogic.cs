/*
 * Central hub between consumables, the action center and the remedy handler. Consumables are
 * offered to each of nine handlers in a fixed order under a lock, and each shown handler ignores
 * types it does not handle. Submitted actions are queued by the state callbacks wired in
 * RequestAction and taken one per Process call, which clears old errors and gives the action to
 * every handler. Action ids live in the action center's UserActionToId map, whose lock also guards
 * the single end listener notified when a registered action's id is released. Validation, OTP and
 * provider-handler creation are delegated to the remedy handler and factory.
 */
using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IDisposable
    {
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly IdentityProvider _identityProvider;
        private readonly IRemedyActionHandler _remedyActionHandler;
        /// <summary>
        /// Filled by the OnStateUpdated callbacks wired in RequestAction and drained one item per
        /// Process call.
        /// </summary>
        private readonly Queue<IUserAction> _actionProcessingQueue;
        /// <summary>
        /// Serialises handler Consume calls; handlers such as RenewTokenHandler keep state between
        /// consumables.
        /// </summary>
        private readonly object _consumeLock = new();
        private readonly List<UserActionLifeCycleHandler> _handlers;
        private readonly ProviderHandlerFactory _providerHandlerFactory;

        private readonly RenewTokenHandler _renewTokenHandler;
        private readonly PasswordRemedyHandler _passwordRemedyHandler;
        private IUserActionEndListener _userActionEndListener;
        public IFIDO2Communication FIDO2Communication { get; }
        public Client.App.AppSettings AppSettings => _actionCenterProvider.AppSettings;

        public UserActionLifeCycleLogic(IdentityProvider identityProvider, IActionCenterProvider actionCenterProvider, IRemedyActionHandler remedyActionHandler, IUntrustedClaimsHandler untrustedClaimsHandler, ProviderHandlerFactory providerHandlerFactory, IFIDO2Communication fido2Communication)
        {
            _identityProvider = identityProvider;
            _remedyActionHandler = remedyActionHandler;
            _actionCenterProvider = actionCenterProvider;
            _actionProcessingQueue = new Queue<IUserAction>();
            _providerHandlerFactory = providerHandlerFactory;
            FIDO2Communication = fido2Communication;

            var otpRemedyHandler = new OtpRemedyHandler(this);
            var displayMessageRemedyHandler = new DisplayMessageRemedyHandler(this);
            var reasonRemedyHandler = new ReasonRemedyHandler(this, untrustedClaimsHandler);
            _passwordRemedyHandler = new PasswordRemedyHandler(this);
            _renewTokenHandler = new RenewTokenHandler(this);
            var updateClientHandler = new UpdateClientHandler(this);
            var passwordWarningRemedyHandler = new PasswordWarningRemedyHandler(this);
            var messageOfTheDayHandler = new MOTDHandler(this);
            var unsupportedShortcutHandler = new UnsupportedShortcutHandler(this);

            // Each consumable and each processed action visits the handlers in this sequence.
            _handlers = new List<UserActionLifeCycleHandler>
            {
                otpRemedyHandler,
                displayMessageRemedyHandler,
                reasonRemedyHandler,
                _passwordRemedyHandler,
                _renewTokenHandler,
                updateClientHandler,
                passwordWarningRemedyHandler,
                messageOfTheDayHandler,
                unsupportedShortcutHandler
            };
        }

        /// <summary>
        /// The consumable is handled before the listener is set, and any earlier listener is
        /// dropped without being notified. The new listener is notified by the next
        /// ReleaseActionIdentifier that finds its action registered.
        /// </summary>
        public void CreateUserInteraction(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props)
        {
            Consume(userActionConsumable, props);
            lock (_actionCenterProvider.UserActionToId)
            {
                TryRemoveExisting();
                this._userActionEndListener = userActionListener;
            }
        }

        public void TryRemoveExisting()
        {
            lock (_actionCenterProvider.UserActionToId)
            {
                _userActionEndListener = null;
            }
        }

        /// <summary>
        /// Notifies at most once per registration, since the listener is cleared right after the
        /// call.
        /// </summary>
        private void FinishUserActionListener()
        {
            _userActionEndListener?.UserActionFinished();
            _userActionEndListener = null;
        }

        public void Consume(IEnumerable<IConsumable> consumables, ConsumableProperties props = null)
        {
            foreach (var consumable in consumables)
            {
                Consume(consumable, props);
            }
        }

        public void Consume(IConsumable action)
        {
            Consume(action, null);
        }

        /// <summary>
        /// The lock is taken per handler rather than around the whole loop, so another Consume call
        /// can interleave between handlers.
        /// </summary>
        private void Consume(IConsumable action, ConsumableProperties props)
        {
            foreach (var handler in _handlers)
            {
                lock (_consumeLock)
                {
                    handler.Consume(action, props);
                }
            }
        }

        /// <summary>
        /// An empty queue returns at once; otherwise exactly one action is handled per call.
        /// </summary>
        public void Process()
        {
            if (_actionProcessingQueue.Count <= 0)
            {
                return;
            }

            var action = _actionProcessingQueue.Dequeue();
            Log.Debug($"{_actionProcessingQueue.Count} items left in processing queue.");

            // Old error messages are cleared and pushed before the handlers run, so the UI drops
            // errors from the previous attempt before handlers set new ones.
            RemoveError(action);
            Log.Debug("Processing '" + action.PrintClassName() + "'");

            foreach (var handler in _handlers)
            {
                handler.Process(action);
            }
        }

        private void RemoveError(IAction action)
        {
            action.RemoveErrorMessages();
            _actionCenterProvider.RequestNewInput(action);
        }

        /// <summary>
        /// Only checks the map: it returns false with the existing action when the id is taken and
        /// true when it is free, adding nothing to the map itself.
        /// </summary>
        public bool LockActionIdentifier(string id, out IUserAction existingUserAction)
        {
            lock (_actionCenterProvider.UserActionToId)
            {
                if (_actionCenterProvider.UserActionToId.GetObjectFromId(id, out existingUserAction))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Actions not in the map are ignored, so a second release of the same action, such as Done
        /// after a success delay, does nothing and notifies no one.
        /// </summary>
        public void ReleaseActionIdentifier(IUserAction action)
        {
            lock (_actionCenterProvider.UserActionToId)
            {
                if (!_actionCenterProvider.UserActionToId.ObjectExists(action))
                {
                    return;
                }

                FinishUserActionListener();
                _actionCenterProvider.UserActionToId.DeleteObject(action);
            }
        }

        public void EnqueueAction(IUserAction action)
        {
            _actionProcessingQueue.Enqueue(action);
        }

        /// <summary>
        /// Every push without processing set to true clears the action's Processing flag;
        /// RequestNewInput(action) after an error hides the processing state, while
        /// RequestNewInput(action, true) shows it.
        /// </summary>
        public void RequestNewInput(IAction action, bool processing = false)
        {
            if (action is IUserAction userAction)
            {
                userAction.Processing = processing;
            }

            _actionCenterProvider.RequestNewInput(action);
        }

        public void RemoveRequest(IAction action)
        {
            _actionCenterProvider.RemoveRequest(action, false);
        }

        public ProviderHandler CreateProviderHandlerFromProvider(IdentityProvider provider)
        {
            return _providerHandlerFactory.CreateProviderHandler(provider);
        }

        public ProviderHandler CreateProviderHandler(Guid providerId)
        {
            // Guid.Empty selects the logic's own identity provider; any other id is looked up
            // through the remedy handler, and a null result is logged and returned as null.
            var identityProvider = providerId != Guid.Empty ? _remedyActionHandler.FetchIdentityProviderById(providerId) : _identityProvider;

            if (identityProvider == null)
            {
                Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
                return null;
            }

            return CreateProviderHandlerFromProvider(identityProvider);
        }

        /// <summary>
        /// OTP validation and seed setup pass the logic's own identity provider; InitializeOtpSeed
        /// also passes the requested provider id.
        /// </summary>
        public void ValidateOtp(OtpRequestInformation otpInfo, ref bool canceled)
        {
            _remedyActionHandler.ValidateOtp(_identityProvider, otpInfo, ref canceled);
        }

        public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
        }

        public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage)
        {
            return _remedyActionHandler.ValidateEnterPassword(enterPasswordInfo, out errorMessage);
        }

        /// <summary>
        /// Forwards renewal outcomes to the single RenewTokenHandler created in the constructor.
        /// </summary>
        public void TokenRenewalResult(ErrorMessage errorMessage)
        {
            _renewTokenHandler.TokenRenewalResult(errorMessage);
        }

        /// <summary>
        /// Only the two handlers that hold provider handlers need cleanup here.
        /// </summary>
        public void Dispose()
        {
            _renewTokenHandler.CleanUpProviderHandler();
            _passwordRemedyHandler.CleanUpProviderHandler();
        }
    }
}
