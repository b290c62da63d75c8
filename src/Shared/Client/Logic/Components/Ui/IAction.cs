/*
 * Contract for UI actions that wait on user input. ActionState lists their states, and Activate,
 * Submit, Cancel, Finish and WaitForUserInput are the calls on them. OnStateUpdated, OnUserInput
 * and OnCancel notify listeners, and error messages are held both singly and as a list.
 */
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui
{
    public enum ActionState
    {
        WaitingForUserInput,
        UserInputReceived,
        Cancelled,
        Done
    }

    /// <summary>
    /// Passes the new ActionState to its handler.
    /// </summary>
    public delegate void OnStateChangeDelegate(ActionState state);

    public interface IAction
    {
        ActionState State { get; }
        /// <summary>
        /// This uses System.Action and carries no state, so handlers read State themselves.
        /// </summary>
        event System.Action OnStateUpdated;
        event OnUserInputDelegate OnUserInput;
        event OnCancelDelegate OnCancel;
        void Activate();
        void Deactivate();
        void Submit();
        void Cancel();
        void Finish();
        void WaitForUserInput();
        /// <summary>
        /// The list sits beside the single ErrorMessage and LogoutErrorMessage properties.
        /// </summary>
        List<Types.ErrorMessage> GetErrorMessages();
        void RemoveErrorMessages();
        Types.ErrorMessage ErrorMessage { get; set; }
        Types.ErrorMessage LogoutErrorMessage { get; set; }
    }

    public delegate void OnUserInputDelegate();

    public delegate void OnActivateDelegate();

    public delegate void OnDeactivateDelegate();

    public delegate void OnCancelDelegate();

    public delegate void ProcessingDoneDelegate();

    /// <summary>
    /// Separate from IAction. It exposes a read-only Processing flag and raises OnProcessingDone.
    /// </summary>
    public interface IProcessingAction
    {
        bool Processing { get; }
        event ProcessingDoneDelegate OnProcessingDone;
    }
}
