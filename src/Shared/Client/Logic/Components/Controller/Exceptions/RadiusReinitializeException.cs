/*
 * Wraps an exception, reuses its message and adds an extra message. A null inner exception throws
 * here.
 */
using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    public class RadiusReinitializeException : Exception
    {
        public string ExtraMessage { get; }

        public RadiusReinitializeException(Exception e, string extraMessage) : base(e.Message, e)
        {
            ExtraMessage = extraMessage;
        }
    }
}
