/*
 * Signs a VPN certificate from an RSA public key string using a claims token.
 * IControllerFetcher.SignVpnCertificate has the same shape.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface IVpnCertificateFetcher
    {
        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
    }
}
