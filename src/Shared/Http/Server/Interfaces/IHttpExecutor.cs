/*
 * Turns one HTTP request into its HTTP response.
 */
namespace Shared.Http.Server.Interfaces
{
    public interface IHttpExecutor
    {
        HttpResponse Execute(HttpRequest request);
    }
}
