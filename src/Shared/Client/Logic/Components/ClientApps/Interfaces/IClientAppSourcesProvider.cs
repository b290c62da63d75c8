/*
 * Exposes every client app source as a read-only enumerable of IClientAppSourceProvider.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    public interface IClientAppSourcesProvider
    {
        IEnumerable<IClientAppSourceProvider> ClientAppSourceProviders { get; }
    }
}
