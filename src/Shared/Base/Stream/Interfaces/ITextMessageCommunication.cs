using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunication : IDisposable
    {
        void SendMessage(string message);

        // Read a message ended with a new line char ~- new line char is omitted
        string ReadMessage();
    }

    public interface ITextMessageCommunicationFactory
    {
        ITextMessageCommunication CreateTextMessageCommunication(string id);
    }
}
