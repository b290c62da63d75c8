using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Opens a text-line connection to a local service (the VPN driver daemon).
    /// </summary>
    public interface ITextCommunicationFactory
    {
        ITextMessageCommunication Create();
    }
}
