/*
 * Turns an HttpMethod value into its upper-case name, e.g. Get becomes GET.
 */
namespace Shared.Http.Header
{
    public static class MethodConverter
    {
        public static string MethodToString(HttpMethod method)
        {
            return method.ToString().ToUpper();
        }
    }
}
