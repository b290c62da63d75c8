/*
 * Exception type for a new claims token being required; it passes its message and inner exception
 * to Exception.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class NewClaimsTokenRequiredException : Exception
    {
        public NewClaimsTokenRequiredException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
