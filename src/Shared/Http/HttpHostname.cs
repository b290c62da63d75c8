/*
 * Wraps a host name string as an immutable value; the request writer sends it as the Host header.
 */
namespace Shared.Http
{
    public class HttpHostname
    {
        public HttpHostname(string hostname)
        {
            HostName = hostname;
        }

        public override string ToString()
        {
           return "[Hostname: "+HostName+"]";
        }

        public string HostName { get; private set; }
    }
}
