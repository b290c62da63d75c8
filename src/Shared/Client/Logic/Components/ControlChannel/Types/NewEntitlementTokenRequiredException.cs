/*
 * Exception type for a new entitlement token being required. It can be built with or without an
 * inner exception, and both constructors pass their arguments to Exception.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{

    public class NewEntitlementTokenRequiredException : Exception
    {
        public NewEntitlementTokenRequiredException(string message) : base(message)
        {
        }

        public NewEntitlementTokenRequiredException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
