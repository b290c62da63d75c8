/*
 * Extension methods that wrap a text message channel in a CommunicationTextLineStream so it can be
 * used as a Stream; the debugName overload labels that stream's trace log lines, while the other
 * keeps the constructor's default label.
 */
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public static class CommunicationExtensions
    {
        public static System.IO.Stream AsStream(this ITextMessageCommunication communication)
        {
            return new CommunicationTextLineStream(communication);
        }

        public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string debugName)
        {
            return new CommunicationTextLineStream(communication, debugName);
        }
    }
}
