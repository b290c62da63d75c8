/*
 * Exception type for an untrusted claims token that is invalid; it passes its message and inner
 * exception to Exception.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{

    public class UntrustedClaimsTokenInvalidException : Exception
    {
        public UntrustedClaimsTokenInvalidException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
