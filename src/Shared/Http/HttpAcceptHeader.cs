/*
 * Holds a single settable Accept header string with no other behavior.
 */
namespace Shared.Http
{
    public class HttpAcceptHeader
    {
        public HttpAcceptHeader() { }

        public string Accept { get; set; }
    }
}
