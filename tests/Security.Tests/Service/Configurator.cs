using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Security.Tests.EndToEnd;
using StreamJsonRpc;

namespace Security.Tests.Service
{
    /// <summary>
    /// The configurator side of the configurator link, once the service listens.
    /// </summary>
    public static class Configurator
    {
        public static JsonRpc WaitForConfigurator(this TestClient client)
        {
            JsonRpc configurator = null;
            // A SocketException means the service does not listen yet, so the connect is retried.
            TestClient.WaitFor(() =>
            {
                try
                {
                    configurator = client.ConnectConfigurator();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return configurator;
        }

        /// <summary>Calls a method with no params or with params as one named object; returns its result.</summary>
        public static JToken Call(this JsonRpc configurator, string method, object parameters = null)
        {
            // .Result blocks, and remote errors arrive wrapped in AggregateException.
            return parameters == null
                ? configurator.InvokeAsync<JToken>(method).Result
                : configurator.InvokeWithParameterObjectAsync<JToken>(method, parameters).Result;
        }
    }
}
