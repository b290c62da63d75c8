/*
 * Prefixes a message with the caller's name in brackets, as "[Name] text".
 */
namespace Shared.Extensions
{
    public static class LogExtensions
    {
        public static string CreateCallerLog(this string callerName, string message)
        {
            return $"[{callerName}] {message}";
        }
    }
}
