using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    public interface IServiceServerCommunicationFactory
    {
        /// <summary>
        /// Creates the started server that configurators connect to.
        /// </summary>
        ICommunicationServer Create(bool restrictAccess);
    }
}
