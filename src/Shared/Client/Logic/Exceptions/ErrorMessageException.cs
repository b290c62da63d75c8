/*
 * Wraps the exception message, and optionally a second message, as ErrorMessage values.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// An error whose message is meant for the user.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public ErrorMessage ErrorMessage { get; }
        public ErrorMessage ExtraErrorMessage { get; }

        public ErrorMessageException(string message) : base(message)
        {
            ErrorMessage = new ErrorMessage(message);
        }

        /// <summary>
        /// Chains to the one-argument constructor, so ErrorMessage is set here too; with the
        /// single-message constructor ExtraErrorMessage stays null.
        /// </summary>
        public ErrorMessageException(string message, string extraMessage) : this(message)
        {
            ExtraErrorMessage = new ErrorMessage(extraMessage);
        }
    }
}
