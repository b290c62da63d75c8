/*
 * Exception type that has only a parameterless constructor, so it carries the default message.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class SessionNotFoundException : Exception
    {
        public SessionNotFoundException()
        {
        }
    }
}
