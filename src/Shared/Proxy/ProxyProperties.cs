/*
 * One proxy entry: server and port kept as strings, plus an enabled flag, which the constructor
 * defaults to empty and disabled.
 */
namespace Shared.Proxy
{
    public class ProxyProperties
    {
        public bool IsEnabled { get; set; }
        public string Server { get; set; }
        public string Port { get; set; }
        
        public ProxyProperties(string server = "", string port = "", bool enabled = false)
        {
            Server = server;
            Port = port;
            IsEnabled = enabled;
        }
    }
}
