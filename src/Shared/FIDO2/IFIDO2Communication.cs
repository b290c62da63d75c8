/*
 * Asynchronous FIDO2 registration and authentication, each turning a request string into a
 * FIDO2Result.
 */
using System.Threading.Tasks;

namespace Shared.FIDO2
{
    public interface IFIDO2Communication
    {
        Task<FIDO2Result> RegisterAsync(string request);
        Task<FIDO2Result> AuthenticateAsync(string request);
    }
}
