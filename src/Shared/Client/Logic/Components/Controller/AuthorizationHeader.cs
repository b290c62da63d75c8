/*
 * Carries one Authorization header string value that callers can read and write.
 */
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class AuthorizationHeader
    {
        public string Authorization { get; set; }
    }
}
