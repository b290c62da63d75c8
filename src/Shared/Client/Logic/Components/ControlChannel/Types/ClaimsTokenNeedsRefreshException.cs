/*
 * Exception type for a claims token that needs refreshing; it passes its message and inner
 * exception to Exception.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{

    public class ClaimsTokenNeedsRefreshException : Exception
    {
        public ClaimsTokenNeedsRefreshException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
