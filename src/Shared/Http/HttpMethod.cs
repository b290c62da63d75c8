/*
 * Enumerates four HTTP request methods: GET, PUT, DELETE and POST.
 */
namespace Shared.Http
{
    public enum HttpMethod
    {
        Get,
        Put,
        Delete,
        Post
    }
}
