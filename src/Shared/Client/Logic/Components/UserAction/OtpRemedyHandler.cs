/*
 * Runs the OTP remedy. Consume builds an OtpAction, binds a seed to it for the remedy's provider,
 * and requests it. InitiateAction lets the seed decide how to start it, which may first show a
 * seed information action. Process then does one of three things: for a push it starts a
 * background validation, for FIDO2 it runs the key and then validates its result, and otherwise it
 * validates the typed code at once. Failures put an error message on the action and request new
 * input, so the same action is shown again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// The OTP remedy: gets a seed from the controller, asks the user for a code (or runs a push or a FIDO2 key)
    /// and validates it with the controller for a new claims token.
    /// </summary>
    public class OtpRemedyHandler : UserActionLifeCycleHandler
    {
        /// <summary>
        /// Links each seed information action that is on screen to the OTP action waiting behind
        /// it. The entry is removed when the information action is processed.
        /// </summary>
        private readonly Dictionary<OtpSeedInformationAction, OtpAction> _seedInformation = new Dictionary<OtpSeedInformationAction, OtpAction>();

        public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is RemedyOtp remedyOtp))
            {
                return;
            }

            var otpAction = new OtpAction(remedyOtp.ActionIdentifier, remedyOtp.Message, remedyOtp.RemedyProperties);
            // Without a seed the remedy is dropped after logging, and no action is requested.
            if (!InitializeSeed(otpAction))
            {
                return;
            }

            // Cancelling or deactivating the action stops any push or FIDO2 task that is still
            // running.
            otpAction.OnCancel += otpAction.StopTask;
            otpAction.OnDeactivate += otpAction.StopTask;
            RequestAction(otpAction, props);
        }

        protected override void InitiateAction(IUserAction action)
        {
            if (action is OtpAction otpAction)
            {
                // The seed receives the action and this handler, and decides how the action
                // starts.
                otpAction.Seed.InitializeAction(otpAction, this);
                return;
            }

            base.InitiateAction(action);
        }

        public override void Process(IUserAction action)
        {
            if (action is OtpSeedInformationAction seedInformation)
            {
                // the UI submits it on each update while it is pending: once is enough
                seedInformation.ResetEvents();
                Logic.RemoveRequest(seedInformation);
                // Only an information action created by RequestOtpSeedInformationAction has an
                // entry here. For those, the OTP action it held back is now requested for input.
                if (_seedInformation.Remove(seedInformation, out var seededAction))
                {
                    Logic.RequestNewInput(seededAction);
                }
                return;
            }

            // While a push or FIDO2 task runs, repeated submissions are ignored, so a second
            // validation is not started.
            if (!(action is OtpAction otpAction) || otpAction.TaskRunning)
            {
                return;
            }

            if (otpAction.Push)
            {
                StartOtpTask(otpAction);
            }
            else if (otpAction.FIDO2)
            {
                // The FIDO2 flag is taken to mean the seed is a FIDO2Otp; the cast throws if it is
                // not.
                StartFIDO2OtpTask(otpAction, (FIDO2Otp) otpAction.Seed);
            }
            else
            {
                // A typed code has no background task to cancel, so a local flag that stays false
                // is passed. A null code is sent as an empty string.
                var canceled = false;
                Validate(otpAction, otpAction.Otp ?? "", ref canceled);
            }
        }

        public void RequestNewInput(IAction action)
        {
            // The action's Processing flag is passed on. Actions that are not user actions count
            // as not processing.
            Logic.RequestNewInput(action, (action as IUserAction)?.Processing ?? false);
        }

        public void RequestOtpSeedInformationAction(SecretOtp seed, OtpAction action)
        {
            // The information action takes the OTP action's message. Each user input on it is
            // queued back to Process, where the first one resets its events.
            var seedInformation = seed.ToInfoAction(action.Message);
            _seedInformation[seedInformation] = action;
            seedInformation.OnUserInput += () => Logic.EnqueueAction(seedInformation);
            Logic.RequestNewInput(seedInformation);
        }

        public void StartOtpTask(OtpAction action)
        {
            var task = new PushOtpTask();
            // The task is attached and Processing is set before the work starts, so the action
            // already shows a running task.
            action.OtpTask = task;
            action.Processing = true;
            task.Task = Task.Run(() =>
            {
                // The literal "push" is sent in place of a code. task.Canceled is passed by
                // reference, so a cancel made while the call blocks is seen by Validate.
                Validate(action, "push", ref task.Canceled);
                task.HasResult = true;
            });
        }

        public void StartFIDO2OtpTask(OtpAction action, FIDO2Otp seed)
        {
            var task = new FIDO2OtpTask();
            action.OtpTask = task;
            action.Processing = true;
            task.Task = Task.Run(async () =>
            {
                var challenge = seed.Challenge;
                // With a PIN, the challenge JSON gets a "pin" property and is reserialized without
                // indentation. For example, {"x":1} with PIN 1234 becomes {"x":1,"pin":"1234"}.
                if (!string.IsNullOrEmpty(action.Fido2Pin))
                {
                    var jsonChallenge = JObject.Parse(challenge);
                    jsonChallenge["pin"] = action.Fido2Pin;
                    challenge = jsonChallenge.ToString(Formatting.None);
                }

                FIDO2Result result = null;
                try
                {
                    // The seed decides whether the key registers a new credential or signs an
                    // authentication.
                    result = seed.IsRegistrationFlow
                        ? await Logic.FIDO2Communication.RegisterAsync(challenge)
                        : await Logic.FIDO2Communication.AuthenticateAsync(challenge);
                }
                catch (ErrorMessageException e)
                {
                    // When the call throws, result stays null, so only HasResult is set below.
                    Fail(action, e.ErrorMessage);
                }

                if (result != null && !task.Canceled)
                {
                    var error = result.ErrorCode;
                    // A missing or wrong PIN clears the stored PIN and asks the user for one. Only
                    // a wrong PIN shows an error; a PIN that is merely required shows none.
                    if (error.IsPinRequired() || error.IsPinInvalid())
                    {
                        action.Fido2Pin = null;
                        action.FIDO2PinRequired = true;
                        Fail(action, error.IsPinInvalid() ? new ErrorMessage(DisplayMessages.FIDO2InvalidPinError) : null);
                    }
                    else if (error.error_code != FIDO2ErrorCode.NO_ERROR || string.IsNullOrEmpty(result.Result))
                    {
                        // Any other error code, or a success with an empty result, fails. The
                        // message is the wrong-key text when the key was invalid, and the
                        // internal-error text otherwise.
                        Fail(action, new ErrorMessage(error.IsInvalidKey() ? DisplayMessages.FIDO2IncorrectKeyError : DisplayMessages.FIDO2InternalError));
                    }
                    else
                    {
                        action.FIDO2PinRequired = false;
                        // The key's result is sent to the controller as the OTP value.
                        Validate(action, result.Result, ref task.Canceled);
                    }
                }
                task.HasResult = true;
            });
        }

        private bool InitializeSeed(OtpAction action)
        {
            // The seed is looked up by the provider id in the remedy properties.
            if (!Logic.InitializeOtpSeed(action.RemedyProperties.ProviderId, out var seed))
            {
                Log.Error($"OTP seed could not be initialized for '{action.RemedyProperties}'.");
                return false;
            }

            action.Seed = seed;
            return true;
        }

        private void Validate(OtpAction action, string otp, ref bool canceled)
        {
            var info = new OtpRequestInformation(action.RemedyProperties, otp, action.RadiusState, action.Timeout, action.Push,
                action.FIDO2, action.SendPassword);
            try
            {
                // ValidateOtp may set canceled while it blocks. In that case no success feedback
                // is shown.
                Logic.ValidateOtp(info, ref canceled);
                if (!canceled)
                {
                    ShowSuccessfulFeedback(action);
                }
            }
            catch (RadiusReinitializeException)
            {
                // The RADIUS exchange must start over: a fresh seed is bound and started before
                // the failure is shown, so the next input uses the new seed.
                if (InitializeSeed(action))
                {
                    action.Seed.InitializeAction(action, this);
                }
                Fail(action, new ErrorMessage(DisplayMessages.RadiusReEnter));
            }
            catch (ErrorMessageException e) when (!canceled)
            {
                Fail(action, e.ErrorMessage);
            }
        }

        private void Fail(OtpAction action, ErrorMessage errorMessage)
        {
            // The action is requested again with the error set, so the user sees it and can retry.
            action.ErrorMessage = errorMessage;
            Logic.RequestNewInput(action);
        }
    }
}
