/*
 * Maps a request path to its contract type and runs a named method with that contract and the
 * request headers.
 */
using System;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory.Interfaces
{
    public interface IRestServerService
    {
        Type PathToType(HttpUri path);
        object Execute(string methodName, object contract, HttpHeaderDictionary headers);
    }
}
